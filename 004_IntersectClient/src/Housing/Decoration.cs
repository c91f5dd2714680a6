/*
 * Runs client-side decoration of a house interior as static state, with at most one piece in hand,
 * taken either from the inventory bag or lifted out of the room. Each frame UpdatePointer turns
 * the mouse into a map cell, then into a placement Cursor for the held piece or a Hovered room
 * piece. Click, Rotate and the store methods act on that state and send place or store packets,
 * updating local records at once instead of waiting for the server. PendingFromBag discounts bag
 * pieces already sent for placement until OnInterior clears it when a new interior list arrives.
 * Active needs both the local flag and Houses.CanDecorateHere.
 */
using Intersect.Client.Core;
using Intersect.Client.Entities;
using Intersect.Client.Framework.Input;
using Intersect.Client.Framework.Maps;
using Intersect.Client.General;
using Intersect.Client.Interface.Game.Housing;
using Intersect.Client.Localization;
using Intersect.Client.Maps;
using Intersect.Client.Networking;
using Intersect.Framework.Core;
using Intersect.Framework.Core.GameObjects.Housing;
using Intersect.Framework.Core.GameObjects.Items;
using Intersect.Framework.Core.GameObjects.Maps;
using Intersect.Framework.Core.GameObjects.Maps.Attributes;
using Intersect.Network.Packets.Server;

namespace Intersect.Client.Housing;

public static class Decoration
{
    /// <summary>
    /// Per item id, how many pieces have been sent out of the bag for placement since the last
    /// interior list; BagCount subtracts these and OnInterior clears them all.
    /// </summary>
    private static readonly Dictionary<Guid, int> PendingFromBag = [];

    private static bool _active;

    /// <summary>
    /// Item id of a piece held fresh from the bag, or Guid.Empty; HeldDescriptorItemId ignores it
    /// whenever HeldFromRoom is set.
    /// </summary>
    public static Guid HeldItemId { get; private set; }

    // the room's own piece being moved; null when holding a piece fresh out of the bag
    public static HouseFurnitureInfo HeldFromRoom { get; private set; }

    /// <summary>
    /// Variant index applied to the held piece; Drop resets it to 0, and lifting a room piece
    /// copies that piece's own variant.
    /// </summary>
    public static int Variant { get; private set; }

    public static bool Mirror { get; private set; }

    // top-left of the image being placed; null while nothing is held or the cell is under the interface
    public static (int X, int Y)? Cursor { get; private set; }

    public static HouseFurnitureInfo Hovered { get; private set; }

    /// <summary>
    /// Map-relative cell under the mouse, set whenever decoration is active and the pointer is off
    /// the interface, whether or not anything is held.
    /// </summary>
    public static (int X, int Y)? PointerCell { get; private set; }

    /// <summary>
    /// Message for the player, whether it reports success, and the UTC millisecond time it expires;
    /// Alert sets it 1800 ms ahead.
    /// </summary>
    public static (string Text, bool Ok, long Expires)? Note { get; private set; }

    /// <summary>
    /// When set, Catalog returns only entries of this category.
    /// </summary>
    public static FurnitureCategory? Filter { get; set; }

    // decoration only exists while the visitor is still inside, and stops itself once they step out
    public static bool Active => _active && Houses.CanDecorateHere;

    /// <summary>
    /// A lifted room piece wins over a bag item when both are set.
    /// </summary>
    public static Guid HeldDescriptorItemId => HeldFromRoom?.ItemId ?? HeldItemId;

    /// <summary>
    /// Null when nothing is held or the item has no furniture data, so IsHolding is false for any
    /// item id that is not furniture.
    /// </summary>
    public static FurnitureDescriptor HeldDescriptor =>
        HeldDescriptorItemId == Guid.Empty ? null : ItemDescriptor.Get(HeldDescriptorItemId)?.Furniture;

    public static bool IsHolding => HeldDescriptor != null;

    public static void Toggle()
    {
        if (Active)
        {
            Stop();
        }
        else
        {
            Start();
        }
    }

