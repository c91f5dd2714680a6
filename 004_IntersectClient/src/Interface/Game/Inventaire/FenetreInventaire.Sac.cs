/*
 * Keeps the bag tab of the inventory window in step with the player. It rebuilds a cached list of
 * bag entries only when a hash of the player's level, slot contents, stat modifiers and equipment
 * changes. From that list it composes the slots to show, by category, equipment-slot filter,
 * search text and optional sort. Mouse handlers run a press, drag and release cycle: the pressed
 * bag slot or worn slot is recorded, becomes a drag past a small distance, and on release swaps,
 * equips, unequips, puts the item on the hotbar or drops it. The file also draws the character on
 * an octagonal plinth with rotate arrows, shows a fading notice below the window, and tracks
 * equipment changes for a brief highlight.
 */
using Intersect.Client.Entities;
using Intersect.Client.Framework.Input;
using Intersect.Client.General;
using Intersect.Client.Interface.Game.EntityPanel;
using Intersect.Client.Interface.Game.Personnage;
using Intersect.Client.Interface.Game.Techniques;
using Intersect.Client.Interface.Shared;
using Intersect.Client.Localization;
using Intersect.Client.Networking;
using Intersect.Framework.Core;
using Intersect.Framework.Core.GameObjects.Items;
using Intersect.Framework.Core.GameObjects.Panoplies;
using Color = Intersect.Color;
using GwenRenderer = Intersect.Client.Framework.Gwen.Renderer.Base;
using Rectangle = Intersect.Client.Framework.GenericClasses.Rectangle;

namespace Intersect.Client.Interface.Game.Inventaire;

/// <summary>
/// Le sac : carte du guerrier, sac des objets et panoplies portées.
/// </summary>
internal sealed partial class FenetreInventaire : FenetreCharte
{
    /// <summary>
    /// Returns the descriptor of the item under the current press. A bag press wins and yields null
    /// when that slot has no entry in _parCase. Otherwise it yields the piece worn in the pressed
    /// equipment slot, or null when nothing is pressed.
    /// </summary>
    private ItemDescriptor? ObjetTenu(Player me)
    {
        if (_appuiSac >= 0)
        {
            return _parCase.TryGetValue(_appuiSac, out var entree) ? entree.Objet : null;
        }

        return _appuiEmplacement >= 0
            ? PersonnageScreen.ObjetPorte(me, _appuiEmplacement, out _)
            : null;
    }

    /// <summary>Équiper depuis un lacher sur la carte, ou depuis un double-clic : la même règle.</summary>
    private void Equiper(Player me, Entree entree)
    {
        // When RefuserSiTropBas returns true, nothing is sent and no sound plays, so a drop on the
        // card and a double-click follow the same rule.
        if (RefuserSiTropBas(me, entree))
        {
            return;
        }

        // Equipping is requested by using the item in its bag slot, the same call a double-click
        // makes for items that are not equipment.
        me.TryUseItem(entree.Case);
        Son("equiper");
    }

    /// <summary>Ôter la pièce, depuis la carte ou d'un double-clic dessus.</summary>
    private void Retirer(int emplacement)
    {
        // Unequipping sends the equipment slot index, not the bag slot that holds the piece.
        PacketSender.SendUnequipItem(emplacement);
        Son("retirer");
    }

    /// <summary>Ranger un raccourci du sac.</summary>
    private void AnnoncerRaccourci(string nom, int raccourci)
    {
        Son("raccourci");
        // Only hotbar indexes 0 to 9 map to a key, as Hotkey1 plus the index. Any other index, or
        // a blank key name, falls back to the generic "put on bar" message. For example, index 3
        // announces the key bound to Hotkey1+3, trimmed and upper-cased.
        var touche = raccourci is >= 0 and < 10 ? DropdownPanel.KeyOf(Control.Hotkey1 + raccourci) : null;
        Annoncer(string.IsNullOrWhiteSpace(touche)
            ? Strings.Inventaire.PutOnBar.ToString(nom)
            : Strings.Inventaire.PutOnKey.ToString(nom, touche.Trim().ToUpperInvariant()));
    }

