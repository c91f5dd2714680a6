/*
 * Defines the message classes of the client packet namespace, each a MessagePack-serializable
 * IntersectPacket whose data lives in properties tagged with integer keys, so the serialized form
 * is ordered by those indices rather than named by property. Every class has a parameterless
 * constructor, which leaves each property at its initializer. Most also offer a constructor that
 * copies its arguments into the keyed properties in key order. Several properties start at -1, an
 * empty string, an empty collection or true instead of the type default, and that value is what a
 * packet built with the parameterless constructor carries. MouvementLibrePacket is the only class
 * here that overrides Sanitize, checking its direction and coordinates before returning what was
 * recorded.
 */
using MessagePack;

using Intersect.Enums;
using Intersect.Network;
using Intersect.Network.Packets;

using System;
using System.Collections.Generic;
using System.Linq;

using Intersect.Collections;

namespace Intersect.Network.Packets.Client
{

    /// <summary>
    /// Names a map, a terrain and a capsule by Guid and adds two placement offsets; the five keys
    /// run 0 to 4 in the same order as the constructor's parameters.
    /// </summary>
    [MessagePackObject(keyAsPropertyName: false)]
    public class HouseBuyPacket : IntersectPacket
    {
        /// <summary>
        /// Leaves the three ids at Guid.Empty and both offsets at -1, which per their comments
        /// means any valid slot.
        /// </summary>
        public HouseBuyPacket()
        {
        }

        /// <summary>
        /// Overwrites the -1 offset defaults with whatever is passed, so a caller that wants any
        /// valid slot through this constructor must pass -1 for each offset.
        /// </summary>
        public HouseBuyPacket(System.Guid mapId, System.Guid terrainId, System.Guid capsuleId, int offsetX, int offsetY)
        {
            MapId = mapId;
            TerrainId = terrainId;
            CapsuleId = capsuleId;
            OffsetX = offsetX;
            OffsetY = offsetY;
        }

        /// <summary>
        /// With keyAsPropertyName false the index, not the property name, identifies the field, so
        /// renaming a property keeps the wire format but renumbering or reusing an index changes
        /// it.
        /// </summary>
        [Key(0)]
        public System.Guid MapId { get; set; }

        [Key(1)]
        public System.Guid TerrainId { get; set; }

        [Key(2)]
        public System.Guid CapsuleId { get; set; }

        /// <summary>
        /// Horizontal placement offset from the capsule's corner. -1 picks any valid slot
        /// (defaults).
        /// </summary>
        [Key(3)]
        public int OffsetX { get; set; } = -1;

        /// <summary>
        /// Vertical placement offset from the capsule's corner. -1 picks any valid slot (defaults).
        /// </summary>
        [Key(4)]
        public int OffsetY { get; set; } = -1;

    }

    [MessagePackObject(keyAsPropertyName: false)]
    public class HouseSellPacket : IntersectPacket
    {
        /// <summary>
        /// There is no argument constructor, so Confirmed keeps its initializer of true unless it
        /// is set; a default-built packet is the confirmed form, and a preview request must set it
        /// to false.
        /// </summary>
        public HouseSellPacket()
        {
        }

        /// <summary>
        /// False requests the refund preview; the player confirms and the packet is repeated
        /// Confirmed.
        /// </summary>
        [Key(0)]
        public bool Confirmed { get; set; } = true;
    }

    /// <summary>
    /// Carries the same capsule id and offset pair as HouseBuyPacket without the map and terrain
    /// ids, so here the offsets sit at keys 1 and 2 instead of 3 and 4.
    /// </summary>
    [MessagePackObject(keyAsPropertyName: false)]
    public class HouseUpgradePacket : IntersectPacket
    {
        public HouseUpgradePacket()
        {
        }

        /// <summary>
        /// As with the buy packet, the -1 any-slot default only survives if the caller passes -1.
        /// </summary>
        public HouseUpgradePacket(System.Guid capsuleId, int offsetX, int offsetY)
        {
            CapsuleId = capsuleId;
            OffsetX = offsetX;
            OffsetY = offsetY;
        }

        [Key(0)]
        public System.Guid CapsuleId { get; set; }

        /// <summary>
        /// Horizontal placement offset from the capsule's corner. -1 picks any valid slot
        /// (defaults).
        /// </summary>
        [Key(1)]
        public int OffsetX { get; set; } = -1;

