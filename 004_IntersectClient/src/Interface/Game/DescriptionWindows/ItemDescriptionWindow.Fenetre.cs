/*
 * Shows an item's tooltip: Show rebuilds a list of lines (text, colour, font size) from the item,
 * its rolls and an optional value, then shows the card and places it. While visible, Think
 * re-places it at the cursor each frame. Render fills the card and draws each line, wrapping it
 * with the same Lignes helper that Suivre uses for the height, so the card's height always matches
 * the lines drawn.
 */
using System.Globalization;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Input;
using Intersect.Client.Interface.Game.Techniques;
using Intersect.Client.Localization;
using Intersect.Framework.Core.GameObjects.Items;

using Color = Intersect.Color;
using Rectangle = Intersect.Client.Framework.GenericClasses.Rectangle;

namespace Intersect.Client.Interface.Game.DescriptionWindows;

/// <summary>
/// L'infobulle d'un objet, partagée par les fenêtres : son nom, sa sorte, sa description, ce qu'il
/// donne, et la valeur que la fenêtre qui la montre y ajoute. Elle suit la souris.
/// </summary>
public partial class ItemDescriptionWindow : Base
{
    private const int Largeur = 280;

    private const int Marge = 12;

    private const int Interligne = 16;

    /// <summary>
    /// Each entry is one logical line; when drawn it may wrap into several rows of Interligne
    /// pixels.
    /// </summary>
    private readonly List<(string Texte, Color Couleur, int Taille)> _lignes = [];

    public ItemDescriptionWindow(Base parent) : base(parent, nameof(ItemDescriptionWindow))
    {
        MouseInputEnabled = false;
        IsHidden = true;
    }

    /// <summary>Montre l'objet, en <paramref name="quantite"/> exemplaires, avec ses jets et une valeur.</summary>
    public void Show(ItemDescriptor item, int quantite, ItemProperties? proprietes = null, string valeur = "")
    {
        _lignes.Clear();
        // The amount is added to the name only above 1, for example "Sword x3".
        _lignes.Add((quantite > 1 ? $"{item.Name} x{MarketWindow.FormatAmount(quantite)}" : item.Name, item.Color ?? TechniqueArt.Text, 14));
        // The type name is looked up by the type's int value; an unknown type gives an empty
        // string and no line.
        var sorte = Strings.ItemDescription.ItemTypes.TryGetValue((int)item.ItemType, out var nomSorte) ? nomSorte.ToString() : string.Empty;
        if (!string.IsNullOrWhiteSpace(sorte))
        {
            _lignes.Add((sorte, TechniqueArt.Dim, 10));
        }

        if (!string.IsNullOrWhiteSpace(item.Description))
        {
            _lignes.Add((item.Description, TechniqueArt.Soft, 10));
        }

        for (var stat = 0; stat < item.StatsGiven.Length; stat++)
        {
            // The roll at the same index is added to the base stat; no properties, or a shorter
            // roll array, counts as 0. A base of 5 with a roll of -5 sums to 0 and shows no line.
            var jet = proprietes?.StatModifiers is { } jets && stat < jets.Length ? jets[stat] : 0;
            if (item.StatsGiven[stat] + jet != 0)
            {
                _lignes.Add(($"{Libelle(Strings.ItemDescription.Stats, stat)} {TechniqueArt.Signed(item.StatsGiven[stat] + jet)}", TechniqueArt.Green, 10));
            }
        }

        for (var vital = 0; vital < item.VitalsGiven.Length; vital++)
        {
            // Vitals have no roll and are listed only when nonzero.
            if (item.VitalsGiven[vital] != 0)
            {
                _lignes.Add(($"{Libelle(Strings.ItemDescription.Vitals, vital)} {TechniqueArt.Signed(item.VitalsGiven[vital])}", TechniqueArt.Green, 10));
            }
        }

        if (!string.IsNullOrWhiteSpace(valeur))
        {
            _lignes.Add((valeur, TechniqueArt.Gold, 10));
        }

        IsHidden = false;
        BringToFront();
        // Placing it now puts the first frame at the cursor rather than at the previous spot.
        Suivre();
    }

    /// <summary>Cache l'infobulle.</summary>
    public new void Hide() => IsHidden = true;

    public override void Think()
    {
        base.Think();
        if (!IsHidden)
        {
            Suivre();
        }
    }

    /// <summary>Se place à droite et sous la souris, sans sortir de l'écran.</summary>
    private void Suivre()
    {
        // Height is 24 plus 16 per wrapped row: three entries of one row each give 24 + 48 = 72.
        var hauteur = Marge * 2 + _lignes.Sum(ligne => Lignes(ligne.Texte).Count * Interligne);
        var souris = InputHandler.MousePosition;
        // The card goes 18 pixels right of and below the cursor, clamped so the 280-wide card
        // stays inside the parent; with no parent both ranges shrink to 0 and the card sits at 0,
        // 0.
        var x = Math.Clamp(souris.X + 18, 0, Math.Max(0, (Parent?.Width ?? Largeur) - Largeur));
        var y = Math.Clamp(souris.Y + 18, 0, Math.Max(0, (Parent?.Height ?? hauteur) - hauteur));
        SetBounds(x, y, Largeur, hauteur);
    }

    protected override void Render(Framework.Gwen.Skin.Base skin)
    {
        base.Render(skin);
        var renderer = skin.Renderer;
        TechniqueArt.Fill(renderer, new Rectangle(0, 0, Width, Height), TechniqueArt.Alpha(TechniqueArt.Void, 0.94f));
        TechniqueArt.Outline(renderer, new Rectangle(0, 0, Width, Height), TechniqueArt.Line2);
        var y = Marge;
        foreach (var (texte, couleur, taille) in _lignes)
        {
            foreach (var ligne in Lignes(texte))
            {
                // Each row is centred vertically in its 16-pixel slot, Marge from the left; sizes
                // above 10 (the 14-point title) use the heavy font.
                TechniqueArt.TextMiddle(renderer, taille > 10 ? TechniqueArt.Heavy : TechniqueArt.Body, taille, ligne, Marge, y + Interligne / 2, couleur);
                y += Interligne;
            }
        }
    }

    private static string Libelle(Dictionary<int, Intersect.Localization.LocalizedString> noms, int index) =>
        noms.TryGetValue(index, out var nom) ? nom.ToString().TrimEnd(' ', ':') : index.ToString(CultureInfo.InvariantCulture);

    /// <summary>Un texte coupé à la largeur de l'infobulle, environ sept pixels par lettre.</summary>
    private static List<string> Lignes(string texte)
    {
        var lignes = new List<string>();
        var courante = string.Empty;
        foreach (var mot in texte.Split(' '))
        {
            // A row breaks when adding the word would pass 256 pixels (280 - 24) at 7 per
            // character: 30 characters plus a 6-letter word gives (30 + 1 + 6) * 7 = 259, so the
            // word starts a new row. A word longer than the limit is never split, since the test
            // needs a non-empty current row.
            if (courante.Length > 0 && (courante.Length + 1 + mot.Length) * 7 > Largeur - Marge * 2)
            {
                lignes.Add(courante);
                courante = mot;
            }
            else
            {
                courante = courante.Length == 0 ? mot : courante + " " + mot;
            }
        }

        // The last row is always added, so an empty text still yields one empty row and takes one
        // slot of height.
        lignes.Add(courante);
        return lignes;
    }
}
