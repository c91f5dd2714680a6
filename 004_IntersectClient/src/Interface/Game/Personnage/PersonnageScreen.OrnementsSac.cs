/*
 * Draws two tabs of a character screen, frame by frame: a personalisation tab with a scrolling
 * two-column grid of ornament cards, and a bag tab that filters and sorts the player's inventory.
 * Each drawing pass works out scaled rectangles through _d, paints them with TechniqueArt and
 * registers click zones with AddHit under string keys that IsHot checks for hover on later frames.
 * OnMouseWheeled moves the scroll offsets freely, and DessinerOrnements clamps _defilOrnements
 * again the next time it draws. BuildRecherche must run before PlacerRecherche or
 * DessinerChampRecherche touch _recherche, and the box's text, once normalised into _requete,
 * drives the bag filter.
 */
using Intersect.Client.Interface.Game.Techniques;

using Intersect.Client.Framework.Gwen.Control.EventArguments;

using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Gwen;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Renderer;
using Intersect.Client.Framework.Gwen.Skin;
using Intersect.Client.Interface.Menu;
using Intersect.Client.Networking;

using Intersect.Framework.Core.GameObjects.Items;
using Intersect.Framework.Core.GameObjects.Maps;
using Intersect.Framework.Core.GameObjects.NPCs;
using Intersect.Framework.Core.GameObjects.Ornaments;
using Intersect.Models;
namespace Intersect.Client.Interface.Game.Personnage;

public sealed partial class PersonnageScreen : CharteScreen
{
    // ====================================================================
    //  Onglet Personnalisation
    // ====================================================================

