namespace Intersect.Enums;

/// <summary>The chat tab a message belongs to.</summary>
public enum ChatMessageType
{
    Local = 0,

    Global = 1,

    Party = 2,

    Guild = 3,

    Admin = 4,

    Trade = 5,

    World = 6,

    Skill = 7,

    Dungeon = 8,

    Housing = 9,

    /// <summary>The status lines shown in the status channels.</summary>
    StatusChannels = 10,
}
