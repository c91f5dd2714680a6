using Intersect.Framework.Core.GameObjects.Maps.Attributes;

namespace Intersect.Framework.Core.GameObjects.Housing;

/// <summary>Une zone rectangulaire de terrain, avec son type, son prix et la capsule rattachée.</summary>
public readonly record struct TerrainArea(
    Guid Id,
    string Name,
    TerrainKind Kind,
    long Price,
    Guid CapsuleId,
    int X,
    int Y,
    int Width,
    int Height)
{
    /// <summary>
    /// Right and bottom edges are exclusive: a 3-wide area at X 5 covers 5..7.
    /// </summary>
    public bool Contains(int x, int y) => x >= X && y >= Y && x < X + Width && y < Y + Height;

    /// <summary>Distance en tuiles à un point (0 dedans).</summary>
    public int DistanceTo(int x, int y) =>
        Math.Max(Math.Max(X - x, x - (X + Width - 1)), Math.Max(Math.Max(Y - y, y - (Y + Height - 1)), 0));
}

/// <summary>Empreinte de la maison sur la carte, avec la position de sa porte.</summary>
public readonly record struct HouseFootprint(int X, int Y, int Width, int Height, int DoorX, int DoorY)
{
    public bool Contains(int x, int y) => x >= X && y >= Y && x < X + Width && y < Y + Height;

    /// <summary>Tuile devant la porte (un cran vers le bas).</summary>
    public int FrontX => DoorX;

    /// <summary>
    /// The front tile lies below the door, so a door on the bottom row gives a tile outside the
    /// footprint.
    /// </summary>
    public int FrontY => DoorY + 1;
}

/// <summary>Un meuble posé : fiche, variante, miroir et ancre.</summary>
public readonly record struct PlacedFurniture(Guid Id, FurnitureDescriptor Furniture, int Variant, bool Mirror, int X, int Y);
