/*
 * Carries the state of several houses as HouseStateInfo items, plus a folded capsule id. The
 * one-argument constructor sets only the states and leaves that id as Guid.Empty.
 */
using MessagePack;

using Intersect.Framework.Core.GameObjects.Housing;

namespace Intersect.Network.Packets.Server;

[MessagePackObject]
public class HouseStatesPacket : IntersectPacket
{
    [Key(0)]
    public HouseStateInfo[] States { get; set; } = [];

    [Key(1)]
    public Guid FoldedCapsuleId { get; set; }

    public HouseStatesPacket()
    {
    }

    public HouseStatesPacket(HouseStateInfo[] states)
    {
        States = states;
    }
}
