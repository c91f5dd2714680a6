/*
 * Tracks the client's housing state and turns it into prompts, interactions and blocked cells.
 * Server packets come in through OnStates, OnInterior, OnKnock and OnResult; they replace the
 * stored plot states, the interior packet and the door feedback, and bump a version counter.
 * Cached combines those states with each map's attributes into a per-map list of plots and a set
 * of cells covered by houses. IsBlocked, TargetFor and PromptFor read that cache and the furniture
 * cells; TryInteract sends the matching request. Reset clears everything, including the cache, for
 * a finished session.
 */
using Intersect.Client.Entities;
using Intersect.Client.General;
using Intersect.Client.Interface.Game;
using Intersect.Client.Interface.Game.Chat;
using Intersect.Client.Interface.Game.Housing;
using Intersect.Client.Localization;
using Intersect.Client.Maps;
using Intersect.Client.Networking;
using Intersect.Enums;
using Intersect.Framework.Core;
using Intersect.Framework.Core.GameObjects.Housing;
using Intersect.Framework.Core.GameObjects.Items;
using Intersect.Framework.Core.GameObjects.Maps.Attributes;
using Intersect.Network.Packets.Server;

namespace Intersect.Client.Housing;

/// <summary>
/// The client's view of the housing system: who holds each plot, what stands
/// on it, and the interior of the house the player is in.
///
/// States come from the server; plot layouts are worked out from the map data
/// the client already has.
/// </summary>
public static class Houses
{
    /// <summary>
    /// Plot states from the latest server packet; never null, because a missing list is stored as
    /// an empty array.
    /// </summary>
    private static HouseStateInfo[] _states = [];
    /// <summary>
    /// Bumped whenever _states is replaced. Cached compares it with the version stored in each
    /// cache entry, so any new states packet or Reset makes every map's plots rebuild on their next
    /// lookup.
    /// </summary>
    private static int _version;

    /// <summary>
    /// Holds the last interior packet, or null when the server sent an empty house id. It can still
    /// be set while the player stands on another map, so InHouse also checks the map.
    /// </summary>
    public static HouseInteriorPacket Interior { get; private set; }

    /// <summary>
    /// Client clock in milliseconds (Timing.Global.MillisecondsUtc) at which the last interior
    /// packet arrived, whether it set or cleared Interior.
    /// </summary>
    public static long InteriorReceivedAt { get; private set; }

    /// <summary>
    /// Client clock in milliseconds of the last Bought result; it stays 0 until a purchase and goes
    /// back to 0 on Reset.
    /// </summary>
    public static long BoughtAt { get; private set; }

    /// <summary>
    /// Name carried by the last Bought result packet.
    /// </summary>
    public static string BoughtName { get; private set; } = string.Empty;

    /// <summary>
    /// Whether the player is standing on the map of the house interior the
    /// server sent.
    /// </summary>
    public static bool InHouse =>
        Interior != null &&
        Globals.Me?.MapId == Interior.MapId;

    /// <summary>The capsule whose interior the player is standing in.</summary>
    public static CapsuleDescriptor InteriorCapsule
    {
        // Reads Interior once into a local, so the null check and the capsule lookup use the same
        // packet.
        get
        {
            var interior = Interior;

            return interior == null ? null : CapsuleDescriptor.Get(interior.CapsuleId);
        }
    }

    /// <summary>
    /// The folded capsule the server reports for this player, if any.
    /// </summary>
    public static CapsuleDescriptor FoldedCapsule { get; private set; }

    /// <summary>
    /// Decorating needs three things at once: the player stands on the interior map, the server
    /// marked them as owner, and the interior's capsule allows owner decoration. A capsule that
    /// cannot be found counts as not allowed.
    /// </summary>
    public static bool CanDecorateHere => InHouse &&
        Interior.IsOwner &&
        (InteriorCapsule?.OwnerCanDecorate ?? false);

    public static void OnStates(HouseStatesPacket packet)
    {
        // Keeps the old array so the plot count can be compared once the new one is stored.
        var previous = _states;

        _states = packet.States ?? [];
        // Stale plot layouts are discarded only by this bump; PlotCache itself is left in place.
        _version++;

        // An empty id means the server reports no folded capsule.
        FoldedCapsule = packet.FoldedCapsuleId == Guid.Empty
            ? null
            : CapsuleDescriptor.Get(packet.FoldedCapsuleId);

        // The buy window is refreshed only when the number of plot states changes. A packet that
        // changes an owner or capsule but keeps the same count does not trigger it.
        if (_states.Length != previous.Length)
        {
            HouseInterface.RefreshBuy();
        }
    }

