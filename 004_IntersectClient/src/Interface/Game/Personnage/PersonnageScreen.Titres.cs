/*
 * Draws part of the character sheet: the action buttons under an item card, the name-plate
 * preview, the worn-plate summary and the scrolling titles column. Titres and Ornements turn the
 * descriptor lookups into Choix lists, each led by a "none" entry. The drawing methods read these
 * lists and register click regions through AddHit, and clicks send packets. Hovering a visible
 * title row writes _essaiTitre, which PlaqueEssayee and DessinerPlaquePortee read to preview that
 * title. DessinerTitres stores _zoneTitres and clamps _defilTitres before any row is drawn,
 * because DessinerTitre tests the mouse against that stored zone.
 */
using Intersect.Client.Entities;
using Intersect.Client.Framework.Gwen;
using Intersect.Client.Framework.Gwen.Renderer;
using Intersect.Client.Interface.Game.Techniques;
using Intersect.Client.Localization;
using Intersect.Client.Networking;
using Intersect.Framework.Core.GameObjects.Items;
using Intersect.Framework.Core.GameObjects.Ornaments;
using Intersect.Framework.Core.GameObjects.Titles;
using Intersect.Models;

namespace Intersect.Client.Interface.Game.Personnage;

/// <summary>
/// Le dossier du personnage.
/// </summary>
public sealed partial class PersonnageScreen : CharteScreen
{
    // --- l'action portée par la fiche : utiliser ou ranger, puis jeter — le geste destructeur à
    // l'écart. Le bouton d'action est éteint quand il n'a pas d'effet : affiché mais sans
    // comportement.
    private void DessinerActions(Framework.Gwen.Renderer.Base renderer, Player me, ItemDescriptor objet,
        int caseSac, int emplacement)
    {
        // A non-negative emplacement means the card shows an equipped slot, so the main action is
        // always unequip; otherwise the label depends on the item type, and any type not listed
        // yields null and no main button.
        var emplacementEquipement = emplacement >= 0;
        var principal = emplacementEquipement
            ? Strings.Personnage.ActionUnequip.ToString()
            : objet.ItemType switch
            {
                ItemType.Equipment => Strings.Personnage.ActionEquip.ToString(),
                ItemType.Consumable or ItemType.Enchant => Strings.Personnage.ActionUse.ToString(),
                ItemType.Bag => Strings.Personnage.ActionOpen.ToString(),
                ItemType.Quest => Strings.Personnage.TypeQuest.ToString(),
                _ => null,
            };
        // Quest items get a label but no action, so their button is drawn in its disabled state.
        Action? action = null;
        if (emplacementEquipement)
        {
            action = () => PacketSender.SendUnequipItem(emplacement);
        }
        else if (principal is not null && objet.ItemType is not ItemType.Quest)
        {
            // The lambda captures caseSac, so the click uses the bag slot the card was drawn for.
            action = () => me.TryUseItem(caseSac);
        }

        // Only bag items with a valid slot and CanDrop get a drop button; equipped items never do.
        var jetable = !emplacementEquipement && caseSac >= 0 && objet.CanDrop;
        // The drop width is 120 when a main button shares the row, the full sheet width when the
        // drop button stands alone, and 0 when there is none.
        var larg = jetable && principal != null ? 120f : jetable ? FicheLargeur : 0f;

        if (principal is not null)
        {
            // The main button gives up the drop width plus a 10 gap, so it is FicheLargeur − 130
            // wide when both buttons are shown.
            var bouton = _d.R(FicheX, ActionsY, FicheLargeur - (larg > 0 ? larg + 10f : 0f), 48f);
            var actionnable = action is not null;
            // Hover is ignored on a disabled button, so it never shows the hover texture or the
            // stronger glow.
            var survol = actionnable && IsHot("fiche:agir");
            if (actionnable)
            {
                // The glow rectangle extends 16 scaled units past each side of the button; its
                // alpha is 0.7 on hover and 0.35 otherwise.
                TechniqueArt.GlowRect(
                    renderer,
                    new Framework.GenericClasses.Rectangle(
                        bouton.X - _d.L(16),
                        bouton.Y - _d.L(16),
                        bouton.Width + _d.L(32),
                        bouton.Height + _d.L(32)
                    ),
                    A(new Color(255, 255, 170, 60), survol ? 0.7f : 0.35f),
                    false,
                    "tech_lueur.png"
                );
            }

            // The texture is picked by state (disabled, hovered, normal) and stretched as a patch
            // with a 14-unit border.
            TechniqueArt.Patch(
                renderer,
                !actionnable ? "tech_bouton_eteint.png" : survol ? "tech_bouton_survol.png" : "tech_bouton.png",
                bouton,
                A(TechniqueArt.White),
                14
            );
            var libelle = principal.ToUpperInvariant();
            // The label is measured so it can be centred on both axes within the button.
            var mesure = TechniqueArt.Measure(renderer, TechniqueArt.Display, Pt(20), libelle);
            TechniqueArt.Italic(
                renderer,
                TechniqueArt.Display,
                Pt(20),
                libelle,
                bouton.X + (bouton.Width - mesure.X) / 2,
                bouton.Y + (bouton.Height - mesure.Y) / 2,
                A(actionnable ? new Color(255, 20, 10, 2) : TechniqueArt.Dim)
            );
            // A disabled button registers no hit region, so clicks on it do nothing.
            if (action is not null)
            {
                AddHit(bouton, "fiche:agir", action);
            }
        }

        if (larg > 0)
        {
            // The drop button is anchored to the right edge of the sheet and sits on the same row
            // as the main button.
            var jet = _d.R(FicheX + FicheLargeur - larg, ActionsY, larg, 48f);
            var survolJet = IsHot("fiche:jeter");
            TechniqueArt.FillVertical(renderer, jet, A(new Color(255, 28, 36, 54)), A(new Color(255, 18, 24, 40)));
            TechniqueArt.Outline(renderer, jet, A(survolJet ? TechniqueArt.Red : TechniqueArt.Line2), 1);
            TechniqueArt.SpacedCenter(
                renderer,
                TechniqueArt.Heavy,
                Pt(18),
                Strings.Personnage.ActionDrop.ToString().ToUpperInvariant(),
                jet.X + jet.Width / 2,
                jet.Y + jet.Height / 2,
                _d.Em(0.08f, 18),
                A(survolJet ? TechniqueArt.White : TechniqueArt.Soft)
            );
            // Dropping goes through the player with the bag slot, not through a direct packet.
            AddHit(jet, "fiche:jeter", () => me.TryDropItem(caseSac));
        }
    }

