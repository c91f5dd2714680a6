/*
 * Describes one friend as flat fields: name, online flag, map, sprite, face, level and last-seen
 * minutes. Its string members start empty, so a packet built with the empty constructor holds
 * empty strings rather than null.
 */
using MessagePack;

namespace Intersect.Network.Packets.Server;

// One friend row for the Friends window.
[MessagePackObject]
public class FriendEntryPacket : IntersectPacket
{
    [Key(0)]
    public string Name { get; set; } = string.Empty;

    [Key(1)]
    public bool Online { get; set; }

    [Key(2)]
    public string Map { get; set; } = string.Empty;

    [Key(3)]
    public string Sprite { get; set; } = string.Empty;

    [Key(4)]
    public string Face { get; set; } = string.Empty;

    [Key(5)]
    public int Level { get; set; }

    // Whole minutes since this friend was last seen online. -1 when unknown.
    [Key(6)]
    public int LastSeenMinutes { get; set; } = -1;

    public FriendEntryPacket()
    {
    }

    /// <summary>
    /// Stores every argument exactly as given. No default is applied here, so callers must pass -1
    /// for lastSeenMinutes themselves when it is unknown.
    /// </summary>
    public FriendEntryPacket(string name, bool online, string map, string sprite, string face, int level, int lastSeenMinutes)
    {
        Name = name;
        Online = online;
        Map = map;
        Sprite = sprite;
        Face = face;
        Level = level;
        LastSeenMinutes = lastSeenMinutes;
    }
}
