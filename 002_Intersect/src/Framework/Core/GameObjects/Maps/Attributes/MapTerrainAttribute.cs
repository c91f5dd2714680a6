/*
 * Map attribute for a terrain plot: an identifier, a display name, a kind, a price and the capsule
 * it belongs to. Editor annotations set how these are labelled and shown. Clone copies the five
 * terrain fields onto the base copy.
 */
using Intersect.Framework.Core.GameObjects.Housing;
using Intersect.GameObjects.Annotations;

namespace Intersect.Framework.Core.GameObjects.Maps.Attributes;

public class MapTerrainAttribute : MapAttribute
{
    public override MapAttributeType Type => MapAttributeType.Terrain;

    public Guid TerrainId { get; set; }

    /// <summary>
    /// The editor trims the name and shows "none" when it is null or empty.
    /// </summary>
    [EditorLabel("Attributes", "TerrainName")]
    [EditorDisplay(
        EmptyBehavior = EmptyBehavior.ShowNoneOnNullOrEmpty,
        StringBehavior = StringBehavior.Trim
    )]
    public string Name { get; set; } = string.Empty;

    [EditorLabel("Attributes", "TerrainKind")]
    [EditorDictionary("Attributes", "TerrainKinds")]
    public TerrainKind Kind { get; set; }

    [EditorLabel("Attributes", "TerrainPrice")]
    [EditorDisplay]
    public long Price { get; set; }

    // Capsule dont cette parcelle est l'un des emplacements ; Guid.Empty hors capsule.
    [EditorLabel("Attributes", "TerrainCapsule")]
    [EditorReference(typeof(CapsuleDescriptor), nameof(CapsuleDescriptor.Name))]
    public Guid CapsuleId { get; set; }

    public override MapAttribute Clone()
    {
        // base.Clone must return a MapTerrainAttribute here, or this cast throws
        // InvalidCastException.
        var janusian = (MapTerrainAttribute)base.Clone();
        janusian.TerrainId = TerrainId;
        janusian.Name = Name;
        janusian.Kind = Kind;
        janusian.Price = Price;
        janusian.CapsuleId = CapsuleId;

        return janusian;
    }
}
