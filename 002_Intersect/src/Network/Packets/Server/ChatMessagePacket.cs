using Intersect.Enums;
using MessagePack;

namespace Intersect.Network.Packets.Server;

/// <summary>
/// Server shows a chat line in a channel, from a player or from the game.
/// </summary>
[MessagePackObject]
public class ChatMessagePacket : IntersectPacket
{
    public ChatMessagePacket() { }

    public ChatMessagePacket(string message, ChatMessageType type, string target)
    {
        Message = message;
        Type = type;
        Target = target;
    }

    [Key(0)]
    public string Message { get; set; } = string.Empty;

    [Key(1)]
    public ChatMessageType Type { get; set; }

    /// <summary>
    /// The player who said it, empty for the game's own lines.
    /// </summary>
    [Key(2)]
    public string Target { get; set; } = string.Empty;

    /// <summary>
    /// The server's id for the line, which a <see cref="ChatReprisePacket"/> names; 0 for none.
    /// </summary>
    [Key(3)]
    public long MessageId { get; set; }
}
