namespace Intersect.Framework.Core.GameObjects.Maps.Attributes;

/// <summary>An animation drawn on the tile, which may also block it.</summary>
public class MapAnimationAttribute : MapAttribute
{
    public override MapAttributeType Type => MapAttributeType.Animation;

    public Guid AnimationId { get; set; }

    public bool IsBlock { get; set; }
}
