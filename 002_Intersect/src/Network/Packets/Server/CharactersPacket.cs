using MessagePack;

namespace Intersect.Network.Packets.Server;

/// <summary>
/// Server sends the account's characters, after login and after each deletion.
/// </summary>
[MessagePackObject]
public class CharactersPacket : IntersectPacket
{
    public CharactersPacket() { }

    public CharactersPacket(string username, CharacterPacket[] characters, bool freeSlot)
    {
        Username = username;
        Characters = characters;
        FreeSlot = freeSlot;
    }

    [Key(0)]
    public string Username { get; set; } = string.Empty;

    [Key(1)]
    public CharacterPacket[] Characters { get; set; } = [];

    /// <summary>
    /// True while the account may create another character.
    /// </summary>
    [Key(2)]
    public bool FreeSlot { get; set; }
}