    /// <summary>L'avis que l'on appuie un instant sous la fenêtre, s'il y en a un.</summary>
    private void DessinerAvis(GwenRenderer renderer, long now)
    {
        // The field is read once into a local, so the rest of the method works on one message even
        // if _avis is cleared below.
        var message = _avis;
        if (message == null)
        {
            return;
        }

        // The notice lives 1600 ms, then the field is cleared so later frames return at once.
        var age = now - _avisA;
        if (age > 1600)
        {
            _avis = null;
            return;
        }

        // Full opacity for the first 1300 ms, then a linear fade over 300 ms; at age 1450, voile =
        // 1 - 150/300 = 0.5.
        var voile = age < 1300 ? 1f : 1f - (age - 1300) / 300f;

        var taille = TechniqueArt.Measure(renderer, TechniqueArt.Label, Pt(13), message);
        // The box is centred horizontally and sits just under the window's bottom edge, at Height
        // plus 6 scaled units. It is the text width plus 14 scaled units of padding each side, and
        // 28 units tall.
        var cadre = new Rectangle(Width / 2 - taille.X / 2 - _d.L(14), Height + _d.L(6),
            taille.X + _d.L(28), _d.L(28));
        // Every colour goes through A with voile, so fill, outline and text fade together.
        TechniqueArt.Fill(renderer, cadre, A(new Color(242, 8, 11, 19), voile));
        TechniqueArt.Outline(renderer, cadre, A(TechniqueArt.Gold, voile), 1);
        TechniqueArt.TextCenter(renderer, TechniqueArt.Label, Pt(13), message,
            cadre.X + cadre.Width / 2, cadre.Y + cadre.Height / 2, A(TechniqueArt.Text, voile));
    }

    // ==============================================================================================
    // Les classements du sac
    // ==============================================================================================
    private static Categorie CategorieDe(ItemDescriptor objet) => objet.ItemType switch
    {
        ItemType.Equipment => Categorie.Equipement,
        ItemType.Consumable => Categorie.Consommables,
        ItemType.Bag => Categorie.Sacs,
        ItemType.Event => Categorie.Quete,
        ItemType.Spell => Categorie.Techniques,
        _ => Categorie.Ressources,
    };

    // ==============================================================================================
    // Le sac tel qu'il est gardé, trié et mis à jour
    // ==============================================================================================
    /// <summary>
    /// Relit le sac, et les emplacements qui portent quelque chose. On ne relit que si quelque chose
    /// a bougé, la signature du sac, de l'équipement et du niveau : le monde ramène d'autres paquets
    /// et l'on ne veut pas recalculer.
    /// </summary>
    private void LireLeSac(Player me)
    {
        var sac = me.Inventory;

        // The hash covers level, item id and quantity of each slot in order, stat modifiers and
        // the equipped slot indexes. Empty slots add Guid.Empty and 0, so a move between slots
        // also changes it. Level is included because the "best piece" flag depends on it.
        var signature = new HashCode();
        signature.Add(me.Level);
        foreach (var entree in sac)
        {
            signature.Add(entree?.ItemId ?? Guid.Empty);
            signature.Add(entree?.Quantity ?? 0);
            if (entree?.ItemProperties?.StatModifiers is { } bonus)
            {
                foreach (var valeur in bonus)
                {
                    signature.Add(valeur);
                }
            }
        }
        foreach (var porte in me.MyEquipment)
        {
            signature.Add(porte);
        }
        var code = signature.ToHashCode();
        // _lu forces the first read even if the hash happens to match the field's starting value.
        if (_lu && code == _signature)
        {
            return;
        }

        // Everything derived is reset. _vueSale makes ComposerLaVue rebuild, and clearing
        // _apportsLus lets the contributions be recomputed.
        _lu = true;
        _signature = code;
        _vueSale = true;
        _bulle = null;
        _apportsLus = false;
        _objets.Clear();
        _parCase.Clear();
        _vides.Clear();
        Array.Clear(_comptes);

        for (var c = 0; c < sac.Length; c++)
        {
            var entree = sac[c];
            // Null slots and ids without a descriptor become free cells, kept in slot order for
            // filling the grid later.
            if (entree == null || !ItemDescriptor.TryGet(entree.ItemId, out var objet))
            {
                _vides.Add(c);
                continue;
            }

            // La case dont l'objet est porté ne se montre pas : il est dans son emplacement.
            if (Array.IndexOf(me.MyEquipment, c) >= 0)
            {
                // An equipped slot lands in neither _objets nor _vides, so it is neither shown nor
                // counted as free.
                continue;
            }

            var categorie = CategorieDe(objet);
            var niveau = NiveauRequis(objet);
            // The "best" flag is true only for equipment whose required level is at most the
            // player's level and which MeilleurPartout accepts for this slot.
            var entree2 = new Entree(c, objet, entree.Quantity,
                JetDObjet.Rarete(objet, entree.ItemProperties), categorie,
                objet.ItemType == ItemType.Equipment && niveau <= me.Level && PersonnageScreen.MeilleurPartout(me, c, objet),
                niveau);
            _objets.Add(entree2);
            _parCase[c] = entree2;
            // Per-category counts feed the tabs; the Tout count is set after the loop to the total
            // of shown entries.
            _comptes[(int)categorie]++;
        }

        _comptes[(int)Categorie.Tout] = _objets.Count;
        // If the selected category has emptied, the view falls back to Tout instead of showing
        // nothing.
        if (_comptes[(int)_categorie] == 0)
        {
            _categorie = Categorie.Tout;
        }

        // Les panoplies tenues : seulement celles qui comptent, avec le nombre de pièces.
        _panopliesPortees.Clear();
        // The worn ids are fetched once and used both to find sets and to count their worn pieces.
        var portes = PersonnageScreen.IdsPortes(me);
        foreach (var id in portes)
        {
            var panoplie = PanoplieDescriptor.DeLObjet(id);
            // A set reached through several worn pieces is listed once.
            if (panoplie == null || _panopliesPortees.Exists(entree => entree.Panoplie == panoplie))
            {
                continue;
            }

            // Each tuple holds the set, its worn piece count and its distinct item count, so an id
            // repeated in Items counts once.
            _panopliesPortees.Add((panoplie, panoplie.PiecesPortees(portes), panoplie.Items.Distinct().Count()));
        }

        // Sets with the most worn pieces come first; List.Sort is not stable, so ties may change
        // order between rebuilds.
        _panopliesPortees.Sort((a, b) => b.Portees.CompareTo(a.Portees));
    }

