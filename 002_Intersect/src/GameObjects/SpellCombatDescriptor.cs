using Intersect.Enums;

namespace Intersect.GameObjects;

/// <summary>What a combat spell does: its target, damage, scaling and lasting effect.</summary>
public class SpellCombatDescriptor
{
    public SpellTargetType TargetType { get; set; }

    /// <summary>True when the spell helps its target instead of hurting it.</summary>
    public bool Friendly { get; set; }

    /// <summary>The change to each vital, by vital; positive values are damage.</summary>
    public long[] VitalDiff { get; set; } = new long[2];

    /// <summary>The stat the damage scales with, and the share of it added, in percent.</summary>
    public int ScalingStat { get; set; }

    public int Scaling { get; set; }

    /// <summary>The bonus to each stat while the effect lasts, by stat.</summary>
    public int[] Stats { get; set; } = new int[5];

    public SpellEffect Effect { get; set; }

    /// <summary>How long the effect lasts, in milliseconds.</summary>
    public int Duration { get; set; }

    /// <summary>The sprite a transformation gives.</summary>
    public string TransformSprite { get; set; } = string.Empty;

    public Guid ProjectileId { get; set; }
}
