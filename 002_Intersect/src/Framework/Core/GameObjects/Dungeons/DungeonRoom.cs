using System;

namespace Intersect.Framework.Core.GameObjects.Dungeons;

/// <summary>One room of a dungeon, in the order the run visits them.</summary>
public sealed class DungeonRoom
{
    public Guid MapId { get; set; }

    public int X { get; set; }

    public int Y { get; set; }

    public Guid NpcId { get; set; }

    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Rooms start as kill-all unless another objective is chosen.
    /// </summary>
    public DungeonObjective Objective { get; set; } = DungeonObjective.KillAll;

    /// <summary>
    /// Name and sprite are kept as text beside NpcId, so they can be shown without looking the NPC
    /// up.
    /// </summary>
    public string NpcName { get; set; } = string.Empty;

    public string NpcSprite { get; set; } = string.Empty;
}
