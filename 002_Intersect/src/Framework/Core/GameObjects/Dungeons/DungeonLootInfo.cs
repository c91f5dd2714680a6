using MessagePack;

namespace Intersect.Framework.Core.GameObjects.Dungeons;

/// <summary>Un objet trouvé dans un coffre.</summary>
[MessagePackObject]
public sealed class DungeonLootInfo
{
    /// <summary>
    /// The quantity is not checked here, so zero or negative values pass through unchanged.
    /// </summary>
    [Key(0)]
    public System.Guid ItemId { get; set; }

    [Key(1)]
    public int Quantity { get; set; }
}