    private void ComposerLaVue()
    {
        // Rebuilds only after LireLeSac or a filter change has marked the view dirty.
        if (!_vueSale)
        {
            return;
        }

        _vueSale = false;
        _montrees.Clear();
        foreach (var entree in _objets)
        {
            // An equipment-slot filter replaces the category test: while it is set, the selected
            // category is ignored.
            if (_filtreEmplacement >= 0)
            {
                // Un filtre sur un emplacement : les pièces qui vont dedans.
                if (entree.Objet.ItemType != ItemType.Equipment || entree.Objet.EquipmentSlot != _filtreEmplacement)
                {
                    continue;
                }
            }
            else if (_categorie != Categorie.Tout && entree.Categorie != _categorie)
            {
                continue;
            }

            // The search keeps an entry only when _requete occurs in the item's normalized name.
            if (_requete.Length > 0 && !PersonnageScreen.Normaliser(entree.Objet.Name).Contains(_requete))
            {
                continue;
            }

            // The view stores bag slot indexes rather than entries, so free cells can be added to
            // the same list.
            _montrees.Add(entree.Case);
        }

        if (_range)
        {
            // Sorting runs before free cells are appended, because ComparerRanges looks slots up
            // in _parCase, which holds only filled slots.
            _montrees.Sort(ComparerRanges);
        }

        // Sans classement, les cases libres complètent la grille : la grille est toujours pleine, et
        // les cases vides disent aussi la capacité du sac. Dans un classement ou avec une recherche,
        // seules les cases qui correspondent se montrent.
        if (_categorie == Categorie.Tout && _requete.Length == 0 && _filtreEmplacement < 0)
        {
            // Sept rangées de huit au moins.
            const int grille = 8;
            // This is a cell count: at least 56, otherwise the shown count rounded up to a whole
            // row of 8. A full last row still adds one more row, so 60 items give 64 cells and 64
            // items give 72.
            var lignes = Math.Max(56, (_montrees.Count / grille + 1) * grille);
            // The free cells added are the smallest of the known free slots, the capacity left and
            // the cells left in the grid. With 20 items, 40 free slots and a capacity of 50:
            // min(40, min(30, 36)) = 30.
            var vides = Math.Min(_vides.Count,
                Math.Min(Math.Max(0, Player.CapaciteDuSac - _objets.Count), lignes - _montrees.Count));
            for (var v = 0; v < vides; v++)
            {
                _montrees.Add(_vides[v]);
            }
        }
    }

