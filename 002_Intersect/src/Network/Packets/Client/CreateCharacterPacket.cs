using MessagePack;

namespace Intersect.Network.Packets.Client;

/// <summary>
/// Client asks to create a character of a class with one of its looks; the new character enters the
/// game.
/// </summary>
[MessagePackObject]
public class CreateCharacterPacket : IntersectPacket
{
    public CreateCharacterPacket() { }

    public CreateCharacterPacket(string name, Guid classId, int sprite)
    {
        Name = name;
        ClassId = classId;
        Sprite = sprite;
    }

    [Key(0)]
    public string Name { get; set; } = string.Empty;

    [Key(1)]
    public Guid ClassId { get; set; }

    /// <summary>
    /// Index of the chosen look among the class's sprites; -1 for the class's own.
    /// </summary>
    [Key(2)]
    public int Sprite { get; set; }
}
