using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Maps;

namespace Intersect.Client.Entities;

// Where a spritesheet's art really starts.
//
// Sheets often carry transparent padding above the visible figure. This
// measures, over every frame of the sheet, how many rows at the top of a cell
// stay empty, so overlays such as the HP bar can sit on the figure rather than
// above the padding.
//
// Walks every frame over the whole sheet, so the result is memoised per sheet
// name and grid: each sheet is walked once per session no matter how many
// entities use it.
internal static class SpriteMeasure
{
    private static readonly Dictionary<string, int> TopMargins = new();

    // Rows of transparency above the art in every cell. 0 when not measurable.
    public static int TopMargin(IGameTexture? texture, int columns, int rows)
    {
        if (texture == null || columns < 1 || rows < 1)
        {
            return 0;
        }

        // Keyed by name and grid, so the same sheet cut differently is measured separately.
        var key = $"{texture.Name}:{columns}x{rows}";
        if (TopMargins.TryGetValue(key, out var margin))
        {
            return margin;
        }

        margin = Measure(texture, columns, rows);
        TopMargins[key] = margin;
        return margin;
    }

    private static int Measure(IGameTexture texture, int columns, int rows)
    {
        // Unreadable or short pixel data gives 0, and that 0 is cached like a real result.
        if (!PixelsPlanche.Lire(texture, out var pixels) || pixels.Length < texture.Width * texture.Height)
        {
            return 0;
        }

        // Integer division; leftover pixels at the right or bottom edge are never scanned.
        var cellWidth = texture.Width / columns;
        var cellHeight = texture.Height / rows;
        if (cellWidth < 1 || cellHeight < 1)
        {
            return 0;
        }

        // The highest opaque row over all frames, so no frame's art reaches
        // above the margin.
        var top = cellHeight;
        for (var row = 0; row < rows; row++)
        {
            for (var column = 0; column < columns; column++)
            {
                var originY = row * cellHeight;
                top = Math.Min(top, FrameTop(pixels, texture.Width, column * cellWidth, originY, cellWidth, cellHeight));
            }
        }

        // A sheet with no opaque pixel in any cell returns 0 rather than the full cell height.
        return top < cellHeight ? top : 0;
    }

    // First opaque row of one frame, or the frame's height if it's empty.
    private static int FrameTop(Color[] pixels, int stride, int originX, int originY, int width, int height)
    {
        for (var row = 0; row < height; row++)
        {
            var rowStart = ((originY + row) * stride) + originX;
            for (var column = 0; column < width; column++)
            {
                // Alpha of 8 or less counts as empty, so faint stray pixels don't raise the art
                // top.
                if (pixels[rowStart + column].A > 8)
                {
                    return row;
                }
            }
        }

        return height;
    }
}
