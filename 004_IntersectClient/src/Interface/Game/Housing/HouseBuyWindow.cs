/*
 * Shows a modal window for buying a listed plot, with or without a capsule, or for upgrading the
 * owner's house to a larger capsule. Open and OpenUpgrade reset the window's state, pick a default
 * capsule and show the window. Each frame, DrawScreen lays out the preview, capsule rows, price
 * and buttons, and registers hit areas whose actions change _capsuleId or the placement offsets.
 * Terrain, Folded, Selected, Total and CanBuy are recomputed from that state on every read, so the
 * drawing and Buy always agree. Buy, reached from the button or TryConfirm, checks CanBuy, arms a
 * two-second lock and sends a buy or upgrade packet; Refresh closes a sale window whose listing
 * changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Renderer;
using Base = Intersect.Client.Framework.Gwen.Renderer.Base;
using Intersect.Client.General;
using Intersect.Client.Interface.Game.EntityPanel;
using Intersect.Client.Interface.Game.Techniques;
using Intersect.Client.Localization;
using Intersect.Client.Networking;
using Intersect.Framework.Core;
using Intersect.Framework.Core.GameObjects.Housing;
using Intersect.Framework.Core.GameObjects.Maps.Attributes;
using Intersect.Models;
using Intersect.Network.Packets.Server;

namespace Intersect.Client.Interface.Game.Housing;

/// <summary>Confirmation d'achat d'une mise en vente libre : aperçu de l'emplacement, choix de la capsule et prix.</summary>
internal sealed class HouseBuyWindow : CharteScreen
{
    /// <summary>
    /// Listing being bought; set to default in upgrade mode, where Terrain reads _upgradeTerrain
    /// instead.
    /// </summary>
    private Client.Housing.Houses.Plot _plot;

    /// <summary>
    /// Capsule in play, set by Open or OpenUpgrade and by clicking a fitting row; it is read back
    /// through Selected.
    /// </summary>
    private Guid _capsuleId;

    /// <summary>
    /// UTC millisecond time before which CanBuy stays false; Buy sets it two seconds ahead, so
    /// repeated clicks or confirms within that span send nothing.
    /// </summary>
    private long _pendingUntil;

    /// <summary>
    /// -1 is passed through to HousingRules.Footprint as the default placement; a map click or a
    /// chip may store a column from 0 to maxX instead.
    /// </summary>
    private int _offsetX = -1;

    private int _offsetY = -1;

    /// <summary>
    /// Free terrain sized like the house interior, built by OpenUpgrade and read only while
    /// IsUpgrade is true.
    /// </summary>
    private TerrainArea _upgradeTerrain;

    /// <summary>Capsule en place dans la maison lors d'une montée.</summary>
    private CapsuleDescriptor _current;

    /// <summary>
    /// Card position and width for the layout; the card's height is computed each frame in
    /// DrawScreen from the number of rows.
    /// </summary>
    private const float Left = 820;

    private const float Top = 150;

    private const float CardWidth = 560;

    /// <summary>Au-delà de ces rangées la carte déborderait, la liste s'arrête là.</summary>
    private const int MaxRows = 4;

    /// <summary>Vrai pour monter une capsule plus grande plutôt que d'acheter le moodlet de mise en vente.</summary>
    public bool IsUpgrade { get; private set; }

    /// <summary>
    /// Every size check, the preview and the packets read the terrain through this, so both modes
    /// share the same drawing and rules.
    /// </summary>
    private TerrainArea Terrain => IsUpgrade ? _upgradeTerrain : _plot.Terrain;

    /// <summary>Capsule repliée du joueur, aucune lors d'une montée.</summary>
    private CapsuleDescriptor Folded => IsUpgrade ? null : Client.Housing.Houses.FoldedCapsule;

    /// <summary>Vrai tant que la capsule repliée ne tiendrait pas dans ce moodlet ou qu'une maison y est déjà bâtie, l'achat serait refusé, autant le dire.</summary>
    private bool FoldedBlocked => Folded is { } folded && (Prebuilt || !HousingRules.CapsuleFits(folded, Terrain.Width, Terrain.Height));

    public HouseBuyWindow(Canvas gameCanvas) : base(gameCanvas, nameof(HouseBuyWindow))
    {
        // Registered once for the window's lifetime; IsBlockingInput then limits the blocking to
        // when the window is shown.
        Interface.InputBlockingComponents.Add(this);
    }

    public override bool IsBlockingInput => !IsHidden;

    public void Open(Client.Housing.Houses.Plot plot)
    {
        // Clears every upgrade and placement value, so a previous upgrade or placement does not
        // carry over into this purchase.
        IsUpgrade = false;
        _current = null;
        _plot = plot;
        _pendingUntil = 0;
        _offsetX = -1;
        _offsetY = -1;
        var capsules = Capsules();
        // Default capsule: a prebuilt plot's own capsule, else the folded capsule, else the
        // cheapest that fits, since Capsules sorts by price. For example, on a 6x5 plot a cheaper
        // 8x4 capsule is skipped for the next one that fits.
        _capsuleId = plot.Terrain.Kind == TerrainKind.Prebuilt
            ? plot.Terrain.CapsuleId
            : Folded?.Id
              ?? capsules.FirstOrDefault(capsule => HousingRules.CapsuleFits(capsule, plot.Terrain.Width, plot.Terrain.Height))?.Id
              ?? Guid.Empty;
        Show();
    }

    /// <summary>Ouvre pour monter la maison du Seigneur en capsule plus grande.</summary>
    public void OpenUpgrade()
    {
        // Returns without showing unless the player owns an upgradable interior and its current
        // capsule is known.
        if (Client.Housing.Houses.Interior is not { IsOwner: true, CanUpgrade: true } interior || Client.Housing.Houses.InteriorCapsule is not { } current)
        {
            return;
        }

        IsUpgrade = true;
        _current = current;
        _plot = default;
        // The Free kind keeps Prebuilt false, and zero X and Y match the origin-based terrain that
        // Buy and DrawPreview use.
        _upgradeTerrain = new TerrainArea(Guid.Empty, interior.TerrainName, TerrainKind.Free, 0, Guid.Empty, 0, 0, interior.TerrainWidth, interior.TerrainHeight);
        _pendingUntil = 0;
        // Starts from the installed house's offsets, so the bigger capsule is first shown where
        // the current one stands.
        _offsetX = interior.OffsetX;
        _offsetY = interior.OffsetY;
        // Preselects the cheapest upgrade that fits the interior's terrain, if there is one.
        _capsuleId = UpgradeCapsules().FirstOrDefault(capsule => HousingRules.CapsuleFits(capsule, Terrain.Width, Terrain.Height))?.Id ?? Guid.Empty;
        Show();
    }

    /// <summary>Se referme si la mise en vente a trouvé acheteur pendant que la fenêtre était ouverte.</summary>
    public void Refresh()
    {
        if (IsHidden || IsUpgrade)
        {
            return;
        }

        // Looks the listing up again by terrain Id among the map's current plots.
        var plot = Client.Housing.Houses.PlotsOf(_plot.Map).FirstOrDefault(plot => plot.Terrain.Id == Terrain.Id);
        // A plot that now has a State, or an empty terrain Id on the result, hides the window so
        // it cannot be confirmed.
        if (plot.State is not null || plot.Terrain.Id == Guid.Empty)
        {
            Hide();
        }
    }

    /// <summary>Vrai quand l'emplacement porte déjà sa maison, le joueur achète alors la maison en place.</summary>
    private bool Prebuilt => Terrain.Kind == TerrainKind.Prebuilt;

    /// <summary>
    /// Every capsule in the lookup, cheapest first and then by name on equal price; the default
    /// choice in Open and OpenUpgrade relies on this order.
    /// </summary>
    private static List<CapsuleDescriptor> Capsules() => DatabaseObject<CapsuleDescriptor>.Lookup.Values
        .OfType<CapsuleDescriptor>()
        .OrderBy(capsule => capsule.Price)
        .ThenBy(capsule => capsule.Name)
        .ToList();

    /// <summary>Capsules d'un cran au-dessus de celle en place, seules proposées à la montée.</summary>
    private List<CapsuleDescriptor> UpgradeCapsules()
    {
        if (_current is not { } current)
        {
            return [];
        }

        // HousingRules.IsUpgrade decides which capsules qualify; callers check separately whether
        // each one fits the terrain.
        return Capsules().Where(capsule => HousingRules.IsUpgrade(current, capsule)).ToList();
    }

    /// <summary>
    /// Looked up again on every read, so a changed _capsuleId takes effect on the next frame.
    /// </summary>
    private CapsuleDescriptor Selected => DatabaseObject<CapsuleDescriptor>.Get(_capsuleId);

    private long Total
    {
        get
        {
            if (!IsUpgrade)
            {
                // Terrain price plus capsule price, with negatives clamped to 0. The capsule part
                // is dropped for a prebuilt plot or a folded capsule. For example, terrain 1,000
                // plus capsule 500 gives 1,500, and a prebuilt plot at 1,000 gives 1,000.
                return Math.Max(0, Terrain.Price) + (Prebuilt || Folded is not null ? 0 : Math.Max(0, Selected?.Price ?? 0));
            }

            // An upgrade costs only HousingRules.UpgradePrice between the current and the chosen
            // capsule, and 0 until both are known.
            return _current is null || Selected is not { } selected ? 0 : HousingRules.UpgradePrice(_current, selected);
        }
    }

    /// <summary>
    /// Every check must pass: a selected capsule that fits, no blocked folded capsule, a real
    /// upgrade in upgrade mode, enough Zeni to cover Total (0 with no local player), and no send
    /// within the last two seconds.
    /// </summary>
    private bool CanBuy => Selected is { } selected
        && HousingRules.CapsuleFits(selected, Terrain.Width, Terrain.Height)
        && !FoldedBlocked
        && (!IsUpgrade || (_current is not null && HousingRules.IsUpgrade(_current, selected)))
        && (Globals.Me?.Zeni ?? 0) >= Total
        && Timing.Global.MillisecondsUtc >= _pendingUntil;

    /// <summary>
    /// The return value tells only whether the window was visible, not whether a packet was sent.
    /// </summary>
    public bool TryConfirm()
    {
        if (IsHidden)
        {
            return false;
        }

        Buy();

        return true;
    }

    private void Buy()
    {
        if (!CanBuy)
        {
            return;
        }

        // Arms the two-second lock before sending, so it covers whichever packet follows.
        _pendingUntil = Timing.Global.MillisecondsUtc + 2000;

        // A prebuilt house is bought as it stands, with Guid.Empty as the capsule and -1 for both
        // offsets.
        if (Prebuilt || Selected is not { } selected)
        {
            PacketSender.SendHouseBuy(_plot.Map.Id, Terrain.Id, Guid.Empty, -1, -1);
            return;
        }

        // The footprint is computed on the terrain moved to 0,0, so the X and Y sent are tile
        // positions inside the terrain, matching the preview grid.
        var terrain = Terrain with { X = 0, Y = 0 };
        var footprint = HousingRules.Footprint(terrain, selected, _offsetX, _offsetY);
        if (IsUpgrade)
        {
            // The upgrade packet carries no map or terrain Id, only the capsule and its position.
            PacketSender.SendHouseUpgrade(_capsuleId, footprint.X, footprint.Y);
            return;
        }

        PacketSender.SendHouseBuy(_plot.Map.Id, Terrain.Id, _capsuleId, footprint.X, footprint.Y);
    }

    protected override void DrawScreen(Base renderer, long now)
    {
        var full = new Rectangle(0, 0, Width, Height);
        // Darkened full-screen veil drawn behind the card.
        TechniqueArt.Fill(renderer, full, A(new Color(255, 4, 6, 11), 0.55f));
        TechniqueArt.Image(renderer, "tech_voile.png", full, A(TechniqueArt.White));
        AddHit(full, "voile", () => { });

        // No rows for a prebuilt plot, whose house row is drawn below, and only the folded capsule
        // when there is one. Otherwise upgrade or all capsules are listed, fitting ones first; the
        // stable sort keeps price order in each group. The list is cut to MaxRows.
        var capsules = Prebuilt
            ? []
            : Folded is { } folded
                ? [folded]
                : (IsUpgrade ? UpgradeCapsules() : Capsules()).OrderByDescending(capsule => HousingRules.CapsuleFits(capsule, Terrain.Width, Terrain.Height)).Take(MaxRows).ToList();
        // At least one row of height is reserved, so the empty message or the prebuilt row has
        // room.
        var visibleRows = Prebuilt ? 1 : Math.Max(1, capsules.Count);
        const float capsuleTop = 472;
        // Rows are 64 tall with 6 between them. For example, three rows put the price row at 472 +
        // 8 + 192 + 12 + 10 = 694, the buttons at 766, and give a card height of 766 + 60 - 150 =
        // 676.
        var priceTop = capsuleTop + 8 + visibleRows * 64 + (visibleRows - 1) * 6 + 10;
        var actionsTop = priceTop + 60 + 12;
        var cardH = actionsTop + 46 + 14 - Top;
        var card = _d.R(Left, Top, CardWidth, cardH);
        HouseArt.Window(renderer, card, _fade);
        AddHit(card, "carte", () => { });

        // The subtitle is the current capsule's name when upgrading and the map's name when
        // buying.
        HouseArt.WindowHeader(renderer, _d, card, Terrain.Name, IsUpgrade ? _current?.Name : _plot.Map.Name, _fade);

        DrawPreview(renderer, _d.R(838, 220, 524, 190));

        var size = Strings.Housing.BuySize.ToString(Terrain.Width, Terrain.Height);
        // For a prebuilt plot the first fact names the house; otherwise it gives the terrain size.
        DrawFact(renderer, 838, 424, (string)(Prebuilt ? Strings.Housing.BuyHouse : Strings.Housing.BuyTerrain), Prebuilt ? Selected?.Name ?? string.Empty : size);
        if (IsUpgrade)
        {
            DrawFact(renderer, 1109, 424, Strings.Housing.UpgradeCurrent, _current?.Name ?? string.Empty);
        }
        else
        {
            // In sale mode the second fact is the terrain price, labelled as the whole price for a
            // prebuilt plot and as the terrain alone otherwise.
            DrawFact(renderer, 1109, 424, Prebuilt ? Strings.Housing.BuyPrice : Strings.Housing.BuyTerrainAlone, Strings.Housing.Amount.ToString(MarketWindow.FormatAmount(Terrain.Price)));
        }

        if (Prebuilt)
        {
            if (Selected is { } self)
            {
                // The prebuilt house row is drawn not selectable, since its capsule is fixed.
                DrawCapsuleRow(renderer, self, capsuleTop + 8, false);
            }
        }
        else if (capsules.Count == 0)
        {
            var empty = IsUpgrade ? Strings.Housing.UpgradeNone : Strings.Housing.BuyNoCapsule;
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(13), empty, _d.X(838), _d.Y(capsuleTop + 40), A(TechniqueArt.Dim));
        }
        else
        {
            var y = capsuleTop + 8;
            foreach (var capsule in capsules)
            {
                // Rows are clickable only when no folded capsule is in play; the step of 70 is the
                // 64 row plus the 6 gap counted in priceTop.
                DrawCapsuleRow(renderer, capsule, y, Folded is null);
                y += 70;
            }
        }

        DrawPrice(renderer, priceTop);

        var postpone = Strings.Housing.BuyLater.ToString();
        // The postpone button is sized to its text plus 32, and the buy button takes what is left
        // of the 532 width after a gap of 10.
        var back = TechniqueArt.Measure(renderer, TechniqueArt.Label, Pt(14), postpone).X / _d.S + 32;
        var backArea = _d.R(834, actionsTop, back, 46);
        HouseArt.Hollow(renderer, _d, backArea, postpone, IsHot("plus-tard"), _fade);
        AddHit(backArea, "plus-tard", Hide);

        var buyArea = _d.R(834 + back + 10, actionsTop, 532 - back - 10, 46);
        // CanBuy is read once, so the button's look and its hot state agree this frame; the hit
        // area still calls Buy, which checks CanBuy again.
        var ready = CanBuy;
        // The label is chosen by priority: upgrade, then folded capsule, then prebuilt house, then
        // plain purchase.
        var cta = IsUpgrade ? Strings.Housing.UpgradeConfirm : Folded is not null && !Prebuilt ? Strings.Housing.BuyConfirmFolded : Prebuilt ? Strings.Housing.BuyConfirmPrebuilt : Strings.Housing.BuyConfirm;
        HouseArt.Cta(renderer, _d, buyArea, cta, ready, ready && IsHot("acheter"), _fade);
        AddHit(buyArea, "acheter", Buy);
    }

    private void DrawFact(Base renderer, float x, float y, string label, string value)
    {
        // The label is drawn in spaced capitals, with its value 20 lower.
        TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(12), label.ToUpperInvariant(), _d.X(x), _d.Y(y + 6), _d.Em(0.18f, 12), A(TechniqueArt.Dim));
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, Pt(16), value, _d.X(x), _d.Y(y + 26), A(TechniqueArt.Text));
    }

    private void DrawPreview(Base renderer, Rectangle area)
    {
        TechniqueArt.Fill(renderer, area, A(new Color(255, 10, 18, 32)));
        TechniqueArt.Outline(renderer, area, A(TechniqueArt.Line2), 1);

        // Uses the same origin shift as Buy, so footprint tiles index directly into this grid.
        var terrain = Terrain with { X = 0, Y = 0 };
        // A selection that does not fit is left out, so only the bare grid and any current outline
        // are drawn.
        CapsuleDescriptor capsule = Selected is { } chosen && HousingRules.CapsuleFits(chosen, terrain.Width, terrain.Height) ? chosen : null;
        var (maxX, maxY) = capsule is null ? (0, 0) : HousingRules.MaxOffsets(terrain, capsule);
        // Placement controls appear only when a drawable, non-prebuilt capsule has room to slide
        // on at least one axis.
        var placing = capsule is not null && !Prebuilt && (maxX > 0 || maxY > 0);
        var chipsH = placing ? _d.L(34) : 0;
        // The tile size is the largest that fits both ways inside a 20 margin on each side and
        // above the chips, and never less than 4. For example, a 524 by 190 area with a 10x6
        // terrain and 34 for the chips gives min(48.4, 19.3), about 19.
        var t = Math.Max(4, Math.Min((area.Width - _d.L(40)) / Math.Max(1, terrain.Width), (area.Height - _d.L(40) - chipsH) / Math.Max(1, terrain.Height)));
        var mw = t * terrain.Width;
        var mh = t * terrain.Height;
        var mx = area.X + (area.Width - mw) / 2;
        // Centred in the space above the chips, then pushed down by 8.
        var my = area.Y + (area.Height - chipsH - mh) / 2 + _d.L(8);
        TechniqueArt.Fill(renderer, new Rectangle(mx, my, mw, mh), A(new Color(255, 255, 122, 26), 0.1f));
        TechniqueArt.Fill(renderer, new Rectangle(mx, my + mh - t, mw, t), A(new Color(255, 62, 197, 255), 0.16f));

        // Using <= draws the closing line on the far edge, giving Width + 1 lines.
        for (var i = 0; i <= terrain.Width; i++)
        {
            TechniqueArt.Fill(renderer, new Rectangle(mx + i * t, my, 1, mh), A(TechniqueArt.White, 0.08f));
        }

        for (var i = 0; i <= terrain.Height; i++)
        {
            TechniqueArt.Fill(renderer, new Rectangle(mx, my + i * t, mw, 1), A(TechniqueArt.White, 0.08f));
        }

        // Montée : l'emprise actuelle se dessine d'abord, celle qui s'y pose achève le contour.
        if (IsUpgrade && _current is { } current && Client.Housing.Houses.Interior is { } interior && HousingRules.CapsuleFits(current, terrain.Width, terrain.Height))
        {
            var print = HousingRules.Footprint(terrain, current, interior.OffsetX, interior.OffsetY);
            var area2 = new Rectangle(mx + print.X * t, my + print.Y * t, print.Width * t, print.Height * t);
            // Dashed outline of the current house: dashes 4 long every 8, with Math.Min cutting
            // the last dash at the edge.
            for (var i = area2.X; i < area2.Right; i += _d.L(8))
            {
                TechniqueArt.Fill(renderer, new Rectangle(i, area2.Y, Math.Min(_d.L(4), area2.Right - i), 1), A(TechniqueArt.White, 0.55f));
                TechniqueArt.Fill(renderer, new Rectangle(i, area2.Bottom - 1, Math.Min(_d.L(4), area2.Right - i), 1), A(TechniqueArt.White, 0.55f));
            }

            for (var i = area2.Y; i < area2.Bottom; i += _d.L(8))
            {
                TechniqueArt.Fill(renderer, new Rectangle(area2.X, i, 1, Math.Min(_d.L(4), area2.Bottom - i)), A(TechniqueArt.White, 0.55f));
                TechniqueArt.Fill(renderer, new Rectangle(area2.Right - 1, i, 1, Math.Min(_d.L(4), area2.Bottom - i)), A(TechniqueArt.White, 0.55f));
            }
        }

        if (capsule is not null)
        {
            // A prebuilt house ignores the stored offsets and is placed with -1 on both axes.
            var footprint = HousingRules.Footprint(terrain, capsule, Prebuilt ? -1 : _offsetX, Prebuilt ? -1 : _offsetY);

            // Choisir l'emplacement se fait d'un clic sur la carte : le jeu la cadrille en pleine case, la capsule s'en pose au milieu.
            if (placing)
            {
                // Each tile becomes its own hit area keyed by its coordinates, so IsHot can light
                // the tile under the pointer.
                for (var gx = 0; gx < terrain.Width; gx++)
                {
                    for (var gy = 0; gy < terrain.Height; gy++)
                    {
                        var hit = $"place:{gx}:{gy}";
                        var cell = new Rectangle(mx + gx * t, my + gy * t, t, t);
                        if (IsHot(hit))
                        {
                            TechniqueArt.Fill(renderer, cell, A(TechniqueArt.White, 0.1f));
                        }

                        // The loop variables are copied, so each closure keeps its own tile.
                        var gridX = gx;
                        var gridY = gy;
                        AddHit(cell, hit, () =>
                        {
                            // Centres the capsule on the clicked tile, kept inside the terrain.
                            // For example, width 3 on tile 5 with maxX 7 gives clamp(5 - 1, 0, 7)
                            // = 4, and tile 0 gives -1, clamped to 0.
                            _offsetX = Math.Clamp(gridX - capsule.Width / 2, 0, maxX);
                            _offsetY = Math.Clamp(gridY - capsule.Height / 2, 0, maxY);
                        });
                    }
                }
            }

            var footprinted = new Rectangle(mx + footprint.X * t, my + footprint.Y * t, footprint.Width * t, footprint.Height * t);
            TechniqueArt.Fill(renderer, footprinted, A(new Color(255, 255, 122, 26), 0.22f));
            TechniqueArt.Outline(renderer, footprinted, A(new Color(255, 255, 122, 26), 0.85f), 1);
            var door = new Rectangle(mx + footprint.DoorX * t, my + footprint.DoorY * t, t, t);
            TechniqueArt.Fill(renderer, door, A(new Color(255, 62, 197, 255), 0.55f));

            var image = Client.Housing.HouseWorld.CapsuleTexture(capsule);
            if (image is not null && image.Width > 0)
            {
                // The image is scaled by tile size over map tile width, centred horizontally and
                // set on the footprint's bottom edge, so tall art rises above it.
                var scale = t / (float)Options.Instance.Map.TileWidth;
                var ih = (int)MathF.Round(image.Width * scale);
                var dh = (int)MathF.Round(image.Height * scale);
                GalvoriaHud.Draw(renderer, image, footprinted.X + (footprinted.Width - ih) / 2, footprinted.Bottom - dh, ih, dh, A(TechniqueArt.White));
            }

            if (placing)
            {
                TechniqueArt.TextRight(renderer, TechniqueArt.Body, Pt(12), Strings.Housing.PlaceHint, area.Right - _d.L(12), area.Y + _d.L(24), A(TechniqueArt.Soft));

                DrawPlacementChips(renderer, area, footprint, maxX, maxY);
            }
        }

        // The ribbon is as wide as the spaced text plus 20 of padding.
        var text = (IsUpgrade ? Strings.Housing.UpgradeTag : Strings.Housing.BuyForSale).ToString().ToUpperInvariant();
        var ribbon = TechniqueArt.SpacedWidth(renderer, TechniqueArt.Heavy, Pt(15), text, _d.Em(0.1f, 15)) + _d.L(20);
        var tag = new Rectangle(area.X + _d.L(12), area.Y + _d.L(12), ribbon, _d.L(25));
        TechniqueArt.Fill(renderer, tag, A(TechniqueArt.Gold));
        TechniqueArt.SpacedCenter(renderer, TechniqueArt.Heavy, Pt(15), text, tag.X + tag.Width / 2, tag.Y + tag.Height / 2, _d.Em(0.1f, 15), A(HouseArt.Dark));
    }

    /// <summary>Gauche, centre, droite et, quand la capsule peut glisser en hauteur, fond et devant.</summary>
    private void DrawPlacementChips(Base renderer, Rectangle area, HouseFootprint footprint, int maxX, int maxY)
    {
        // Each chip is a hit code, a label, whether it is chosen, its action, and whether an extra
        // gap comes before it.
        var chips = new List<(string, string, bool, Action, bool)>();
        if (maxX > 0)
        {
            chips.Add(("gauche", Strings.Housing.PlaceLeft, footprint.X == 0, () => _offsetX = 0, false));
            // Centre stores -1 rather than maxX / 2, yet counts as chosen when the footprint lands
            // on maxX / 2; for example, maxX 7 marks it at X 3.
            chips.Add(("centre", Strings.Housing.PlaceCenter, footprint.X == maxX / 2, () => _offsetX = -1, false));
            chips.Add(("droite", Strings.Housing.PlaceRight, footprint.X == maxX, () => _offsetX = maxX, false));
        }

        if (maxY > 0)
        {
            // The first vertical chip gets an extra gap of 14 when horizontal chips come before
            // it, separating the two groups.
            chips.Add(("fond", Strings.Housing.PlaceBack, footprint.Y == 0, () => _offsetY = 0, chips.Count > 0));
            // Front also stores -1, and counts as chosen when the footprint sits at maxY.
            chips.Add(("devant", Strings.Housing.PlaceFront, footprint.Y == maxY, () => _offsetY = -1, false));
        }

        var chipH = _d.L(24);
        var gap = _d.L(6);
        var chipW = chips.Select(chip => TechniqueArt.Measure(renderer, TechniqueArt.Label, Pt(12.5f), chip.Item2).X + _d.L(20)).ToList();
        // The total counts the regular gaps and the extra group gap, so the whole row can be
        // centred in the preview.
        var totalW = chipW.Sum() + gap * Math.Max(0, chips.Count - 1) + chips.Count(chip => chip.Item5) * _d.L(14);
        var x = area.X + (area.Width - totalW) / 2;
        var y = area.Bottom - _d.L(8) - chipH;
        for (var index = 0; index < chips.Count; index++)
        {
            var (code, label, chosen, apply, gapBefore) = chips[index];
            if (gapBefore)
            {
                x += _d.L(14);
            }

            var chipArea = new Rectangle(x, y, chipW[index], chipH);
            var hot = IsHot("aligner:" + code);
            if (chosen)
            {
                TechniqueArt.Fill(renderer, chipArea, A(TechniqueArt.Gold, 0.12f));
            }

            TechniqueArt.Outline(renderer, chipArea, A(chosen ? TechniqueArt.Gold : hot ? TechniqueArt.Line2 : TechniqueArt.Line), 1);
            TechniqueArt.TextCenter(renderer, TechniqueArt.Label, Pt(12.5f), label, chipArea.X + chipArea.Width / 2, chipArea.Y + chipArea.Height / 2, A(chosen || hot ? TechniqueArt.Text : TechniqueArt.Soft));
            AddHit(chipArea, "aligner:" + code, apply);
            x += chipW[index] + gap;
        }
    }

    private void DrawCapsuleRow(Base renderer, CapsuleDescriptor capsule, float y, bool selectable)
    {
        // Rows that do not fit are drawn at half alpha, show the capsule's size instead of its
        // room, and get no hit area.
        var fits = HousingRules.CapsuleFits(capsule, Terrain.Width, Terrain.Height);
        var selected = capsule.Id == _capsuleId;
        var hit = $"capsule:{capsule.Id}";

        var row = _d.R(838, y, 524, 64);
        var dim = fits ? 1f : 0.5f;
        var hot = selectable && fits && IsHot(hit);
        if (selected)
        {
            TechniqueArt.FillHorizontal(renderer, row, A(TechniqueArt.Gold, 0.14f), A(TechniqueArt.Gold, 0.07f), A(TechniqueArt.White, 0.02f));
        }
        else
        {
            TechniqueArt.Fill(renderer, row, A(TechniqueArt.White, 0.03f * dim));
        }

        TechniqueArt.Outline(renderer, row, A(selected ? TechniqueArt.Gold : hot ? TechniqueArt.Line2 : TechniqueArt.Line, dim), 1);

        var preview = _d.R(844, y + 6, 60, 52);
        TechniqueArt.Fill(renderer, preview, A(new Color(255, 10, 18, 32), dim));
        TechniqueArt.Outline(renderer, preview, A(TechniqueArt.Line, dim), 1);
        HouseArt.CapsuleImage(renderer, capsule, new Rectangle(preview.X + _d.L(2), preview.Y + _d.L(2), preview.Width - _d.L(4), preview.Height - _d.L(4)), _fade * dim, false);

        var textX = preview.Right + _d.L(12);
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(18), capsule.Name, textX, _d.Y(y + 23), A(TechniqueArt.Text, dim));
        var detail = fits
            ? Strings.Housing.BuyCapsuleRoom.ToString(capsule.RoomWidth, capsule.RoomHeight, capsule.MaxFurniture)
            : Strings.Housing.BuyTooBig.ToString(capsule.Width, capsule.Height);
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12.5f), detail, textX, _d.Y(y + 44), A(fits ? TechniqueArt.Soft : TechniqueArt.Red, fits ? 1 : 1));

        if (!Prebuilt)
        {
            // The price column shows the upgrade price in upgrade mode, an owned label for a
            // folded capsule, and otherwise the capsule's own price.
            var amount = IsUpgrade && _current is not null
                ? Strings.Housing.UpgradeRowPrice.ToString(MarketWindow.FormatAmount(HousingRules.UpgradePrice(_current, capsule)))
                : Folded is not null
                    ? Strings.Housing.BuyFoldedOwned.ToString()
                    : Strings.Housing.Amount.ToString(MarketWindow.FormatAmount(capsule.Price));
            TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(17), amount, row.Right - _d.L(12), row.Y + row.Height / 2, A(TechniqueArt.Gold, dim));
        }

        if (selectable && fits)
        {
            AddHit(row, hit, () => _capsuleId = capsule.Id);
        }
    }

    private void DrawPrice(Base renderer, float top)
    {
        var row = _d.R(838, top, 524, 60);
        TechniqueArt.Fill(renderer, row, A(TechniqueArt.Gold, 0.07f));
        TechniqueArt.Outline(renderer, row, A(TechniqueArt.Gold, 0.3f), 1);
        var my = row.Y + row.Height / 2;

        var zeni = new Rectangle(row.X + _d.L(14), my - _d.L(14), _d.L(28), _d.L(28));
        // The frame index advances every 200 ms of UTC time, animating the coin.
        HouseArt.Zeni(renderer, zeni, (int)(Timing.Global.MillisecondsUtc / 200), _fade);
        var price = MarketWindow.FormatAmount(Total);
        var size = TechniqueArt.Measure(renderer, TechniqueArt.Display, Pt(36), price);
        TechniqueArt.Styled(renderer, TechniqueArt.Display, Pt(36), price, zeni.Right + _d.L(10), my - size.Y / 2, TechniqueArt.Stops.Solid(TechniqueArt.Gold), _fade, true);

        // The detail line follows the same branches as Total: upgrade, folded capsule, prebuilt
        // house, or terrain plus capsule.
        var total = IsUpgrade ? Strings.Housing.UpgradeTotalDetail.ToString(_current?.Name ?? string.Empty) : Folded is not null && !Prebuilt ? Strings.Housing.BuyFoldedDetail.ToString() : Prebuilt ? Strings.Housing.BuyPrebuiltDetail.ToString(Selected?.Name ?? string.Empty) : Strings.Housing.BuyTotalDetail.ToString(MarketWindow.FormatAmount(Terrain.Price), MarketWindow.FormatAmount(Selected?.Price ?? 0));
        // A negative value means the player is short of Total; for example, 1,200 Zeni against
        // 1,500 shows 300 missing in red, and 2,000 shows 500 remaining.
        var missing = (Globals.Me?.Zeni ?? 0) - Total;
        // The folded-capsule message takes precedence, since CanBuy is false then whatever the
        // Zeni.
        var remaining = FoldedBlocked ? Strings.Housing.BuyFoldedBlocked.ToString() : missing < 0 ? Strings.Housing.BuyMissing.ToString(MarketWindow.FormatAmount(-missing)) : Strings.Housing.BuyRemaining.ToString(MarketWindow.FormatAmount(missing));
        TechniqueArt.TextRight(renderer, TechniqueArt.Body, Pt(13), total, row.Right - _d.L(14), my - _d.L(9), A(TechniqueArt.Soft));
        TechniqueArt.TextRight(renderer, TechniqueArt.Label, Pt(15), remaining, row.Right - _d.L(14), my + _d.L(11), A(missing < 0 || FoldedBlocked ? TechniqueArt.Red : TechniqueArt.Text));
    }
}
