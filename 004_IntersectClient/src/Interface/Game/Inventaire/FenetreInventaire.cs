/*
 * Draws the appearance tab of the inventory window: a titles list and an ornaments list, each in
 * two columns, with a heading that counts unlocked entries, plus a hint line. Each draw rebuilds
 * both lists from the player's unlocked and active ids and clamps the stored scroll rows. For
 * every visible entry it registers a click area that sends an equip request and a tooltip factory,
 * and it records which unlocked entry is under the pointer. The wheel handler only shifts the
 * scroll row of the list under the pointer, and the next draw clamps it. SorteDe is a separate
 * helper that names an item's family.
 */
using System.Globalization;
using System.Linq;
using Intersect.Client.Entities;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Gwen.Renderer;
using Intersect.Client.Interface.Game.Techniques;
using Intersect.Client.Localization;
using Intersect.Client.Networking;
using Intersect.Framework.Core.GameObjects.Items;
using Intersect.Framework.Core.GameObjects.Ornaments;
using Intersect.Framework.Core.GameObjects.Titles;

namespace Intersect.Client.Interface.Game.Inventaire;

internal sealed partial class FenetreInventaire : FenetreCharte
{
    /// <summary>
    /// Row height and gap together give a 29-unit pitch between rows, which is used both to count
    /// visible rows and to place them.
    /// </summary>
    private const float HauteurParure = 26f;

    private const float EcartParure = 3f;

    /// <summary>
    /// Id of the unlocked title under the pointer during the latest draw, or null when no unlocked
    /// title is hovered.
    /// </summary>
    private Guid? _essaiTitre;

    private Guid? _essaiOrnement;

    /// <summary>
    /// First visible row, not entry index. DessinerParures clamps it on every draw and writes the
    /// result back here.
    /// </summary>
    private int _defilTitres;

    private int _defilOrnements;

    /// <summary>
    /// Kept from the last draw so that DefilerApparence can tell which list the wheel is over.
    /// </summary>
    private Rectangle _zoneTitres;

    private Rectangle _zoneOrnements;

    private void DessinerApparence(Base renderer, Player me)
    {
        // Cleared first so a hovered entry recorded by an earlier draw does not carry over once
        // the pointer leaves it.
        _essaiTitre = null;
        _essaiOrnement = null;

        var titres = Titres(me);
        // Both figures leave out the "none" entry that Titres puts at index 0. With five titles of
        // which two are unlocked, the heading reads "2 / 5".
        SousTitre(
            renderer,
            108f,
            Strings.Personnage.TitlesHeading,
            titres.Count(titre => titre.Debloque && titre.Id != Guid.Empty),
            titres.Count - 1
        );
        _zoneTitres = _d.R(PanneauX, 122f, PanneauLargeur, 236f);
        // Storing the return value keeps the scroll row within range after the list shrinks or the
        // wheel overshoots.
        _defilTitres = DessinerParures(renderer, _zoneTitres, titres, _defilTitres, titre: true);

        var ornements = Ornements(me);
        SousTitre(
            renderer,
            376f,
            Strings.Personnage.OrnamentsHeading,
            ornements.Count(ornement => ornement.Debloque && ornement.Id != Guid.Empty),
            ornements.Count - 1
        );
        _zoneOrnements = _d.R(PanneauX, 390f, PanneauLargeur, 88f);
        _defilOrnements = DessinerParures(renderer, _zoneOrnements, ornements, _defilOrnements, titre: false);

        TechniqueArt.TextMiddle(
            renderer,
            TechniqueArt.Body,
            Pt(12f),
            Strings.Personnage.TryHint,
            _d.X(PanneauX),
            _d.Y(510f),
            A(TechniqueArt.Dim)
        );
    }

