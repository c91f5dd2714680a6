/*
 * Draws the bag side of the character screen and handles its pointer gestures: category tabs with
 * counts, a 56-cell bag grid, the carried-load bar, the hotbar row, the drag ghost, and the
 * left-hand scene whose contents depend on the active tab. Each drawing pass records cell
 * rectangles in _cases and _casesRaccourcis and registers click areas through AddHit, whose
 * callbacks change selection or category or bind hotbar slots. A gesture runs CommencerAppui on
 * press, SuivreAppui on move and Lacher on release. These share _appuiSac, _appuiEmplacement,
 * _appuiPosition and _glisse, which AnnulerGlisser resets to -1, -1 and false. Lacher turns the
 * release point into a hotbar binding, a swap, an equip or an unequip.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Intersect.Client.Entities;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.Gwen.Renderer;
using Intersect.Client.Localization;
using Intersect.Client.General;
using Intersect.Client.Networking;
using Intersect.Framework.Core.GameObjects.Items;
using Intersect.Client.Framework.GenericClasses;
using Intersect.GameObjects;

using Intersect.Client.Interface.Game.Techniques;
using Intersect.Client.Interface.Game.EntityPanel;

namespace Intersect.Client.Interface.Game.Personnage;

// L'écran du personnage : la scène du mannequin, le sac classé par catégories, la charge portée et
// la barre de raccourcis, avec le glisser-déposer entre sac, raccourcis et emplacements.
public sealed partial class PersonnageScreen : CharteScreen
{
    /// <summary>
    /// The active tab is sized to fit its icon, upper-cased name and a two-digit count, and the
    /// rest of the 536-wide strip is shared equally by the inactive tabs.
    /// </summary>
    private void DessinerCategories(Base renderer, List<(int Case, ItemDescriptor Objet, int Rarete)> objets)
    {
        (Categorie Valeur, string Nom, string Glyphe)[] ecran = new (Categorie, string, string)[]
        {
            (Categorie.Tout, Strings.Personnage.CategoryAll, "tout"),
            (Categorie.Equipement, Strings.Personnage.CategoryEquipment, "equipement"),
            (Categorie.Consommables, Strings.Personnage.CategoryConsumables, "consommable"),
            (Categorie.Techniques, Strings.Personnage.CategoryTechniques, "technique"),
            (Categorie.Ressources, Strings.Personnage.CategoryResources, "ressource"),
            (Categorie.Quete, Strings.Personnage.CategoryQuest, "quete"),
            (Categorie.Sacs, Strings.Personnage.CategoryBags, "sac"),
        };

        // First throws if _categorie matches none of the seven entries, so the current category
        // must be one of them.
        var (_, nomActif, _) = ecran.First(entree => entree.Valeur == _categorie);
        // Text widths are measured and then divided by _d.S, which puts them in the same units as
        // the 536 strip. Measuring "00" reserves room for two digits. The 18 + 6 + 6 mirror the
        // icon and the two gaps laid out below, and 32 is padding.
        var largeurActif = (TechniqueArt.SpacedWidth(
            renderer,
            TechniqueArt.Label,
            Pt(12),
            nomActif.ToUpperInvariant(),
            _d.Em(0.08f, 12)
        ) +
            TechniqueArt.Measure(renderer, TechniqueArt.Heavy, Pt(15), "00").X) / _d.S +
            18 + 6 + 6 + 32;

        // With seven tabs there are six gaps of 6; for example, if largeurActif is 200, each
        // inactive tab gets (536 - 200 - 36) / 6 = 50.
        var largeurInactif = (536 - largeurActif - 6f * (ecran.Length - 1)) / (ecran.Length - 1);

        var x = GrilleX;
        foreach (var (categorie, nom, glyphe) in ecran)
        {
            // "All" counts every shown object, and the other tabs count only the objects that
            // CategorieDe puts in that category.
            var nombre = (int)categorie == (int)Categorie.Tout
                ? objets.Count
                : objets.Count(entree => CategorieDe(entree.Objet) == categorie);
            var actif = categorie == _categorie;
            var largeur = actif ? largeurActif : largeurInactif;

            var zone = _d.R(x, 180, largeur, 38);
            // The same key is used for the hover test and for the hit area registered at the end
            // of the loop.
            var maintenant = $"categorie:{categorie}";
            var enSurvol = IsHot(maintenant);

            // The layers are a dark chamfered base, then a ki gradient only on the active tab,
            // then a border whose colour shows active, hovered or idle.
            TechniqueArt.Patch(renderer, "tech_chanfrein8.png", zone, A(new Color(230, 7, 10, 18)), 10);
            if (actif)
            {
                TechniqueArt.Patch(renderer, "tech_chanfrein8_degrade.png", zone, A(TechniqueArt.Mix(TechniqueArt.Ki, new Color(255, 20, 27, 42), 0.3f)), 10);
            }

            TechniqueArt.Patch(
                renderer,
                "tech_chanfrein8_bord.png",
                zone,
                A(actif ? TechniqueArt.Alpha(TechniqueArt.Ki, 0.8f) : enSurvol ? TechniqueArt.Line2 : TechniqueArt.Line),
                10
            );

            // Un compte nul s'éteint tant qu'il n'est pas la catégorie active.
            var attenue = nombre == 0 && !actif ? 0.45f : 1f;
            var icone = _d.L(18);
            var compte = nombre.ToString(CultureInfo.InvariantCulture);
            var largeurCompte = TechniqueArt.Measure(renderer, TechniqueArt.Heavy, Pt(15), compte).X;

            // The content width is added up the same way the drawing walk below advances the
            // cursor, so centring matches what is drawn; inactive tabs have no name and show only
            // icon and count.
            var largeurContenu = icone + _d.L(6) + largeurCompte;
            if (actif)
            {
                largeurContenu += TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, Pt(12), nom.ToUpperInvariant(), _d.Em(0.08f, 12)) + _d.L(6);
            }

            var curseur = zone.X + (zone.Width - largeurContenu) / 2;
            var milieu = zone.Y + zone.Height / 2;
            TechniqueArt.Image(renderer, "inv_glyphe_" + glyphe + ".png", new Rectangle(curseur, milieu - icone / 2, icone, icone), A(TechniqueArt.White, (actif ? 1f : 0.5f) * attenue));
            curseur += icone + _d.L(6);
            if (actif)
            {
                // Spaced returns the width it drew, which moves the cursor on to where the count
                // starts.
                curseur += TechniqueArt.Spaced(
                    renderer,
                    TechniqueArt.Label,
                    Pt(12),
                    nom.ToUpperInvariant(),
                    curseur,
                    milieu,
                    _d.Em(0.08f, 12),
                    A(TechniqueArt.White)
                ) +
                    _d.L(6);
            }

            TechniqueArt.TextMiddle(
                renderer,
                TechniqueArt.Heavy,
                Pt(15),
                compte,
                curseur,
                milieu,
                A(actif ? TechniqueArt.White : TechniqueArt.Soft, attenue)
            );

            // Each iteration captures its own categorie, so clicking a tab sets that tab's
            // category.
            AddHit(zone, $"categorie:{categorie}", () => _categorie = categorie);
            // The 6 step matches the gap subtracted when largeurInactif was computed.
            x += largeur + 6;
        }
    }

    // Grille de 8 x 7 cases à 68 px de pas ; les cases au-delà de la liste montrée gardent leur
    // cadre vide, et une case sans objet connu reste cliquable sans rien faire.
    private void DessinerGrille(Base renderer, Player me, List<int> montrees, long now)
    {
        // Cell i sits at column i % 8 and row i / 8, so cell 19 is at column 3, row 2.
        for (var i = 0; i < 56; i++)
        {
            var x = GrilleX + (i % 8) * PasCase;
            var y = GrilleY + (i / 8) * PasCase;
            var cadre = _d.R(x, y, TailleCase, TailleCase);

            // Grid positions past the filtered list draw an empty frame and are neither recorded
            // nor clickable.
            if (i >= montrees.Count)
            {
                TechniqueArt.Fill(renderer, cadre, A(new Color(140, 7, 10, 18)));
                TechniqueArt.Outline(renderer, cadre, A(TechniqueArt.Alpha(TechniqueArt.Line, 0.5f)), thickness: 1);
                continue;
            }

            var caseSac = montrees[i];
            // Every shown bag slot is recorded with its rectangle, even when it holds nothing.
            _cases.Add((cadre, caseSac));
            var item = me.Inventory[caseSac];
            if (item == null || !ItemDescriptor.TryGet(item.ItemId, out var objet))
            {
                TechniqueArt.Fill(renderer, cadre, A(new Color(140, 7, 10, 18)));
                TechniqueArt.Outline(renderer, cadre, A(TechniqueArt.Alpha(TechniqueArt.Line, 0.5f)), thickness: 1);
                // An empty or unknown slot still gets a hit area with an empty action, so it can
                // be hovered but does nothing on click.
                AddHit(cadre, $"case:{caseSac}", () => { });
                continue;
            }

            var maintenant = $"case:{caseSac}";
            var enSurvol = IsHot(maintenant);
            var selectionnee = caseSac == _selectionSac;
            // A cell counts as pressed only while a drag from that bag slot is under way; its icon
            // then fades to 0.35.
            var appuyee = _glisse && caseSac == _appuiSac;
            var rarete = JetDObjet.Rarete(objet, item.ItemProperties);
            var couleurRarete = CouleurRarete(rarete);

            TechniqueArt.FillVertical(
                renderer,
                cadre,
                A(enSurvol ? new Color(255, 21, 32, 52) : new Color(255, 13, 19, 32)),
                A(new Color(255, 7, 10, 18))
            );

            // À partir de la rareté 3, une lueur de sa couleur sous l'icône ; toute rareté non nulle
            // tire en plus un trait de sa couleur au bas de la case.
            if (rarete >= 3)
            {
                TechniqueArt.Glow(
                    renderer,
                    cadre.X + (float)cadre.Width / 2,
                    cadre.Y + cadre.Height * 0.6f,
                    cadre.Width * 0.55f,
                    A(couleurRarete, 0.22f),
                    true
                );
            }

            TechniqueArt.Outline(
                renderer,
                cadre,
                A(
                    selectionnee ? TechniqueArt.Gold : enSurvol ? TechniqueArt.Line2 : TechniqueArt.Line
                ),
                thickness: 1
            );
            if (selectionnee)
            {
                TechniqueArt.Glow(renderer, cadre.X + (float)cadre.Width / 2, cadre.Y + (float)cadre.Height / 2, cadre.Width * 0.8f, A(TechniqueArt.Gold, 0.25f), true);
            }

            if (rarete > 0)
            {
                TechniqueArt.Fill(renderer, new Rectangle(cadre.X + 1, cadre.Bottom - _d.L(3f) - 1, cadre.Width - 2, _d.L(3f)), A(couleurRarete, 0.85f));
            }

            // Icône 48 px centrée dans la case de 62 px.
            var icone = Globals.ContentManager.GetTexture(TextureType.Item, objet.Icon);
            if (icone != null)
            {
                var dim = _d.L(48);
                // While the item is on cooldown, its tint alpha drops to 100 and the remaining
                // time is drawn over the icon.
                var refroidi = me.IsItemOnCooldown(caseSac);
                var teinte = refroidi
                    ? new Color(100, objet.Color.R, objet.Color.G, objet.Color.B)
                    : objet.Color;

                // La teinte de l'objet, estompée pendant la recharge et pendant le glisser.
                GalvoriaHud.Draw(renderer, icone, cadre.X + (cadre.Width - dim) / 2, cadre.Y + (cadre.Height - dim) / 2, dim, dim, A(teinte, appuyee ? 0.35f : 1f), 0f, 0f, 1f, 1f);

                if (refroidi)
                {
                    // Remaining milliseconds are rounded up to whole seconds, so 2300 ms shows "3"
                    // and 1 ms shows "1".
                    var recharge = Math.Ceiling(me.GetItemRemainingCooldown(caseSac) / 1000d).ToString(CultureInfo.InvariantCulture);
                    TechniqueArt.TextCenter(
                        renderer,
                        TechniqueArt.Heavy,
                        Pt(16),
                        recharge,
                        cadre.X + cadre.Width / 2,
                        cadre.Y + cadre.Height / 2,
                        A(TechniqueArt.White)
                    );
                }
            }

            // Quantities appear only for stackable items with more than one unit, and
            // FormatQuantityAbbreviated shortens them.
            if (objet.IsStackable && item.Quantity > 1)
            {
                TechniqueArt.TextRight(
                    renderer,
                    TechniqueArt.Heavy,
                    Pt(15),
                    Strings.FormatQuantityAbbreviated(item.Quantity),
                    cadre.Right - _d.L(4),
                    cadre.Bottom - _d.L(12),
                    A(TechniqueArt.White)
                );
            }

            // Le ↑ marque un équipement meilleur que ce qui est porté sur chacun de ses emplacements.
            if (objet.ItemType == ItemType.Equipment && MeilleurPartout(me, caseSac, objet))
            {
                TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, Pt(13), "↑", cadre.X + _d.L(4), cadre.Y + _d.L(9), A(TechniqueArt.Green));
            }

            var index = caseSac;
            // Clicking a filled cell passes its bag index to Selectionner, which sets the slot
            // shown with the gold outline.
            AddHit(cadre, maintenant, () => Selectionner(index));
        }
    }

    // Le pied porte la charge du sac, la barre de raccourcis et les indications de geste.
    private void DessinerPiedSac(Base renderer, Player me)
    {
        // LireLaCharge supplies the carried weight, the capacity and the overload flag, and
        // overload turns the label red.
        var charge = me.LireLaCharge();

        var texteCharge = Strings.Inventaire.ChargeCount.ToString(GalvoriaHud.Amount(charge.Porte), GalvoriaHud.Amount(charge.Capacite));
        var largeurTexte = TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, Pt(13), texteCharge, _d.X(GrilleX), _d.Y(716), A(charge.Surcharge ? TechniqueArt.Red : TechniqueArt.Soft));
        // The bar starts 12 after the measured label and runs to the right edge of the 536-wide
        // strip, so a longer label gives a shorter bar.
        var barre = new Rectangle(
            _d.X(GrilleX) + largeurTexte + _d.L(12),
            _d.Y(712),
            _d.X(GrilleX + 536) - (_d.X(GrilleX) + largeurTexte + _d.L(12)),
            _d.L(8)
        );

        // Fond sombre, puis remplissage en dégradé ki selon la part de la capacité portée.
        TechniqueArt.Fill(renderer, barre, A(new Color(255, 7, 10, 18)));
        TechniqueArt.Outline(renderer, barre, A(TechniqueArt.Line2), 1);
        // The ratio is capped at 1, and a capacity of zero or less shows a full bar; for example,
        // 30 carried out of 40 gives 0.75, and an inner width of 200 fills 150.
        var taux = Math.Min(1f, charge.Capacite <= 0 ? 1f : (float)charge.Porte / charge.Capacite);
        // The 2 taken off keeps the fill inside the one-pixel outline on both sides.
        var remplie = (int)((barre.Width - 2) * taux);
        if (remplie > 0)
        {
            TechniqueArt.FillHorizontal(renderer, new Rectangle(barre.X + 1, barre.Y + 1, remplie, barre.Height - 2), A(new Color(255, 178, 90, 18)), A(TechniqueArt.Ki), A(new Color(255, 255, 194, 122)));
        }

        Heading(renderer, GrilleX, 732, 536, Strings.Personnage.HotbarHeading, Strings.Personnage.HotbarDetail);

        DessinerRaccourcis(renderer, me);

        TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12), Strings.Personnage.HintDoubleClick, _d.X(GrilleX), _d.Y(836), A(TechniqueArt.Dim));
        TechniqueArt.TextRight(renderer, TechniqueArt.Body, Pt(12), Strings.Personnage.HintDrag, _d.X(GrilleX + 536), _d.Y(836), A(TechniqueArt.Dim));
    }

    // Jusqu'à 10 raccourcis du joueur ; le numéro affiché est l'index + 1, la dixième case portant 0
    // comme sur le clavier. Un clic y lie la case du sac sélectionnée.
    private void DessinerRaccourcis(Base renderer, Player me)
    {
        // At most ten hotbar cells are drawn; with ten, each is (536 - 54) / 10 = 48.2 wide.
        var nombre = Math.Min(10, me.Hotbar.Length);
        var largeur = (536f - 6f * (nombre - 1)) / nombre;
        // The selection is read once per frame, so a click binds whichever bag slot was selected
        // when this frame was drawn.
        var sac = _selectionSac;
        for (var i = 0; i < nombre; i++)
        {
            var cadre = _d.R(GrilleX + i * (largeur + 6), 756, largeur, 52);
            _casesRaccourcis.Add((cadre, i));
            var maintenant = $"raccourci:{i}";
            // A cell is highlighted when hovered, and also while a drag is in progress and the
            // mouse is over it.
            var deposee = IsHot(maintenant) || (_glisse && RaccourciSous(LocalMouse()) == i);

            TechniqueArt.Fill(renderer, cadre, A(new Color(255, 7, 10, 18)));
            TechniqueArt.Outline(renderer, cadre, A(deposee ? TechniqueArt.Gold : TechniqueArt.Line), thickness: 1);
            TechniqueArt.TextMiddle(
                renderer,
                TechniqueArt.Label,
                Pt(12),
                ((i + 1) % 10).ToString(CultureInfo.InvariantCulture),
                cadre.X + _d.L(4),
                cadre.Y + _d.L(8),
                A(TechniqueArt.Dim)
            );

            // Une case vide ne dessine que son cadre.
            var contenu = me.Hotbar[i]?.ItemOrSpellId ?? Guid.Empty;
            if (contenu != Guid.Empty)
            {
                IGameTextureOrNull(contenu, out var icone, out var teinte);
                if (icone != null)
                {
                    var dim = _d.L(32);
                    GalvoriaHud.Draw(renderer, icone, cadre.X + (cadre.Width - dim) / 2, cadre.Y + (cadre.Height - dim) / 2, dim, dim, A(teinte), 0f, 0f, 1f, 1f);
                }

                // Only stackable items show a count; spells and non-stackable items show just the
                // icon.
                if (ItemDescriptor.TryGet(contenu, out var objet) && objet.IsStackable)
                {
                    // La quantité se compte sur tout le sac.
                    var quantite = me.GetQuantityOfItemInInventory(contenu);
                    TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(12), quantite.ToString(CultureInfo.InvariantCulture), cadre.Right - _d.L(3), cadre.Bottom - _d.L(9), A(TechniqueArt.White));
                }
            }

            var emplacement = i;
            AddHit(
                cadre,
                maintenant,
                () =>
                {
                    // Clicking does nothing unless a bag slot was selected.
                    if (sac >= 0)
                    {
                        me.AddToHotbar(emplacement, 0, sac);
                    }
                }
            );
        }

    }

    /// <summary>
    /// Looks up the id as an item first, taking its icon and colour. Otherwise it tries a spell and
    /// keeps the white tint. If neither matches, icone is null and nothing is drawn.
    /// </summary>
    private static void IGameTextureOrNull(Guid contenu, out IGameTexture? icone, out Color teinte)
    {
        teinte = TechniqueArt.White;
        if (ItemDescriptor.TryGet(contenu, out var objet))
        {
            icone = Globals.ContentManager.GetTexture(TextureType.Item, objet.Icon);
            teinte = objet.Color;
            return;
        }

        icone = SpellDescriptor.TryGet(contenu, out var sort) ? Globals.ContentManager.GetTexture(TextureType.Spell, sort.Icon) : null;
    }

    // Glisser-déposer : un objet du sac lâché sur un raccourci y est lié, sur une autre case du sac
    // il l'échange, sur son propre emplacement il s'équipe ; un objet porté lâché sur un raccourci y
    // est lié, et lâché dans le sac il est retiré.
    private void CommencerAppui(Point local)
    {
        // Any earlier press is cleared first, so a press that finds nothing leaves no stale drag
        // state.
        AnnulerGlisser();
        if (Globals.Me is not { } me)
        {
            return;
        }

        // A filled bag slot under the pointer wins over an equipment slot, and an empty bag slot
        // records no press.
        if (CaseSacSous(local) is { } case_ &&
            me.Inventory[case_]?.ItemId is { } contenu &&
            contenu != Guid.Empty)
        {
            _appuiSac = case_;
            _appuiPosition = local;
            return;
        }

        // An equipment slot records a press only if ObjetPorte resolves a worn item for it.
        if (EmplacementSous(local) is { } emplacement && ObjetPorte(me, emplacement, out _) != null)
        {
            _appuiEmplacement = emplacement;
            _appuiPosition = local;
        }
    }

    private void SuivreAppui(Point local)
    {
        // Nothing changes once the drag has started, or when no press was recorded.
        if (_glisse || (_appuiSac < 0 && _appuiEmplacement < 0))
        {
            return;
        }

        // Movement is measured as |dx| + |dy| from the press point, and until it passes the
        // threshold the gesture is still treated as a click, not a drag.
        if (Math.Abs(local.X - _appuiPosition.X) + Math.Abs(local.Y - _appuiPosition.Y) > _d.L(8))
        {
            _glisse = true;
        }
    }

    private void AnnulerGlisser()
    {
        _appuiSac = -1;
        _appuiEmplacement = -1;
        _glisse = false;
    }

    private ItemDescriptor? ObjetGlisse(Player me)
    {
        if (_appuiSac >= 0)
        {
            return ItemDescriptor.TryGet(me.Inventory[_appuiSac]?.ItemId ?? Guid.Empty, out var objet) ? objet : null;
        }

        return _appuiEmplacement >= 0 ? ObjetPorte(me, _appuiEmplacement, out _) : null;
    }

    private void Lacher(Point local)
    {
        if (Globals.Me is not { } me)
        {
            AnnulerGlisser();
            return;
        }

        // Lacher acts on any recorded press, whether or not the drag threshold was passed; hotbar
        // targets are checked before the bag grid and the equipment slots.
        var raccourci = RaccourciSous(local);
        if (_appuiSac >= 0)
        {
            if (raccourci is { } sortie)
            {
                me.AddToHotbar(sortie, 0, _appuiSac);
            }
            else if (CaseSacSous(local) is { } cible && cible != _appuiSac)
            {
                me.SwapItems(_appuiSac, cible);
            }
            else if (EmplacementSous(local) is { } emplacement &&
                     ItemDescriptor.TryGet(me.Inventory[_appuiSac]?.ItemId ?? Guid.Empty, out var objet) &&
                     objet.ItemType == ItemType.Equipment &&
                     objet.EquipmentSlot == emplacement)
            {
                me.TryUseItem(_appuiSac);
            }
        }
        else if (_appuiEmplacement >= 0)
        {
            // caseSac is filled even when no item is resolved, so binding to the hotbar only needs
            // a non-negative bag index.
            ObjetPorte(me, _appuiEmplacement, out var caseSac);
            if (raccourci is { } vide && caseSac >= 0)
            {
                me.AddToHotbar(vide, 0, caseSac);
            }
            else if (_zoneSac.Contains(local.X, local.Y))
            {
                PacketSender.SendUnequipItem(_appuiEmplacement);
            }
        }

        // The press state is cleared on every path, including drops that matched no target.
        AnnulerGlisser();
    }

    private void DessinerGlisser(Base renderer, Player me)
    {
        // The ghost is drawn only during a real drag whose source item still resolves.
        if (!_glisse || ObjetGlisse(me) is not { } objet)
        {
            return;
        }

        // While a worn item is being dragged, the bag area is outlined in gold because dropping
        // there unequips it.
        if (_appuiEmplacement >= 0)
        {
            TechniqueArt.Outline(renderer, _zoneSac, A(TechniqueArt.Alpha(TechniqueArt.Gold, 0.6f)), Math.Max(1, _d.L(2)));
        }

        var icone = Globals.ContentManager.GetTexture(TextureType.Item, objet.Icon);
        if (icone != null)
        {
            var point = LocalMouse();
            var dim = _d.L(48);
            GalvoriaHud.Draw(renderer, icone, point.X - dim / 2, point.Y - dim / 2, dim, dim, A(objet.Color, 0.9f), 0f, 0f, 1f, 1f);
        }
    }

    /// <summary>
    /// MyEquipment maps each equipment slot to a bag index. An out-of-range slot returns null with
    /// caseSac -1. An in-range slot always sets caseSac to the stored index, but returns null if
    /// that index is outside the bag or its item is unknown.
    /// </summary>
    internal static ItemDescriptor? ObjetPorte(Player me, int emplacement, out int caseSac)
    {
        caseSac = -1;
        if (emplacement < 0 || emplacement >= me.MyEquipment.Length)
        {
            return null;
        }

        caseSac = me.MyEquipment[emplacement];
        return caseSac >= 0 && caseSac < me.Inventory.Length && ItemDescriptor.TryGet(me.Inventory[caseSac]?.ItemId ?? Guid.Empty, out var objet)
            ? objet
            : null;
    }

    // Les propriétés tirées de l'objet d'une case du sac, ou null hors du sac.
    internal static ItemProperties? ProprietesDe(Player me, int caseSac)
    {
        return caseSac >= 0 && caseSac < me.Inventory.Length ? me.Inventory[caseSac]?.ItemProperties : null;
    }

    // La couleur de rareté des couleurs personnalisées, blanc cassé à défaut.
    internal static Color CouleurRarete(int rarete)
    {
        // The rarity colour comes from the custom colour table; a missing or null entry falls back
        // to near-white.
        return CustomColors.Items.Rarities.TryGetValue(rarete, out var couleur) && couleur != null
            ? couleur
            : new Color(255, 242, 242, 242);
    }

    /// <summary>
    /// Zones are checked in list order, so if two zones overlap the first one wins.
    /// </summary>
    private int? EmplacementSous(Point local)
    {
        foreach (var (zone, emplacement) in _casesEmplacements)
        {
            if (zone.Contains(local.X, local.Y))
            {
                return emplacement;
            }
        }

        return null;
    }

    // La scène de gauche : le mannequin sur sa dalle, puis selon l'onglet les emplacements et les
    // boules, la Puissance, ou la plaque et les boules.
    private void DessinerScene(Base renderer, Player me, long now)
    {
        Panel(renderer, _d.R(32, 96, 488, 568));

        var equipement = _onglet == Onglet.Equipement;
        if (equipement)
        {
            // A slot counts as worn when its stored bag index is inside the bag, unless the item
            // at that index has an empty id; the total shown next to it is the configured number
            // of equipment slots.
            var poses = me.MyEquipment.Count(caseSac =>
            {
                return caseSac >= 0 && caseSac < me.Inventory.Length &&
                    (me.Inventory[caseSac]?.ItemId is not { } portee || portee != Guid.Empty);
            });

            Heading(renderer, 50, 108, 452, Strings.Personnage.WornHeading, $"{poses} / {Options.Instance.Equipment.Slots.Count}");
        }
        else if (_onglet == Onglet.Personnalisation)
        {
            Heading(renderer, 50, 108, 452, Strings.Personnage.PreviewHeading, null);
        }
        else
        {
            Heading(renderer, 50, 108, 452, me.Name, null);
        }

        // Une lueur chaude derrière le mannequin.
        TechniqueArt.GlowRect(renderer, _d.R(126, 166, 300, 380), A(new Color(255, 255, 140, 50), 0.18f), false, "tech_lueur.png");

        // La dalle, puis le mannequin par-dessus.
        DessinerDalle(renderer);
        // The slab is drawn first so the figure appears on top of it, and the arrows come after
        // both.
        DessinerPersonnage(renderer, me, now);

        DessinerFleches(renderer);

        switch (_onglet)
        {
            case Onglet.Equipement:
                DessinerEmplacements(renderer, me, now);
                DessinerBoules(renderer, now);
                break;
            case Onglet.Caracteristiques:
                DessinerPuissance(renderer, me);
                break;
            // Every tab other than Equipement and Caracteristiques, Personnalisation included,
            // shows the plate and the orbs.
            default:
                DessinerPlaque(renderer, me);
                DessinerBoules(renderer, now);
                break;
        }
    }
}
