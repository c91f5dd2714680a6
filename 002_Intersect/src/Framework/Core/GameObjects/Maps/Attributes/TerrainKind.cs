namespace Intersect.Framework.Core.GameObjects.Maps.Attributes;

public enum TerrainKind : byte
{
    /// <summary>
    /// Zero means a plot that can be built on.
    /// </summary>
    Buildable = 0,

    Prebuilt = 1,

    Free = 2,

    // Houses.cs buys "unheld lots without a house": the plot that can be built on.
    Lot = Buildable,
}