    public static void OnInterior(HouseInteriorPacket packet)
    {
        // A packet with an empty house id clears the interior rather than being stored.
        Interior = packet.HouseId == Guid.Empty ? null : packet;
        InteriorReceivedAt = Timing.Global.MillisecondsUtc;

        // Furniture cells are rebuilt before Decoration.OnInterior runs, so decoration code
        // reacting to the new interior already sees the new blocked cells.
        RebuildFurnitureCells();
        Decoration.OnInterior();

        // The inside window is closed only after the interior has been cleared; a new interior
        // leaves it as it is.
        if (Interior == null)
        {
            HouseInterface.CloseInside();
        }
    }

    /// <summary>
    /// Every cell taken by placed furniture that blocks movement in the house
    /// the player is in.
    /// </summary>
    private static HashSet<int> _furnitureCells = [];

    /// <summary>
    /// Rebuilds the set of cells that blocking furniture covers, using the same y * width + x
    /// indexing that IsBlocked and Cached use. It stays empty when there is no interior, the map is
    /// not loaded, or the map has no attributes.
    /// </summary>
    private static void RebuildFurnitureCells()
    {
        // Fills a new set and assigns it at the end, so readers never see a half-built set.
        var cells = new HashSet<int>();
        var interior = Interior;

        if (interior != null && MapInstance.TryGet(interior.MapId, out var map) && map.Attributes != null)
        {
            // The row stride is the first dimension of the attribute grid. On a map 40 cells wide,
            // a cell at (3, 2) gets index 2 * 40 + 3 = 83.
            var width = map.Attributes.GetLength(0);

            foreach (var piece in interior.Furniture)
            {
                var furniture = ItemDescriptor.Get(piece.ItemId)?.Furniture;

                // Items with no furniture data, and furniture that does not block movement, add no
                // cells.
                if (furniture == null || !HousingRules.BlocksMovement(furniture))
                {
                    continue;
                }

                // The footprint depends on the piece's variant as well as its position, so the
                // same item can cover a different rectangle in different variants.
                var (left, top, columns, rows) = HousingRules.FurnitureFootprint(furniture, piece.Variant, piece.X, piece.Y);

                for (var x = left; x < left + columns; ++x)
                {
                    for (var y = top; y < top + rows; ++y)
                    {
                        cells.Add(y * width + x);
                    }
                }
            }
        }

        _furnitureCells = cells;
    }

    public static void OnKnock(HouseKnockPacket packet)
    {
        // A knock only opens the request card with the visitor's id and name; the reply is left to
        // that window.
        RequestCardWindow.Open(RequestCardWindow.RequestKind.Knock, packet.VisitorId, packet.VisitorName);
    }

