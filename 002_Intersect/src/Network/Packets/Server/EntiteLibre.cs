using Intersect.Enums;

using MessagePack;

namespace Intersect.Network.Packets.Server;

/// <summary>A free player near the client: who it is and where it stands.</summary>
[MessagePackObject]
public class EntiteLibre
{
    [Key(0)]
    public Guid Id { get; set; }

    [Key(1)]
    public Guid MapId { get; set; }

    [Key(2)]
    public float X { get; set; }

    [Key(3)]
    public float Y { get; set; }

    [Key(4)]
    public Direction Direction { get; set; }
}
