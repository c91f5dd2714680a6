using MessagePack;

namespace Intersect.Network.Packets.Client;

/// <summary>
/// Client asks to create an account and open its session.
/// </summary>
[MessagePackObject]
public class CreateAccountPacket : IntersectPacket
{
    public CreateAccountPacket() { }

    public CreateAccountPacket(string username, string password, string email)
    {
        Username = username;
        Password = password;
        Email = email;
    }

    [Key(0)]
    public string Username { get; set; } = string.Empty;

    [Key(1)]
    public string Password { get; set; } = string.Empty;

    [Key(2)]
    public string Email { get; set; } = string.Empty;
}
