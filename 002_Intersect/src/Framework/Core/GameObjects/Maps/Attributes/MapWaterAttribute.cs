/*
 * Its Type is Water; having no fields, the base Clone copies it fully.
 */
namespace Intersect.Framework.Core.GameObjects.Maps.Attributes;

public class MapWaterAttribute : MapAttribute
{
    public override MapAttributeType Type => MapAttributeType.Water;
}