    /// <summary>
    /// Turns a server result into UI feedback. Amount and Name carry a different meaning for each
    /// result. Some results set door feedback that PromptFor shows for a while, some raise a
    /// decoration alert, and most write a housing chat line, green on success and red on refusal.
    /// </summary>
    public static void OnResult(HouseResultPacket packet)
    {
        var now = Timing.Global.MillisecondsUtc;

        switch (packet.Result)
        {
            case HouseResult.Bought:
                BoughtAt = now;
                BoughtName = packet.Name;

                HouseInterface.CloseBuy();

                break;

            case HouseResult.KnockSent:
            case HouseResult.OwnerAway:
            case HouseResult.NobodyHome:
                // These three results replace the door prompt for 4,500 ms. Nothing ties the
                // feedback to a plot, so it shows at whichever door the player is facing before it
                // expires.
                _feedback = new DoorFeedback(packet.Result, packet.Name, now + 4_500);

                break;

            // This guarded case must stay above the plain TooFar case further down. Outside
            // decoration, TooFar becomes a 2,500 ms door prompt; while decorating it falls through
            // to the plain case and goes to chat.
            case HouseResult.TooFar when !Decoration.Active:
                _feedback = new DoorFeedback(packet.Result, packet.Name, now + 2_500);

                break;

            case HouseResult.CannotPlace:
                // For this result Amount holds the verdict code; it is narrowed to a byte before
                // the cast, and VerdictText turns an unknown verdict into an empty string.
                Decoration.Alert(VerdictText((FurnitureVerdict)(byte)packet.Amount), false);

                break;

            case HouseResult.FurnitureLimit:
                Decoration.Alert(Strings.Housing.ResultFurnitureLimit.ToString(packet.Amount), false);

                break;

            case HouseResult.InventoryFull:
                Decoration.Alert(Strings.Housing.ResultInventoryFull, false);

                break;

            // The same result is an alert while decorating and a chat line otherwise, with wording
            // about selling.
            case HouseResult.ChestNotEmpty:
                if (Decoration.Active)
                {
                    Decoration.Alert(Strings.Housing.ResultChestNotEmpty, false);
                }
                else
                {
                    Chat(Strings.Housing.ResultChestNotEmptySell, false);
                }

                break;

            case HouseResult.Sold:
                Chat(Strings.Housing.ResultSold.ToString(MarketWindow.FormatAmount(packet.Amount)), true);

                break;

            case HouseResult.SellNeedsSpace:
                Chat(Strings.Housing.ResultSellNeedsSpace.ToString(packet.Amount), false);

                break;

            case HouseResult.Upgraded:
                HouseInterface.CloseBuy();

                // A positive Amount picks the wording that reports something returned to the
                // player; zero or less picks the plain upgrade message.
                Chat(
                    packet.Amount > 0
                        ? Strings.Housing.ResultUpgradedReturned.ToString(packet.Name, packet.Amount)
                        : Strings.Housing.ResultUpgraded.ToString(packet.Name),
                    true
                );

                break;

            case HouseResult.UpgradeNeedsSpace:
                Chat(Strings.Housing.ResultUpgradeNeedsSpace.ToString(packet.Amount), false);

                break;

            case HouseResult.UpgradeChestBlocked:
                Chat(Strings.Housing.ResultUpgradeChestBlocked, false);

                break;

            case HouseResult.CannotUpgrade:
                Chat(Strings.Housing.ResultCannotUpgrade, false);
                HouseInterface.CloseBuy();

                break;

            case HouseResult.Folded:
                Chat(Strings.Housing.ResultFolded.ToString(packet.Name, packet.Amount), false);

                break;

            case HouseResult.FoldedDoesNotFit:
                Chat(Strings.Housing.ResultFoldedDoesNotFit.ToString(packet.Name), false);

                break;

            case HouseResult.PackedAll:
                // The alert counts as a success only when Amount is 0, meaning nothing was left
                // over. Any other value shows how many were left and uses the refusal style.
                Decoration.Alert(
                    packet.Amount > 0
                        ? Strings.Housing.ResultStoredAllLeft.ToString(packet.Amount)
                        : Strings.Housing.ResultStoredAll,
                    packet.Amount == 0
                );

                break;

            case HouseResult.NotEnoughZeni:
                Chat(Strings.Housing.ResultNotEnoughZeni.ToString(MarketWindow.FormatAmount(packet.Amount)), false);

                break;

            case HouseResult.AreaTaken:
                Chat(Strings.Housing.ResultTerrainTaken, false);
                HouseInterface.CloseBuy();

                break;

            case HouseResult.AlreadyOwned:
                Chat(Strings.Housing.ResultAlreadyOwner.ToString(packet.Name), false);

                break;

            case HouseResult.DoesNotFit:
                Chat(Strings.Housing.ResultDoesNotFit, false);

                break;

            case HouseResult.NotPlotted:
                Chat(Strings.Housing.ResultInvalidTerrain, false);
                HouseInterface.CloseBuy();

                break;

            case HouseResult.DoorOpened:
                Chat(Strings.Housing.ResultDoorOpened.ToString(packet.Name), true);

                break;

            case HouseResult.ShownOut:
                Chat(Strings.Housing.ResultShownOut.ToString(packet.Name), true);

                break;

            case HouseResult.AccessSaved:
                Chat(Strings.Housing.ResultAccessSaved, true);

                break;

            case HouseResult.NotYourHouse:
                Chat(Strings.Housing.ResultNotYourHouse, false);

                break;

            case HouseResult.NotDecoratable:
                Chat(Strings.Housing.ResultCannotDecorate, false);

                break;

            case HouseResult.TooFar:
                Chat(Strings.Housing.ResultTooFar, false);

                break;

            case HouseResult.Slept:
                // With an empty Name the plain sleep message is shown; with a name, the respawn
                // wording is shown.
                var toast = string.IsNullOrEmpty(packet.Name);

                Chat(toast ? Strings.Housing.ResultSlept : Strings.Housing.ResultSleptRespawn, true);

                break;
        }
    }

