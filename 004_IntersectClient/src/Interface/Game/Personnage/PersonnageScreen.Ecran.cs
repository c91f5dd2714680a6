/*
 * Draws and drives the character screen, which has three tabs: equipment, characteristics and
 * customisation. Each frame, DrawScreen clears the hit-cell lists and redraws only the active
 * tab's panels, and those drawing methods fill the lists again. Update runs separately: it keeps
 * the search box visible only on the equipment tab and repairs the bag and slot selection after
 * the inventory changes. Mouse overrides turn presses into drag-and-drop, double-clicks into use
 * or unequip, and right-clicks into selection. Tab switches and hiding always cancel a pending
 * drag first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Intersect.Client.Entities;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Input;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.General;
using Intersect.Client.Interface.Game.EntityPanel;
using Intersect.Client.Interface.Game.Techniques;
using Intersect.Client.Localization;
using Intersect.Client.Networking;
using Intersect.Client.Spells;
using Intersect.Enums;
using Intersect.Framework.Core.GameObjects.Items;
using Intersect.Framework.Core.GameObjects.PlayerClass;
using Intersect.GameObjects;
using Intersect.Localization;
using Intersect.Models;
using Base = Intersect.Client.Framework.Gwen.Renderer.Base;

namespace Intersect.Client.Interface.Game.Personnage;

/// <summary>
/// L'écran « Personnage » : les caractéristiques, l'équipement et la personnalisation, par onglets.
/// </summary>
public sealed partial class PersonnageScreen : CharteScreen
{
    #region Onglets

    private Onglet _onglet = Onglet.Caracteristiques;

    /// <summary>L'onglet actif.</summary>
    public Onglet OngletActif => _onglet;

    /// <summary>
    /// Ouvre l'écran sur l'onglet donné.
    /// </summary>
    public void Open(Onglet onglet)
    {
        // Sets the requested tab as active, sizes the screen to the canvas and shows it only if it
        // is hidden, so calling Open on a visible screen just switches tabs.
        _onglet = onglet == Onglet.Caracteristiques ? Onglet.Caracteristiques : onglet;
        FitCanvas();
        if (IsHidden)
        {
            Show();
        }
    }

    #endregion

    public PersonnageScreen(Canvas gameCanvas) : base(gameCanvas, nameof(PersonnageScreen))
    {
        _gameCanvas = gameCanvas;
        BuildRecherche();
    }

    /// <remarks>
    /// La recherche ne se montre que sur l'onglet « Équipement ».
    /// </remarks>
    public override void Show()
    {
        base.Show();
        // Runs after base.Show so the search box's visibility matches the tab the screen opens on.
        _recherche.IsHidden = _onglet != Onglet.Equipement;
    }

    /// <remarks>La fenêtre ne se ferme pas tant que l'inventaire ne peut pas l'être.</remarks>
    public override void Hide()
    {
        // When the inventory cannot be closed, the call returns with no effect: the drag and the
        // search focus stay as they are.
        if (!Globals.CanCloseInventory)
        {
            return;
        }

        // Drops any drag in progress and removes keyboard focus from the search box before the
        // window goes away.
        AnnulerGlisser();
        _recherche.Blur();
        base.Hide();
    }

    public void Update()
    {
        if (IsHidden)
        {
            return;
        }

        FitCanvas();
        var equipement = _onglet == Onglet.Equipement;
        // The two values are equal only when the box's visibility is out of step with the tab, so
        // the box changes state only on a tab change and not on every frame.
        if (_recherche.IsHidden == equipement)
        {
            _recherche.IsHidden = !equipement;
            if (!equipement)
            {
                // Focus is removed when the box is hidden so typing does not go on into a box that
                // cannot be seen.
                _recherche.Blur();
            }
        }

        PlacerRecherche();
        // Runs every frame, so a selection that points to an item that is used up, moved or
        // equipped is corrected before the next draw.
        CorrigerSelection();
    }

    protected override void DrawScreen(Base renderer, long now)
    {
        var player = Globals.Me;
        if (player == null)
        {
            return;
        }

        // The hit-cell lists are emptied here because the drawing methods below rebuild them, so
        // only rectangles drawn this frame can be hit.
        _cases.Clear();
        _casesEmplacements.Clear();
        _casesRaccourcis.Clear();
        var equipement = _onglet == Onglet.Equipement;

        DrawBackdrop(renderer, TechniqueArt.Ki);
        // The zeni gauge is always shown; the carry gauge is added only on the equipment tab, for
        // example "carried/capacity" turning red when LireLaCharge reports an overload.
        var monnaie = new Gauge(Strings.Personnage.Zeni, GalvoriaHud.Amount(player.Zeni), TechniqueArt.Gold);
        var surcharge = player.LireLaCharge();
        var encombrement = new Gauge(
            Strings.Inventaire.ChargeLabel,
            Strings.Inventaire.ChargeAmount.ToString(GalvoriaHud.Amount(surcharge.Porte), GalvoriaHud.Amount(surcharge.Capacite)),
            surcharge.Surcharge ? TechniqueArt.Red : TechniqueArt.Text
        );
        DrawTopBar(renderer, Strings.Personnage.Title, Fil(player), equipement ? [monnaie, encombrement] : [monnaie]);
        DessinerOnglets(renderer, player);

        if (equipement)
        {
            DessinerScene(renderer, player, now);
            DessinerPanoplies(renderer, player);
            // In the equipment tab the drag ghost is drawn last so it stays above the bag, the
            // slots and the sheet.
            DessinerSac(renderer, player, now);
            DessinerFiche(renderer, player, now);
            DessinerGlisser(renderer, player);
            return;
        }

        if (_onglet == Onglet.Personnalisation)
        {
            // The preview title and ornament are reset to null before the lists are drawn, so a
            // preview lasts only for the frame in which the lists set it again.
            _essaiTitre = null;
            _essaiOrnement = null;
            var titres = Titres(player);
            var ornements = Ornements(player);
            DessinerTitres(renderer, titres);
            DessinerOrnements(renderer, player, ornements);
            DessinerScene(renderer, player, now);
            DessinerPlaquePortee(renderer, player, titres, ornements);
            return;
        }

        // Characteristics tab, the default case: data is prepared first, and the stat tooltip is
        // drawn last, over the other panels, using the preview that DessinerStats returns.
        PreparerCaracteristiques(player);
        DessinerScene(renderer, player, now);
        DessinerProgression(renderer, player, now);
        var apercu = DessinerStats(renderer, player);
        DessinerColonneDroite(renderer, player, now);
        DessinerInfobulleStat(renderer, apercu);
    }

    /// <summary>Le fil de la fiche, au titre de l'écran.</summary>
    private static string Fil(Player me)
    {
        // If the class descriptor cannot be found, the class part of the line stays empty while
        // the name and level still appear.
        var classe = string.Empty;
        if (ClassDescriptor.TryGet(me.Class, out var descriptor))
        {
            classe = Traduction.Contenu(descriptor.Name);
        }

        return Strings.Personnage.Thread.ToString(me.Name, classe, me.Level);
    }

    /// <summary>
    /// Delegates to the player's count of items in the bag.
    /// </summary>
    private static int PlacesOccupees(Player me) => me.ObjetsDansLeSac();

    #region Ruban des onglets

    private void DessinerOnglets(Base renderer, Player me)
    {
        var titre = Strings.Personnage.Title.ToString().ToUpperInvariant();
        var fil = Fil(me).ToUpperInvariant();
        // The tabs begin after the upper-case title and subtitle line, which are measured with the
        // same fonts, sizes and spacing as the top bar, plus fixed gaps, so they never overlap
        // that text.
        var x = _d.X(36f) + TechniqueArt.Measure(renderer, TechniqueArt.Display, Pt(40f), titre).X
                          + _d.L(26f) + TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, Pt(12f), fil, _d.Em(0.22f, 12f))
                          + _d.L(34f);
        var y = _d.Y(37f);
        var haut = _d.L(36f);

        var onglets = new (Onglet Onglet, string Libelle, string? Badge)[]
        {
            (Onglet.Equipement, Strings.Personnage.CategoryEquipment, null),
            (Onglet.Caracteristiques, Strings.Personnage.TabStats, "C"),
            (Onglet.Personnalisation, Strings.Personnage.TabCustomization, null)
        };
        foreach (var (onglet, libelle, badge) in onglets)
        {
            var texte = libelle.ToUpperInvariant();
            var large = TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, Pt(12f), texte, _d.Em(0.2f, 12f));
            // Each tab is its text width plus 36 units of padding, plus 26 more when it carries a
            // badge; for example, 100 units of text with a badge give a width of 162.
            var largeur = large + _d.L(36f) + (badge != null ? _d.L(26f) : 0);
            var rect = new Rectangle(x, y - haut / 2, largeur, haut);
            var actif = onglet == _onglet;
            var cle = $"onglet:{onglet}";
            var survole = IsHot(cle);

            // Three layers: a dark fill that is more opaque when active, a Ki-coloured gradient on
            // the active tab only, and a border coloured active, hovered or plain in that order of
            // priority.
            TechniqueArt.Patch(renderer, "tech_chanfrein8.png", rect, A(new Color(actif ? 235 : 180, 12, 17, 28)), 10);
            if (actif)
            {
                TechniqueArt.Patch(renderer, "tech_chanfrein8_degrade.png", rect, A(TechniqueArt.Mix(TechniqueArt.Ki, new Color(255, 20, 27, 42), 0.35f)), 10);
            }
            TechniqueArt.Patch(renderer, "tech_chanfrein8_bord.png", rect, A(actif ? TechniqueArt.Alpha(TechniqueArt.Ki, 0.8f) : survole ? TechniqueArt.Line2 : TechniqueArt.Line), 10);

            var couleurTexte = actif ? TechniqueArt.White : survole ? TechniqueArt.Text : TechniqueArt.Soft;
            TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(12f), texte, rect.X + _d.L(18f), y, _d.Em(0.2f, 12f), A(couleurTexte));

            if (badge != null)
            {
                // The badge is an 18-unit square set 18 units in from the tab's right edge and
                // centred vertically on the row.
                var puce = new Rectangle(rect.Right - _d.L(18f) - _d.L(18f), y - _d.L(9f), _d.L(18f), _d.L(18f));
                TechniqueArt.Outline(renderer, puce, A(TechniqueArt.Line2), 1);
                TechniqueArt.TextCenter(renderer, TechniqueArt.Label, Pt(12f), badge, puce.X + puce.Width / 2, puce.Y + puce.Height / 2, A(TechniqueArt.Soft));
            }

            if (!actif)
            {
                // Only inactive tabs get a hit region, so a click on the current tab does nothing.
                AddHit(rect, cle, () => ChoisirOnglet(onglet));
            }

            // The next tab starts 8 units after this one, and the details toggle sits 8 units
            // after the last tab.
            x = rect.Right + _d.L(8f);
        }

        DrawDetailsToggleLeft(renderer, x + _d.L(8f), y);
    }

    protected override string DetailsKey => "PersonnageDetails";

    private void ChoisirOnglet(Onglet onglet)
    {
        // A drag is cancelled before the tab changes so that a press begun in one tab cannot drop
        // in another.
        AnnulerGlisser();
        _onglet = onglet;
    }

    #endregion

    #region Interaction

    /// <summary>Le cas sélectionné reste celui d'un objet encore là ou l'emplacement est tenu.</summary>
    private void CorrigerSelection()
    {
        var player = Globals.Me;
        if (player == null)
        {
            return;
        }

        // A bag selection is cleared when its index is past the end of the inventory or the slot
        // there is null or holds an empty item id.
        if (_selectionSac >= 0 && (_selectionSac >= player.Inventory.Length || (player.Inventory[_selectionSac]?.ItemId ?? Guid.Empty) == Guid.Empty))
        {
            _selectionSac = -1;
        }
        else if (_selectionSac >= 0)
        {
            // MyEquipment holds bag indices; if the selected bag item is now equipped, the
            // selection moves to its slot, for example MyEquipment[1] == 5 with bag cell 5
            // selected becomes slot 1.
            var emplacement = Array.IndexOf(player.MyEquipment, _selectionSac);
            if (emplacement >= 0)
            {
                SelectionnerEmplacement(emplacement);
            }
        }

        // Pour maintenir l'état, il suffit de vérifier que l'emplacement sélectionné est tenu
        if (_selectionEmplacement >= 0 && ObjetPorte(player, _selectionEmplacement, out _) == null)
        {
            _selectionEmplacement = -1;
        }
    }

    /// <summary>
    /// Bag and slot selection exclude each other: choosing one always sets the other to -1.
    /// </summary>
    private void Selectionner(int caseSac)
    {
        _selectionSac = caseSac;
        _selectionEmplacement = -1;
    }

    private void SelectionnerEmplacement(int emplacement)
    {
        _selectionEmplacement = emplacement;
        _selectionSac = -1;
    }

    #region Glisser-déposer

    protected override void OnMouseDown(MouseButton mouseButton, Point mousePosition, bool userAction = true)
    {
        base.OnMouseDown(mouseButton, mousePosition, userAction);
        if (mouseButton == MouseButton.Left)
        {
            // Only the left button starts a press, at the point converted to screen-local
            // coordinates.
            CommencerAppui(CanvasPosToLocal(mousePosition));
        }
    }

    protected override void OnMouseMoved(int x, int y, int dx, int dy)
    {
        base.OnMouseMoved(x, y, dx, dy);

        // Follows the press with the current local mouse position, which lets a held press turn
        // into a drag.
        SuivreAppui(LocalMouse());
    }

    protected override void OnMouseClicked(MouseButton mouseButton, Point mousePosition, bool userAction = true)
    {
        // A left click that ends a drag is used up as a drop and does not reach the base handler,
        // so hit regions under the pointer do not also fire.
        if (mouseButton == MouseButton.Left && _glisse)
        {
            Lacher(CanvasPosToLocal(mousePosition));
            return;
        }

        AnnulerGlisser();
        base.OnMouseClicked(mouseButton, mousePosition, userAction);
    }

    protected override void OnMouseUp(MouseButton mouseButton, Point mousePosition, bool userAction = true)
    {
        // Whether or not a drop happened, the drag state is reset afterwards, so no release leaves
        // a drag open.
        base.OnMouseUp(mouseButton, mousePosition, userAction);
        if (mouseButton == MouseButton.Left && _glisse)
        {
            Lacher(CanvasPosToLocal(mousePosition));
        }

        AnnulerGlisser();
    }

    protected override void OnMouseDoubleClicked(MouseButton mouseButton, Point mousePosition, bool userAction = true)
    {
        base.OnMouseDoubleClicked(mouseButton, mousePosition, userAction);
        if (mouseButton != MouseButton.Left || Globals.Me is not { } player)
        {
            return;
        }

        var local = CanvasPosToLocal(mousePosition);
        // Double-click on a bag cell selects it and asks to use the item; on a slot it sends an
        // unequip request, but only if something is worn there.
        if (CaseSacSous(local) is { } caseSac)
        {
            Selectionner(caseSac);
            player.TryUseItem(caseSac);
        }
        else if (EmplacementSous(local) is { } emplacement &&
                 ObjetPorte(player, emplacement, out _) != null)
        {
            PacketSender.SendUnequipItem(emplacement);
        }
    }

    protected override void OnEmptyClick(MouseButton mouseButton, Intersect.Point local)
    {
        if (mouseButton != MouseButton.Right || Globals.Me is not { } player)
        {
            return;
        }

        // Right-click selects a bag cell, or a slot only when it holds a worn item; a right-click
        // elsewhere changes nothing.
        if (CaseSacSous(local) is { } caseSac)
        {
            Selectionner(caseSac);
        }
        else if (EmplacementSous(local) is { } emplacement && ObjetPorte(player, emplacement, out _) != null)
        {
            SelectionnerEmplacement(emplacement);
        }
    }

    #endregion Glisser-déposer

    #endregion

    #region Caractéristiques

    private readonly Dictionary<Guid, List<(string Fonction, string Details, string Source)>> _sources = new();

    /// <summary>La requête telle qu'elle filtre la liste.</summary>
    private string _requete = string.Empty;

    private int _pas = 1;

    #endregion

    #region Équipement

    /// <summary>
    /// -1 means nothing is selected; at most one of the two selection indices is 0 or more.
    /// </summary>
    private int _selectionSac = -1;
    private int _selectionEmplacement = -1;
    /// <summary>
    /// Bag cell rectangles paired with their inventory slot, emptied at the start of each
    /// DrawScreen.
    /// </summary>
    private readonly List<(Rectangle Rectangle, int Slot)> _cases = new();
    private readonly List<(Rectangle Rectangle, int Indice)> _casesRaccourcis = new();

    /// <summary>La case appuyée, que le relâchement consomme.</summary>
    private int _appuiSac = -1;
    /// <summary>
    /// Slot counterpart of the pressed bag cell; -1 means no slot is pressed.
    /// </summary>
    private int _appuiEmplacement = -1;

    #endregion

    #region Personnalisation

    /// <summary>
    /// Emptied at the start of each frame together with the other hit lists.
    /// </summary>
    private readonly List<(Rectangle Rectangle, int Indice)> _casesEmplacements = new();

    #endregion

    #region Bonus

    private void DessinerBonus(Base renderer)
    {
        TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(12f), Strings.Personnage.BonusesHeading.ToString().ToUpperInvariant(), _d.X(FicheX), _d.Y(222f), _d.Em(0.2f, 12f), A(TechniqueArt.Dim));
        TechniqueArt.TextRight(renderer, TechniqueArt.Body, Pt(12f), Strings.Personnage.BonusesDetail, _d.X(1552f), _d.Y(222f), A(TechniqueArt.Dim));

        for (var i = 0; i < EffetsMontres.Length; i++)
        {
            var effet = EffetsMontres[i];
            // Rows are 44 units high on a 48-unit step, so each row is followed by a 4-unit gap.
            var ligne = _d.R(FicheX, 236f + i * 48f, 404f, 44f);
            // An effect missing from the current totals counts as 0, which draws it in the dimmer
            // colours.
            var apport = _avant.Effets.GetValueOrDefault(effet);

            TechniqueArt.Fill(renderer, ligne, A(new Color(180, 7, 10, 18)));
            TechniqueArt.Outline(renderer, ligne, A(TechniqueArt.Line), 1);

            string libelle;
            LocalizedString texte;
            // The experience effect takes its label from the character strings; other effects use
            // the localised bonus name for their numeric value, or the enum name when none exists.
            if (effet == ItemEffect.EXP)
            {
                libelle = Strings.Character.ExperienceBonus.ToString();
            }
            else if (Strings.ItemDescription.BonusEffects.TryGetValue((int)effet, out texte))
            {
                libelle = Libelle(texte);
            }
            else
            {
                libelle = effet.ToString();
            }

            TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, Pt(13f), libelle, ligne.X + _d.L(10f), ligne.Y + _d.L(15f), A(apport != 0 ? TechniqueArt.Text : TechniqueArt.Soft));
            // La description de l'effet, en Détails seulement.
            if (Details && Strings.Personnage.EffectDescriptions.TryGetValue((int)effet, out var description))
            {
                // Only the first wrapped line of the description is kept so it fits under the
                // label in the 44-unit row.
                var precis = TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12f), description, ligne.Width - _d.L(78f), 1).FirstOrDefault();
                TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12f), precis, ligne.X + _d.L(10f), ligne.Y + _d.L(31f), A(TechniqueArt.Dim));
            }

            var valeur = apport != 0 ? Signe(apport, true) : "0 %";
            var largeur = TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(18f), valeur, ligne.Right - _d.L(10f), ligne.Y + ligne.Height / 2, A(apport != 0 ? TechniqueArt.Text : TechniqueArt.Dim));

            if (_apres is { } apres)
            {
                // With a preview present, the change is drawn to the left of the value, offset by
                // the width TextRight returned for it; for example 5 now and 8 previewed show a
                // green +3, and 0 means nothing is drawn.
                var delta = apres.Effets.GetValueOrDefault(effet) - apport;
                if (delta != 0)
                {
                    TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(14f), Signe(delta, true), ligne.Right - _d.L(18f) - largeur, ligne.Y + ligne.Height / 2, A(delta > 0 ? TechniqueArt.Green : TechniqueArt.Red));
                }
            }
        }
    }

    #endregion

    #region Formes

    /// <summary>
    /// La couleur d'une forme, au jugé de son nom. Or par défaut : toutes les autres.
    /// </summary>
    private static Color CouleurForme(string nom)
    {
        // The tests run in order and the first match wins: a name containing both "blue" and " 2"
        // gets the blue colour because that test comes earlier.
        var n = Normaliser(nom);
        if (n.Contains("kaioken")) return new Color(255, 255, 70, 60);
        if (n.Contains("instinct")) return new Color(255, 214, 222, 240);
        if (n.Contains("blue") || n.Contains("bleu")) return new Color(255, 90, 210, 255);
        if (n.Contains("god") || n.Contains("dieu") || n.Contains("rose")) return new Color(255, 255, 110, 150);
        if (n.Contains(" 2") || n.Contains(" 3")) return new Color(255, 255, 236, 160);
        return new Color(255, 255, 196, 70);
    }

    private void DessinerFormes(Base renderer, Player me)
    {
        // Les formes connues et leur maîtrise
        var formes = new List<(SpellDescriptor Definition, int Maitrise)>();
        foreach (var memorise in me.Spells)
        {
            // Only spells with a non-empty id, a descriptor that can be found, and the Form family
            // are kept, each with its rank clamped by SpellMastery.
            if (memorise == null || memorise.Id == Guid.Empty || !SpellDescriptor.TryGet(memorise.Id, out var definition) ||
                SpellMastery.FamilyOf(definition) != TechniqueFamily.Form)
            {
                continue;
            }

            formes.Add((definition, SpellMastery.Clamp(memorise.Rank)));
        }

        TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(12f), Strings.Personnage.FormsHeading.ToString().ToUpperInvariant(), _d.X(FicheX), _d.Y(598f), _d.Em(0.2f,12f), A(TechniqueArt.Dim));
        TechniqueArt.TextRight(renderer, TechniqueArt.Body, Pt(12f), Strings.Personnage.FormsDetail, _d.X(1552f), _d.Y(598f), A(TechniqueArt.Dim));
        if (formes.Count == 0)
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(13f), Strings.Character.NoForms, _d.X(FicheX), _d.Y(636f), A(TechniqueArt.Dim));
            return;
        }

        SpellDescriptor? defActive = null;
        // The loop goes through every status, so if several Transform effects are present the last
        // one found is the active form.
        foreach (var etat in me.Status)
        {
            if (etat.Type == SpellEffect.Transform && SpellDescriptor.TryGet(etat.SpellId, out var definitionEtat))
            {
                defActive = definitionEtat;
            }
        }

        // Quatre formes tiennent ; au-delà, trois et la ligne « et N de plus ».
        var affichees = formes.Count > 4 ? 3 : formes.Count;
        // Rows are 50 units high on a 55-unit step starting at 614; for example, six forms show
        // three rows and the "more" line then gives 3.
        for (var i = 0; i < affichees; i++)
        {
            var (forme, maitrise) = formes[i];
            var couleur = CouleurForme(forme.Name);
            var y = 614f + i * 55f;
            var ligne = _d.R(FicheX, y, 404f, 50f);
            var estActive = defActive?.Id == forme.Id;

            TechniqueArt.FillHorizontal(renderer, ligne, A(couleur, 0.14f), A(new Color(200, 7, 10, 18)), A(new Color(180, 7, 10, 18)));
            TechniqueArt.Outline(renderer, ligne, A(estActive ? TechniqueArt.Alpha(TechniqueArt.Gold, 0.8f) : TechniqueArt.Line), 1);
            DrawHexEmblem(renderer, _d.R(1158f, y + 3f, 40f, 44f), Globals.ContentManager.GetTexture(TextureType.Spell, forme.Icon), -1, couleur, 0.62f);

            TechniqueArt.Italic(renderer, TechniqueArt.Display, Pt(19f), forme.Name, _d.X(1210f), _d.Y(y + 18f) - TechniqueArt.Measure(renderer, TechniqueArt.Display, Pt(19f), forme.Name).Y / 2, A(TechniqueArt.Text));
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12f), Strings.Personnage.FormRank.ToString(maitrise, 5), _d.X(1210f), _d.Y(y + 36f), A(TechniqueArt.Dim));
            if (estActive)
            {
                var etiquette = Strings.Character.FormActive.ToString().ToUpperInvariant();
                const float espace = 0.14f;
                var tailleT = _d.Em(espace, 12f);
                var large = TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, Pt(12f), etiquette, tailleT) + _d.L(12f);
                // The active badge is placed 10 units after the measured width of the form's name,
                // so it follows the name whatever its length.
                var pastille = new Rectangle((int)(_d.X(1210f) + TechniqueArt.Measure(renderer, TechniqueArt.Display, Pt(19f), forme.Name).X + _d.L(10f)), (int)_d.Y(y + 18f) - _d.L(8f), large, _d.L(16f));
                TechniqueArt.Patch(renderer, "tech_biais4.png", pastille, A(TechniqueArt.Gold), 5);
                TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(12f), etiquette, pastille.X + _d.L(6f), pastille.Y + pastille.Height / 2, tailleT, A(new Color(255, 26, 18, 6)));
            }

            for (var palier = 1; palier <= 5; palier++)
            {
                // Five pips run left to right on a 16-unit step ending at 1542: tier 1 starts at
                // 1462 and tier 5 at 1526. Tiers up to the mastery level are filled with the
                // form's colour, and the rest are dark with an outline.
                var pip = _d.R(1542 - (5 - palier + 1) * 16, y + 22f, 13f, 6f);
                TechniqueArt.Image(renderer, "tech_pip_mini.png", pip, A(palier <= maitrise ? couleur : new Color(255, 10, 14, 24)));
                if (palier > maitrise)
                {
                    TechniqueArt.Image(renderer, "tech_pip_mini_bord.png", pip, A(TechniqueArt.Line2));
                }
            }
        }

        if (affichees < formes.Count)
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12.5f), Strings.Personnage.FormsMore.ToString(formes.Count - affichees), _d.X(FicheX), _d.Y(614f + affichees * 55f + 14f), A(TechniqueArt.Soft));
        }
    }

    #endregion
}
