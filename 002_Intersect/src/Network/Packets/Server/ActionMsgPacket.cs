using MessagePack;

namespace Intersect.Network.Packets.Server;

/// <summary>A short text shown over an entity: a damage number, a word (critical, miss...).</summary>
[MessagePackObject]
public class ActionMsgPacket : IntersectPacket
{
    public ActionMsgPacket()
    {
    }

    public ActionMsgPacket(Guid entityId, Guid attackerId, string message)
    {
        EntityId = entityId;
        AttackerId = attackerId;
        Message = message;
    }

    [Key(0)]
    public Guid EntityId { get; set; }

    /// <summary>Who caused it; Guid.Empty when nobody did.</summary>
    [Key(1)]
    public Guid AttackerId { get; set; }

    [Key(2)]
    public string Message { get; set; } = string.Empty;
}
