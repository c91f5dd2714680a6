namespace Intersect.Framework.Core.GameObjects.Maps.Attributes;

/// <summary>What a map tile holds besides its graphics: a wall, a warp, water...</summary>
public abstract class MapAttribute
{
    public abstract MapAttributeType Type { get; }

    /// <summary>A copy of the attribute; subclasses copy their own fields onto it.</summary>
    public virtual MapAttribute Clone() => (MapAttribute)MemberwiseClone();
}
