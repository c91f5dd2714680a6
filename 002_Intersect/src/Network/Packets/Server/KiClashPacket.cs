/*
 * Describes a clash between two projectiles on one map. It carries the clash position as floats,
 * each projectile's id with an int spawn value, the KiClashOutcome and the winner's strength as a
 * float. The nine-argument constructor sets every field, in key order 0 to 8.
 */
using MessagePack;

using Intersect.Enums;

namespace Intersect.Network.Packets.Server;

[MessagePackObject]
public class KiClashPacket : IntersectPacket
{
    /// <summary>
    /// Leaves both ids as Guid.Empty, every number at 0 and Outcome at its default value.
    /// </summary>
    public KiClashPacket()
    {
    }

    public KiClashPacket(
        Guid mapId,
        float x,
        float y,
        Guid firstProjectileId,
        int firstSpawn,
        Guid secondProjectileId,
        int secondSpawn,
        KiClashOutcome outcome,
        float winnerStrength
    )
    {
        MapId = mapId;
        X = x;
        Y = y;
        FirstProjectileId = firstProjectileId;
        FirstSpawn = firstSpawn;
        SecondProjectileId = secondProjectileId;
        SecondSpawn = secondSpawn;
        Outcome = outcome;
        WinnerStrength = winnerStrength;
    }

    [Key(0)]
    public Guid MapId { get; set; }

    [Key(1)]
    public float X { get; set; }

    [Key(2)]
    public float Y { get; set; }

    [Key(3)]
    public Guid FirstProjectileId { get; set; }

    [Key(4)]
    public int FirstSpawn { get; set; }

    [Key(5)]
    public Guid SecondProjectileId { get; set; }

    [Key(6)]
    public int SecondSpawn { get; set; }

    [Key(7)]
    public KiClashOutcome Outcome { get; set; }

    [Key(8)]
    public float WinnerStrength { get; set; }
}
