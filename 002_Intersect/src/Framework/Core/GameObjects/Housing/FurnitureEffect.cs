/*
 * Byte-backed furniture effects: None is 0, followed by Bed, Chest and Clock.
 */
namespace Intersect.Framework.Core.GameObjects.Housing;

public enum FurnitureEffect : byte
{
    None = 0,

    Bed = 1,

    Chest = 2,

    Clock = 3,
}
