namespace Intersect.Client.Framework.Maps;

/// <summary>A map loaded in the world.</summary>
public interface IMapInstance
{
    string Name { get; }

    /// <summary>The map's left edge in the world, in pixels.</summary>
    float X { get; }

    /// <summary>The map's top edge in the world, in pixels.</summary>
    float Y { get; }
}