    /// <summary>
    /// Every housing chat line goes through here: success uses the Accepted alert colour, failure
    /// the Declined one, and all are tagged as housing messages.
    /// </summary>
    private static void Chat(string text, bool success) => ChatboxMsg.AddMessage(new ChatboxMsg(
        text,
        success ? CustomColors.Alerts.Accepted : CustomColors.Alerts.Declined,
        ChatMessageType.Housing
    ));

    /// <summary>
    /// The latest door result and the client time it expires. PromptFor shows it only while Until
    /// is ahead of the clock; Reset clears it.
    /// </summary>
    private static DoorFeedback? _feedback;

    #region Plots

    /// <summary>
    /// One terrain area, placed on a particular map – the same area set down
    /// twice in the same town is two plots, each with its own house and price.
    /// </summary>
    public readonly record struct Plot(
        MapInstance Map,
        TerrainArea Terrain,
        HouseStateInfo State,
        CapsuleDescriptor Capsule,
        HouseFootprint Footprint
    )
    {
        /// <summary>
        /// A plot counts as having a house whenever a capsule was resolved, either from the
        /// server's state or from a prebuilt terrain, even if nobody owns it.
        /// </summary>
        public bool HasHouse => Capsule != null;

        /// <summary>
        /// A plot is for sale while the server has recorded nobody there.
        /// </summary>
        public bool ForSale => State == null;
    }

    /// <summary>
    /// Built plots per map id. An entry is reused only while both its attribute grid and its
    /// version still match.
    /// </summary>
    private static readonly Dictionary<Guid, MapPlots> PlotCache = new();

    /// <summary>
    /// The plots laid out on a map, with what stands on each.
    /// </summary>
    public static List<Plot> PlotsOf(MapInstance map) => Cached(map).Plots;

    /// <summary>
    /// Returns the map's plots and blocked cells, building them when needed. A cached entry is
    /// reused only if the map's attribute object is the same one (arrays compare by reference here)
    /// and no states packet has arrived since.
    /// </summary>
    private static MapPlots Cached(MapInstance map)
    {
        var attributes = map.Attributes;

        if (PlotCache.TryGetValue(map.Id, out var cached) && Equals(cached.Attributes, attributes) && cached.Version == _version)
        {
            return cached;
        }

        var plots = new List<Plot>();
        var blocked = new HashSet<int>();
        // A map without attributes gets width 0 and, unless TerrainsOf gives areas for a null
        // grid, no plots.
        var width = attributes?.GetLength(0) ?? 0;

        foreach (var terrain in HousingRules.TerrainsOf(attributes))
        {
            var state = default(HouseStateInfo);

            // Only the first state matching both this map and this terrain is used. The same
            // terrain on another map is a different plot.
            foreach (var candidate in _states)
            {
                if (Equals(candidate.MapId, map.Id) && Equals(candidate.TerrainId, terrain.Id))
                {
                    state = candidate;

                    break;
                }
            }

            // What stands on a plot is the server's to say. A plot nobody holds
            // shows the capsule its terrain was placed with, for the kinds that
            // carry one.
            var capsuleId = state?.CapsuleId ?? (terrain.Kind == TerrainKind.Prebuilt ? terrain.CapsuleId : Guid.Empty);
            // An empty id, or a capsule that cannot be found, leaves the plot with no house and no
            // footprint.
            var capsule = capsuleId == Guid.Empty ? null : CapsuleDescriptor.Get(capsuleId);

            // Where the server put the house within its plot; -1 leaves it to
            // the plot.
            var footprint = capsule == null
                ? default
                : HousingRules.Footprint(terrain, capsule, state?.OffsetX ?? -1, state?.OffsetY ?? -1);

            plots.Add(new Plot(map, terrain, state, capsule, footprint));

            // Each cell under a house's footprint is marked blocked. A footprint of width 3 and
            // height 2 at (10, 4) adds six cells, x 10 to 12 and y 4 to 5.
            if (capsule != null)
            {
                for (var x = footprint.X; x < footprint.X + footprint.Width; ++x)
                {
                    for (var y = footprint.Y; y < footprint.Y + footprint.Height; ++y)
                    {
                        blocked.Add(y * width + x);
                    }
                }
            }
        }

        cached = new MapPlots(attributes, _version, plots, blocked, width);

        PlotCache[map.Id] = cached;

        return cached;
    }

