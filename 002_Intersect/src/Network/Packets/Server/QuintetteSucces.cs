/*
 * Defines two MessagePack messages for achievements: one sends every achievement's progress
 * together with earned and total points, the other announces a single newly unlocked achievement
 * by id, name and points.
 */
using MessagePack;
using Intersect.Framework.Core.GameObjects.Achievements;
using Intersect.Network;

namespace Intersect.Network.Packets.Server;

/// <summary>Les succès du joueur et leur avancée.</summary>
[MessagePackObject]
public class AchievementsPacket : IntersectPacket
{
    public AchievementsPacket()
    {
    }

    /// <summary>
    /// Assigns the arrays and totals directly; a null array passed here replaces the empty default
    /// and reaches the serializer as null.
    /// </summary>
    public AchievementsPacket(AchievementProgress[] achievements, int earnedPoints, int totalPoints)
    {
        Achievements = achievements;
        EarnedPoints = earnedPoints;
        TotalPoints = totalPoints;
    }

    [Key(0)]
    public AchievementProgress[] Achievements { get; set; } = System.Array.Empty<AchievementProgress>();

    /// <summary>Points gagnés.</summary>
    [Key(1)]
    public int EarnedPoints { get; set; }

    /// <summary>Points possibles au total.</summary>
    [Key(2)]
    public int TotalPoints { get; set; }
}

/// <summary>Un succès que le joueur vient d'obtenir.</summary>
[MessagePackObject]
public class AchievementUnlockedPacket : IntersectPacket
{
    public AchievementUnlockedPacket()
    {
    }

    /// <summary>
    /// A null id or name passed here overrides the empty-string defaults set on the properties.
    /// </summary>
    public AchievementUnlockedPacket(string id, string name, int points)
    {
        Id = id;
        Name = name;
        Points = points;
    }

    /// <summary>
    /// Key numbers define the serialized order, so reordering them breaks compatibility between
    /// sender and receiver.
    /// </summary>
    [Key(0)]
    public string Id { get; set; } = string.Empty;

    [Key(1)]
    public string Name { get; set; } = string.Empty;

    [Key(2)]
    public int Points { get; set; }
}
