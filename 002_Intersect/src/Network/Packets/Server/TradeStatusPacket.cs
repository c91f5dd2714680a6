/*
 * Server trade status split into My and Their sides: each side's Zeni amount, each side's ready
 * flag, and an int Revision.
 */
using MessagePack;

namespace Intersect.Network.Packets.Server;

[MessagePackObject]
public class TradeStatusPacket : IntersectPacket
{
    public TradeStatusPacket()
    {
    }

    /// <summary>
    /// Parameters follow key order: both Zeni amounts, both ready flags, then Revision.
    /// </summary>
    public TradeStatusPacket(long myZeni, long theirZeni, bool myReady, bool theirReady, int revision)
    {
        MyZeni = myZeni;
        TheirZeni = theirZeni;
        MyReady = myReady;
        TheirReady = theirReady;
        Revision = revision;
    }

    [Key(0)]
    public long MyZeni { get; set; }

    [Key(1)]
    public long TheirZeni { get; set; }

    [Key(2)]
    public bool MyReady { get; set; }

    [Key(3)]
    public bool TheirReady { get; set; }

    [Key(4)]
    public int Revision { get; set; }
}
