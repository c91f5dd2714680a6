using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Intersect.Framework.Core.IO;

using Newtonsoft.Json;


namespace Intersect.Framework.Core.Sprites;

/// <summary>
/// A character sprite's animation strips as a sidecar JSON next to the texture.
/// Resolves a strip for <c>(Animation, Frame, Direction)</c>.
/// </summary>
/// <remarks>
/// Fichier-first: <c>&lt;directory&gt;/&lt;texture&gt;.json</c> is the source of truth.
/// Re-read when its mtime changes (cache keyed by path with last-write-time).
/// </remarks>
public sealed class SpriteSheet
{
    public int FrameWidth { get; set; }

    public int FrameHeight { get; set; }

    /// <summary>Source row name per output row; index = engine row (down,left,right,up).</summary>
    public List<string> Rows { get; set; } = default!;

    public List<SpriteSheetAnimation> Animations { get; set; } = default!;

    /// <returns>The parsed sheet, or <c>null</c> when absent/unreadable.</returns>
    public static SpriteSheet? ForTexture(string directory, string textureName)
    {
        if (string.IsNullOrWhiteSpace(textureName))
        {
            return null;
        }

        // The texture's directory part is dropped and its extension swapped, so "chars/hero.png"
        // in directory "d" reads "d/hero.json".
        var path = Path.Combine(directory, Path.ChangeExtension(Path.GetFileName(textureName), ".json"));

        lock (Cache)
        {
            // A missing file stamps as DateTime.MinValue, so absence is cached too and re-checked
            // only by comparing stamps.
            var stamp = LectureDesRessources.Existe(path) ? LectureDesRessources.DateUtc(path) : DateTime.MinValue;
            // A changed last-write time misses the cache and forces a re-read.
            if (Cache.TryGetValue(path, out var entry) && entry.Stamp == stamp)
            {
                return entry.Sheet;
            }

            SpriteSheet? sheet = null;
            if (stamp != DateTime.MinValue)
            {
                try
                {
                    // Replace makes list properties take the file's lists instead of appending to
                    // the initialised defaults.
                    sheet = JsonConvert.DeserializeObject<SpriteSheet>(
                        LectureDesRessources.LireTexte(path),
                        new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace }
                    );
                    // Normalize runs before caching, so every cached sheet already has positive
                    // frame sizes and non-empty Rows.
                    sheet?.Normalize();
                }
                catch (IOException)
                {
                    // Retry next query; cache nothing.
                    return null;
                }
                catch (Exception)
                {
                    // A malformed file caches null under its current stamp and is not parsed again
                    // until the file changes.
                    sheet = null;
                }
            }

            // Overwrites any older entry for this path, keeping one entry per file.
            Cache[path] = (stamp, sheet);
            return sheet;
        }
    }

    /// <returns>All bands with this <see cref="SpriteSheetAnimation.Animation"/> name
    /// (case-insensitive), in file order.</returns>
    public List<SpriteSheetAnimation> For(string animation)
    {
        return Animations.Where(band => string.Equals(band.Animation, animation, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>Frame width with sheet fallback.</summary>
    public int WidthOf(SpriteSheetAnimation band)
    {
        return band.FrameWidth ?? FrameWidth;
    }

    public int HeightOf(SpriteSheetAnimation band)
    {
        return band.FrameHeight ?? FrameHeight;
    }

    /// <summary>Output row holding the source row for this engine row (down, left, right, up).</summary>
    public int RowFor(int engineRow)
    {
        // Out-of-range engine rows fall back to output row 0 rather than throwing.
        if (engineRow < 0 || engineRow >= DirectionNames.Length)
        {
            return 0;
        }

        for (var row = 0; row < Rows.Count; ++row)
        {
            // Source row names match after trimming and lower-casing, in English or French.
            if (DirectionNames[engineRow].Contains(Rows[row].Trim().ToLowerInvariant()))
            {
                return row;
            }
        }

        // No matching row: engine row index, clamped.
        return Math.Min(engineRow, Math.Max(0, Rows.Count - 1));
    }

    /// <summary>Pixel rect of a band's frame at an engine direction.</summary>
    public (int X, int Y, int Width, int Height) FrameRect(SpriteSheetAnimation band, int frame, int engineRow)
    {
        var width = WidthOf(band);
        var height = HeightOf(band);
        // Frame is clamped to the band's range; Frames is at least 1 after Normalize, so the upper
        // bound never goes below 0.
        frame = Math.Clamp(frame, 0, band.Frames - 1);

        // Frames run left to right from the band's origin and directions stack downward; frame 2
        // of a 32-wide band at X=64 starts at X=128.
        return (band.X + frame * width, band.Y + RowFor(engineRow) * height, width, height);
    }

    /// <summary>
    /// Static-preview frame: first <c>Idle</c> band, else first <c>Normal</c>,
    /// else band 0 — never a hardcoded coordinate.
    /// </summary>
    public (int X, int Y, int Width, int Height) PreviewRect()
    {
        var band = For("Idle").FirstOrDefault()
            ?? For("Normal").FirstOrDefault()
            ?? Animations.FirstOrDefault();

        // With no bands at all, the preview is the sheet's first frame size at the origin.
        return band == null ? (0, 0, FrameWidth, FrameHeight) : FrameRect(band, 0, 0);
    }

    // Accepted source row names for each of the 4 engine directions.
    private static readonly string[][] DirectionNames =
    [
        ["down", "bas"],
        ["left", "gauche"],
        ["right", "droite"],
        ["up", "haut"],
    ];

    /// <summary>
    /// Shared by every caller and only touched under its own lock; path keys ignore case.
    /// </summary>
    private static readonly Dictionary<string, (DateTime Stamp, SpriteSheet? Sheet)> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Repairs null/invalid fields from hand-edited or older files.</summary>
    private void Normalize()
    {
        // A zero or negative sheet frame size would give empty rects, so it is raised to 1.
        FrameWidth = Math.Max(1, FrameWidth);
        FrameHeight = Math.Max(1, FrameHeight);
        Rows = Rows is { Count: > 0 } ? Rows : ["down", "left", "right", "up"];
        Animations ??= [];
        foreach (var band in Animations)
        {
            band.Frames = Math.Max(1, band.Frames);
            // Non-positive band sizes become null so WidthOf and HeightOf fall back to the sheet
            // size.
            band.FrameWidth = band.FrameWidth is > 0 ? band.FrameWidth : null;
            band.FrameHeight = band.FrameHeight is > 0 ? band.FrameHeight : null;
        }
    }
}
