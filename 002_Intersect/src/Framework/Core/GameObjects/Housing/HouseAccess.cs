namespace Intersect.Framework.Core.GameObjects.Housing;

/// <summary>
/// Stored as a byte; zero means open.
/// </summary>
public enum HouseAccess : byte
{
    /// <summary>
    /// Anyone may step in.
    /// </summary>
    Open = 0,

    /// <summary>
    /// Only those the owner has listed may step in on their own.
    /// </summary>
    FriendsAndGuild = 1,

    /// <summary>
    /// Only the owner enters; guests knock at the door.
    /// </summary>
    Locked = 2,

    Friends = 5,

    Kick = 3,

    Admin = 4,
}
