using MessagePack;

namespace Intersect.Network.Packets.Client;

/// <summary>
/// Client asks to open its account's session with a name and a password.
/// </summary>
[MessagePackObject]
public class LoginPacket : IntersectPacket
{
    public LoginPacket() { }

    public LoginPacket(string username, string password)
    {
        Username = username;
        Password = password;
    }

    [Key(0)]
    public string Username { get; set; } = string.Empty;

    [Key(1)]
    public string Password { get; set; } = string.Empty;
}