        /// <summary>
        /// Vertical placement offset from the capsule's corner. -1 picks any valid slot (defaults).
        /// </summary>
        [Key(2)]
        public int OffsetY { get; set; } = -1;

    }

    /// <summary>
    /// Its map and terrain ids use keys 0 and 1, matching the first two fields of HouseBuyPacket.
    /// </summary>
    [MessagePackObject(keyAsPropertyName: false)]
    public class HouseDoorPacket : IntersectPacket
    {
        public HouseDoorPacket()
        {
        }

        public HouseDoorPacket(System.Guid mapId, System.Guid terrainId)
        {
            MapId = mapId;
            TerrainId = terrainId;
        }

        [Key(0)]
        public System.Guid MapId { get; set; }

        [Key(1)]
        public System.Guid TerrainId { get; set; }

    }

    [MessagePackObject(keyAsPropertyName: false)]
    public class HouseKnockAnswerPacket : IntersectPacket
    {
        public HouseKnockAnswerPacket()
        {
        }

        /// <summary>
        /// Open carries the yes-or-no answer for the one visitor named by visitorId.
        /// </summary>
        public HouseKnockAnswerPacket(System.Guid visitorId, bool open)
        {
            VisitorId = visitorId;
            Open = open;
        }

        [Key(0)]
        public System.Guid VisitorId { get; set; }

        [Key(1)]
        public bool Open { get; set; }

    }

    [MessagePackObject(keyAsPropertyName: false)]
    public class HouseSetAccessPacket : IntersectPacket
    {
        public HouseSetAccessPacket()
        {
        }

        public HouseSetAccessPacket(Intersect.Framework.Core.GameObjects.Housing.HouseAccess access)
        {
            Access = access;
        }

        [Key(0)]
        public Intersect.Framework.Core.GameObjects.Housing.HouseAccess Access { get; set; }

    }

    [MessagePackObject(keyAsPropertyName: false)]
    public class HouseShowOutPacket : IntersectPacket
    {
        public HouseShowOutPacket()
        {
        }

        public HouseShowOutPacket(System.Guid visitorId)
        {
            VisitorId = visitorId;
        }

        [Key(0)]
        public System.Guid VisitorId { get; set; }

    }

    [MessagePackObject(keyAsPropertyName: false)]
    public class HouseFurniturePlacePacket : IntersectPacket
    {
        public HouseFurniturePlacePacket()
        {
        }

        /// <summary>
        /// Copies all six arguments into keys 0 to 5 in parameter order; nothing is checked here,
        /// so a negative position or variant is stored as given.
        /// </summary>
        public HouseFurniturePlacePacket(System.Guid furnitureId, System.Guid itemId, int x, int y, int variant, bool mirror)
        {
            FurnitureId = furnitureId;
            ItemId = itemId;
            X = x;
            Y = y;
            Variant = variant;
            Mirror = mirror;
        }

        [Key(0)]
        public System.Guid FurnitureId { get; set; }

        [Key(1)]
        public System.Guid ItemId { get; set; }

        [Key(2)]
        public int X { get; set; }

        [Key(3)]
        public int Y { get; set; }

        [Key(4)]
        public int Variant { get; set; }

        [Key(5)]
        public bool Mirror { get; set; }

    }

    [MessagePackObject(keyAsPropertyName: false)]
    public class HouseFurnitureStorePacket : IntersectPacket
    {
        public HouseFurnitureStorePacket()
        {
        }

        public HouseFurnitureStorePacket(System.Guid furnitureId)
        {
            FurnitureId = furnitureId;
        }

        [Key(0)]
        public System.Guid FurnitureId { get; set; }

    }

    [MessagePackObject(keyAsPropertyName: false)]
    public class HouseFurnitureUsePacket : IntersectPacket
    {
        public HouseFurnitureUsePacket()
        {
        }

        public HouseFurnitureUsePacket(System.Guid furnitureId)
        {
            FurnitureId = furnitureId;
        }

        [Key(0)]
        public System.Guid FurnitureId { get; set; }

    }

    /// <summary>
    /// Langue starts as an empty string, so a default-built packet never carries null, though the
    /// constructor stores whatever it is handed, including null.
    /// </summary>
    [MessagePackObject(keyAsPropertyName: false)]
    public class LanguePacket : IntersectPacket
    {
        public LanguePacket()
        {
        }

        public LanguePacket(string langue)
        {
            Langue = langue;
        }

        [Key(0)]
        public string Langue { get; set; } = string.Empty;

    }

