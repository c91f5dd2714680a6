using System.Diagnostics;

namespace Intersect.Framework.Core.Timing;

/// <summary>The game's clocks, in milliseconds.</summary>
public static class Global
{
    private static readonly Stopwatch Chrono = Stopwatch.StartNew();

    /// <summary>Milliseconds since the program started; never goes back.</summary>
    public static long Milliseconds => Chrono.ElapsedMilliseconds;

    /// <summary>The wall clock in UTC, in milliseconds since year 1 (DateTime ticks).</summary>
    public static long MillisecondsUtc => DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;
}