    /// <summary>Trier : par classement, du plus rare au plus commun, puis les noms et la quantité.</summary>
    private int ComparerRanges(int premiere, int seconde)
    {
        // Both indexes must be filled slots present in _parCase.
        var a = _parCase[premiere];
        var b = _parCase[seconde];
        // Category order first, following the enum's numeric values.
        var ordre = ((int)a.Categorie).CompareTo((int)b.Categorie);
        if (ordre != 0)
        {
            return ordre;
        }

        // Then rarity, higher first, since b is compared to a.
        ordre = b.Rarete.CompareTo(a.Rarete);
        if (ordre != 0)
        {
            return ordre;
        }

        // Then normalized name in ordinal order, and for equal names the larger quantity first.
        ordre = string.Compare(PersonnageScreen.Normaliser(a.Objet.Name), PersonnageScreen.Normaliser(b.Objet.Name), StringComparison.Ordinal);
        return ordre == 0 ? b.Quantite.CompareTo(a.Quantite) : ordre;
    }

    // ==============================================================================================
    // Ce qui est sous le curseur
    // ==============================================================================================
    private int? CaseSacSous(Point local)
    {
        // Bag cells are hit-tested only on the bag tab, against the rectangles in _cases; the
        // first match wins.
        if (_onglet != Onglet.Sac)
        {
            return null;
        }

        foreach (var (rect, index) in _cases)
        {
            if (rect.Contains(local.X, local.Y))
            {
                return index;
            }
        }

        return null;
    }

    private int? EmplacementSous(Point local)
    {
        // Equipment hexagons are hit-tested on any tab, against _hexagones.
        foreach (var (rect, emplacement) in _hexagones)
        {
            if (rect.Contains(local.X, local.Y))
            {
                return emplacement;
            }
        }

        return null;
    }

    // ==============================================================================================
    // Le glisser du sac à la carte
    // ==============================================================================================

    /// <summary>Le bouton enfoncé sur une case du sac ou sur un emplacement porté : le début d'un glisser.</summary>
    private void CommencerAppui(Point local)
    {
        // Any earlier press is cleared first, so at most one press is active.
        AnnulerGlisser();
        var me = Globals.Me;
        if (me == null)
        {
            return;
        }

        // Only a filled bag slot starts a press, and bag cells are tested before equipment slots.
        if (CaseSacSous(local) is { } caseSac && _parCase.ContainsKey(caseSac))
        {
            _appuiSac = caseSac;
            _appuiPosition = local;
            Son("prendre");
            return;
        }

        if (EmplacementSous(local) is { } emplacement
            && PersonnageScreen.ObjetPorte(me, emplacement, out _) != null)
        {
            _appuiEmplacement = emplacement;
            _appuiPosition = local;
            Son("prendre");
        }
    }

    private void SuivreAppui(Point local)
    {
        // Nothing to do once a drag has started or when no press is active.
        if (_glisse || (_appuiSac < 0 && _appuiEmplacement < 0))
        {
            return;
        }

        // The press turns into a drag when the Manhattan distance from the press point exceeds 8
        // scaled units. _essai is reset to -1, which PieceEssayee treats as no piece.
        if (Math.Abs(local.X - _appuiPosition.X) + Math.Abs(local.Y - _appuiPosition.Y) > _d.L(8))
        {
            _glisse = true;
            _essai = -1;
        }
    }

    private void AnnulerGlisser()
    {
        // -1 marks "no press" on both sides.
        _appuiSac = -1;
        _appuiEmplacement = -1;
        _glisse = false;
    }

