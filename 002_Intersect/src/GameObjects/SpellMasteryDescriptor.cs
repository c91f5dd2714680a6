using Intersect.Enums;
using Intersect.Models;

namespace Intersect.GameObjects;

/// <summary>
/// A technique's rank progression, and the technique it can develop into.
/// </summary>
public sealed class SpellMasteryDescriptor
{
    /// <summary>
    /// The verb this technique is mastered by.
    /// </summary>
    public TechniqueFamily Family { get; set; } = default!;

    /// <summary>
    /// Experience gained per successful cast, and owed to climb out of a rank. Zero disables
    /// mastery for the technique, so a technique authored before this shipped behaves as it did.
    /// </summary>
    public int ExperiencePerRank { get; set; } = default!;

    /// <summary>
    /// The technique this one ripens into at <see cref="EvolutionLevel" />, or empty. The
    /// descriptor names the next school; nothing stores the reverse edge.
    /// </summary>
    public Guid EvolvesIntoId { get; set; } = default!;

    /// <summary>
    /// The rank at which <see cref="EvolvesIntoId" /> takes over from this technique.
    /// </summary>
    public int EvolutionLevel { get; set; } = default!;

    /// <summary>
    /// Damage added for each rank above the first, in the technique's own <c>VitalDiff</c>
    /// units. Ignored outside Vital.Health.
    /// </summary>
    public int DamagePerRank { get; set; } = default!;

    /// <summary>
    /// Ki cost added for each rank above the first.
    /// </summary>
    public int KiCostPerRank { get; set; } = default!;

    /// <summary>
    /// Cast time added for each rank above the first, in milliseconds.
    /// </summary>
    public int CastTimePerRankMs { get; set; } = default!;

    /// <summary>
    /// Cooldown added for each rank above the first, in milliseconds.
    /// </summary>
    public int CooldownPerRankMs { get; set; } = default!;

    /// <summary>
    /// Duration added to a timed effect for each rank above the first, in milliseconds.
    /// Ignored outside the effects that have a duration at all.
    /// </summary>
    public int DurationPerRankMs { get; set; } = default!;

    /// <summary>
    /// Percentage added to the leak factor for each rank above the first.
    /// </summary>
    public int LeakPercentPerRank { get; set; } = default!;
}