    // --- les catalogues : un titre non acquis reste affiché, grisé, avec les autres.
    private static List<Choix> Titres(Player me)
    {
        // The first entry uses Guid.Empty to mean "no title". It is always unlocked and counts as
        // worn when the player has no title, and it stays first because the sort below only orders
        // the entries added after it.
        var liste = new List<Choix>
        {
            new(
                Guid.Empty,
                Strings.Titles.None,
                TitleDescriptor.DefaultColor,
                null,
                string.Empty,
                true,
                me.TitleId == Guid.Empty,
                null,
                0
            ),
        };

        // OfType keeps only the TitleDescriptor values from the lookup.
        var titres = TitleDescriptor.Lookup.Values.OfType<TitleDescriptor>().ToList();
        // Les dossiers gardent l'ordre de leur première apparition dans le catalogue.
        var ordreDossiers = titres.Select(titre => Traduction.Contenu(titre.Folder?.Trim() ?? string.Empty)).Distinct().ToList();
        // Order is folderless titles first (key −1), then folders by first appearance, then
        // unlocked before locked, then name. If folders appear as "B", "A", "B", all B titles sort
        // before A. Titles pass no style and level 0, so their badge never shows a level.
        liste.AddRange(
            titres.Select(titre => new Choix(
                    titre.Id,
                    titre.Name,
                    titre.Color ?? TitleDescriptor.DefaultColor,
                    string.IsNullOrWhiteSpace(titre.Description) ? null : titre.Description,
                    Traduction.Contenu(titre.Folder?.Trim() ?? string.Empty),
                    me.TitleIds.Contains(titre.Id),
                    titre.Id == me.TitleId,
                    null,
                    0
                ))
                .OrderBy(choix => choix.Dossier.Length == 0 ? -1 : ordreDossiers.IndexOf(choix.Dossier))
                .ThenByDescending(choix => choix.Debloque)
                .ThenBy(choix => choix.Nom, StringComparer.CurrentCultureIgnoreCase)
        );
        return liste;
    }

