using Intersect.Config;
using Intersect.Enums;
using MessagePack;

namespace Intersect.Network.Packets.Server;

/// <summary>
/// Server describes an entity: the local player (IsLocal), another player, an NPC, a resource or an
/// event.
/// </summary>
[MessagePackObject]
public class EntityPacket : IntersectPacket
{
    public EntityPacket() { }

    public EntityPacket(Guid id, EntityType type, bool isLocal, string name, string sprite, string face, int level, Guid mapId, int x, int y, Direction direction, long[] vital, long[] maxVital, int[] stats, Guid descriptorId, Guid classId, Gender gender, Guid[] equipment, int accessLevel)
    {
        Id = id;
        Type = type;
        IsLocal = isLocal;
        Name = name;
        Sprite = sprite;
        Face = face;
        Level = level;
        MapId = mapId;
        X = x;
        Y = y;
        Direction = direction;
        Vital = vital;
        MaxVital = maxVital;
        Stats = stats;
        DescriptorId = descriptorId;
        ClassId = classId;
        Gender = gender;
        Equipment = equipment;
        AccessLevel = accessLevel;
    }

    [Key(0)]
    public Guid Id { get; set; }

    [Key(1)]
    public EntityType Type { get; set; }

    [Key(2)]
    public bool IsLocal { get; set; }

    [Key(3)]
    public string Name { get; set; } = string.Empty;

    [Key(4)]
    public string Sprite { get; set; } = string.Empty;

    [Key(5)]
    public string Face { get; set; } = string.Empty;

    [Key(6)]
    public int Level { get; set; }

    [Key(7)]
    public Guid MapId { get; set; }

    [Key(8)]
    public int X { get; set; }

    [Key(9)]
    public int Y { get; set; }

    [Key(10)]
    public Direction Direction { get; set; }

    [Key(11)]
    public long[] Vital { get; set; } = [];

    [Key(12)]
    public long[] MaxVital { get; set; } = [];

    [Key(13)]
    public int[] Stats { get; set; } = [];

    /// <summary>
    /// The NPC, resource or event descriptor the entity is made from.
    /// </summary>
    [Key(14)]
    public Guid DescriptorId { get; set; }

    [Key(15)]
    public Guid ClassId { get; set; }

    [Key(16)]
    public Gender Gender { get; set; }

    /// <summary>
    /// The item worn in each equipment slot.
    /// </summary>
    [Key(17)]
    public Guid[] Equipment { get; set; } = [];

    [Key(18)]
    public int AccessLevel { get; set; }

    /// <summary>
    /// How an NPC behaves toward players (its descriptor's); Aggressive for the others.
    /// </summary>
    [Key(19)]
    public NpcAggression Aggression { get; set; }

    /// <summary>
    /// How the entity flies when it comes into view (posed at once, without its takeoff).
    /// </summary>
    [Key(20)]
    public FlightMode FlightMode { get; set; }

    /// <summary>
    /// The quest mark an event shows the player it is sent to: 0 none, 1 it offers a quest, 2 it takes a quest's turn-in.
    /// </summary>
    [Key(21)]
    public int QuestMarker { get; set; }

    /// <summary>
    /// Whether the entity may be struck (a familiar may not).
    /// </summary>
    [Key(22)]
    public bool CanBeAttacked { get; set; } = true;
}
