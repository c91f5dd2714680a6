using MessagePack;

namespace Intersect.Network.Packets.Client;

/// <summary>
/// Client leaves the game: back to its character list, or out of its session.
/// </summary>
[MessagePackObject]
public class LogoutPacket : IntersectPacket
{
    public LogoutPacket() { }

    public LogoutPacket(bool returnToCharacterSelect)
    {
        ReturnToCharacterSelect = returnToCharacterSelect;
    }

    [Key(0)]
    public bool ReturnToCharacterSelect { get; set; }
}
