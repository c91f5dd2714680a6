/*
 * Paints the pile panel's own text and shapes over its background image on each render, using the
 * TechniqueArt helpers: the upper-case title, a gold count pill, a separator rule, a key badge
 * with the pick-up hint, and a skin for the loot button. Nombre and Bouton are read on every
 * render, so a change to either shows on the next frame.
 */
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Interface.Game.Techniques;
using Intersect.Client.Localization;

namespace Intersect.Client.Interface.Game.Inventory;

/// <summary>Panel of the pile you stand next to: the title, the item count, the pick-up key hint and the loot-all button. Drawn behind the rows of the pile.</summary>
internal sealed class PlaqueObjets : ImagePanel
{
    /// <summary>
    /// Side padding, also used as the text size of the count, the key name and the hint.
    /// </summary>
    private const int Marge = 12;

    /// <summary>Dark ink for the count and the button label.</summary>
    private static readonly Color Encre = new(255, 26, 18, 0);

    /// <summary>Background of the key badge.</summary>
    private static readonly Color FondTouche = new(255, 17, 24, 39);

    // Light in the middle and falling toward both ends, graded over the width of the title.
    private static readonly TechniqueArt.Stops Titre = new(
        TechniqueArt.White, 0.28f,
        new Color(255, 255, 194, 122), 0.72f,
        TechniqueArt.Ki
    );

    public PlaqueObjets(Base parent) : base(parent, "MapItemWindow")
    {
    }

    /// <summary>
    /// Number of items in the pile; zero or less hides the count pill.
    /// </summary>
    public int Nombre { get; set; }

    /// <summary>
    /// The loot-all button; when null or hidden no skin is drawn and the hint row is placed from
    /// the panel's bottom instead.
    /// </summary>
    public Button? Bouton { get; set; }

    protected override void Render(Framework.Gwen.Skin.Base skin)
    {
        base.Render(skin);
        var renderer = skin.Renderer;

        var titre = Strings.MapItemWindow.Title.ToString().ToUpperInvariant();
        var titreSize = TechniqueArt.Measure(renderer, TechniqueArt.Display, 20, titre);
        TechniqueArt.Styled(renderer, TechniqueArt.Display, 20, titre, Marge, 9, Titre, 1, true);

        if (Nombre > 0)
        {
            var quantite = Nombre.ToString();
            var taille = TechniqueArt.Measure(renderer, TechniqueArt.Display, Marge, quantite);
            // The pill ends Marge px from the right edge, is 14 px wider and 4 px taller than the
            // digits, and is centred on the title's height: with a 24 px title and 14 px digits it
            // sits at y = 9 + (24 - 18) / 2 = 12.
            var pastille = new Intersect.Client.Framework.GenericClasses.Rectangle(Width - Marge - taille.X - 14, 9 + (titreSize.Y - taille.Y - 4) / 2, taille.X + 14, taille.Y + 4);
            TechniqueArt.Fill(renderer, pastille, TechniqueArt.Gold);
            TechniqueArt.Write(renderer, TechniqueArt.Display, Marge, quantite, pastille.X + 7, pastille.Y + 2, Encre);
        }

        TechniqueArt.Fill(renderer, new Intersect.Client.Framework.GenericClasses.Rectangle(Marge, 40, Width - 24, 1), TechniqueArt.Line);

        var bouton = Bouton is { IsHidden: false } ? Bouton : null;
        // Centre line of the hint row: 19 px above the button's top, or above a 30 px strip kept
        // free at the bottom when there is no button.
        var bottom = (bouton?.Y ?? Height - Marge - 30) - 8 - 11;
        var touche = Touches.NomDe(Framework.Input.Control.Interact) ?? string.Empty;
        var badge = TechniqueArt.Measure(renderer, TechniqueArt.Label, Marge, touche);
        // The badge is centred on that line, 22 px tall and at least 26 px wide, even for an empty
        // key name.
        var key = new Intersect.Client.Framework.GenericClasses.Rectangle(Marge, bottom - 11, Math.Max(26, badge.X + 14), 22);
        TechniqueArt.Fill(renderer, key, TechniqueArt.Line2);
        // Filling 1 px inside the badge leaves a one-pixel Line2 border around it.
        TechniqueArt.Fill(renderer, new Intersect.Client.Framework.GenericClasses.Rectangle(key.X + 1, key.Y + 1, key.Width - 2, key.Height - 2), FondTouche);
        TechniqueArt.TextCenter(renderer, TechniqueArt.Label, Marge, touche, key.X + key.Width / 2, bottom, TechniqueArt.Text);
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Marge, Strings.MapItemWindow.PickUpHint.ToString(), key.Right + 8, bottom, TechniqueArt.Soft);

        if (bouton == null)
        {
            return;
        }

        var survol = bouton.IsHovered;
        // On hover the skin lifts by one pixel, and the label follows because it is centred on
        // this shifted rectangle.
        var bord = new Intersect.Client.Framework.GenericClasses.Rectangle(bouton.X, bouton.Y - (survol ? 1 : 0), bouton.Width, bouton.Height);
        TechniqueArt.Patch(renderer, survol ? "tech_bouton_survol.png" : "tech_bouton.png", bord, TechniqueArt.White, Marge);
        var libelle = Strings.MapItemWindow.LootButton.ToString().ToUpperInvariant();
        var libelleSize = TechniqueArt.Measure(renderer, TechniqueArt.Display, 14, libelle);
        TechniqueArt.Italic(renderer, TechniqueArt.Display, 14, libelle, bord.X + (bord.Width - libelleSize.X) / 2, bord.Y + (bord.Height - libelleSize.Y) / 2, Encre);
    }
}
