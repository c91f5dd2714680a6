/*
 * Server outcome of a teaching trial. It identifies the trial by TrialId, Name and Master, and
 * gives Success and Bonus flags and a Message string.
 */
using MessagePack;

namespace Intersect.Network.Packets.Server;

[MessagePackObject]
public class TeachingTrialResultPacket : IntersectPacket
{
    public TeachingTrialResultPacket()
    {
    }

    /// <summary>
    /// Declared first but serialized as key 2.
    /// </summary>
    [Key(2)]
    public int Master { get; set; }

    [Key(0)]
    public string TrialId { get; set; } = string.Empty;

    [Key(1)]
    public string Name { get; set; } = string.Empty;

    [Key(3)]
    public bool Success { get; set; }

    [Key(4)]
    public bool Bonus { get; set; }

    [Key(5)]
    public string Message { get; set; } = string.Empty;

}
