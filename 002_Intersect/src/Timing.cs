namespace Intersect;

/// <summary>
/// <c>Timing.Global</c> as a type, for the files that name it so; the clocks themselves are in
/// <see cref="Intersect.Framework.Core.Timing.Global"/>.
/// </summary>
public static class Timing
{
    public static class Global
    {
        public static long Milliseconds => Intersect.Framework.Core.Timing.Global.Milliseconds;

        public static long MillisecondsUtc => Intersect.Framework.Core.Timing.Global.MillisecondsUtc;
    }
}
