using Intersect.Enums;
using Intersect.Models;

namespace Intersect.GameObjects;

/// <summary>
/// Reads a technique's rank progression. One place answers "what does this cast cost at rank
/// four" for damage, mana, cast bars, cooldowns and durations, so none of them derives a
/// number on its own.
/// </summary>
public static class SpellMastery
{
    /// <summary>
    /// The most ranks a technique can reach.
    /// </summary>
    public const int MaxRank = 5;

    /// <summary>
    /// The most links one evolution chain is built of.
    /// </summary>
    public const int MaxStages = 4;

    /// <summary>
    /// A rank of zero or below reads as rank 1, and anything above MaxRank reads as 5.
    /// </summary>
    public static int Clamp(int rank) => Math.Clamp(rank, 1, MaxRank);

    /// <summary>
    /// A null spell or null Mastery makes the lifted comparison false, so this returns false
    /// instead of throwing.
    /// </summary>
    public static bool HasMastery(SpellDescriptor spell) => spell?.Mastery?.ExperiencePerRank > 0;

    /// <summary>
    /// Experience owed to leave this rank, or zero at the top and when mastery is off.
    /// </summary>
    public static int ExperienceToNext(SpellDescriptor spell, int rank)
    {
        rank = Clamp(rank);
        // With ExperiencePerRank 100, rank 3 owes 300 and rank 5 owes 0, so each rank costs more
        // than the last.
        return rank >= MaxRank || !HasMastery(spell)
            ? 0
            : spell.Mastery.ExperiencePerRank * rank;
    }

    /// <summary>
    /// Everything a rank adds is added once, so the first rank is the authored technique. A
    /// descriptor that has never been mastered reports the first rank too.
    /// </summary>
    private static int Steps(SpellDescriptor spell, int rank)
    {
        // Rank 4 gives 3 steps. With mastery off this is always 0, which makes every per-rank
        // formula return the authored value.
        return HasMastery(spell) ? Clamp(rank) - 1 : 0;
    }

    public static long VitalDiff(SpellDescriptor spell, Vital vital, int rank)
    {
        // VitalDiff is indexed by the vital's enum value.
        var authored = spell.Combat.VitalDiff[(int)vital];
        if (vital != Vital.Health || authored == 0)
        {
            // Only the health vital grows with rank.
            return authored;
        }

        // The growth follows the authored sign. For example, authored 40 with DamagePerRank 10 at
        // rank 3 gives 60, and authored -40 gives -60. A negative DamagePerRank shrinks the
        // magnitude instead.
        var grown = authored + Math.Sign(authored) * (long)spell.Mastery.DamagePerRank * Steps(spell, rank);

        // Growth that crosses zero would flip the effect, so it stops at one.
        return Math.Sign(grown) != Math.Sign(authored) ? Math.Sign(authored) : grown;
    }

    public static long VitalCost(SpellDescriptor spell, Vital vital, int rank)
    {
        var authored = spell.VitalCost[(int)vital];

        // Only a positive mana cost grows, and the result never drops below 0. For example,
        // authored 20 with KiCostPerRank 5 at rank 3 gives 30.
        return vital != Vital.Mana || authored <= 0
            ? authored
            : Math.Max(0, authored + (long)spell.Mastery.KiCostPerRank * Steps(spell, rank));
    }

    public static int CastDuration(SpellDescriptor spell, int rank)
    {
        // A negative per-rank value can shorten the cast, but never below 0 ms.
        return Math.Max(0, spell.CastDuration + spell.Mastery.CastTimePerRankMs * Steps(spell, rank));
    }

    public static int Cooldown(SpellDescriptor spell, int rank)
    {
        return Math.Max(0, spell.CooldownDuration + spell.Mastery.CooldownPerRankMs * Steps(spell, rank));
    }

    /// <summary>
    /// A duration of zero or less is left as authored; only a positive duration grows.
    /// </summary>
    public static int EffectDuration(SpellDescriptor spell, int rank)
    {
        return spell.Combat.Duration <= 0
            ? spell.Combat.Duration
            : Math.Max(0, spell.Combat.Duration + spell.Mastery.DurationPerRankMs * Steps(spell, rank));
    }

