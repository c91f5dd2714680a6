using Intersect.Config;
using Intersect.Framework.Core;

namespace Intersect.Client.Entities;

/// <summary>
/// La détention du joueur, telle que le serveur la dit (HellStatusPacket) : où il purge sa peine,
/// ce qu'il en reste et la caution qui l'en sortirait.
/// </summary>
public partial class Player
{
    /// <summary>When the sentence ends, on the client's clock; 0 when free.</summary>
    public long HellSentenceEndsAt { get; set; }

    public long HellBail { get; set; }

    public DetentionPlace DetentionPlace { get; set; }

    public long HellSentenceRemainingMs => Math.Max(0, HellSentenceEndsAt - Timing.Global.Milliseconds);

    public bool IsDetained => HellSentenceRemainingMs > 0;
}
