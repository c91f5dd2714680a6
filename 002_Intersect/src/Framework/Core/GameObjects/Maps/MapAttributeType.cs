namespace Intersect.Framework.Core.GameObjects.Maps;

/// <summary>What a map tile's attribute is.</summary>
public enum MapAttributeType : byte
{
    Walkable = 0,

    Blocked = 1,

    Warp = 2,

    Animation = 3,

    NpcAvoid = 4,

    Critter = 5,

    Water = 6,

    Terrain = 7,
}
