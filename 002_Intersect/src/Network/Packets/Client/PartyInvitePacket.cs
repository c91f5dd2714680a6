using MessagePack;

namespace Intersect.Network.Packets.Client;

/// <summary>
/// Client invites a player to its party, by id or else by name.
/// </summary>
[MessagePackObject]
public class PartyInvitePacket : IntersectPacket
{
    public PartyInvitePacket() { }

    public PartyInvitePacket(Guid targetId, string targetName)
    {
        TargetId = targetId;
        TargetName = targetName;
    }

    [Key(0)]
    public Guid TargetId { get; set; }

    [Key(1)]
    public string TargetName { get; set; } = string.Empty;
}