    /// <summary>
    /// Ornaments are not grouped by folder, and the folder name is translated without trimming.
    /// They sort unlocked first, then by ascending UnlockLevel, then by name, and they carry the
    /// style and unlock level that titles leave empty.
    /// </summary>
    private static List<Choix> Ornements(Player me)
    {
        var liste = new List<Choix>
        {
            new(
                Guid.Empty,
                Strings.Ornaments.None,
                TechniqueArt.Text,
                null,
                string.Empty,
                true,
                me.OrnamentId == Guid.Empty,
                null,
                0
            ),
        };
        liste.AddRange(
            OrnamentDescriptor.Lookup.Values.OfType<OrnamentDescriptor>()
                .Select(ornement => new Choix(
                    ornement.Id,
                    ornement.Name,
                    TechniqueArt.Text,
                    string.IsNullOrWhiteSpace(ornement.Description) ? null : ornement.Description,
                    Traduction.Contenu(ornement.Folder ?? string.Empty),
                    me.OrnamentIds.Contains(ornement.Id),
                    ornement.Id == me.OrnamentId,
                    ornement.Style,
                    ornement.UnlockLevel
                ))
                .OrderByDescending(choix => choix.Debloque)
                .ThenBy(choix => choix.Niveau)
                .ThenBy(choix => choix.Nom, StringComparer.CurrentCultureIgnoreCase)
        );
        return liste;
    }

    /// <summary>La plaque telle qu'elle se porte, essai compris.</summary>
    private NamePlate.Content PlaqueEssayee(Player me)
    {
        // A null try field means nothing is being tried, so the worn title is used; trying
        // Guid.Empty or an id missing from the lookup previews the plate with no title.
        var titre = _essaiTitre is { } idTitre
            ? idTitre == Guid.Empty || !TitleDescriptor.TryGet(idTitre, out var t) ? null : t
            : me.Title;
        var ornement = _essaiOrnement is { } idOrnement
            ? idOrnement == Guid.Empty || !OrnamentDescriptor.TryGet(idOrnement, out var o) ? null : o
            : me.Ornament;
        // The base plate content is copied with only Title and Ornament replaced, so every other
        // plate field stays as the player has it.
        return NamePlate.ContentOf(me, me.NamePlateColor()) with { Title = titre, Ornament = ornement };
    }

    // La plaque posée au-dessus du sol de la scène, sans monter plus haut que 236.
    private void DessinerPlaque(Framework.Gwen.Renderer.Base renderer, Player me)
    {
        // The pixel size is 6 × scale, rounded, but never below 1. At a scale of 0.05 it rounds to
        // 0 and is raised to 1.
        var taille = System.Math.Max(1, (int)MathF.Round(6 * _d.S));
        // This places the plate's top (body height + 6) pixel rows above the scene floor, with a
        // 2-pixel gap.
        var plaquePos = (int)_d.Y(SceneSol) - 2 - (me.NamePlateBodyHeight + 6) * taille;
        // Plate drawing is clipped to the scene frame, and the clip must be closed with EndClip
        // using the returned value.
        var cadrePlaque = Techniques.TechniqueArt.BeginClip(renderer, _d.R(34, 134, 484, 528));
        NamePlate.DrawInterface(
            PlaqueEssayee(me),
            renderer,
            _d.X(SceneCentreX),
            System.Math.Max(_d.Y(236), plaquePos),
            1.15f * _d.S
        );
        Techniques.TechniqueArt.EndClip(renderer, cadrePlaque);
    }