    /// <summary>
    /// Lâcher un glisser : sur une case du sac, un emplacement ou un raccourci, ou hors de la fenêtre
    /// pour jeter l'objet.
    /// </summary>
    private void Lacher(Point local)
    {
        // The press origin is copied before AnnulerGlisser clears it.
        var depuisSac = _appuiSac;
        var depuisEmplacement = _appuiEmplacement;
        AnnulerGlisser();
        var me = Globals.Me;
        if (me == null)
        {
            return;
        }

        // Inside means within the window's local bounds, 0 ≤ X < Width and 0 ≤ Y < Height.
        var dedans = local.X >= 0 && local.Y >= 0 && local.X < Width && local.Y < Height;

        if (depuisSac >= 0)
        {
            // The slot may have emptied since the press, for example after a reread of the bag;
            // then the drop does nothing.
            if (!_parCase.TryGetValue(depuisSac, out var entree))
            {
                return;
            }

            if (!dedans)
            {
                // Une barre de raccourcis : sur un raccourci, l'objet est rangé.
                if (RaccourciSousLeCurseur() is { } raccourci)
                {
                    // The bag slot index is what goes onto the hotbar, and the key is announced.
                    me.AddToHotbar(raccourci, 0, depuisSac);
                    AnnoncerRaccourci(entree.Objet.Name, raccourci);
                }
                else if (entree.Objet.CanDrop && !me.IsBusy && !Interface.DoesMouseHitInterface())
                {
                    // A drop outside on nothing else is thrown only if the item can be dropped,
                    // the player is not busy and no other interface element is under the mouse;
                    // otherwise it is ignored.
                    me.TryDropItem(depuisSac);
                }

                return;
            }

            // A drop on another bag cell swaps the two slots; a drop on its own cell does nothing.
            if (CaseSacSous(local) is { } sur)
            {
                if (sur != depuisSac)
                {
                    me.SwapItems(depuisSac, sur);
                }
                return;
            }

            // Sur un emplacement, le sien : l'objet est porté.
            if (EmplacementSous(local) is { } emplacementArrive
                && entree.Objet.ItemType == ItemType.Equipment
                && entree.Objet.EquipmentSlot == emplacementArrive)
            {
                // Equips only when the target hexagon is the item's own slot; any other drop
                // inside the window is ignored.
                Equiper(me, entree);
            }
            return;
        }

        // From here the press came from an equipment slot.
        if (depuisEmplacement < 0)
        {
            return;
        }

        // cased receives the bag slot that holds the worn piece, as returned by ObjetPorte.
        if (PersonnageScreen.ObjetPorte(me, depuisEmplacement, out var cased) is not { } objet)
        {
            return;
        }

        if (!dedans)
        {
            // Only a non-negative bag slot can be put on the hotbar.
            if (cased >= 0 && RaccourciSousLeCurseur() is { } raccourci)
            {
                me.AddToHotbar(raccourci, 0, cased);
                AnnoncerRaccourci(objet.Name, raccourci);
            }

            return;
        }

        // A worn piece dropped on the bag area, while on the bag tab, is unequipped; other drops
        // inside the window do nothing.
        if (_onglet == Onglet.Sac && _zoneSac.Contains(local.X, local.Y))
        {
            Retirer(depuisEmplacement);
            return;
        }
    }

    // ==============================================================================================
    // L'appui sur la fenêtre et les clics
    // ==============================================================================================
    protected override void OnMouseDown(MouseButton mouseButton, Point mousePosition, bool userAction = true)
    {
        base.OnMouseDown(mouseButton, mousePosition, userAction);

        LacherLesCases();

        if (mouseButton == MouseButton.Left)
        {
            // Only the left button starts a press, for both the drag and CommencerPlus.
            var local = CanvasPosToLocal(mousePosition);
            CommencerAppui(local);
            CommencerPlus(local);
        }
    }

    protected override void OnMouseMoved(int x, int y, int dx, int dy)
    {
        base.OnMouseMoved(x, y, dx, dy);
        SuivreAppui(LocalMouse());
    }

    protected override void OnMouseClicked(MouseButton mouseButton, Point mousePosition, bool userAction = true)
    {
        // Un clic qui termine un glisser lâche l'objet.
        if (mouseButton == MouseButton.Left && _glisse)
        {
            // Returning here keeps the drop from also being handled as an ordinary click.
            Lacher(CanvasPosToLocal(mousePosition));
            return;
        }

        // Any other click cancels a pending press so it cannot turn into a drag later.
        AnnulerGlisser();

        // The flag is consumed once: the click delivered with a double-click does not also toggle
        // the slot filter.
        var doubleClic = _clicApresDouble;
        _clicApresDouble = false;
        if (mouseButton == MouseButton.Left
            && !doubleClic
            && EmplacementSous(CanvasPosToLocal(mousePosition)) is { } emplacement)
        {
            BasculerFiltre(emplacement);
            return;
        }

        base.OnMouseClicked(mouseButton, mousePosition, userAction);
    }

    /// <summary>
    /// Relâcher le bouton termine aussi le glisser, même quand le moteur ne renvoie pas de clic.
    /// </summary>
    protected override void OnMouseUp(MouseButton mouseButton, Point mousePosition, bool userAction = true)
    {
        base.OnMouseUp(mouseButton, mousePosition, userAction);
        if (mouseButton == MouseButton.Left && _glisse)
        {
            // Lacher clears the press state, so whichever of OnMouseUp and OnMouseClicked sees the
            // drag first drops it, and the other finds nothing.
            Lacher(CanvasPosToLocal(mousePosition));
        }

        AnnulerGlisser();
        LacherPlus();
    }