    public static void Start()
    {
        if (!Houses.CanDecorateHere)
        {
            return;
        }

        _active = true;
        // Clears any hold left from an earlier session before the panel opens.
        Drop();
        HouseInterface.ShowDecoration(true);
    }

    public static void Stop()
    {
        _active = false;
        Drop();
        Hovered = null;
        Note = null;
        HouseInterface.ShowDecoration(false);
    }

    /// <summary>Called when the server replaces the interior list.</summary>
    public static void OnInterior()
    {
        // The new list already contains whatever placements the server accepted, so the pending
        // counts are dropped instead of being subtracted a second time.
        PendingFromBag.Clear();

        // With no interior at all, the ?? true treats the held piece as gone too.
        if (HeldFromRoom is { } held && (Houses.Interior?.Furniture.All(furniture => furniture.Id != held.Id) ?? true))
        {
            // the held piece is no longer in the room
            HeldFromRoom = null;
        }

        if (!Houses.CanDecorateHere && _active)
        {
            Stop();
        }
    }

    public static void Alert(string text, bool ok) => Note = (text, ok, Intersect.Framework.Core.Timing.Global.MillisecondsUtc + 1800);

    /// <summary>
    /// What held picks will take from the bag: the inventory, less whatever is already
    /// on its way there.
    /// </summary>
    public static int BagCount(Guid itemId)
    {
        var player = Globals.Me;
        if (player == null || itemId == Guid.Empty)
        {
            return 0;
        }

        var held = 0;
        foreach (var item in player.Inventory)
        {
            if (item != null && item.ItemId == itemId)
            {
                // Each matching slot counts at least one piece, so a slot reporting quantity 0
                // still counts as one.
                held += Math.Max(1, item.Quantity);
            }
        }

        // Example: stacks of 3 and 1 with 2 pending give 4 - 2 = 2; if more is pending than held,
        // the result clamps to 0.
        return Math.Max(0, held - PendingFromBag.GetValueOrDefault(itemId));
    }

