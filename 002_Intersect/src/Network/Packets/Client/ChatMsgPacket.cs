using MessagePack;

namespace Intersect.Network.Packets.Client;

/// <summary>
/// Client says a line in a chat channel, or to one player.
/// </summary>
[MessagePackObject]
public class ChatMsgPacket : IntersectPacket
{
    public ChatMsgPacket() { }

    public ChatMsgPacket(string message, byte channel, string target)
    {
        Message = message;
        Channel = channel;
        Target = target;
    }

    [Key(0)]
    public string Message { get; set; } = string.Empty;

    [Key(1)]
    public byte Channel { get; set; }

    /// <summary>
    /// The player a private message goes to.
    /// </summary>
    [Key(2)]
    public string Target { get; set; } = string.Empty;
}