    /// <summary>
    /// Le double-clic équipe ou utilise un objet du sac, ou retire la pièce d'un emplacement.
    /// </summary>
    protected override void OnMouseDoubleClicked(MouseButton mouseButton, Point mousePosition, bool userAction = true)
    {
        base.OnMouseDoubleClicked(mouseButton, mousePosition, userAction);
        if (mouseButton != MouseButton.Left || Globals.Me is not { } me)
        {
            return;
        }

        var local = CanvasPosToLocal(mousePosition);
        AnnulerGlisser();
        // Marks the click that may arrive with this double-click, so OnMouseClicked will not treat
        // it as a filter toggle.
        _clicApresDouble = true;

        if (CaseSacSous(local) is { } caseSac)
        {
            if (_parCase.TryGetValue(caseSac, out var entree))
            {
                // Equipment goes through Equiper, with its level check and sound; other items are
                // used directly.
                if (entree.Objet.ItemType == ItemType.Equipment)
                {
                    Equiper(me, entree);
                }
                else
                {
                    me.TryUseItem(caseSac);
                }
            }
            return;
        }

        // Double-clicking a filled hexagon unequips its piece.
        if (EmplacementSous(local) is { } emplacement && PersonnageScreen.ObjetPorte(me, emplacement, out _) != null)
        {
            Retirer(emplacement);
        }
    }

    protected override bool OnMouseWheeled(int delta)
    {
        // On the appearance tab the wheel is always consumed; on the bag tab only when
        // DefilerLeSac reports it used the wheel; otherwise it falls to the base class.
        if (_onglet == Onglet.Apparence)
        {
            DefilerApparence(delta);
            return true;
        }

        if (_onglet == Onglet.Sac && DefilerLeSac(delta))
        {
            return true;
        }

        return base.OnMouseWheeled(delta);
    }

    /// <summary>Un emplacement cliqué restreint le sac aux pièces qui vont dedans.</summary>
    private void BasculerFiltre(int emplacement)
    {
        // Clicking the slot already filtered while on the bag tab clears the filter; otherwise
        // that slot becomes the filter. For example, with filter 3 on the appearance tab, clicking
        // 3 keeps 3 and switches to the bag.
        _filtreEmplacement = _filtreEmplacement == emplacement && _onglet == Onglet.Sac ? -1 : emplacement;
        ChangerOnglet(Onglet.Sac);
        // The shown list changes, so scrolling returns to the top and the view is marked for
        // rebuild.
        _rangeeHaut = 0;
        _vueSale = true;
        Son("onglet");
    }

    private Entree? PiecePrise(Player me)
    {
        // Yields an entry only while the left button is still held on a bag press, and only for
        // equipment whose slot lies within MyEquipment.
        if (_appuiSac < 0 || !Globals.InputManager.IsMouseButtonDown(MouseButton.Left)
            || !_parCase.TryGetValue(_appuiSac, out var entree))
        {
            return null;
        }

        var objet = entree.Objet;
        return objet.ItemType != ItemType.Equipment || objet.EquipmentSlot < 0 || objet.EquipmentSlot >= me.MyEquipment.Length
            ? null
            : entree;
    }

    private Entree? PieceEssayee(Player me)
    {
        // Same equipment and slot-range check as PiecePrise, applied to _essai.
        if (_essai < 0 || !_parCase.TryGetValue(_essai, out var entree))
        {
            return null;
        }

        var objet = entree.Objet;
        return objet.ItemType != ItemType.Equipment || objet.EquipmentSlot < 0 || objet.EquipmentSlot >= me.MyEquipment.Length
            ? null
            : entree;
    }

    // ==============================================================================================
    // Ce que la carte doit savoir des pièces, et ce qui a déjà bougé
    // ==============================================================================================
    /// <summary>
    /// Relit la carte, et dit quand une pièce a changé : celle que l'on vient de monter ou de
    /// descendre s'éclaire. Les apports des pièces portées sont recalculés.
    /// </summary>
    private void SuivreLEquipement(Player me)
    {
        var porte = me.MyEquipment;
        // Changes are compared only against an earlier snapshot of the same length; the first call
        // only records.
        if (_equipementLu is { Length: int } avant && avant.Length == porte.Length)
        {
            for (var i = 0; i < porte.Length; i++)
            {
                if (porte[i] == avant[i])
                {
                    continue;
                }

                // Any change restarts the highlight clock; when several slots change in one call,
                // the last one seen sets each highlight field.
                _eclatA = Timing.Global.MillisecondsUtc;
                // La pièce montée éclaire son emplacement, celle qui descend éclaire sa case.
                if (porte[i] >= 0)
                {
                    _eclatEmplacement = i;
                }
                else
                {
                    // MyEquipment holds bag slot indexes, so avant[i] is the bag slot the removed
                    // piece returns to.
                    _eclatCase = avant[i];
                }
            }
        }

        // A copy is kept so later in-place changes to MyEquipment still show up as differences.
        _equipementLu = (int[])porte.Clone();
        // Contributions are recomputed on every call and flagged as read; LireLeSac clears that
        // flag after a rebuild.
        _apports = PersonnageScreen.ApportsDe(PersonnageScreen.Portes(me));
        _apportsLus = true;
    }

