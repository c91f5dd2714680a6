using System;
using System.Collections.Generic;
using System.Linq;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Maps;

namespace Intersect.Client.Entities;

public static class RunStride
{
    public const float CycleTiles = 4f;
    public const long MinFrameMs = 135;
    private const float LeanPixels = 1.5f;
    private const long LeanInMs = 150;
    /// <summary>The head is everything above the shoulders: same for every frame.</summary>
    private const int HeadRows = 16;
    private const int SearchX = 4;
    private const int SearchY = 6;
    private const int MaxOffset = 3;
    private static readonly Dictionary<string, (int X, int Y)[]> Offsets = [];

    /// <summary>
    /// Where to draw an atlas frame so its head falls back where the first frame drew it.
    /// Measured once per atlas: the drawing itself stays one call.
    /// Rendering only: positions and animation data are untouched.
    /// </summary>
    public static (int X, int Y) Offset(IGameTexture texture, FloatRect source, int frame, int frames)
    {
        // A single frame or an invalid request has nothing to align, so it returns no offset.
        if (frames < 2 || frame < 0 || frame >= frames || source.Width < 1 || source.Height < 1)
        {
            return (0, 0);
        }

        var frameWidth = (int)source.Width;
        var frameHeight = (int)source.Height;
        // Frames are assumed laid out left to right, so the sheet's start is found by stepping
        // back frame widths. Every frame of a strip therefore shares one cache key.
        var originX = (int)source.X - frame * frameWidth;
        var originY = (int)source.Y;
        // Geometry is part of the key, so different rows or frame sizes of the same texture are
        // measured separately.
        var key = $"{texture.Name}:{originX},{originY},{frameWidth}x{frameHeight}:{frames}";
        if (!Offsets.TryGetValue(key, out var measured))
        {
            measured = Measure(texture, originX, originY, frameWidth, frameHeight, frames);
            Offsets[key] = measured;
        }

        return measured[frame];
    }

    /// <summary>The run's slanted head, eased over its first moments, as the body leans like the steps do.</summary>
    public static float Lean(int spriteRow, long runningSince, long now)
    {
        // Row 1 leans toward -X and row 2 toward +X. Other rows don't lean.
        var sens = spriteRow == 1 ? -1f : spriteRow == 2 ? 1f : 0f;

        // The lean ramps in linearly over 150 ms, so at 75 ms it is 0.75 px.
        return sens * LeanPixels * Math.Clamp((now - runningSince) / (float)LeanInMs, 0f, 1f);
    }

    /// <summary>Pixels where that frame's opaque pixels are closest to the first frame's, left to right.</summary>
    private static (int X, int Y)[] Measure(IGameTexture texture, int originX, int originY, int width, int height, int frames)
    {
        var aucun = new (int X, int Y)[frames];
        // If the strip overruns the texture or pixels can't be read, this returns all zeros. That
        // result is cached, so it is never retried.
        if (originX < 0 || originY < 0 || originX + frames * width > texture.Width || originY + height > texture.Height ||
            !PixelsPlanche.Lire(texture, out var pixels) || pixels.Length < texture.Width * texture.Height)
        {
            return aucun;
        }

        var stride = texture.Width;

        // Constant rows measured once, on frame 0: heads and torsos all move together.
        var premiereTete = height;
        // The head is taken to start at frame 0's first row with an opaque pixel.
        for (var y = 0; y < height && premiereTete == height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                if (OpaquePixel(0, x, y, pixels, width, height, originX, originY, stride) != null)
                {
                    premiereTete = y;
                    break;
                }
            }
        }

        // A fully transparent frame 0 gives nothing to match against.
        if (premiereTete == height)
        {
            return aucun;
        }

        var brut = new (int X, int Y)[frames];
        for (var frame = 1; frame < frames; frame++)
        {
            var best = (X: 0, Y: 0);
            var bestScore = float.MaxValue;
            for (var decY = -SearchY; decY <= SearchY; decY++)
            {
                for (var decX = -SearchX; decX <= SearchX; decX++)
                {
                    // Smallest average difference wins; negatives break ties toward less travel.
                    var difference = 0f;
                    var compared = 0;
                    // Only HeadRows rows from the head top are compared, so moving legs don't sway
                    // the match.
                    for (var y = premiereTete; y < Math.Min(height, premiereTete + HeadRows); y++)
                    {
                        for (var x = 0; x < width; x++)
                        {
                            var pixel = OpaquePixel(0, x, y, pixels, width, height, originX, originY, stride);
                            if (pixel == null)
                            {
                                continue;
                            }

                            compared++;
                            // Frame 0's pixel (x, y) is compared with frame's pixel (x - decX, y -
                            // decY).
                            var other = OpaquePixel(frame, x - decX, y - decY, pixels, width, height, originX, originY, stride);
                            // A missing pixel costs 300, more than most colour differences and
                            // less than the 765 maximum.
                            difference += other == null
                                ? 300
                                : Math.Abs(pixel.R - other.R) + Math.Abs(pixel.G - other.G) + Math.Abs(pixel.B - other.B);
                        }
                    }

                    // Each pixel of shift adds 0.5, so among near-equal matches the smaller move
                    // wins. The strict < keeps the first of exact ties, which is the most negative
                    // shift.
                    var score = difference / Math.Max(1, compared) + (Math.Abs(decX) + Math.Abs(decY)) * 0.5f;
                    if (score < bestScore)
                    {
                        bestScore = score;
                        best = (decX, decY);
                    }
                }
            }

            brut[frame] = best;
        }

        // Frame 0 stays at (0,0) and is part of the average. Offsets are recentred on the mean,
        // rounded half up, and clamped to ±3. For example, X values {0,2,2,0} have a mean of 1 and
        // become -1,1,1,-1.
        var moyenneX = brut.Average(offset => offset.X);
        var moyenneY = brut.Average(offset => offset.Y);
        for (var frame = 0; frame < frames; frame++)
        {
            aucun[frame] = (
                Math.Clamp((int)Math.Floor(brut[frame].X - moyenneX + 0.5), -MaxOffset, MaxOffset),
                Math.Clamp((int)Math.Floor(brut[frame].Y - moyenneY + 0.5), -MaxOffset, MaxOffset)
            );
        }

        return aucun;
    }

    /// <summary>The atlas pixel opaque enough to count, unless the frame or the atlas ends there.</summary>
    private static Color? OpaquePixel(int frame, int x, int y, Color[] pixels, int width, int height, int originX, int originY, int stride)
    {
        if (x < 0 || y < 0 || x >= width || y >= height)
        {
            return null;
        }

        var pixel = pixels[(originY + y) * stride + originX + frame * width + x];

        // Pixels at alpha 128 or above count as opaque.
        return pixel.A >= 128 ? pixel : null;
    }
}