    private void SousTitre(
        Base renderer,
        float centreY,
        string nom,
        int debloques,
        int total
    )
    {
        var y = _d.Y(centreY);
        TechniqueArt.Spaced(
            renderer,
            TechniqueArt.Label,
            Pt(11f),
            nom.ToUpperInvariant(),
            _d.X(PanneauX),
            y,
            _d.Em(.18f, 11f),
            A(TechniqueArt.Ki)
        );
        TechniqueArt.TextRight(
            renderer,
            TechniqueArt.Body,
            Pt(11f),
            debloques.ToString(CultureInfo.InvariantCulture) + " / " + total.ToString(CultureInfo.InvariantCulture),
            _d.X(PanneauX + PanneauLargeur),
            y,
            A(TechniqueArt.Dim)
        );
    }

    private int DessinerParures(
        Base renderer,
        Rectangle zone,
        List<Parure> parures,
        int defil,
        bool titre
    )
    {
        // Two entries per row, rounded up: seven entries give four rows, with the last row holding
        // one entry.
        var rangees = (parures.Count + 1) / 2;
        // Adding 3 lets the last row drop its trailing gap. If the height works out to 236, then
        // 239 / 29 gives 8 rows (8·26 + 7·3 = 229). At 88 it gives 3 rows. At least one row always
        // shows.
        var visibles = Math.Max(1, (int) ((zone.Height / _d.S + 3f) / (HauteurParure + EcartParure)));
        // With 20 entries (10 rows) and 8 visible rows, the scroll row stays within 0..2. When
        // every row fits, it is forced to 0.
        defil = Math.Clamp(defil, 0, Math.Max(0, rangees - visibles));
        var defile = rangees > visibles;
        // Each column's width: 6 is the gap between the columns, and 8 more is reserved for the
        // scrollbar when the list scrolls.
        var largeur = (PanneauLargeur - (defile ? 8f : 0f) - 6f) / 2f;
        var pointe = LocalMouse();
        var clip = TechniqueArt.BeginClip(renderer, zone);
        // Covers only the visible rows. For example, scroll row 2 with 8 visible rows covers
        // indices 4 up to min(Count, 20).
        for (var i = defil * 2; i < Math.Min(parures.Count, (defil + visibles) * 2); i++)
        {
            var parure = parures[i];
            var colonne = i % 2;
            // Row is relative to the first visible row. Index 5 at scroll row 2 lands in column 1
            // of row 0.
            var rangee = i / 2 - defil;
            var rect = new Rectangle(
                _d.X(PanneauX + colonne * (largeur + 6f)),
                zone.Y + _d.L(rangee * (HauteurParure + EcartParure)),
                _d.L(largeur),
                _d.L(HauteurParure)
            );
            // The prefix keeps title keys and ornament keys apart, so an id cannot match a hit
            // area in the other list.
            var cle = (titre ? "titre:" : "ornement:") + parure.Id;
            // The pointer must also lie inside the list zone, not just on the entry's key.
            var survol = Survolee && IsHot(cle) && zone.Contains(pointe.X, pointe.Y);
            // Locked entries still show as hovered but are never recorded as the entry to try on.
            if (survol && parure.Debloque)
            {
                if (titre)
                {
                    _essaiTitre = parure.Id;
                }
                else
                {
                    _essaiOrnement = parure.Id;
                }
            }

            DessinerParure(renderer, rect, parure, survol);
            var choix = parure;
            // Tout le panneau prend le clic, même là où le texte est tronqué. On n’attend pas le survol
            // du tick précédent : le premier clic doit porter l’ornement, pas seulement montrer sa bulle.
            AddHit(rect, cle, () => Porter(choix, titre));
            BulleSur(rect, cle, () => BulleParure(choix, titre));
        }

        TechniqueArt.EndClip(renderer, clip);

        if (defile)
        {
            var piste = new Rectangle(zone.Right - _d.L(3f), zone.Y, Math.Max(2, _d.L(3f)), zone.Height);
            TechniqueArt.Fill(renderer, piste, A(new Color(255, 10, 14, 24)));
            // The thumb's length is proportional to the visible share, with a minimum length. On a
            // 236-tall track with 8 of 10 rows visible, 236·8/10 gives 188.
            var hauteur = Math.Max(_d.L(16f), piste.Height * visibles / rangees);
            // The leftover travel (48 in that example) is split evenly across the scroll rows, so
            // scroll row 1 of 2 puts the thumb 24 down.
            var chemin = piste.Height - hauteur;
            TechniqueArt.Fill(
                renderer,
                new Rectangle(
                    piste.X,
                    piste.Y + chemin * defil / Math.Max(1, rangees - visibles),
                    piste.Width,
                    hauteur
                ),
                A(TechniqueArt.Line2)
            );
        }

        return defil;
    }

