/*
 * Objective record nested in TeachingTrialPacket.Objectives; it is not itself an IntersectPacket.
 * It holds a Label, a Kind, Current against Max, and Done and Bonus flags.
 */
using MessagePack;

namespace Intersect.Network.Packets.Server;

[MessagePackObject]
public class TeachingTrialObjective
{
    public TeachingTrialObjective()
    {
    }

    [Key(1)]
    public int Kind { get; set; }

    [Key(2)]
    public int Current { get; set; }

    [Key(3)]
    public int Max { get; set; }

    [Key(4)]
    public bool Done { get; set; }

    [Key(5)]
    public bool Bonus { get; set; }

    /// <summary>
    /// Label is declared last but is key 0. MessagePack lays fields out by key, not by declaration
    /// order.
    /// </summary>
    [Key(0)]
    public string Label { get; set; } = string.Empty;
}
