/*
 * Its Type is NpcAvoid; having no fields, the base Clone copies it fully.
 */
namespace Intersect.Framework.Core.GameObjects.Maps.Attributes;

public class MapNpcAvoidAttribute : MapAttribute
{
    public override MapAttributeType Type => MapAttributeType.NpcAvoid;
}