    /// <summary>L'intensité du repère d'une pièce qui vient d'être touchée, 0 une fois calmé.</summary>
    private float Eclat(long now, bool concerne) => !concerne || now - _eclatA >= 450
        ? 0f
        : 1f - (now - _eclatA) / 450f;

    // ==============================================================================================
    // Le guerrier dans la dalle
    // ==============================================================================================
    private void DessinerGuerrier(GwenRenderer renderer, Player me, long now)
    {
        var des = _d.X(144);
        if (_onglet == Onglet.Apparence)
        {
            Techniques.TechniqueArt.GlowRect(renderer, _d.R(34, 112, 220, 276),
                A(new Color(255, 255, 140, 50), 0.18f), false, "tech_lueur.png");
            DessinerDalle(renderer, des, _d.Y(365), _d.L(75));
            var n = Math.Max(1, (int)MathF.Round(5 * _d.S));
            var py = _d.Y(367);
            PersonnageScreen.DessinerPersonnage(renderer, me, now, des, py, n, _rangee, _fade);
            DessinerPlaqueTete(renderer, me, n, py);
            DessinerTourner(renderer, _d.R(28, 354, 28, 22), _d.R(232, 354, 28, 22));
        }
        else
        {
            Techniques.TechniqueArt.GlowRect(renderer, _d.R(54, 104, 180, 250),
                A(new Color(255, 255, 140, 50), 0.18f), false, "tech_lueur.png");
            DessinerDalle(renderer, des, _d.Y(313), _d.L(62));
            var n = Math.Max(1, (int)MathF.Round(4 * _d.S));
            PersonnageScreen.DessinerPersonnage(renderer, me, now, des, _d.Y(315), n, _rangee, _fade);

            DessinerTourner(renderer, _d.R(112, 340, 28, 22), _d.R(148, 340, 28, 22));

            // Equipment hexagons are drawn only outside the appearance tab; markers follow on both
            // tabs.
            DessinerEmplacements(renderer, me, now);
        }

        DessinerReperes(renderer, me, now);
    }

    /// <summary>Une dalle octogonale, première bande éclairée par le dessus comme le panneau d'entité.</summary>
    private void DessinerDalle(GwenRenderer renderer, int cx, int cy, int rayon)
    {
        Octogone(renderer, cx, cy, rayon, new Color(255, 26, 31, 44), new Color(255, 26, 31, 44), null);
        // The inner octagon is inset by 6 scaled units and drawn with a gradient and a rim over
        // the solid outer one.
        Octogone(renderer, cx, cy, rayon - _d.L(6), new Color(255, 90, 94, 104), new Color(255, 46, 50, 60), new Color(255, 255, 160, 70));

        // The shadow's width is rayon·60/72 with integer division and its height a fifth of that;
        // rayon 62 gives demi 25, a 50 by 10 shadow.
        var demi = rayon * 30 / 72;
        Techniques.TechniqueArt.Image(renderer, "tech_ombre.png", new Rectangle(cx - demi, cy - demi / 5, demi * 2, demi * 2 / 5), A(TechniqueArt.Black, 0.45f));
    }

