/*
 * Server snapshot of teachings: Main and Secondary ints plus two string-keyed dictionaries, with
 * Ranks mapping to ints and Trials mapping to bools.
 */
using MessagePack;

namespace Intersect.Network.Packets.Server;

[MessagePackObject]
public class TeachingsPacket : IntersectPacket
{
    public TeachingsPacket()
    {
    }

    /// <summary>
    /// Stores the dictionaries it is given by reference. A null argument replaces the empty default
    /// with null.
    /// </summary>
    public TeachingsPacket(int main, int secondary, Dictionary<string, int> ranks, Dictionary<string, bool> trials)
    {
        Main = main;
        Secondary = secondary;
        Ranks = ranks;
        Trials = trials;
    }

    [Key(0)]
    public int Main { get; set; }

    [Key(1)]
    public int Secondary { get; set; }

    [Key(2)]
    public Dictionary<string, int> Ranks { get; set; } = new Dictionary<string, int>();

    [Key(3)]
    public Dictionary<string, bool> Trials { get; set; } = new Dictionary<string, bool>();

}
