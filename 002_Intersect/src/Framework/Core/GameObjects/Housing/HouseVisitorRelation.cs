namespace Intersect.Framework.Core.GameObjects.Housing;

/// <summary>
/// Stored as a byte; zero means no standing.
/// </summary>
public enum HouseVisitorRelation : byte
{
    /// <summary>
    /// No standing with the owner.
    /// </summary>
    Visitor = 0,

    /// <summary>
    /// On the owner's own friends list.
    /// </summary>
    Friend = 1,

    /// <summary>
    /// The owner's guild: told apart from the list so a refusal sent from one can
    /// talk of the guild.
    /// </summary>
    Guild = 2,
}