    private void DessinerParure(Base renderer, Rectangle rect, Parure parure, bool chaud)
    {
        TechniqueArt.Fill(renderer, rect, A(chaud ? new Color(235, 20, 27, 42) : new Color(153, 7, 10, 18)));
        // A gold border marks the worn entry. Otherwise the border is brighter while the entry is
        // hovered.
        TechniqueArt.Outline(
            renderer,
            rect,
            A(parure.Porte ? TechniqueArt.Gold : chaud ? TechniqueArt.Line2 : TechniqueArt.Line),
            1
        );

        var cy = rect.Y + rect.Height / 2;
        var sx = rect.X + _d.L(8f);
        var fin = rect.Right - _d.L(8f);
        // Locked entries get a padlock icon, and the name then starts after the icon plus a 6-unit
        // gap.
        if (!parure.Debloque)
        {
            var taille = _d.L(9f);
            var hauteur = _d.L(11f);
            Lisser(
                "inv_cadenas.png",
                new Rectangle(sx, cy - hauteur / 2, taille, hauteur),
                A(new Color(255, 59, 70, 96))
            );
            sx += taille + _d.L(6f);
        }

        // The worn badge takes precedence. A level badge shows only for a locked entry with a
        // level above 0, which never applies to titles because Titres passes 0.
        string? badge = parure.Porte
            ? Strings.Inventaire.Worn.ToString()
            : !parure.Debloque && parure.Niveau > 0
                ? Strings.Inventaire.LevelShortLower.ToString(parure.Niveau)
                : null;
        if (badge is not null)
        {
            var texte = badge.ToUpperInvariant();
            // The right edge for the name moves left by the badge width plus 6, so the name is cut
            // before it reaches the badge.
            fin -= TechniqueArt.SpacedRight(
                       renderer,
                       TechniqueArt.Label,
                       Pt(9f),
                       texte,
                       fin,
                       cy,
                       _d.Em(.12f, 9f),
                       A(parure.Porte ? TechniqueArt.Gold : TechniqueArt.Dim)
                   )
                   + _d.L(6f);
        }

        var couleur = parure.Debloque ? parure.Couleur : new Color(255, 77, 88, 115);
        // The name is wrapped to the width left over, and only its first line is drawn.
        var affichage = TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12.5f), parure.Nom, fin - sx, 1)
            .FirstOrDefault();
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12.5f), affichage, sx, cy, A(couleur));
    }

    private static void Porter(Parure parure, bool titre)
    {
        // Clicking a locked entry or the one already worn sends nothing. The worn marker moves
        // only after the player's active id changes, because the lists are rebuilt from it on
        // every draw.
        if (!parure.Debloque || parure.Porte)
        {
            return;
        }

        if (titre)
        {
            PacketSender.SendSetActiveTitle(parure.Id);
        }
        else
        {
            PacketSender.SendSetActiveOrnament(parure.Id);
        }
    }

    private void DefilerApparence(int delta)
    {
        var pointe = LocalMouse();
        if (_zoneTitres.Contains(pointe.X, pointe.Y))
        {
            // A positive delta moves up one row, whatever the delta's size. Only the lower bound
            // is enforced here, and the next draw clamps the upper bound.
            _defilTitres = Math.Max(0, _defilTitres - Math.Sign(delta));
        }
        else if (_zoneOrnements.Contains(pointe.X, pointe.Y))
        {
            _defilOrnements = Math.Max(0, _defilOrnements - Math.Sign(delta));
        }
    }

    /// <summary>Les titres connus, débloqués d’abord. L’entrée vide en tête signifie « aucun ».</summary>
    private static List<Parure> Titres(Player me)
    {
        // Unlocked titles come first, then titles sort by name ignoring case under the current
        // culture. A title without a colour uses the default title colour, and a blank description
        // becomes null.
        var titres = TitleDescriptor.Lookup.Values
            .OfType<TitleDescriptor>()
            .Select(
                titre => new Parure(
                    titre.Id,
                    titre.Name,
                    titre.Color ?? TitleDescriptor.DefaultColor,
                    string.IsNullOrWhiteSpace(titre.Description) ? null : titre.Description.Trim(),
                    Traduction.Contenu(titre.Folder?.Trim() ?? string.Empty),
                    me.TitleIds.Contains(titre.Id),
                    titre.Id == me.TitleId,
                    0
                )
            )
            .OrderByDescending(titre => titre.Debloque)
            .ThenBy(titre => titre.Nom, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        // The "none" entry is always unlocked and is marked worn when the player has no active
        // title.
        titres.Insert(
            0,
            new Parure(Guid.Empty, Strings.Titles.None, TechniqueArt.Soft, null, string.Empty, true, me.TitleId == Guid.Empty, 0)
        );
        return titres;
    }

    private static List<Parure> Ornements(Player me)
    {
        // Ornaments sort by unlocked first, then by unlock level, then by name. All of them share
        // the default text colour.
        var ornements = OrnamentDescriptor.Lookup.Values
            .OfType<OrnamentDescriptor>()
            .Select(
                ornement => new Parure(
                    ornement.Id,
                    ornement.Name,
                    TechniqueArt.Text,
                    string.IsNullOrWhiteSpace(ornement.Description) ? null : ornement.Description.Trim(),
                    Traduction.Contenu(ornement.Folder ?? string.Empty),
                    me.OrnamentIds.Contains(ornement.Id),
                    ornement.Id == me.OrnamentId,
                    ornement.UnlockLevel
                )
            )
            .OrderByDescending(ornement => ornement.Debloque)
            .ThenBy(ornement => ornement.Niveau)
            .ThenBy(ornement => ornement.Nom, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        ornements.Insert(
            0,
            new Parure(Guid.Empty, Strings.Ornaments.None, TechniqueArt.Text, null, string.Empty, true, me.OrnamentId == Guid.Empty, 0)
        );
        return ornements;
    }

    private void BulleSur(Rectangle rect, string cle, Func<Bulle> lire)
    {
        // Stores the factory rather than a built tooltip, so the tooltip's content is only
        // produced when the factory is called.
        _zonesBulles.Add((rect, cle, lire));
    }

    /// <summary>La famille de l’objet, dite à l’œil. Le slot donne seul le nom de la case.</summary>
    internal static string SorteDe(Intersect.Framework.Core.GameObjects.Items.ItemDescriptor objet) => objet.ItemType switch
    {
        Intersect.Framework.Core.GameObjects.Items.ItemType.Equipment =>
            objet.EquipmentSlot >= 0 &&
            objet.EquipmentSlot < Intersect.Options.Instance.Equipment.Slots.Count
                ? Traduction.Contenu(Intersect.Options.Instance.Equipment.Slots[objet.EquipmentSlot])
                : Strings.Personnage.CategoryEquipment.ToString(),
        Intersect.Framework.Core.GameObjects.Items.ItemType.Consumable => Strings.Personnage.TypeConsumable,
        Intersect.Framework.Core.GameObjects.Items.ItemType.Spell      => Strings.Personnage.TypeTechnique,
        Intersect.Framework.Core.GameObjects.Items.ItemType.Quest      => Strings.Personnage.TypeQuest,
        Intersect.Framework.Core.GameObjects.Items.ItemType.Bag        => Strings.Personnage.TypeBag,
        _ => Strings.Personnage.TypeResource,
    };
}