    [MessagePackObject(keyAsPropertyName: false)]
    public class MarketSearchPacket : IntersectPacket
    {
        public MarketSearchPacket()
        {
        }

        /// <summary>
        /// Query defaults to an empty string; Category and Sort keep their enum defaults unless
        /// this constructor sets them.
        /// </summary>
        public MarketSearchPacket(string query, Intersect.Framework.Core.Market.MarketCategory category, Intersect.Framework.Core.Market.MarketSort sort, int page)
        {
            Query = query;
            Category = category;
            Sort = sort;
            Page = page;
        }

        [Key(0)]
        public string Query { get; set; } = string.Empty;

        [Key(1)]
        public Intersect.Framework.Core.Market.MarketCategory Category { get; set; }

        [Key(2)]
        public Intersect.Framework.Core.Market.MarketSort Sort { get; set; }

        [Key(3)]
        public int Page { get; set; }

    }

    [MessagePackObject(keyAsPropertyName: false)]
    public class MarketMyListingsPacket : IntersectPacket
    {
        public MarketMyListingsPacket()
        {
        }

        [Key(0)]
        public bool Unused { get; set; }

    }

    [MessagePackObject(keyAsPropertyName: false)]
    public class MarketSellPacket : IntersectPacket
    {
        public MarketSellPacket()
        {
        }

        /// <summary>
        /// Identifies the stock by inventory slot and prices it per unit as a long, with the
        /// quantity held separately.
        /// </summary>
        public MarketSellPacket(int slot, int quantity, long unitPrice)
        {
            Slot = slot;
            Quantity = quantity;
            UnitPrice = unitPrice;
        }

        [Key(0)]
        public int Slot { get; set; }

        [Key(1)]
        public int Quantity { get; set; }

        [Key(2)]
        public long UnitPrice { get; set; }

    }

    [MessagePackObject(keyAsPropertyName: false)]
    public class MarketBuyPacket : IntersectPacket
    {
        public MarketBuyPacket()
        {
        }

        /// <summary>
        /// Same shape as MarketSellPacket, but the first field names an existing listing by Guid
        /// instead of an inventory slot.
        /// </summary>
        public MarketBuyPacket(System.Guid listingId, int quantity, long unitPrice)
        {
            ListingId = listingId;
            Quantity = quantity;
            UnitPrice = unitPrice;
        }

        [Key(0)]
        public System.Guid ListingId { get; set; }

        [Key(1)]
        public int Quantity { get; set; }

        [Key(2)]
        public long UnitPrice { get; set; }

    }

    [MessagePackObject(keyAsPropertyName: false)]
    public class MarketCancelPacket : IntersectPacket
    {
        public MarketCancelPacket()
        {
        }

        public MarketCancelPacket(System.Guid listingId)
        {
            ListingId = listingId;
        }

        [Key(0)]
        public System.Guid ListingId { get; set; }

    }

    [MessagePackObject(keyAsPropertyName: false)]
    public class MarketPricesPacket : IntersectPacket
    {
        public MarketPricesPacket()
        {
        }

        /// <summary>
        /// Replaces both defaults, the empty ItemIds array and the -1 Slot, with the arguments, so
        /// passing null here stores a null array.
        /// </summary>
        public MarketPricesPacket(System.Guid[] itemIds, int slot)
        {
            ItemIds = itemIds;
            Slot = slot;
        }

        [Key(0)]
        public System.Guid[] ItemIds { get; set; } = Array.Empty<System.Guid>();

        /// <summary>
        /// Inventory slot to price, when the shown item lives in the inventory.
        /// </summary>
        [Key(1)]
        public int Slot { get; set; } = -1;

    }

    [MessagePackObject(keyAsPropertyName: false)]
    public class MarketCollectPacket : IntersectPacket
    {
        public MarketCollectPacket()
        {
        }

        [Key(0)]
        public bool Unused { get; set; }

    }

    /// <summary>
    /// Has no argument constructor; all seven keyed properties are filled by setting them directly.
    /// </summary>
    [MessagePackObject(keyAsPropertyName: false)]
    public class MouvementLibrePacket : IntersectPacket
    {
        public MouvementLibrePacket()
        {
        }

        [Key(0)]
        public byte Epoque { get; set; }

        [Key(1)]
        public ushort Sequence { get; set; }

        [Key(2)]
        public Guid MapId { get; set; }

        [Key(3)]
        public float X { get; set; }

