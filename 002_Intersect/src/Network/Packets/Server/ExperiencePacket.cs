/*
 * Server-to-client record of level, experience and unspent stat points, with each property
 * serialized by MessagePack under its numbered key.
 */
using MessagePack;

namespace Intersect.Network.Packets.Server;

/// <summary>
/// Server sends the local player's level, experience and unspent stat points.
/// </summary>
[MessagePackObject]
public class ExperiencePacket : IntersectPacket
{
    public ExperiencePacket() { }

    public ExperiencePacket(int level, long experience, long experienceToNextLevel, int statPoints)
    {
        Level = level;
        Experience = experience;
        ExperienceToNextLevel = experienceToNextLevel;
        StatPoints = statPoints;
    }

    /// <summary>
    /// Keys 0 to 3 fix each field's place in the message, so both ends must use the same numbers.
    /// </summary>
    [Key(0)]
    public int Level { get; set; }

    [Key(1)]
    public long Experience { get; set; }

    [Key(2)]
    public long ExperienceToNextLevel { get; set; }

    [Key(3)]
    public int StatPoints { get; set; }
}