    /// <summary>
    /// The cache entry. Width is kept so IsBlocked can turn coordinates into the same indices used
    /// to fill Blocked.
    /// </summary>
    private sealed record MapPlots(object Attributes, int Version, List<Plot> Plots, HashSet<int> Blocked, int Width);

    /// <summary>
    /// Whether a cell is built over: covered by a house standing on one of the
    /// map's plots, or, in the house the player is in, by furniture that
    /// blocks movement.
    /// </summary>
    public static bool IsBlocked(Guid mapId, int x, int y)
    {
        // Unknown maps and maps without attributes never block anything.
        if (!MapInstance.TryGet(mapId, out var map) || map.Attributes == null)
        {
            return false;
        }

        // Goes through Cached, so a check can trigger a rebuild if the states or the grid changed.
        var plots = Cached(map);
        var index = y * plots.Width + x;

        // Furniture cells count only on the interior's own map, because their indices are built
        // from that map's grid width.
        if (Interior is { } interior && Equals(interior.MapId, mapId) && _furnitureCells.Contains(index))
        {
            return true;
        }

        return plots.Blocked.Contains(index);
    }

    #endregion

    #region Interaction

    /// <summary>
    /// What the player is near enough to use, shared by the prompt and the
    /// action so both answer the same way.
    /// </summary>
    public enum TargetKind
    {
        /// <summary>
        /// First member, so a default Target has Kind None; TargetFor returns default for "nothing
        /// here".
        /// </summary>
        None,
        BuyTerrain,
        BuyHouse,
        Door,
        Furniture,
    }

    /// <summary>
    /// Plot is filled for plot targets and Furniture for furniture targets; the field that does not
    /// apply stays default or null.
    /// </summary>
    public readonly record struct Target(TargetKind Kind, Plot Plot, HouseFurnitureInfo Furniture);

    /// <summary>
    /// What the player can use from where they stand: indoors the furniture in
    /// front of them, outdoors a plot's door or an unsold lot beside them.
    /// </summary>
    public static Target TargetFor(Player me)
    {
        // Indoors, furniture is matched against the cell the player faces, not the cell they stand
        // on.
        var (targetX, targetY) = Front(me);

        // Inside the house only furniture is checked; outdoor plots are never targets while
        // InHouse holds.
        if (InHouse)
        {
            foreach (var piece in Interior.Furniture)
            {
                var furniture = ItemDescriptor.Get(piece.ItemId)?.Furniture;

                // Furniture without an effect cannot be used, so it is skipped.
                if (furniture == null || furniture.Effect == FurnitureEffect.None)
                {
                    continue;
                }

                // Chests can be used only by the owner; for visitors they are skipped so another
                // piece behind them can still match.
                if (furniture.Effect == FurnitureEffect.Chest && !Interior.IsOwner)
                {
                    continue;
                }

                var footprint = HousingRules.FurnitureFootprint(furniture, piece.Variant, piece.X, piece.Y);

                // Checks the faced cell against the footprint, with right and bottom edges
                // excluded. The first matching piece in the interior list wins.
                if (targetX >= footprint.X && targetX < footprint.X + footprint.Width &&
                    targetY >= footprint.Y && targetY < footprint.Y + footprint.Height)
                {
                    return new Target(TargetKind.Furniture, default, piece);
                }
            }

            return default;
        }

        if (!MapInstance.TryGet(me.MapId, out var map))
        {
            return default;
        }

        // Plots are checked in list order and the first one that matches wins. A house plot needs
        // the player at its door; an empty plot needs to be an unsold Lot within one cell of the
        // player.
        foreach (var plot in PlotsOf(map))
        {
            if (plot.HasHouse)
            {
                if (!HousingRules.IsAtDoor(plot.Footprint, (int)me.X, (int)me.Y))
                {
                    continue;
                }

                // A house nobody holds (a prebuilt terrain with no state) is offered for sale; a
                // held one is a door.
                return new Target(plot.ForSale ? TargetKind.BuyHouse : TargetKind.Door, plot, null);
            }

            if (plot.ForSale && plot.Terrain.Kind == TerrainKind.Lot && plot.Terrain.DistanceTo((int)me.X, (int)me.Y) <= 1)
            {
                return new Target(TargetKind.BuyTerrain, plot, null);
            }
        }

        return default;
    }

