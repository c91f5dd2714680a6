/*
 * Server state of a teaching trial: its id and name, an int Master, remaining and total
 * milliseconds, and its list of objectives.
 */
using MessagePack;

namespace Intersect.Network.Packets.Server;

[MessagePackObject]
public class TeachingTrialPacket : IntersectPacket
{
    public TeachingTrialPacket()
    {
    }

    /// <summary>
    /// DurationMs is key 4 and RemainingMs key 3. The wire order follows the keys 0 to 5, not the
    /// order of these declarations.
    /// </summary>
    [Key(4)]
    public long DurationMs { get; set; }

    [Key(0)]
    public string TrialId { get; set; } = string.Empty;

    [Key(1)]
    public string Name { get; set; } = string.Empty;

    [Key(2)]
    public int Master { get; set; }

    [Key(5)]
    public TeachingTrialObjective[] Objectives { get; set; } = System.Array.Empty<TeachingTrialObjective>();

    [Key(3)]
    public long RemainingMs { get; set; }

}
