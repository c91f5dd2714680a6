/*
 * Counts negative stats as 0 and null stats as none, then takes their sum times 5 plus max health
 * and max ki. The total rises 10 % per level above 1, is rounded, and is at least 1. Example:
 * stats 10 and 20, 100 HP, 50 ki at level 3 give 300 × 1.2 = 360.
 */
namespace Intersect.Framework.Core.Entities;

public static class PowerLevel
{
    private const int StatWeight = 5;

    private const double PerLevel = 0.1;

    public static long Of(
        int level,
        IReadOnlyList<int> stats,
        long maxHealth,
        long maxKi)
    {
        long total = 0;
        if (stats != null)
        {
            foreach (var stat in stats)
            {
                total += Math.Max(0, stat);
            }
        }

        var pool = total * StatWeight + Math.Max(0L, maxHealth) + Math.Max(0L, maxKi);
        var multiplier = 1.0 + Math.Max(0, level - 1) * PerLevel;
        return Math.Max(1L, (long)Math.Round(pool * multiplier));
    }
}