    // --- les lignes de la plaque portée, puis l'état de l'essai en clair
    private void DessinerPlaquePortee(
        Framework.Gwen.Renderer.Base renderer,
        Player me,
        List<Choix> titres,
        List<Choix> ornements
    )
    {
        Panel(renderer, _d.R(32, 680, 488, 190));
        Heading(renderer, 50, 692, 452, Strings.Personnage.PlateHeading, Strings.Personnage.PlateDetail);

        // When no entry is marked worn, FirstOrDefault returns the default value, whose null name
        // falls back to "none" and whose empty Id selects the soft colour.
        var titre = titres.FirstOrDefault(choix => choix.Porte);
        var ornement = ornements.FirstOrDefault(choix => choix.Porte);
        (string Libelle, string Valeur, Color Couleur)[] lignes =
        [
            (Strings.Personnage.PlateTitle, titre.Nom ?? Strings.Titles.None, titre.Id == Guid.Empty ? TechniqueArt.Soft : titre.Couleur),
            (
                Strings.Personnage.PlateOrnament,
                ornement.Nom ?? Strings.Ornaments.None,
                ornement.Id == Guid.Empty ? TechniqueArt.Soft : TechniqueArt.Text
            ),
        ];
        for (var i = 0; i < lignes.Length; i++)
        {
            var (libelle, valeur, couleur) = lignes[i];
            // The two rows start at 722 and are spaced 46 canvas units apart, each 38 tall.
            var rang = _d.R(50, 722 + i * 46, 452, 38);
            TechniqueArt.Fill(renderer, rang, A(new Color(155, 7, 10, 18)));
            TechniqueArt.Outline(renderer, rang, A(TechniqueArt.Line), 1);
            var centre = rang.Y + rang.Height / 2;
            TechniqueArt.TextMiddle(
                renderer,
                TechniqueArt.Body,
                Pt(13),
                libelle,
                rang.X + _d.L(10),
                centre,
                A(TechniqueArt.Soft)
            );
            TechniqueArt.TextRight(
                renderer,
                TechniqueArt.Heavy,
                Pt(18),
                valeur,
                rang.Right - _d.L(10),
                centre,
                A(couleur)
            );
        }

        // L'indice quand rien n'est essayé, sinon l'état du choix essayé : débloqué ou non.
        var essayee = _essaiTitre is { } idTitre
            ? titres.FirstOrDefault(choix => choix.Id == idTitre)
            : _essaiOrnement is { } idOrnement
                ? ornements.FirstOrDefault(choix => choix.Id == idOrnement)
                : default;
        // A tried id that is not in the list yields the default entry with a null name, so the
        // general hint is shown; a tried title takes precedence over a tried ornament.
        var aide = essayee.Nom == null ? Strings.Personnage.TryHint.ToString()
            : essayee.Debloque ? Strings.Personnage.TryUnlocked.ToString(essayee.Nom)
            : Strings.Personnage.TryLocked.ToString(essayee.Nom);
        TechniqueArt.TextMiddle(
            renderer,
            TechniqueArt.Body,
            Pt(12),
            aide,
            _d.X(50),
            _d.Y(832),
            A(TechniqueArt.Gold)
        );
    }