    /// <summary>Un octogone aplati, dessiné par bandes horizontales.</summary>
    private void Octogone(GwenRenderer renderer, int cx, int cy, int rayon, Color clair, Color sombre, Color? lisere)
    {
        // Vertices sit at 22.5° plus 45° steps, with the vertical scaled by 0.3 to flatten the
        // shape.
        var sommets = new (float X, float Y)[8];
        for (var i = 0; i < 8; i++)
        {
            var a = MathF.PI / 8 + i * MathF.PI / 4;
            sommets[i] = (cx + MathF.Cos(a) * rayon, cy + MathF.Sin(a) * rayon * 0.3f);
        }

        // Rows run from the floor of the top vertex to the ceiling of the bottom one.
        var haut = (int)MathF.Floor(sommets.Min(point => point.Y));
        var bas = (int)MathF.Ceiling(sommets.Max(point => point.Y));
        var trait = lisere == null ? null : A(lisere, 0.5f);
        for (var y = haut; y < bas; y++)
        {
            // Traverse gives the left and right crossing at each row's centre; rows with no
            // crossing are skipped.
            if (!PersonnageScreen.Traverse(sommets, y + 0.5f, out var x0, out var x1))
            {
                continue;
            }

            // ou runs from 0 at the top to about 1 at the bottom. The blend factor |ou - 0.45|·1.6
            // is 0 near 45% of the height, the lightest row, and rises to 0.72 at the top and 0.88
            // at the bottom.
            var ou = (y + 0.5f - haut) / Math.Max(1, bas - haut);
            HudShapes.Span(renderer, x0, x1, y, 1, A(GalvoriaHud.Lerp(clair, sombre, Math.Abs(ou - 0.45f) * 1.6f)));
            if (trait != null)
            {
                // The rim adds a 2-pixel span at both ends of each row.
                HudShapes.Span(renderer, x0, x0 + 2, y, 1, trait);
                HudShapes.Span(renderer, x1 - 2, x1, y, 1, trait);
            }
        }

        if (trait != null)
        {
            // Vertices 5 and 6, at 247.5° and 292.5°, form the top edge, and 2 and 1 the bottom,
            // each listed left to right.
            HudShapes.Span(renderer, sommets[5].X, sommets[6].X, haut, 2, trait);
            HudShapes.Span(renderer, sommets[2].X, sommets[1].X, bas - 2, 2, trait);
        }
    }

    // ==============================================================================================
    // Tourner le guerrier, les emplacements
    // ==============================================================================================
    // Une flèche de chaque côté du personnage, pour le tourner d'un regard à l'autre.
    private void DessinerTourner(GwenRenderer renderer, Rectangle gauche, Rectangle droite)
    {
        // The lookup tables map the current facing, clamped to 0 to 3, to the next one in each
        // direction.
        BoutonTourner(renderer, gauche, "tourner:gauche", true, () => _rangee = TourGauche[Math.Clamp(_rangee, 0, 3)]);
        BoutonTourner(renderer, droite, "tourner:droite", false, () => _rangee = TourDroite[Math.Clamp(_rangee, 0, 3)]);
    }

    private void BoutonTourner(GwenRenderer renderer, Rectangle rect, string cle, bool versLaGauche, Action tourner)
    {
        // The hover state is looked up by key and brightens the outline and the arrow.
        var survole = IsHot(cle);
        TechniqueArt.Fill(renderer, rect, A(new Color(255, 10, 14, 24)));
        TechniqueArt.Outline(renderer, rect, A(survole ? TechniqueArt.Line2 : TechniqueArt.Line), 1);

        var flecheL = Math.Max(3, _d.L(6));
        var flecheH = Math.Max(5, _d.L(10));
        // The arrow's box is centred horizontally in the button and vertically on its middle.
        var centreX = rect.X + (rect.Width - flecheL) / 2;
        var centreY = rect.Y + rect.Height / 2;
        FlecheLaterale(renderer, centreX, centreY, flecheL, flecheH, versLaGauche,
            A(survole ? TechniqueArt.White : TechniqueArt.Soft));

        // The hit region and its action are registered again on every draw.
        AddHit(rect, cle, tourner);
    }

    /// <summary>Une flèche triangulaire vers un bord, dessinée bande par bande comme le reste.</summary>
    private static void FlecheLaterale(GwenRenderer renderer, int gauche, int centreY, int largeur, int hauteur,
        bool versLaGauche, Color couleur)
    {
        for (var i = 0; i < largeur; i++)
        {
            // Each column is one pixel wide. Its half-height grows from the tip column to
            // hauteur/2 at the base; with width 6 and height 10, the tip is round(0.83) = 1 and
            // the base 5.
            var colonne = versLaGauche ? i : largeur - 1 - i;
            var demi = Math.Max(1, (int)MathF.Round(hauteur / 2f * (colonne + 1) / largeur));
            TechniqueArt.Fill(renderer, new Rectangle(gauche + i, centreY - demi, 1, demi * 2), couleur);
        }
    }
}
