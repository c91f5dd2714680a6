namespace Intersect.Framework.Core.GameObjects.Events;

/// <summary>
/// What shows an event on its map: a character sheet (<see cref="Filename"/> in the entities), or a block of
/// tiles of a tileset (<see cref="X"/>, <see cref="Y"/>, and <see cref="Width"/>/<see cref="Height"/> more tiles).
/// </summary>
public class EventGraphic
{
    public EventGraphicType Type { get; set; }

    public string Filename { get; set; } = string.Empty;

    public int X { get; set; }

    public int Y { get; set; }

    public int Width { get; set; }

    public int Height { get; set; }
}

public enum EventGraphicType
{
    None = 0,

    Sprite = 1,

    Tileset = 2,
}