    // --- la colonne des titres : un en-tête par dossier, les rangées défilent sous le cadre.
    private void DessinerTitres(Framework.Gwen.Renderer.Base renderer, List<Choix> titres)
    {
        Panel(renderer, _d.R(540, 96, 568, 774));
        // The unlocked count and the total (Count − 1) both leave out the "none" entry.
        var debloques = titres.Count(choix => choix.Debloque && choix.Id != Guid.Empty);
        Heading(
            renderer,
            558,
            108,
            532,
            Strings.Personnage.TitlesHeading,
            Strings.Personnage.UnlockedCount.ToString(debloques, titres.Count - 1)
        );
        // The visible zone is kept in a field so DessinerTitre can test hover against it.
        _zoneTitres = _d.R(GrilleX, 136, 536, 718);

        // This first pass only measures content height: 28 per folder header plus TailleCase per
        // row. The "none" entry's empty folder differs from the initial null, so it opens a header
        // too.
        var hauteur = 0f;
        string? dossier = null;
        foreach (var choix in titres)
        {
            if (choix.Dossier != dossier)
            {
                dossier = choix.Dossier;
                hauteur += 28f;
            }

            hauteur += TailleCase;
        }

        // Le défilement se calcule en pixels de canevas, hauteur au zoom comprise.
        var max = System.Math.Max(0f, hauteur - _zoneTitres.Height / _d.S);
        // Clamping keeps the scroll offset valid after the list shrinks or the zoom changes. For
        // example, with 1000 units of content and a 718-pixel zone at scale 1, max is 282.
        _defilTitres = System.Math.Clamp(_defilTitres, 0f, max);

        var zoneTitres = TechniqueArt.BeginClip(renderer, _zoneTitres);
        // Rows are laid out in canvas units from the column top at 136, shifted up by the scroll
        // offset.
        var y = 136f - _defilTitres;
        dossier = null;
        foreach (var choix in titres)
        {
            if (choix.Dossier != dossier)
            {
                dossier = choix.Dossier;
                // The empty folder gets the localised "no folder" label.
                var entete = (dossier.Length == 0 ? Strings.Personnage.NoFolder.ToString() : dossier).ToUpperInvariant();
                // The width returned by the spaced text sets where the hairline after the header
                // starts; the line runs to x 1082.
                var largeur = TechniqueArt.Spaced(
                    renderer,
                    TechniqueArt.Label,
                    Pt(12),
                    entete,
                    _d.X(560),
                    _d.Y(y + 16),
                    _d.Em(0.22f, 12),
                    A(TechniqueArt.Dim)
                );
                TechniqueArt.Fill(
                    renderer,
                    new Framework.GenericClasses.Rectangle(
                        _d.X(560) + largeur + _d.L(10),
                        _d.Y(y + 16),
                        _d.X(1082) - _d.X(560) - largeur - _d.L(10),
                        1
                    ),
                    A(TechniqueArt.White, 0.07f)
                );
                y += 28f;
            }

            // Rows that fall entirely outside the visible band are skipped; 58 is the row height.
            if (y + 58f >= 136f && y <= 136f + _zoneTitres.Height / _d.S)
            {
                // Passing whether a scrollbar exists lets the row narrow itself to leave room for
                // it.
                DessinerTitre(renderer, choix, y, max > 0f);
            }

            y += TailleCase;
        }

        TechniqueArt.EndClip(renderer, zoneTitres);
        // The scrollbar gets the full measured height and the clamped offset.
        DessinerAscenseur(renderer, _zoneTitres, _defilTitres, max, hauteur);
    }

