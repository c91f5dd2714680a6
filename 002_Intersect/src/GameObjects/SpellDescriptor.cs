using Intersect.Enums;
using Intersect.Models;

using Newtonsoft.Json;

namespace Intersect.GameObjects;

/// <summary>A technique: what it costs, how long it takes, what it does and how it grows.</summary>
public class SpellDescriptor : DatabaseObject<SpellDescriptor>, IFolderable
{
    [JsonConstructor]
    public SpellDescriptor(Guid id) : base(id)
    {
    }

    public SpellDescriptor()
    {
    }

    public SpellType SpellType { get; set; }

    public string Description { get; set; } = string.Empty;

    public string Icon { get; set; } = string.Empty;

    /// <summary>A bound technique cannot be forgotten.</summary>
    public bool Bound { get; set; }

    /// <summary>The cost in each vital, by vital.</summary>
    public long[] VitalCost { get; set; } = new long[2];

    public int CastDuration { get; set; }

    public int CooldownDuration { get; set; }

    public SpellCombatDescriptor Combat { get; set; } = new();

    public SpellMasteryDescriptor Mastery { get; set; } = new();

    public string Folder { get; set; } = string.Empty;
}