        [Key(4)]
        public float Y { get; set; }

        [Key(5)]
        public Direction Direction { get; set; }

        [Key(6)]
        public bool EnMouvement { get; set; }

        /// <summary>
        /// Builds a fresh Sanitizer for every call, so nothing recorded for one packet carries over
        /// to the next.
        /// </summary>
        public override Dictionary<string, SanitizedValue<object>> Sanitize()
        {
            // Clamp a hostile direction to the legal range and refuse a non-finite position.
            var sanitizer = new Sanitizer();
            // The enum goes through Sanitizer.Clamp as its integer value with bounds 0 and 7, and
            // the returned integer is cast back to Direction.
            Direction = (Direction)sanitizer.Clamp("Direction", (int)Direction, 0, 7);
            // float.IsFinite is false only for NaN and both infinities, so a finite coordinate,
            // however large, skips this branch; for example X = NaN enters it while X = 1e9 is
            // kept as sent.
            if (!float.IsFinite(X))
            {
                // X becomes whatever sanitizer.Is returns for the key "X", the current value and
                // -100000.0f.
                X = sanitizer.Is("X", X, -100000.0f);
            }

            if (!float.IsFinite(Y))
            {
                // Y is checked on its own, so a packet can have one coordinate replaced while the
                // other is kept.
                Y = sanitizer.Is("Y", Y, -100000.0f);
            }

            // Returns the sanitizer's Sanitized dictionary after these calls; when both
            // coordinates are finite, the Direction clamp is the only call made.
            return sanitizer.Sanitized;
        }

    }

    [MessagePackObject(keyAsPropertyName: false)]
    public class OfferTradeZeniPacket : IntersectPacket
    {
        public OfferTradeZeniPacket()
        {
        }

        /// <summary>
        /// The amount is a long and is stored without any range check, so negative values pass
        /// through unchanged.
        /// </summary>
        public OfferTradeZeniPacket(long amount)
        {
            Amount = amount;
        }

        [Key(0)]
        public long Amount { get; set; }

    }

    /// <summary>
    /// Carries no keyed properties, so the class itself is the entire message.
    /// </summary>
    [MessagePackObject(keyAsPropertyName: false)]
    public class PayHellBailPacket : IntersectPacket
    {
        public PayHellBailPacket()
        {
        }
    }

    [MessagePackObject(keyAsPropertyName: false)]
    public class RankingRequestPacket : IntersectPacket
    {
        public RankingRequestPacket()
        {
        }

        public RankingRequestPacket(Intersect.Framework.Core.GameObjects.Rankings.RankingQuery query)
        {
            Query = query;
        }

        /// <summary>
        /// The initializer gives each default-built packet its own new RankingQuery, so Query is
        /// not null unless it is set to null.
        /// </summary>
        [Key(0)]
        public Intersect.Framework.Core.GameObjects.Rankings.RankingQuery Query { get; set; } = new Intersect.Framework.Core.GameObjects.Rankings.RankingQuery();

    }

    [MessagePackObject(keyAsPropertyName: false)]
    public class RankingProfileRequestPacket : IntersectPacket
    {
        public RankingProfileRequestPacket()
        {
        }

        public RankingProfileRequestPacket(System.Guid playerId)
        {
            PlayerId = playerId;
        }

        [Key(0)]
        public System.Guid PlayerId { get; set; }

    }

    [MessagePackObject(keyAsPropertyName: false)]
    public class RibbonContractPacket : IntersectPacket
    {
        public RibbonContractPacket()
        {
        }

        /// <summary>
        /// Pairs a string key with a boolean, the same Take flag WantedContractPacket carries
        /// beside its target.
        /// </summary>
        public RibbonContractPacket(string key, bool take)
        {
            Key = key;
            Take = take;
        }

        [Key(0)]
        public string Key { get; set; } = string.Empty;

        [Key(1)]
        public bool Take { get; set; }

    }

    [MessagePackObject(keyAsPropertyName: false)]
    public class SaveTeachingsPacket : IntersectPacket
    {
        public SaveTeachingsPacket()
        {
        }

        /// <summary>
        /// Stores the given dictionary reference in Ranks; only the parameterless path gets the
        /// empty dictionary from the initializer.
        /// </summary>
        public SaveTeachingsPacket(int main, int secondary, Dictionary<string, int> ranks)
        {
            Main = main;
            Secondary = secondary;
            Ranks = ranks;
        }

