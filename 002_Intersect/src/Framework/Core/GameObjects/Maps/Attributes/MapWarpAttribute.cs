/*
 * Its Type is Warp; having no fields, the base Clone copies it fully.
 */
namespace Intersect.Framework.Core.GameObjects.Maps.Attributes;

public class MapWarpAttribute : MapAttribute
{
    public override MapAttributeType Type => MapAttributeType.Warp;
}
