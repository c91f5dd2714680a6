namespace Intersect.Framework.Core.GameObjects.Housing;

/// <summary>
/// Stored as a byte; zero is the refusal.
/// </summary>
public enum RotateOutcome : byte
{
    /// <summary>
    /// The piece cannot be turned.
    /// </summary>
    Refused = 0,

    /// <summary>
    /// The next sprite of the piece now faces the player.
    /// </summary>
    NextVariant = 1,

    /// <summary>
    /// The piece now shows the other hand.
    /// </summary>
    Mirrored = 2,

    /// <summary>
    /// The piece shows its right hand again.
    /// </summary>
    Unmirrored = 3,

    // Decoration words the outcome that HousingRules gives as NextVariant.
    Turned = NextVariant,
}