    /// <summary>
    /// Steps one cell in the facing direction, diagonals included. Facing Left from (5, 7) gives
    /// (4, 7); an unknown direction returns the player's own cell.
    /// </summary>
    private static (int X, int Y) Front(Player me)
    {
        return me.DirectionFacing switch
        {
            Enums.Direction.Up => ((int)me.X, me.Y - 1),
            Enums.Direction.Down => ((int)me.X, me.Y + 1),
            Enums.Direction.Left => (me.X - 1, (int)me.Y),
            Enums.Direction.Right => (me.X + 1, (int)me.Y),
            Enums.Direction.UpLeft => (me.X - 1, me.Y - 1),
            Enums.Direction.UpRight => (me.X + 1, me.Y - 1),
            Enums.Direction.DownLeft => (me.X - 1, me.Y + 1),
            Enums.Direction.DownRight => (me.X + 1, me.Y + 1),
            _ => ((int)me.X, (int)me.Y),
        };
    }

    /// <summary>
    /// Returns whether housing took the action. True also covers a press swallowed by decoration
    /// mode or by the cooldown; false lets the caller handle the press some other way.
    /// </summary>
    public static bool TryInteract(Player me)
    {
        // While decorating the action belongs to the decoration mode.
        if (Decoration.Active)
        {
            return true;
        }

        var target = TargetFor(me);

        if (target.Kind == TargetKind.None)
        {
            return false;
        }

        var now = Timing.Global.MillisecondsUtc;

        // Held actions repeat; the cooldown keeps them from sending a request
        // every time.
        if (now < _nextInteract)
        {
            return true;
        }

        // The cooldown starts before the action runs, so a request that the server refuses still
        // uses up the 700 ms window.
        _nextInteract = now + ActionCooldown;

        switch (target.Kind)
        {
            // Buying only opens the buy window; nothing is sent until the player confirms there.
            case TargetKind.BuyTerrain or TargetKind.BuyHouse:
                HouseInterface.OpenBuy(target.Plot);

                break;

            case TargetKind.Door:
                PacketSender.SendHouseDoor(target.Plot.Map.Id, target.Plot.Terrain.Id);

                break;

            case TargetKind.Furniture:
                var piece = target.Furniture;

                if (piece != null)
                {
                    // A clock is handled on the client by toggling the calendar; no packet is sent
                    // for it.
                    if (ItemDescriptor.Get(piece.ItemId)?.Furniture?.Effect == FurnitureEffect.Clock)
                    {
                        Interface.Interface.GameUi?.ToggleCalendarWindow();

                        break;
                    }

                    PacketSender.SendHouseFurnitureUse(piece.Id);
                }

                break;
        }

        return true;
    }
    /// <summary>
    /// Client time in milliseconds before which TryInteract ignores further presses.
    /// </summary>
    private static long _nextInteract;

    /// <summary>
    /// The line that says what the action would do, or nothing when there is
    /// nothing to say.
    /// </summary>
    public readonly record struct Prompt(string Text, string Detail, bool Refused);