    private void DessinerOrnements(Framework.Gwen.Renderer.Base renderer, Entities.Player me, List<Choix> ornements)
    {
        Panel(renderer, _d.R(1128f, 96f, 440f, 774f));
        // The unlocked count leaves out the choice with an empty Id, and the total shown in the
        // heading is one less than the list size.
        var debloques = ornements.Count(choix => choix.Debloque && choix.Id != Guid.Empty);
        Heading(renderer, 1146f, 108f, 404f, Client.Localization.Strings.Personnage.OrnamentsHeading,
            Client.Localization.Strings.Personnage.UnlockedCount.ToString(debloques, ornements.Count - 1));
        _zoneOrnements = _d.R(1144f, 136f, 408f, 718f);
        var colonnes = 2;
        // Content height is in unscaled units: ceil(count / 2) rows of 102 (a 94-high card plus an
        // 8 gap), minus the last gap; for 7 ornaments that is 4 rows, 4 * 102 - 8 = 400.
        var hauteurContenu = ((ornements.Count + colonnes - 1) / colonnes) * 102f - 8f;
        // Dividing by _d.S brings the viewport height into the same unscaled units, so the maximum
        // scroll is the overflow and becomes 0 when everything fits.
        var maximum = MathF.Max(0f, hauteurContenu - _zoneOrnements.Height / _d.S);
        // The wheel handler moves the offset without bounds, so it is clamped here before any card
        // is placed.
        _defilOrnements = Math.Clamp(_defilOrnements, 0f, maximum);
        // Cards that are only partly scrolled into view are clipped to the list area; the previous
        // clip is restored after the loop.
        var precedent = TechniqueArt.BeginClip(renderer, _zoneOrnements);
        Choix? apercu = null;
        Framework.GenericClasses.Rectangle zoneApercu = new();
        for (var pos = 0; pos < ornements.Count; pos++)
        {
            var choix = ornements[pos];
            // Cards sit in columns 208 apart and rows 102 apart, shifted up by the scroll offset.
            var carte = _d.R(1144f + (pos % 2) * 208f, 136f + (pos / 2) * 102f - _defilOrnements, 200f, 94f);
            // A card entirely outside the viewport is neither drawn nor given a hit zone, so it
            // cannot be hovered or clicked.
            if (carte.Bottom < _zoneOrnements.Y || carte.Y > _zoneOrnements.Bottom)
            {
                continue;
            }
            var cle = $"ornement:{choix.Id}";
            // The pointer must also be inside the viewport, so the clipped-away part of a
            // half-visible card does not count as hover.
            var survole = _zoneOrnements.Contains(LocalMouse().X, LocalMouse().Y) && IsHot(cle);
            if (survole)
            {
                // The hovered ornament is recorded for trying on; nothing in this method clears it
                // when no card is hovered.
                _essaiOrnement = choix.Id;
                apercu = choix;
                zoneApercu = carte;
            }
            TechniqueArt.Fill(renderer, carte, A(survole ? new Color(235, 20, 27, 42) : new Color(160, 7, 10, 18)));
            var plaque = new Framework.GenericClasses.Rectangle(carte.X + 1, carte.Y + 1, carte.Width - 2, _d.L(64f));
            var clip = TechniqueArt.BeginClip(renderer, plaque);
            // The nameplate previews the player's own name and colour with this ornament; an empty
            // Id or an unknown descriptor draws the plate with no ornament.
            Entities.NamePlate.DrawInterface(new Entities.NamePlate.Content(
                null, TechniqueArt.White, null, null, me.Name, me.NamePlateColor(), null,
                choix.Id != Guid.Empty && DatabaseObject<OrnamentDescriptor>.TryGet(choix.Id, out var ornement) ? ornement : null
            ), renderer, plaque.X + plaque.Width / 2, plaque.Y + _d.L(50f), 0.8f * _d.S);
            // Locked ornaments get a dark veil over the preview, inside the plate clip.
            if (!choix.Debloque)
            {
                TechniqueArt.Fill(renderer, plaque, A(TechniqueArt.Black, 0.55f));
            }
            TechniqueArt.EndClip(renderer, clip);
            if (choix.Porte)
            {
                TechniqueArt.Outline(renderer, carte, A(TechniqueArt.Gold, 0.85f), Math.Max(1, _d.L(2f)));
                TechniqueArt.GlowRect(renderer, carte, A(TechniqueArt.Gold, 0.08f), false);
            }
            else
            {
                TechniqueArt.Outline(renderer, carte, A(survole ? TechniqueArt.Line2 : TechniqueArt.Line));
            }
            // Wrapping to at most one line and keeping the first line shortens long names to a
            // single line.
            var libelle = TechniqueArt.Wrap(renderer, TechniqueArt.Heavy, Pt(15f), choix.Nom, carte.Width - _d.L(16f), 1).FirstOrDefault();
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(15f), libelle, carte.X + _d.L(8f), carte.Bottom - _d.L(14f),
                A(choix.Debloque ? TechniqueArt.Text : TechniqueArt.Dim));
            DessinerBadge(renderer, choix, carte.Right - _d.L(6f), carte.Y + _d.L(15f));
            // A click only sends a request for an ornament that is unlocked and not already worn;
            // the closure keeps this frame's choix.
            AddHit(carte, cle, () =>
            {
                if (choix.Debloque && !choix.Porte)
                {
                    PacketSender.SendSetActiveOrnament(choix.Id);
                }
            });
        }
        TechniqueArt.EndClip(renderer, precedent);
        DessinerAscenseur(renderer, _zoneOrnements, _defilOrnements, maximum, hauteurContenu);
        // The bubble is drawn after the list clip ends, so it can spill past the grid, and only
        // when the hovered choice has a non-null Note.
        if (apercu is { Note: { } note } value)
        {
            DessinerBulle(renderer, value.Nom, note, zoneApercu);
        }
    }

    private void DessinerBulle(Framework.Gwen.Renderer.Base renderer, string titre, string texte, Framework.GenericClasses.Rectangle cible)
    {
        // The note wraps to at most three lines, 260 units wide.
        var lignes = TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12f), texte, _d.L(260f), 3);
        // The width is the wider of the title and the longest line, plus 20 of padding; the zero
        // branch avoids calling Max on an empty list.
        var largeur = Math.Max(TechniqueArt.Measure(renderer, TechniqueArt.Label, Pt(13f), titre).X,
            lignes.Count == 0 ? 0 : lignes.Max(ligne => TechniqueArt.Measure(renderer, TechniqueArt.Body, Pt(12f), ligne).X)) + _d.L(20f);
        // The height is 26 for the title, 16 per line and 6 of bottom margin; two lines give 26 +
        // 32 + 6 = 64 units.
        var hauteur = _d.L(26 + lignes.Count * 16 + 6);
        // The bubble is centred over the card but kept between design x 1132 and 1564, inside the
        // ornament panel.
        var x = Math.Clamp(cible.X + cible.Width / 2 - largeur / 2, _d.X(1132f), _d.X(1564f) - largeur);
        var zone = new Framework.GenericClasses.Rectangle(x, cible.Y - hauteur - _d.L(8f), largeur, hauteur);
        // If there is no room above the card below design y 100, the bubble flips to sit under the
        // card.
        if (zone.Y < _d.Y(100f))
        {
            zone.Y = cible.Bottom + _d.L(8f);
        }
        TechniqueArt.Fill(renderer, zone, A(new Color(245, 6, 8, 14)));
        TechniqueArt.Outline(renderer, zone, A(TechniqueArt.Line2));
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, Pt(13f), titre, zone.X + _d.L(10f), zone.Y + _d.L(15f), A(TechniqueArt.Text));
        for (var i = 0; i < lignes.Count; i++)
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12f), lignes[i], zone.X + _d.L(10f), zone.Y + _d.L(34 + i * 16), A(TechniqueArt.Soft));
        }
    }

    private void DessinerAscenseur(Framework.Gwen.Renderer.Base renderer, Framework.GenericClasses.Rectangle zone, float defil, float maximum, float contenu)
    {
        // No scrollbar is drawn when the content fits, which also keeps the later division by
        // maximum from being by zero.
        if (maximum <= 0f)
        {
            return;
        }
        var piste = new Framework.GenericClasses.Rectangle(zone.Right - _d.L(4f), zone.Y, Math.Max(2, _d.L(4f)), zone.Height);
        TechniqueArt.Fill(renderer, piste, A(new Color(255, 7, 10, 18)));
        // The thumb height is the track height times visible/content (both unscaled), with a floor
        // of 30; a viewport half the content height gives a thumb half the track.
        var hauteurBarre = Math.Max(_d.L(30f), (int)(piste.Height * (zone.Height / _d.S) / Math.Max(1f, contenu)));
        // The thumb moves through the free track in proportion to defil / maximum, so 0 puts it at
        // the top and maximum puts it at the bottom.
        var y = piste.Y + (int)((piste.Height - hauteurBarre) * (defil / maximum));
        TechniqueArt.Fill(renderer, new Framework.GenericClasses.Rectangle(piste.X, y, piste.Width, hauteurBarre), A(TechniqueArt.Line2));
    }

    /// <summary>
    /// Only the sign of delta counts: each notch scrolls titles by 62 or ornaments by one 102-unit
    /// row, and a positive delta scrolls up. Handled events return true, and anything else goes to
    /// the base handler.
    /// </summary>
    protected override bool OnMouseWheeled(int delta)
    {
        if (_onglet == Onglet.Personnalisation)
        {
            var pos = LocalMouse();
            if (_zoneTitres.Contains(pos.X, pos.Y))
            {
                _defilTitres -= Math.Sign(delta) * 62;
                return true;
            }
            if (_zoneOrnements.Contains(pos.X, pos.Y))
            {
                _defilOrnements -= Math.Sign(delta) * 102;
                return true;
            }
        }
        return base.OnMouseWheeled(delta);
    }

    // ====================================================================
    //  Onglet Sac
    // ====================================================================

    private void BuildRecherche()
    {
        // The box draws no background because DessinerChampRecherche paints the field frame behind
        // it.
        _recherche = new TextBox(this, "Recherche")
        {
            Font = TechniqueArt.Body,
            FontSize = 11,
            ShouldDrawBackground = false,
            MaximumLength = 32,
        };
        _recherche.SetTextColor(TechniqueArt.Text, ComponentState.Normal);
        // Every edit refreshes the normalised query that DessinerSac compares against normalised
        // item names.
        _recherche.TextChanged += (_, _) => _requete = Normaliser(_recherche.Text);
        Interface.FocusComponents.Add(_recherche);
    }

    private void PlacerRecherche()
    {
        var zone = _d.R(582f, 138f, 380f, 30f);
        // The font size and bounds are only assigned when they differ, so an unchanged layout is
        // not re-applied every frame.
        if (_recherche.FontSize != Pt(14f))
        {
            _recherche.FontSize = Pt(14f);
        }
        if (_recherche.X != zone.X || _recherche.Y != zone.Y || _recherche.Width != zone.Width || _recherche.Height != zone.Height)
        {
            _recherche.SetBounds(zone.X, zone.Y, zone.Width, zone.Height);
        }
    }

    /// <summary>
    /// Any item type not listed falls into Ressources.
    /// </summary>
    private static Categorie CategorieDe(ItemDescriptor objet) => objet.ItemType switch
    {
        ItemType.Equipment => Categorie.Equipement,
        ItemType.Consumable => Categorie.Consommables,
        ItemType.Spell => Categorie.Techniques,
        ItemType.Quest => Categorie.Quete,
        ItemType.Bag => Categorie.Sacs,
        _ => Categorie.Ressources,
    };

    /// <summary>
    /// The first registered zone containing the point wins; null means no bag slot is under it.
    /// </summary>
    private int? CaseSacSous(Point local)
    {
        foreach (var (zone, index) in _cases)
        {
            if (zone.Contains(local.X, local.Y))
            {
                return index;
            }
        }
        return null;
    }

    /// <summary>
    /// Same lookup as CaseSacSous but over the shortcut slots, returning their rank.
    /// </summary>
    private int? RaccourciSous(Point local)
    {
        foreach (var (zone, rang) in _casesRaccourcis)
        {
            if (zone.Contains(local.X, local.Y))
            {
                return rang;
            }
        }
        return null;
    }

    private void DessinerSac(Framework.Gwen.Renderer.Base renderer, Entities.Player me, long now)
    {
        _zoneSac = _d.R(540f, 96f, 568f, 774f);
        Panel(renderer, _zoneSac);
        // Slots are split up: empty slots or unknown item ids count as free, known items count as
        // entries unless the slot is equipped, and equipped slots are dropped from the bag view.
        var entrees = new List<(int Index, ItemDescriptor Objet, int Quantite)>();
        var libres = new List<int>();
        for (var i = 0; i < me.Inventory.Length; i++)
        {
            var objet = me.Inventory[i];
            if (objet == null || !DatabaseObject<ItemDescriptor>.TryGet(objet.ItemId, out var descripteur))
            {
                libres.Add(i);
            }
            else if (!me.MyEquipment.Contains(i))
            {
                entrees.Add((i, descripteur, objet.Quantity));
            }
        }
        // The category filter is skipped for Tout, and the name filter is skipped for an empty
        // query.
        var triees = entrees
            .Where(entree => _categorie == Categorie.Tout || CategorieDe(entree.Objet) == _categorie)
            .Where(entree => _requete.Length == 0 || Normaliser(entree.Objet.Name).Contains(_requete))
            .ToList();
        // Value multiplies as long so price times quantity cannot overflow int. The LINQ orderings
        // are stable, so ties keep slot order.
        IEnumerable<(int Index, ItemDescriptor Objet, int Quantite)> ordonnees = _tri switch
        {
            Tri.Rarete => triees.OrderByDescending(entree => JetDObjet.Rarete(entree.Objet, ProprietesDe(me, entree.Index))),
            Tri.Nom => triees.OrderBy(entree => Normaliser(entree.Objet.Name)),
            Tri.Type => triees.OrderBy(entree => entree.Objet.ItemType).ThenBy(entree => Normaliser(entree.Objet.Name)),
            Tri.Quantite => triees.OrderByDescending(entree => entree.Quantite),
            Tri.Valeur => triees.OrderByDescending(entree => (long)entree.Objet.Price * entree.Quantite),
            _ => triees,
        };
        var affichees = ordonnees.Select(entree => entree.Index).ToList();
        // Free slots are only shown when nothing is filtered, capped so items plus free slots stay
        // within CapaciteDuSac; a capacity of 30 with 12 items allows 18.
        if (_categorie == Categorie.Tout && _requete.Length == 0)
        {
            affichees.AddRange(libres.Take(Math.Max(0, Entities.Player.CapaciteDuSac - entrees.Count)));
        }
        // The heading shows a plain count when unfiltered and "matches of total" otherwise.
        var compte = _categorie == Categorie.Tout && _requete.Length == 0
            ? Client.Localization.Strings.Personnage.BagCount.ToString(entrees.Count)
            : Client.Localization.Strings.Personnage.BagFiltered.ToString(triees.Count, entrees.Count);
        Heading(renderer, 558f, 108f, 532f, Client.Localization.Strings.Personnage.BagHeading, compte);
        DessinerChampRecherche(renderer);
        DessinerTri(renderer);
        DessinerCategories(renderer, entrees);
        DessinerGrille(renderer, me, affichees, now);
        DessinerPiedSac(renderer, me);
    }

    private void DessinerChampRecherche(Framework.Gwen.Renderer.Base renderer)
    {
        var zone = _d.R(GrilleX, 136f, 412f, 34f);
        TechniqueArt.Fill(renderer, zone, A(new Color(255, 7, 10, 18)));
        TechniqueArt.Outline(renderer, zone, A(_recherche.HasFocus ? TechniqueArt.Ki : TechniqueArt.Line2));
        var cote = _d.L(14f);
        TechniqueArt.Image(renderer, "inv_loupe.png", new Framework.GenericClasses.Rectangle(zone.X + _d.L(10f), zone.Y + (zone.Height - cote) / 2, cote, cote), A(TechniqueArt.Soft));
        // The placeholder only shows while the box is empty and unfocused, so it never overlaps
        // typed text.
        if (string.IsNullOrEmpty(_recherche.Text) && !_recherche.HasFocus)
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(14f), Client.Localization.Strings.Personnage.Search, _d.X(584f), zone.Y + zone.Height / 2, A(TechniqueArt.Dim));
        }
    }

    private void DessinerTri(Framework.Gwen.Renderer.Base renderer)
    {
        var zone = _d.R(976f, 136f, 116f, 34f);
        var survole = IsHot("tri");
        TechniqueArt.Fill(renderer, zone, A(new Color(255, 7, 10, 18)));
        TechniqueArt.Outline(renderer, zone, A(survole ? TechniqueArt.Ki : TechniqueArt.Line2));
        var libelle = (string)(_tri switch
        {
            Tri.Rarete => Client.Localization.Strings.Personnage.SortRarity,
            Tri.Nom => Client.Localization.Strings.Personnage.SortName,
            Tri.Type => Client.Localization.Strings.Personnage.SortType,
            Tri.Quantite => Client.Localization.Strings.Personnage.SortQuantity,
            Tri.Valeur => Client.Localization.Strings.Personnage.SortValue,
            _ => Client.Localization.Strings.Personnage.SortNone,
        });
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, Pt(13f), libelle, zone.X + _d.L(10f), zone.Y + zone.Height / 2, A(TechniqueArt.Text));
        TechniqueArt.TextRight(renderer, TechniqueArt.Label, Pt(12f), "↓", zone.Right - _d.L(10f), zone.Y + zone.Height / 2, A(TechniqueArt.Soft));
        // Each click moves to the next integer value of Tri, wrapping to 0 after the last of the
        // enum's values.
        AddHit(zone, "tri", () => _tri = (Tri)(((int)_tri + 1) % Enum.GetValues<Tri>().Length));
    }
}