        [Key(0)]
        public int Main { get; set; }

        [Key(1)]
        public int Secondary { get; set; }

        [Key(2)]
        public Dictionary<string, int> Ranks { get; set; } = new();

    }

    [MessagePackObject(keyAsPropertyName: false)]
    public class SetActiveOrnamentPacket : IntersectPacket
    {
        public SetActiveOrnamentPacket()
        {
        }

        public SetActiveOrnamentPacket(System.Guid ornamentId)
        {
            OrnamentId = ornamentId;
        }

        [Key(0)]
        public System.Guid OrnamentId { get; set; }

    }

    [MessagePackObject(keyAsPropertyName: false)]
    public class SetActiveTitlePacket : IntersectPacket
    {
        public SetActiveTitlePacket()
        {
        }

        public SetActiveTitlePacket(System.Guid titleId)
        {
            TitleId = titleId;
        }

        [Key(0)]
        public System.Guid TitleId { get; set; }

    }

    [MessagePackObject(keyAsPropertyName: false)]
    public class SprintPacket : IntersectPacket
    {
        public SprintPacket()
        {
        }

        public SprintPacket(bool sprinting)
        {
            Sprinting = sprinting;
        }

        [Key(0)]
        public bool Sprinting { get; set; }

    }

    /// <summary>
    /// Follows the HouseSellPacket pattern: Confirmed starts true, so a request that first asks for
    /// confirmation must set it to false.
    /// </summary>
    [MessagePackObject(keyAsPropertyName: false)]
    public class TeachingTrialLeavePacket : IntersectPacket
    {
        public TeachingTrialLeavePacket()
        {
        }

        /// <summary>
        /// False asks for confirmation before leaving; the packet is then repeated Confirmed.
        /// </summary>
        [Key(0)]
        public bool Confirmed { get; set; } = true;

    }

    [MessagePackObject(keyAsPropertyName: false)]
    public class TrackingRadarLocatePacket : IntersectPacket
    {
        public TrackingRadarLocatePacket()
        {
        }

        public TrackingRadarLocatePacket(System.Guid targetId)
        {
            TargetId = targetId;
        }

        [Key(0)]
        public System.Guid TargetId { get; set; }

    }

    [MessagePackObject(keyAsPropertyName: false)]
    public class VanishRequestPacket : IntersectPacket
    {
        public VanishRequestPacket()
        {
        }

        /// <summary>
        /// Each value is an sbyte, so anything outside -128 to 127 must be narrowed by the caller
        /// before this constructor accepts it.
        /// </summary>
        public VanishRequestPacket(sbyte sensX, sbyte sensY)
        {
            SensX = sensX;
            SensY = sensY;
        }

        [Key(0)]
        public sbyte SensX { get; set; }

        [Key(1)]
        public sbyte SensY { get; set; }

    }

    [MessagePackObject(keyAsPropertyName: false)]
    public class WantedContractPacket : IntersectPacket
    {
        public WantedContractPacket()
        {
        }

        /// <summary>
        /// Stores the contract kind, the target's Guid and the Take flag in keys 0 to 2 in
        /// parameter order.
        /// </summary>
        public WantedContractPacket(Intersect.Config.WantedContractKind kind, System.Guid targetId, bool take)
        {
            Kind = kind;
            TargetId = targetId;
            Take = take;
        }

        [Key(0)]
        public Intersect.Config.WantedContractKind Kind { get; set; }

        [Key(1)]
        public System.Guid TargetId { get; set; }

        [Key(2)]
        public bool Take { get; set; }

    }

    /// <summary>
    /// Has no keyed properties, so, like PayHellBailPacket, sending it carries no data beyond its
    /// type.
    /// </summary>
    [MessagePackObject(keyAsPropertyName: false)]
    public class WantedTurnInClaimPacket : IntersectPacket
    {
        public WantedTurnInClaimPacket()
        {
        }
    }

    [MessagePackObject(keyAsPropertyName: false)]
    public class WorldMapTeleportPacket : IntersectPacket
    {
        public WorldMapTeleportPacket()
        {
        }

        /// <summary>
        /// Unlike most packets here, the destination is named by a string rather than a Guid, and
        /// it defaults to empty.
        /// </summary>
        public WorldMapTeleportPacket(string destinationId)
        {
            DestinationId = destinationId;
        }

        [Key(0)]
        public string DestinationId { get; set; } = string.Empty;

    }
}