    /// <summary>
    /// Picks the prompt from the same target TryInteract would act on, so the text always matches
    /// what the action does. Returns null while decorating and when there is no target or no
    /// wording for it.
    /// </summary>
    public static Prompt? PromptFor(Player me)
    {
        if (Decoration.Active)
        {
            return null;
        }

        var target = TargetFor(me);

        switch (target.Kind)
        {
            case TargetKind.BuyTerrain:
                return new Prompt(Strings.Housing.PromptViewTerrain, null, false);

            case TargetKind.BuyHouse:
                return new Prompt(Strings.Housing.PromptViewHouse, null, false);

            case TargetKind.Furniture:
                var piece = target.Furniture;
                var furniture = piece == null ? null : ItemDescriptor.Get(piece.ItemId)?.Furniture;

                // Only beds, chests and clocks have prompt wording; any other effect gives no
                // prompt.
                return furniture?.Effect switch
                {
                    FurnitureEffect.Bed => new Prompt(Strings.Housing.PromptBed, null, false),
                    FurnitureEffect.Chest => new Prompt(Strings.Housing.PromptChest, null, false),
                    FurnitureEffect.Clock => new Prompt(Strings.Housing.PromptClock, null, false),
                    _ => null,
                };

            case TargetKind.Door:
                var plot = target.Plot;

                if (plot.State == null)
                {
                    return null;
                }

                // Recent door feedback takes priority over the normal door text. The TooFar
                // feedback has no arm of its own and uses the default.
                if (_feedback is { } feedback && feedback.Until > Timing.Global.MillisecondsUtc)
                {
                    return feedback.Result switch
                    {
                        HouseResult.KnockSent => new Prompt(Strings.Housing.PromptKnocked, Strings.Housing.PromptKnockedDetail.ToString(feedback.Name), true),
                        HouseResult.OwnerAway => new Prompt(Strings.Housing.PromptAway.ToString(feedback.Name), Strings.Housing.PromptAwayDetail, true),
                        HouseResult.NobodyHome => new Prompt(Strings.Housing.PromptNobody, Strings.Housing.PromptNobodyDetail.ToString(feedback.Name), true),
                        _ => new Prompt(Strings.Housing.PromptTooFar, null, true),
                    };
                }

                // Owners see their own entry prompt before any access check.
                if (Equals(plot.State.OwnerId, me.Id))
                {
                    return new Prompt(Strings.Housing.PromptEnterOwn, null, false);
                }

                if (plot.State.MayEnter)
                {
                    return new Prompt(Strings.Housing.PromptEnter.ToString(plot.State.OwnerName), null, false);
                }

                // A refused visitor sees either the locked wording or the friends-only wording,
                // both with the knock hint as detail; any access other than Locked uses the
                // friends-only text.
                return plot.State.Access == HouseAccess.Locked
                    ? new Prompt(Strings.Housing.PromptLocked.ToString(plot.State.OwnerName), Strings.Housing.PromptKnock, true)
                    : new Prompt(Strings.Housing.PromptFriendsOnly.ToString(plot.State.OwnerName), Strings.Housing.PromptKnock, true);
        }

        return null;
    }

    /// <summary>
    /// The words for why a piece of furniture cannot go where it was placed.
    /// </summary>
    public static string VerdictText(FurnitureVerdict verdict) => verdict switch
    {
        FurnitureVerdict.Outside => Strings.Housing.VerdictOutside,
        FurnitureVerdict.WallOnly => Strings.Housing.VerdictWallOnly,
        FurnitureVerdict.FloorOnly => Strings.Housing.VerdictFloorOnly,
        FurnitureVerdict.AgainstWall => Strings.Housing.VerdictAgainstWall,
        FurnitureVerdict.Entrance => Strings.Housing.VerdictEntrance,
        FurnitureVerdict.Occupied => Strings.Housing.VerdictOccupied,
        _ => string.Empty,
    };

    /// <summary>
    /// What the owner offers a visitor, in the owner's own words.
    /// </summary>
    public static string AccessText(HouseAccess access) => access switch
    {
        HouseAccess.Friends => Strings.Housing.AccessFriends,
        HouseAccess.Locked => Strings.Housing.AccessLocked,
        _ => Strings.Housing.AccessOpen,
    };

    /// <summary>
    /// What a piece of furniture does when used, for the decorating window.
    /// </summary>
    public static string EffectText(FurnitureDescriptor furniture) => furniture.Effect switch
    {
        FurnitureEffect.Bed => Strings.Housing.EffectBed,
        FurnitureEffect.Chest => Strings.Housing.EffectChest.ToString(furniture.ChestSlots),
        FurnitureEffect.Clock => Strings.Housing.EffectClock,
        _ => string.Empty,
    };

    /// <summary>
    /// Milliseconds between interaction requests, enforced in TryInteract.
    /// </summary>
    private const long ActionCooldown = 700;

    /// <summary>
    /// Until is an absolute client time in milliseconds, set in OnResult as now plus the display
    /// time.
    /// </summary>
    private readonly record struct DoorFeedback(HouseResult Result, string Name, long Until);

    #endregion

    /// <summary>Forgets everything held for a session that is over.</summary>
    public static void Reset()
    {
        // The version is bumped as well as the cache cleared, so an entry built in this session
        // cannot match again even if it is recreated with the same grid.
        _states = [];
        _version++;

        FoldedCapsule = null;

        PlotCache.Clear();

        Interior = null;
        // Cleared together with Interior, so IsBlocked reports no furniture after the session
        // ends.
        _furnitureCells = [];

        _feedback = null;
        BoughtAt = 0;
        // Decoration mode is stopped last, after every housing field it might read has been
        // cleared.
        Decoration.Stop();
    }
}
