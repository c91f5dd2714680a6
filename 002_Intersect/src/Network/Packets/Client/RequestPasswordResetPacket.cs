using MessagePack;

namespace Intersect.Network.Packets.Client;

/// <summary>
/// Client asks for a new password for the account of a name or an e-mail address.
/// </summary>
[MessagePackObject]
public class RequestPasswordResetPacket : IntersectPacket
{
    public RequestPasswordResetPacket() { }

    public RequestPasswordResetPacket(string nameOrEmail)
    {
        NameOrEmail = nameOrEmail;
    }

    [Key(0)]
    public string NameOrEmail { get; set; } = string.Empty;
}
