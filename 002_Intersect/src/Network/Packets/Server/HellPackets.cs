using MessagePack;

using Intersect.Config;

namespace Intersect.Network.Packets.Server;

// Offers a detained player the bail price for the place they're held in.
[MessagePackObject]
public class HellBailOfferPacket : IntersectPacket
{
    /// <summary>
    /// Parameterless constructor for MessagePack.
    /// </summary>
    public HellBailOfferPacket()
    {
    }

    public HellBailOfferPacket(long bail, DetentionPlace place)
    {
        Bail = bail;
        Place = place;
    }

    /// <summary>
    /// Price in the same units as HellStatusPacket.Bail.
    /// </summary>
    [Key(0)]
    public long Bail { get; set; }

    [Key(1)]
    public DetentionPlace Place { get; set; }
}

// A player's detention state.
[MessagePackObject]
public class HellStatusPacket : IntersectPacket
{
    public HellStatusPacket()
    {
    }

    /// <summary>
    /// Sentence, bail and place are all needed to describe detention, so the constructor takes all
    /// three.
    /// </summary>
    public HellStatusPacket(long sentenceMs, long bail, DetentionPlace place)
    {
        SentenceMs = sentenceMs;
        Bail = bail;
        Place = place;
    }

    // Sentence time left to serve.
    [Key(0)]
    public long SentenceMs { get; set; }

    // Bail price for the player's place.
    [Key(1)]
    public long Bail { get; set; }

    // The place the player is held in.
    [Key(2)]
    public DetentionPlace Place { get; set; }
}
