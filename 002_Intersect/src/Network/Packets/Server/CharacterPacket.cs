using MessagePack;

namespace Intersect.Network.Packets.Server;

/// <summary>
/// One character of the account, as the character list shows it.
/// </summary>
[MessagePackObject]
public class CharacterPacket : IntersectPacket
{
    public CharacterPacket() { }

    public CharacterPacket(Guid id, string name, string sprite, string face, int level, string className, string[] equipment)
    {
        Id = id;
        Name = name;
        Sprite = sprite;
        Face = face;
        Level = level;
        ClassName = className;
        Equipment = equipment;
    }

    [Key(0)]
    public Guid Id { get; set; }

    [Key(1)]
    public string Name { get; set; } = string.Empty;

    [Key(2)]
    public string Sprite { get; set; } = string.Empty;

    [Key(3)]
    public string Face { get; set; } = string.Empty;

    [Key(4)]
    public int Level { get; set; }

    [Key(5)]
    public string ClassName { get; set; } = string.Empty;

    /// <summary>
    /// The paperdoll of each item worn, in equipment slot order; empty where nothing is worn.
    /// </summary>
    [Key(6)]
    public string[] Equipment { get; set; } = [];
}
