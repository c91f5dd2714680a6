using MessagePack;

namespace Intersect.Network.Packets.Server;

/// <summary>
/// Server sends the game data of one kind: the name of its descriptor class, then each descriptor
/// as JSON.
/// </summary>
[MessagePackObject]
public class GameObjectPacket : IntersectPacket
{
    public GameObjectPacket() { }

    public GameObjectPacket(string type, string[] objects)
    {
        Type = type;
        Objects = objects;
    }

    [Key(0)]
    public string Type { get; set; } = string.Empty;

    [Key(1)]
    public string[] Objects { get; set; } = [];
}
