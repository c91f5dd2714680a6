using Intersect.Enums;
using Newtonsoft.Json;

namespace Intersect.Framework.Core.GameObjects.Housing;

/// <summary>Une variante de meuble : zone de tuiles du tileset, footprint et hauteur de pied propres.</summary>
public sealed class FurnitureVariant
{
    public Guid TilesetId { get; set; }

    public int X { get; set; }

    public int Y { get; set; }

    public int Width { get; set; } = 1;

    public int Height { get; set; } = 1;

    /// <summary>
    /// Rows at the bottom of the variant that form its foot, separate from the full drawn height.
    /// </summary>
    public int FootHeight { get; set; } = 1;

    public string Label { get; set; } = string.Empty;
}

/// <summary>Une fiche de meuble : placement, sous-catégorie, variantes (≥1), miroir, effet et emplacements de coffre.</summary>
public sealed class FurnitureDescriptor
{
    public FurniturePlacement Placement { get; set; }

    public FurnitureCategory Category { get; set; }

    // Replace : Newtonsoft remplace la liste existante au lieu de la compléter.
    [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
    public List<FurnitureVariant> Variants { get; set; }

    public bool NoMirror { get; set; }

    public string NoMirrorReason { get; set; }

    public FurnitureEffect Effect { get; set; }

    public int ChestSlots { get; set; }

    /// <summary>
    /// Never fails on an empty list: a default 1×1 variant is created and stored.
    /// </summary>
    public FurnitureVariant VariantAt(int index)
    {
        if (Variants == null || Variants.Count == 0)
        {
            Variants = [new FurnitureVariant()];
        }

        // Wraps any index, negatives included, e.g. -1 with 3 variants selects index 2.
        return Variants[(index % Variants.Count + Variants.Count) % Variants.Count];
    }
}
