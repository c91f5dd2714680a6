/*
 * Defines three housing payloads. The first is a house interior with owner, access, furniture,
 * visitors, terrain size and offsets. The second is a HouseResult code with an optional name and
 * amount, and the third is a knock that carries the visitor's id and name. The interior packet has
 * only an empty constructor, so its members are set one by one after construction.
 */
using MessagePack;

using Intersect.Framework.Core.GameObjects.Housing;

namespace Intersect.Network.Packets.Server;

// A house interior: its fixtures and whether the viewer owns it.
[MessagePackObject]
public class HouseInteriorPacket : IntersectPacket
{
    [Key(0)]
    public Guid HouseId { get; set; }

    [Key(1)]
    public Guid MapId { get; set; }

    [Key(2)]
    public Guid CapsuleId { get; set; }

    [Key(3)]
    public Guid OwnerId { get; set; }

    [Key(4)]
    public string OwnerName { get; set; } = string.Empty;

    [Key(5)]
    public HouseAccess Access { get; set; }

    [Key(6)]
    public bool IsOwner { get; set; }

    /// <summary>
    /// Furniture and Visitors start as empty arrays rather than null.
    /// </summary>
    [Key(7)]
    public HouseFurnitureInfo[] Furniture { get; set; } = [];

    [Key(8)]
    public HouseVisitorInfo[] Visitors { get; set; } = [];

    [Key(9)]
    public string TerrainName { get; set; } = string.Empty;

    // Resale price.
    [Key(10)]
    public long ResalePrice { get; set; }

    [Key(11)]
    public bool CanUpgrade { get; set; }

    [Key(12)]
    public int TerrainWidth { get; set; }

    [Key(13)]
    public int TerrainHeight { get; set; }

    /// <summary>
    /// Offsets default to -1 rather than 0, so an unset offset reads differently from a real offset
    /// of 0.
    /// </summary>
    [Key(14)]
    public int OffsetX { get; set; } = -1;

    [Key(15)]
    public int OffsetY { get; set; } = -1;

    public HouseInteriorPacket()
    {
    }
}

[MessagePackObject]
public class HouseResultPacket : IntersectPacket
{
    [Key(0)]
    public HouseResult Result { get; set; }

    [Key(1)]
    public string Name { get; set; } = string.Empty;

    [Key(2)]
    public long Amount { get; set; }

    public HouseResultPacket()
    {
    }

    /// <summary>
    /// Name defaults to empty and amount to 0, so results that need neither can pass just the code.
    /// </summary>
    public HouseResultPacket(HouseResult result, string name = "", long amount = 0)
    {
        Result = result;
        Name = name;
        Amount = amount;
    }
}

[MessagePackObject]
public class HouseKnockPacket : IntersectPacket
{
    [Key(0)]
    public Guid VisitorId { get; set; }

    [Key(1)]
    public string VisitorName { get; set; } = string.Empty;

    public HouseKnockPacket()
    {
    }

    public HouseKnockPacket(Guid visitorId, string visitorName)
    {
        VisitorId = visitorId;
        VisitorName = visitorName;
    }
}
