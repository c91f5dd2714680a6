/*
 * Geometry and pricing rules for housing. Terrain rectangles are found in a map's attribute grid
 * and cached per grid instance. A capsule's footprint is then placed on a terrain, resale and
 * upgrade prices are computed, and furniture placement inside a capsule's room is checked. Verdict
 * runs its checks in a fixed order (room bounds, wall or floor band, against-wall row, entrances
 * and map blocking, then overlap within the same layer) and returns the first failure. Collisions
 * use only a piece's foot rows, while FurnitureImageContains tests the full image, which rises
 * above the foot.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Intersect.Framework.Core.GameObjects.Maps;
using Intersect.Framework.Core.GameObjects.Maps.Attributes;

namespace Intersect.Framework.Core.GameObjects.Housing;

/// <summary>
/// Shared rules for terrains, houses and furniture placement.
/// </summary>
public static class HousingRules
{
    public const int InteractRange = 1;

    public const int ResalePercent = 50;

    public const int AbandonDays = 30;

    /// <summary>
    /// Keyed by array reference. An entry lives as long as its grid does. A grid edited in place
    /// keeps its old terrain list, while a new array is recomputed. The cached list is shared with
    /// every caller.
    /// </summary>
    private static readonly ConditionalWeakTable<MapAttribute[,], List<TerrainArea>> TerrainCache = new();

    /// <summary>Collects every terrain on a map as the bounding box of its cells, top to bottom, left to right.</summary>
    public static List<TerrainArea> FindTerrains(MapAttribute[,] attributes)
    {
        var terrains = new List<TerrainArea>();
        // A null grid yields an empty list.
        if (attributes == null)
        {
            return terrains;
        }

        // The first cell seen for each terrain id supplies the name, kind, price and capsule for
        // the whole area.
        var bounds = new Dictionary<Guid, (MapTerrainAttribute Attribute, int MinX, int MinY, int MaxX, int MaxY)>();
        var width = attributes.GetLength(0);
        var height = attributes.GetLength(1);
        for (var x = 0; x < width; x++)
        {
            for (var y = 0; y < height; y++)
            {
                // Skips cells that are not terrain, and terrain cells with an empty id.
                if (attributes[x, y] is not MapTerrainAttribute terrain || terrain.TerrainId == Guid.Empty)
                {
                    continue;
                }

                // The box grows cell by cell. For example, cells at (2,5) and (4,3) give min (2,3)
                // and max (4,5). Scattered cells with the same id merge into one box that also
                // covers the gaps between them.
                bounds[terrain.TerrainId] = bounds.TryGetValue(terrain.TerrainId, out var known)
                    ? (known.Attribute, Math.Min(known.MinX, x), Math.Min(known.MinY, y), Math.Max(known.MaxX, x), Math.Max(known.MaxY, y))
                    : (terrain, x, y, x, y);
            }
        }

        // Dictionary order is unspecified, hence the sort below.
        foreach (var (id, area) in bounds)
        {
            // Bounds are inclusive, so width is MaxX - MinX + 1. For example, columns 2 to 4 give
            // a width of 3.
            terrains.Add(
                new TerrainArea(
                    id,
                    area.Attribute.Name ?? string.Empty,
                    area.Attribute.Kind,
                    area.Attribute.Price,
                    area.Attribute.CapsuleId,
                    area.MinX,
                    area.MinY,
                    area.MaxX - area.MinX + 1,
                    area.MaxY - area.MinY + 1
                )
            );
        }

        // Sorts by top row first, then by left column.
        terrains.Sort((a, b) => a.Y == b.Y ? a.X.CompareTo(b.X) : a.Y.CompareTo(b.Y));
        return terrains;
    }

    /// <summary>The terrains of a map, computed once per attribute grid.</summary>
    public static List<TerrainArea> TerrainsOf(MapAttribute[,] attributes) =>
        attributes == null ? new List<TerrainArea>() : TerrainCache.GetValue(attributes, FindTerrains);

    /// <summary>
    /// Linear search over the cached list; on a miss, terrain is left at its default value.
    /// </summary>
    public static bool TryFindTerrain(MapAttribute[,] attributes, Guid terrainId, out TerrainArea terrain)
    {
        foreach (var candidate in TerrainsOf(attributes))
        {
            if (candidate.Id == terrainId)
            {
                terrain = candidate;
                return true;
            }
        }

        terrain = default;
        return false;
    }

    /// <summary>
    /// A negative price counts as 0, and integer division rounds down: 101 paid gives 50.
    /// </summary>
    public static long ResalePrice(long paid) => Math.Max(0L, paid) * ResalePercent / 100;

    /// <summary>
    /// Choosing the same capsule, or one that is not strictly more expensive, is not an upgrade.
    /// </summary>
    public static bool IsUpgrade(CapsuleDescriptor from, CapsuleDescriptor to) => to.Id != from.Id && to.Price > from.Price;

    /// <summary>
    /// Charges only the difference, never less than 0, and treats a negative from.Price as 0. For
    /// example, going from 300 to 500 costs 200.
    /// </summary>
    public static long UpgradePrice(CapsuleDescriptor from, CapsuleDescriptor to) => Math.Max(0L, to.Price - Math.Max(0L, from.Price));

    /// <summary>How far furniture moves when the room changes from one capsule to another.</summary>
    public static (int X, int Y) RoomShift(CapsuleDescriptor from, CapsuleDescriptor to) =>
    (
        to.RoomX + (to.RoomWidth - from.RoomWidth) / 2 - from.RoomX,
        to.RoomY + Math.Max(0, to.WallRows) - (from.RoomY + Math.Max(0, from.WallRows))
    );

    /// <summary>
    /// Needs one spare terrain row beyond the capsule's height, the same row MaxOffsets reserves.
    /// For example, a 4x3 capsule needs a terrain at least 4 wide and 4 tall.
    /// </summary>
    public static bool CapsuleFits(CapsuleDescriptor capsule, int terrainWidth, int terrainHeight) =>
        capsule.Width <= terrainWidth && capsule.Height + 1 <= terrainHeight;

    /// <summary>
    /// Where a capsule stands on a terrain. A negative offset centres it horizontally
    /// or pushes it to the bottom.
    /// </summary>
    public static HouseFootprint Footprint(TerrainArea terrain, CapsuleDescriptor capsule, int offsetX = -1, int offsetY = -1)
    {
        // Capsule sizes are clamped to 1..8 cells whatever the descriptor holds.
        var width = Math.Clamp(capsule.Width, 1, 8);
        var height = Math.Clamp(capsule.Height, 1, 8);
        var (maxX, maxY) = MaxOffsets(terrain, capsule);
        // A negative offset centres the house, rounding the half down. For example, terrain width
        // 10 and capsule width 4 give maxX 6, so left is terrain.X + 3. A positive offset is
        // capped at maxX.
        var left = terrain.X + (offsetX < 0 ? maxX / 2 : Math.Min(offsetX, maxX));
        // A negative offset uses maxY, which puts the house's bottom row at terrain.Y + Height - 2
        // and leaves the terrain's last row free below the house.
        var top = terrain.Y + (offsetY < 0 ? maxY : Math.Min(offsetY, maxY));
        // The door cell is on the house's bottom row, at DoorX clamped inside the width.
        return new HouseFootprint(left, top, width, height, left + Math.Clamp(capsule.DoorX, 0, width - 1), top + height - 1);
    }

    /// <summary>
    /// Both offsets are at least 0. The -1 keeps the last terrain row outside the house.
    /// </summary>
    public static (int X, int Y) MaxOffsets(TerrainArea terrain, CapsuleDescriptor capsule) =>
    (
        Math.Max(0, terrain.Width - Math.Clamp(capsule.Width, 1, 8)),
        Math.Max(0, terrain.Height - 1 - Math.Clamp(capsule.Height, 1, 8))
    );

    /// <summary>
    /// True for the front cell's eight neighbours only where they fall outside the footprint, which
    /// in practice means the cells below and beside the door.
    /// </summary>
    public static bool IsAtDoor(HouseFootprint house, int x, int y) =>
        Math.Abs(x - house.FrontX) <= 1 && Math.Abs(y - house.FrontY) <= 1 && !house.Contains(x, y);

    /// <summary>
    /// Only Floor and AgainstWall pieces block movement; Wall, Rug and any other placement do not.
    /// </summary>
    public static bool BlocksMovement(FurnitureDescriptor furniture) =>
        furniture.Placement is FurniturePlacement.Floor or FurniturePlacement.AgainstWall;

    /// <summary>The cells a piece of furniture occupies; floor pieces only count their foot.</summary>
    public static (int X, int Y, int Width, int Height) FurnitureFootprint(FurnitureDescriptor furniture, int variant, int x, int y)
    {
        var size = furniture.VariantAt(variant);
        // Wall pieces occupy their whole height. Other pieces occupy only their foot rows, clamped
        // to 1..Height. For example, Height 3 with FootHeight 1 occupies 1 row.
        var height = furniture.Placement == FurniturePlacement.Wall
            ? size.Height
            : Math.Clamp(size.FootHeight, 1, Math.Max(1, size.Height));
        // Width and height are at least 1, so even a zero-sized variant occupies one cell.
        return (x, y, Math.Max(1, size.Width), Math.Max(1, height));
    }

    public static int FurnitureDrawTop(FurnitureDescriptor furniture, int variant, int y)
    {
        // Wall pieces are drawn downward from their anchor cell.
        if (furniture.Placement == FurniturePlacement.Wall)
        {
            return y;
        }

        var size = furniture.VariantAt(variant);
        var imageHeight = Math.Max(1, size.Height);
        // Other pieces rise above their foot. For example, Height 3 with FootHeight 1 puts the
        // image top at y - 2, with the foot on row y.
        return y - (imageHeight - Math.Clamp(size.FootHeight, 1, imageHeight));
    }

    public static bool FurnitureImageContains(FurnitureDescriptor furniture, int variant, int x, int y, int cellX, int cellY)
    {
        var size = furniture.VariantAt(variant);
        var top = FurnitureDrawTop(furniture, variant, y);
        // The hit test covers the full drawn image, not just the occupied foot.
        return cellX >= x && cellX < x + Math.Max(1, size.Width) && cellY >= top && cellY < top + Math.Max(1, size.Height);
    }

    /// <summary>
    /// Rectangles are half-open, so pieces that only touch edges do not overlap: x 0 with width 2
    /// against x 2 is clear.
    /// </summary>
    private static bool Overlaps((int X, int Y, int Width, int Height) a, (int X, int Y, int Width, int Height) b) =>
        a.X < b.X + b.Width && b.X < a.X + a.Width && a.Y < b.Y + b.Height && b.Y < a.Y + a.Height;

    /// <summary>
    /// There are three layers: wall, rug, and everything else. Pieces collide only within one
    /// layer, so a rug can lie under a table.
    /// </summary>
    private static bool SameLayer(FurnitureDescriptor a, FurnitureDescriptor b) =>
        (a.Placement == FurniturePlacement.Wall) == (b.Placement == FurniturePlacement.Wall) &&
        (a.Placement == FurniturePlacement.Rug) == (b.Placement == FurniturePlacement.Rug);

    /// <summary>Whether a piece of furniture may be placed at the given cell of a capsule's room.</summary>
    public static FurnitureVerdict Verdict(
        CapsuleDescriptor capsule,
        FurnitureDescriptor furniture,
        int variant,
        int x,
        int y,
        IEnumerable<PlacedFurniture> placed,
        Guid ignoreId,
        Func<int, int, bool> mapBlocked = null,
        Func<int, int, bool> isExit = null
    )
    {
        // Only the foot counts for placement, so the upper part of a tall piece may rise into the
        // wall rows.
        var footprint = FurnitureFootprint(furniture, variant, x, y);
        // The whole footprint must fit inside the room, whose right and bottom edges are
        // exclusive.
        if (footprint.X < capsule.RoomX ||
            footprint.Y < capsule.RoomY ||
            footprint.X + footprint.Width > capsule.RoomX + capsule.RoomWidth ||
            footprint.Y + footprint.Height > capsule.RoomY + capsule.RoomHeight)
        {
            return FurnitureVerdict.OutsideRoom;
        }

        // The first floor row below the wall band; a negative WallRows counts as 0.
        var floorTop = capsule.RoomY + Math.Max(0, capsule.WallRows);
        if (furniture.Placement == FurniturePlacement.Wall)
        {
            // Wall pieces must end above the floor. Wall pieces also skip the entrance and
            // mapBlocked checks below.
            if (footprint.Y + footprint.Height > floorTop)
            {
                return FurnitureVerdict.WallOnly;
            }
        }
        else
        {
            if (footprint.Y < floorTop)
            {
                return FurnitureVerdict.FloorOnly;
            }

            // Against-wall pieces must start exactly on the first floor row.
            if (furniture.Placement == FurniturePlacement.AgainstWall && footprint.Y != floorTop)
            {
                return FurnitureVerdict.AgainstWallOnly;
            }

            for (var cellX = footprint.X; cellX < footprint.X + footprint.Width; cellX++)
            {
                for (var cellY = footprint.Y; cellY < footprint.Y + footprint.Height; cellY++)
                {
                    // An entrance is the capsule's interior cell, or any cell the optional isExit
                    // callback reports.
                    var isEntrance = (cellX == capsule.InteriorX && cellY == capsule.InteriorY) ||
                                     (isExit?.Invoke(cellX, cellY) ?? false);
                    // Rugs may cover an entrance; no other floor piece may.
                    if (isEntrance && furniture.Placement != FurniturePlacement.Rug)
                    {
                        return FurnitureVerdict.KeepEntranceFree;
                    }

                    if (mapBlocked != null && mapBlocked(cellX, cellY))
                    {
                        return FurnitureVerdict.Occupied;
                    }
                }
            }
        }

        // The overlap check runs last for every placement. ignoreId lets a piece already listed in
        // placed be tested at a new spot without colliding with itself. Entries with no descriptor
        // are skipped.
        foreach (var other in placed)
        {
            if (other.Id == ignoreId || other.Furniture == null || !SameLayer(furniture, other.Furniture))
            {
                continue;
            }

            if (Overlaps(footprint, FurnitureFootprint(other.Furniture, other.Variant, other.X, other.Y)))
            {
                return FurnitureVerdict.Occupied;
            }
        }

        return FurnitureVerdict.Ok;
    }

    /// <summary>Turns a piece of furniture: through its variants if it has several, otherwise by mirroring it.</summary>
    public static RotateOutcome Rotate(FurnitureDescriptor furniture, int variant, bool mirror, out int newVariant, out bool newMirror)
    {
        if (furniture.Variants is { Count: > 1 } variants)
        {
            // Cycles through the variants and clears mirroring. With 3 variants, variant 2 goes to
            // 0, and a negative variant goes to 1.
            newVariant = (Math.Max(0, variant) + 1) % variants.Count;
            newMirror = false;
            return RotateOutcome.NextVariant;
        }

        if (!furniture.NoMirror)
        {
            // A single-variant piece toggles its mirror flag and resets the variant to 0.
            newVariant = 0;
            newMirror = !mirror;
            return newMirror ? RotateOutcome.Mirrored : RotateOutcome.Unmirrored;
        }

        // With NoMirror set and at most one variant, nothing changes.
        newVariant = variant;
        newMirror = mirror;
        return RotateOutcome.Refused;
    }
}