    /// <summary>
    /// How much of the landed damage a short charge carries past the target's defense.
    /// </summary>
    public static double LeakFactor(SpellDescriptor spell, int rank)
    {
        // With LeakPercentPerRank 25 at rank 3 the factor is 1 + 50/100 = 1.5. Negative growth
        // stops at 0.1.
        return Math.Max(0.1, 1.0 + (spell.Mastery.LeakPercentPerRank * Steps(spell, rank)) / 100.0);
    }

    /// <summary>
    /// The technique this one evolves into, if any. Links missing from the catalog or
    /// pointing back at the technique itself are ignored.
    /// </summary>
    public static SpellDescriptor EvolvesInto(SpellDescriptor spell)
    {
        // An empty Guid and a link to the technique itself both count as no evolution.
        return spell.Mastery.EvolvesIntoId != Guid.Empty
            && spell.Mastery.EvolvesIntoId != spell.Id
            && DatabaseObject<SpellDescriptor>.TryGet(spell.Mastery.EvolvesIntoId, out var next)
            ? next
            : null;
    }

    /// <summary>
    /// The technique that leads into this one, if any. Evolution is stored only on the ancestor,
    /// so finding the edge means reading everyone else's.
    /// </summary>
    public static SpellDescriptor EvolvesFrom(SpellDescriptor spell)
    {
        // This scans the whole catalog on every call. If several techniques point here, the first
        // one found wins.
        return DatabaseObject<SpellDescriptor>.Lookup.Select(pair => pair.Value)
            .OfType<SpellDescriptor>()
            .FirstOrDefault(other => other.Id != spell.Id && other.Mastery.EvolvesIntoId == spell.Id);
    }

    /// <summary>
    /// The chain this technique sits in, ordered from its first school to its last and capped
    /// at <see cref="MaxStages" />. A technique that leads nowhere is a chain of one.
    /// </summary>
    public static List<SpellDescriptor> Lineage(SpellDescriptor spell)
    {
        // Walk to the start of the chain first, so an ancestor that happens to be listed later
        // cannot be reached downhill and repeated.
        var first = spell;
        var seen = new HashSet<Guid>(capacity: MaxStages) { spell.Id };
        // The seen set stops the upward walk on a cycle, and the count check stops it after
        // MaxStages links.
        while (EvolvesFrom(first) is { } previous && seen.Add(previous.Id) && seen.Count <= MaxStages)
        {
            first = previous;
        }

        var line = new List<SpellDescriptor> { first };
        seen = new HashSet<Guid> { first.Id };
        // The downward walk also stops at MaxStages entries or when a technique repeats.
        while (line.Count < MaxStages && EvolvesInto(line[^1]) is { } next && seen.Add(next.Id))
        {
            line.Add(next);
        }

        // A cycle between the two walks could strand the technique outside its own lineage.
        if (!line.Contains(spell))
        {
            line = [spell];
        }

        return line;
    }

    /// <summary>
    /// The verb a technique is mastered by, falling back on what its effect determines when the
    /// author left <see cref="SpellMasteryDescriptor.Family" /> unnamed.
    /// </summary>
    public static TechniqueFamily FamilyOf(SpellDescriptor spell)
    {
        // An explicitly named Family always wins over anything inferred below.
        if (spell.Mastery.Family != TechniqueFamily.Unknown)
        {
            return spell.Mastery.Family;
        }

        if (spell.SpellType != SpellType.CombatSpell)
        {
            return TechniqueFamily.Support;
        }

        if (spell.Combat.Effect == SpellEffect.Transform && spell.Combat.TargetType == SpellTargetType.Self)
        {
            return TechniqueFamily.Transformation;
        }

        // Friendly spells and spells with zero or negative health change count as Support.
        // Otherwise a projectile is KiBlast and anything else is Melee.
        return spell.Combat.Friendly || spell.Combat.VitalDiff[(int)Vital.Health] <= 0
            ? TechniqueFamily.Support
            : spell.Combat.TargetType == SpellTargetType.Projectile
                ? TechniqueFamily.KiBlast
                : TechniqueFamily.Melee;
    }

    public static bool IsOffensive(SpellDescriptor spell)
    {
        // This ignores Mastery.Family, so a technique whose Family is authored as Support can
        // still count as offensive here.
        return spell.SpellType == SpellType.CombatSpell
            && !spell.Combat.Friendly
            && spell.Combat.VitalDiff[(int)Vital.Health] > 0;
    }
}
