namespace Intersect.Framework.Core.GameObjects.NPCs;

/// <summary>
/// Stored as a byte, so at most 256 visuals; members after Standard take the next value in order.
/// </summary>
public enum BossVisual : byte
{
    Standard = 0,

    GoldenColossus,

    Galvoria,

    // Entities have the zero visual, Standard, which the client reads as Normal.
    Normal = Standard,

    Colossus = 4,

    Histoire = 3,
}