    /// <summary>Furniture in the bag or in the room, grouped for the panel.</summary>
    public static List<(ItemDescriptor Item, FurnitureDescriptor Furniture, int Count)> Catalog()
    {
        // The set merges ids found in both the bag and the room; room pieces appear even when
        // their bag count is 0.
        HashSet<Guid> sources = [];
        if (Globals.Me is { } player)
        {
            foreach (var item in player.Inventory)
            {
                if (item != null && item.ItemId != Guid.Empty)
                {
                    sources.Add(item.ItemId);
                }
            }
        }

        foreach (var furniture in Houses.Interior?.Furniture ?? [])
        {
            sources.Add(furniture.ItemId);
        }

        // Count is the bag count only; entries without furniture data are dropped, and the rest
        // are sorted by category, then by name ignoring case.
        return sources
            .Select(ItemDescriptor.Get)
            .Where(item => item?.Furniture != null)
            .Select(item => (Item: item, item.Furniture, Count: BagCount(item.Id)))
            .Where(entry => !Filter.HasValue || entry.Furniture.Category == Filter.Value)
            .OrderBy(entry => entry.Furniture.Category)
            .ThenBy(entry => entry.Item.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>The room as it should draw, without the piece in hand.</summary>
    public static IEnumerable<PlacedFurniture> Placed()
    {
        foreach (var info in Houses.Interior?.Furniture ?? [])
        {
            // The held room piece is skipped, so the room is listed without it.
            if (info.Id == HeldFromRoom?.Id)
            {
                continue;
            }

            if (ItemDescriptor.Get(info.ItemId)?.Furniture is { } furniture)
            {
                yield return new(info.Id, furniture, info.Variant, info.Mirror, info.X, info.Y);
            }
        }
    }

    /// <summary>The piece whose real art (not its accept cells) covers this map cell, newest first.</summary>
    private static HouseFurnitureInfo FurnitureUnder(int cellX, int cellY)
    {
        var fallback = default(HouseFurnitureInfo);
        // Walks the list from its end, so the later entry wins where art overlaps.
        for (var index = (Houses.Interior?.Furniture ?? []).Length - 1; index >= 0; index--)
        {
            var info = Houses.Interior!.Furniture[index];
            if (info.Id == HeldFromRoom?.Id)
            {
                continue;
            }

            if (ItemDescriptor.Get(info.ItemId)?.Furniture is not { } furniture)
            {
                continue;
            }

            if (!HousingRules.FurnitureImageContains(furniture, info.Variant, info.X, info.Y, cellX, cellY))
            {
                continue;
            }

            // A non-wall piece is returned at once; a wall piece is only kept as the first match
            // found, returned if no non-wall piece covers the cell.
            if (furniture.Placement != FurniturePlacement.Wall)
            {
                return info;
            }

            // a wall image reaches past its own wall; step through it to the piece under it
            fallback ??= info;
        }

        return fallback;
    }

    /// <summary>Where the pointer is this frame.</summary>
    public static void UpdatePointer(bool overInterface)
    {
        // Cleared every frame so stale values never survive once the pointer moves over the
        // interface or decoration stops.
        PointerCell = null;
        Cursor = null;
        Hovered = null;

        if (!Active || overInterface || Houses.Interior is not { } interior || !MapInstance.TryGet(interior.MapId, out var map))
        {
            return;
        }

        var point = Core.Graphics.ConvertToWorldPoint(Globals.InputManager.GetMousePosition());
        var width = Options.Instance.Map.TileWidth;
        var height = Options.Instance.Map.TileHeight;
        // Floor keeps cells left of or above the map origin negative rather than rounding toward
        // zero: with 32-pixel tiles, -10 pixels gives column -1, not 0.
        var column = (int)Math.Floor((point.X - map.X) / width);
        var row = (int)Math.Floor((point.Y - map.Y) / height);

        PointerCell = (column, row);

        if (HeldDescriptor is { } furniture)
        {
            var variant = furniture.VariantAt(Variant);
            // Centres the image on the pointer: width 3 gives x = column - 1, width 4 also gives
            // column - 1 since (4 - 1) / 2 is 1; a width below 1 counts as 1.
            var x = column - (Math.Max(1, variant.Width) - 1) / 2;
            // Floor pieces put their top row on the pointer row; others shift up so the pointer
            // sits on the bottom of the foot: height 4 with foot height 2 gives y = row - 1.
            // FootHeight is clamped to 1 through the height.
            var y = furniture.Placement == FurniturePlacement.Floor
                ? row
                : row - (Math.Clamp(variant.FootHeight, 1, Math.Max(1, variant.Height)) - 1);

            Cursor = (x, y);
        }
        else
        {
            Hovered = FurnitureUnder(column, row);
        }
    }

    public static FurnitureVerdict CurrentVerdict()
    {
        // With nothing held or no cursor, the answer is OutsideRoom.
        if (HeldDescriptor is not { } furniture || Cursor is not var (x, y))
        {
            return FurnitureVerdict.OutsideRoom;
        }

        // A lifted room piece passes its own id so its old spot does not count against it.
        return VerdictAt(furniture, Variant, x, y, HeldFromRoom?.Id ?? Guid.Empty);
    }

    /// <summary>Judges any piece anywhere, so a piece that is already down can be turned.</summary>
    private static FurnitureVerdict VerdictAt(FurnitureDescriptor furniture, int variant, int x, int y, Guid ignoreId)
    {
        if (Houses.InteriorCapsule is not { } capsule || Houses.Interior is not { } interior || !MapInstance.TryGet(interior.MapId, out var map))
        {
            return FurnitureVerdict.OutsideRoom;
        }

        // players standing in the way of a piece that blocks movement
        var occupied = new HashSet<(int X, int Y)>();
        // Player positions are gathered only for pieces that block movement; otherwise the set
        // stays empty.
        if (HousingRules.BlocksMovement(furniture))
        {
            foreach (var entity in Globals.Entities.Values)
            {
                if (entity is Player player && player.MapId == map.Id)
                {
                    occupied.Add(((int)player.X, (int)player.Y));
                }
            }
        }

        // The first callback marks cells that are map-blocked, off the map, or stood on by a
        // player; the second marks warp cells inside the map.
        return HousingRules.Verdict(
            capsule,
            furniture,
            variant,
            x,
            y,
            Placed(),
            ignoreId,
            (cx, cy) => MapBlocked(map, cx, cy) || occupied.Contains((cx, cy)),
            (cx, cy) => InMap(map, cx, cy) && map.Attributes[cx, cy] is MapWarpAttribute);
    }

    /// <summary>
    /// Bounds come from the attribute array's dimensions; with no attribute array, no cell is
    /// inside the map.
    /// </summary>
    private static bool InMap(MapInstance map, int x, int y) =>
        map.Attributes != null &&
        x >= 0 && y >= 0 &&
        x < map.Attributes.GetLength(0) && y < map.Attributes.GetLength(1);

    private static bool MapBlocked(MapInstance map, int x, int y)
    {
        // Any cell off the map counts as blocked.
        if (!InMap(map, x, y))
        {
            return true;
        }

        var attribute = map.Attributes[x, y];
        // An animation attribute blocks only when its IsBlock flag is set.
        return attribute is MapBlockedAttribute ||
               attribute is MapAnimationAttribute { IsBlock: true };
    }

    /// <summary>Takes a piece from the bag in hand; picking the same one again puts it back.</summary>
    public static void PickFromBag(Guid itemId)
    {
        // Nothing happens unless at least one piece of this item is still free in the bag.
        if (!Active || BagCount(itemId) <= 0)
        {
            return;
        }

        // Picking the bag piece already in hand just drops it; picking another one, or picking
        // while moving a room piece, replaces the hold.
        var rejected = HeldItemId == itemId && HeldFromRoom == null;
        Drop();

        if (!rejected)
        {
            HeldItemId = itemId;
        }
    }

    public static void Click()
    {
        if (!Active)
        {
            return;
        }

        if (HeldDescriptor is { } furniture && Cursor is var (x, y))
        {
            // A click while holding does nothing unless the spot is judged Clear.
            if (CurrentVerdict() != FurnitureVerdict.Clear)
            {
                return;
            }

            if (HeldFromRoom is { } held)
            {
                // Moving a room piece sends its own id with an empty item id, then writes the new
                // position and design into the held record before any server reply.
                PacketSender.SendHouseFurniturePlace(held.Id, Guid.Empty, x, y, Variant, Mirror);
                held.X = x;
                held.Y = y;
                held.Variant = Variant;
                held.Mirror = Mirror;

                // set it down, so the next click picks it up where it landed instead of moving it again
                HeldFromRoom = null;
                return;
            }

            var bagged = HeldItemId;
            // A bag placement sends an empty piece id with the item id instead.
            PacketSender.SendHouseFurniturePlace(Guid.Empty, bagged, x, y, Variant, Mirror);

            // hide it from the bag at once instead of waiting for the server to echo it back
            PendingFromBag[bagged] = PendingFromBag.GetValueOrDefault(bagged) + 1;

            // The same design stays in hand while copies remain, so repeated clicks place several;
            // it is released once the bag runs out.
            if (BagCount(bagged) <= 0)
            {
                HeldItemId = Guid.Empty;
            }

            return;
        }

        // With nothing held, a click on a hovered piece lifts it, carrying over its variant and
        // mirror.
        if (Hovered is { } under)
        {
            HeldItemId = Guid.Empty;
            HeldFromRoom = under;
            Variant = under.Variant;
            Mirror = under.Mirror;
            Hovered = null;
        }
    }

    public static bool Drop()
    {
        // Reports whether furniture was held before everything is cleared.
        var dropped = IsHolding;

        HeldItemId = Guid.Empty;
        HeldFromRoom = null;
        Variant = 0;
        Mirror = false;

        return dropped;
    }

    /// <summary>Turns or mirrors the held design, or else the piece under the cursor.</summary>
    public static void Rotate()
    {
        if (!Active)
        {
            return;
        }

        if (HeldDescriptor is { } furniture)
        {
            // Turning a held piece only changes the hand's design; nothing is sent until it is
            // placed.
            var outcome = HousingRules.Rotate(furniture, Variant, Mirror, out var nextVariant, out var nextMirror);
            if (outcome == RotateOutcome.Refused)
            {
                Alert(Strings.Housing.NoTurn.ToString(Reason(furniture)), false);
                return;
            }

            Variant = nextVariant;
            Mirror = nextMirror;

            Alert(Strings.Housing.Rotated.ToString(RotateLabel(furniture, outcome, nextVariant)), true);
            return;
        }

        // With nothing held, the hovered piece is turned where it stands.
        if (Hovered is not { } under ||
            ItemDescriptor.Get(under.ItemId)?.Furniture is not { } placed)
        {
            return;
        }

        var turned = HousingRules.Rotate(placed, under.Variant, under.Mirror, out var newVariant, out var newMirror);
        if (turned == RotateOutcome.Refused)
        {
            Alert(Strings.Housing.NoTurn.ToString(Reason(placed)), false);
            return;
        }

        // same judgement a fresh place gets, but off the piece itself so it is not counted twice
        var verdict = VerdictAt(placed, newVariant, under.X, under.Y, under.Id);
        if (verdict != FurnitureVerdict.Clear)
        {
            // The verdict text is lowercased to fit inside the sentence.
            Alert(Strings.Housing.NoRoomToTurn.ToString(Houses.VerdictText(verdict).ToLowerInvariant()), false);
            return;
        }

        // The hovered record is updated right after sending, matching how moves are handled in
        // Click.
        PacketSender.SendHouseFurniturePlace(under.Id, Guid.Empty, under.X, under.Y, newVariant, newMirror);
        under.Variant = newVariant;
        under.Mirror = newMirror;

        Alert(Strings.Housing.Rotated.ToString(RotateLabel(placed, turned, newVariant)), true);
    }

    /// <summary>
    /// Store whatever is being moved, or the piece under the cursor.
    /// </summary>
    public static void StoreHovered()
    {
        // A piece being moved takes precedence over the one under the cursor.
        if (!Active || (HeldFromRoom ?? Hovered) is not { } under)
        {
            return;
        }

        PacketSender.SendHouseFurnitureStore(under.Id);
        HeldFromRoom = null;
        HeldItemId = Guid.Empty;
        Hovered = null;
    }

    public static void StoreAll()
    {
        if (!Active)
        {
            return;
        }

        Drop();
        // Guid.Empty asks to store everything; Drop first so nothing stays in hand.
        PacketSender.SendHouseFurnitureStore(Guid.Empty);
    }

    /// <summary>
    /// Uses the descriptor's own reason, trimmed, or the default text when that is blank.
    /// </summary>
    private static string Reason(FurnitureDescriptor furniture) =>
        string.IsNullOrWhiteSpace(furniture.NoMirrorReason)
            ? Strings.Housing.NoTurnDefault
            : furniture.NoMirrorReason.Trim();

    /// <summary>
    /// Any outcome other than Turned or Mirrored shows the unmirrored label.
    /// </summary>
    private static string RotateLabel(FurnitureDescriptor furniture, RotateOutcome outcome, int variant) =>
        outcome switch
        {
            RotateOutcome.Turned => furniture.VariantAt(variant).Label,
            RotateOutcome.Mirrored => Strings.Housing.Mirrored.ToString(),
            _ => Strings.Housing.Unmirrored.ToString(),
        };

    /// <summary>The held design's label, or whether it is mirrored.</summary>
    public static string HeldSenseSuffix()
    {
        var furniture = HeldDescriptor;
        if (furniture == null)
        {
            return string.Empty;
        }

        // The variant label is preferred when there are several variants and it is not blank;
        // otherwise the mirror mark, or nothing if unmirrored.
        if (furniture.Variants.Count > 1 && !string.IsNullOrWhiteSpace(furniture.VariantAt(Variant).Label))
        {
            return " · " + furniture.VariantAt(Variant).Label;
        }

        return Mirror ? " · " + Strings.Housing.Mirrored : string.Empty;
    }
}
