/*
 * One party member as the server sends it, with each property serialized by MessagePack under its
 * numbered key.
 */
using MessagePack;

namespace Intersect.Network.Packets.Server;

/// <summary>
/// One member of the local player's party.
/// </summary>
[MessagePackObject]
public class PartyMemberPacket : IntersectPacket
{
    public PartyMemberPacket() { }

    public PartyMemberPacket(Guid id, string name, int level, long[] vital, long[] maxVital, Guid mapId)
    {
        Id = id;
        Name = name;
        Level = level;
        Vital = vital;
        MaxVital = maxVital;
        MapId = mapId;
    }

    [Key(0)]
    public Guid Id { get; set; }

    [Key(1)]
    public string Name { get; set; } = string.Empty;

    [Key(2)]
    public int Level { get; set; }

    /// <summary>
    /// Both arrays default to empty, and the constructor stores the caller's arrays as given,
    /// without copying them or checking their lengths.
    /// </summary>
    [Key(3)]
    public long[] Vital { get; set; } = [];

    [Key(4)]
    public long[] MaxVital { get; set; } = [];

    [Key(5)]
    public Guid MapId { get; set; }
}
