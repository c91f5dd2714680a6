/*
 * Client request to leave a dungeon. Confirmed is true unless it is set otherwise.
 */
using MessagePack;

namespace Intersect.Network.Packets.Client;

[MessagePackObject]
public class DungeonLeavePacket : IntersectPacket
{

    //Parameterless Constructor for MessagePack
    public DungeonLeavePacket()
    {
    }

    [Key(0)]
    public bool Confirmed { get; set; } = true;

}
