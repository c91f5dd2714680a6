using MessagePack;

namespace Intersect.Network.Packets.Server;

/// <summary>
/// Server refuses a request (wrong password, empty or taken name...) with the message the client
/// shows.
/// </summary>
[MessagePackObject]
public class ErrorMessagePacket : IntersectPacket
{
    public ErrorMessagePacket() { }

    public ErrorMessagePacket(string header, string error)
    {
        Header = header;
        Error = error;
    }

    [Key(0)]
    public string Header { get; set; } = string.Empty;

    [Key(1)]
    public string Error { get; set; } = string.Empty;
}
