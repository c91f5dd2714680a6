namespace Intersect.Framework.Core;

/// <summary>A player's rights.</summary>
public enum Access
{
    None = 0,

    Moderator = 1,

    Admin = 2,
}
