/*
 * Its Type is Blocked; having no fields, the base Clone copies it fully.
 */
namespace Intersect.Framework.Core.GameObjects.Maps.Attributes;

public class MapBlockedAttribute : MapAttribute
{
    public override MapAttributeType Type => MapAttributeType.Blocked;
}