    private void DessinerTitre(Framework.Gwen.Renderer.Base renderer, Choix choix, float y, bool ascenseur)
    {
        // The row is 10 units narrower when a scrollbar is shown.
        var zone = _d.R(GrilleX, y, ascenseur ? 526 : 536, 58f);
        // The id is unique per title and is used both for hover lookup and for the hit region.
        var idCarte = $"titre:{choix.Id}";
        // Le survol n'essaie que ce qui est visible dans la colonne.
        var souris = LocalMouse();
        // The zone test stops rows clipped out of view from setting the tried title.
        var survol = _zoneTitres.Contains(souris.X, souris.Y) && IsHot(idCarte);
        if (survol)
        {
            _essaiTitre = choix.Id;
        }

        // Le titre porté est marqué en or, avec un filet sur sa gauche.
        if (choix.Porte)
        {
            TechniqueArt.FillHorizontal(
                renderer,
                zone,
                A(TechniqueArt.Gold, 0.12f),
                A(new Color(160, 7, 10, 18)),
                A(new Color(160, 7, 10, 18))
            );
            TechniqueArt.Outline(renderer, zone, A(TechniqueArt.Gold, 0.7f), 1);
            TechniqueArt.Fill(
                renderer,
                new Framework.GenericClasses.Rectangle(zone.X, zone.Y, System.Math.Max(2, _d.L(3)), zone.Height),
                A(TechniqueArt.Gold)
            );
        }
        else
        {
            TechniqueArt.Fill(
                renderer,
                zone,
                A(survol ? new Color(235, 20, 27, 42) : new Color(160, 7, 10, 18))
            );
            TechniqueArt.Outline(renderer, zone, A(survol ? TechniqueArt.Line2 : TechniqueArt.Line), 1);
        }

        var left = zone.X + _d.L(12);
        // Locked titles are drawn dimmed instead of in their own colour.
        var couleur = choix.Debloque ? choix.Couleur : TechniqueArt.Dim;
        if (choix.Note is not null)
        {
            // Le titre et le conseil en deux lignes nettes, le conseil adouci.
            TechniqueArt.TextMiddle(
                renderer,
                TechniqueArt.Heavy,
                Pt(18),
                choix.Nom,
                left,
                zone.Y + _d.L(20),
                A(couleur)
            );
            // Le conseil s'arrête avant le badge.
            var portee = zone.Width - _d.L(choix.Debloque ? 28 : 150);
            // The note is cut to a single wrapped line, and only that first line is drawn.
            var note = TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12), choix.Note, portee, 1).FirstOrDefault();
            TechniqueArt.TextMiddle(
                renderer,
                TechniqueArt.Body,
                Pt(12),
                note,
                left,
                zone.Y + _d.L(41),
                A(TechniqueArt.Dim)
            );
        }
        else
        {
            TechniqueArt.TextMiddle(
                renderer,
                TechniqueArt.Heavy,
                Pt(18),
                choix.Nom,
                left,
                zone.Y + zone.Height / 2,
                A(couleur)
            );
        }

        // Le badge ferme la rangée à droite : il dit pourquoi un titre n'est pas porté, à
        // la place même où l'état prend celle du porté.
        DessinerBadge(
            renderer,
            choix,
            zone.Right - _d.L(12),
            zone.Y + zone.Height / 2
        );

        // A click only sends the request for an unlocked title that is not already worn; any other
        // click does nothing.
        AddHit(
            zone,
            idCarte,
            () =>
            {
                if (choix.Debloque && !choix.Porte)
                {
                    PacketSender.SendSetActiveTitle(choix.Id);
                }
            }
        );
    }

    /// <summary>
    /// Le badge ferme la rangée du titre : il dit pourquoi un titre n'est pas porté, à la place
    /// même où l'état prend celle du porté.
    /// </summary>
    private void DessinerBadge(Framework.Gwen.Renderer.Base renderer, Choix choix, int droite, int centre)
    {
        // Worn rows show the worn badge and unlocked rows show none. Locked rows show the required
        // level when Niveau > 0, otherwise the plain locked badge.
        string? libelle = choix.Porte
            ? Strings.Personnage.BadgeWorn.ToString()
            : choix.Debloque ? null
            : choix.Niveau > 0 ? Strings.Personnage.BadgeLevel.ToString(choix.Niveau)
            : Strings.Personnage.BadgeLocked.ToString();

        if (libelle is null)
        {
            return;
        }

        libelle = libelle.ToUpperInvariant();
        var tEm = _d.Em(0.14f, 12);
        // The badge width is the spaced text width plus 16, which leaves 8 units of padding on
        // each side.
        var largeur = TechniqueArt.SpacedWidth(
                renderer,
                TechniqueArt.Label,
                Pt(12),
                libelle,
                tEm
            ) + _d.L(16);
        // The badge ends at droite and is 18 units tall, centred vertically on centre.
        var encart = new Framework.GenericClasses.Rectangle(droite - largeur, centre - _d.L(9), largeur, _d.L(18));
        // The worn badge is gold with dark text; every other badge uses a dark plate with dim
        // text.
        if (choix.Porte)
        {
            TechniqueArt.Patch(renderer, "tech_biais4.png", encart, A(TechniqueArt.Gold), 5);
            TechniqueArt.Spaced(
                renderer,
                TechniqueArt.Label,
                Pt(12),
                libelle,
                encart.X + _d.L(8),
                centre,
                tEm,
                A(new Color(255, 26, 18, 6))
            );
        }
        else
        {
            TechniqueArt.Patch(renderer, "tech_biais4.png", encart, A(new Color(235, 22, 29, 46)), 5);
            TechniqueArt.Spaced(
                renderer,
                TechniqueArt.Label,
                Pt(12),
                libelle,
                encart.X + _d.L(8),
                centre,
                tEm,
                A(TechniqueArt.Dim)
            );
        }
    }
}
