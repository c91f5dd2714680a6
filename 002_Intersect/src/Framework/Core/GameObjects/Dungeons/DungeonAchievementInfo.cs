/*
 * Describes one dungeon objective as a player sees it, serialized with MessagePack: its feat,
 * text, points, minimum difficulty, and whether it was obtained. It also carries a Value toward an
 * Objective, a sprite name, and an optional time limit. Members are declared out of key order, for
 * example Feat is key 1 and Id is key 0; the Key numbers, not the declaration order, set the
 * layout. SoloOnly is computed from Feat and is not serialized.
 */
using MessagePack;

namespace Intersect.Framework.Core.GameObjects.Dungeons;

/// <summary>Un objectif d'un donjon pour un joueur.</summary>
[MessagePackObject]
public sealed class DungeonAchievementInfo
{
    [Key(1)]
    public DungeonFeat Feat { get; set; }

    [Key(0)]
    public string Id { get; set; } = string.Empty;

    [Key(2)]
    public string Name { get; set; } = string.Empty;

    [Key(3)]
    public string Description { get; set; } = string.Empty;

    [Key(4)]
    public int Points { get; set; }

    [Key(5)]
    public DungeonDifficulty MinDifficulty { get; set; }

    [Key(6)]
    public bool Obtained { get; set; }

    /// <summary>Objectif à réussir seul.</summary>
    [IgnoreMember]
    public bool SoloOnly => Feat == DungeonFeat.Solo;

    [Key(7)]
    public long Value { get; set; }

    /// <summary>
    /// Defaults to 1, so a one-step objective needs no explicit value.
    /// </summary>
    [Key(8)]
    public long Objective { get; set; } = 1;

    [Key(9)]
    public string Sprite { get; set; } = string.Empty;

    [Key(10)]
    public long Actual { get; set; }

    [Key(11)]
    public byte MissKind { get; set; }

    [Key(12)]
    public bool Custom { get; set; }

    /// <summary>Temps limite du succès, en secondes : 0 s'il n'y en a pas.</summary>
    [Key(13)]
    public int Seconds { get; set; }
}
