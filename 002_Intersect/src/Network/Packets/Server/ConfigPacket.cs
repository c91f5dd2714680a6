using MessagePack;

namespace Intersect.Network.Packets.Server;

/// <summary>
/// Server sends the game's settings as JSON (<see cref="Options.ToJson"/>), which the client applies
/// over its defaults.
/// </summary>
[MessagePackObject]
public class ConfigPacket : IntersectPacket
{
    public ConfigPacket() { }

    public ConfigPacket(string config)
    {
        Config = config;
    }

    [Key(0)]
    public string Config { get; set; } = string.Empty;
}
