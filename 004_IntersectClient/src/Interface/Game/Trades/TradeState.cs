/*
 * Holds the trade values shown on screen in static properties: both zeni offers, both ready flags,
 * and a revision number. Apply overwrites all five values together, and Reset puts every value
 * back to zero or false. RevisionChangedAt records the Timing.Global.Milliseconds moment when a
 * different revision number arrived.
 */
using Intersect.Framework.Core;

namespace Intersect.Client.Interface.Game.Trades;

/// <summary>
///     État du marchandage projeté pour l’affichage : zénis proposés, READY.
/// </summary>
public static class TradeState
{
    public static long MyZeni { get; private set; }

    public static long TheirZeni { get; private set; }

    public static bool MyReady { get; private set; }

    public static bool TheirReady { get; private set; }

    public static int Revision { get; private set; }

    /// <summary>
    ///     Quand la révision courante est apparue.
    /// </summary>
    public static long RevisionChangedAt { get; private set; }

    public static void Reset()
    {
        MyZeni = 0;
        TheirZeni = 0;
        MyReady = false;
        TheirReady = false;
        Revision = 0;
        RevisionChangedAt = 0;
    }

    public static void Apply(long myZeni, long theirZeni, bool myReady, bool theirReady, int revision)
    {
        // The timestamp moves only when the revision number changes. Applying revision 3 again
        // keeps the old time, while applying revision 4 after 3 stamps the current time. After
        // Reset, an Apply with revision 0 leaves the timestamp at 0.
        if (revision != Revision)
        {
            RevisionChangedAt = Timing.Global.Milliseconds;
        }

        MyZeni = myZeni;
        TheirZeni = theirZeni;
        MyReady = myReady;
        TheirReady = theirReady;
        Revision = revision;
    }
}
