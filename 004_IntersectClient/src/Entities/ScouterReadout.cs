using System.Numerics;
using Intersect.Client.Core;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;
using Intersect.Client.Localization;
using Intersect.Enums;
using Intersect.Framework.Core;
using Intersect.Framework.Core.Entities;

namespace Intersect.Client.Entities;

/// <summary>
/// Power-level readout over the hovered player or NPC: a short scrambled scan, a count-up, then the
/// value, coloured by how it compares to the local player's own.
/// </summary>
public static class ScouterReadout
{
    private const long ScanMs = 260;
    private const long CountMs = 420;
    private const int LabelSize = 8;
    private const int ValueSize = 18;

    private static Guid _targetId;
    private static long _scanStartedAt;
    private static IFont? _labelFont;
    private static IFont? _valueFont;

    public static void Draw()
    {
        var target = FindHovered();
        if (target == null)
        {
            // Clearing the target makes the scan restart when the same entity is hovered again.
            _targetId = Guid.Empty;

            return;
        }

        var now = Timing.Global.Milliseconds;
        // The scan restarts only when the target changes, not on every frame.
        if (target.Id != _targetId)
        {
            _targetId = target.Id;
            _scanStartedAt = now;
        }

        _labelFont ??= Globals.ContentManager.GetFont("rajdhanibold")!;
        _valueFont ??= Globals.ContentManager.GetFont("rajdhanibold")!;

        var power = Of(target);
        var elapsed = now - _scanStartedAt;
        var scanning = elapsed < ScanMs;

        string digits;
        if (scanning)
        {
            digits = Scramble(power);
        }
        else if (elapsed < ScanMs + CountMs)
        {
            var progress = (elapsed - ScanMs) / (float)CountMs;
            // Cubic ease-out: the count-up runs fast at first and settles on the value.
            var eased = 1f - MathF.Pow(1f - progress, 3f);
            digits = Format((long)(power * eased));
        }
        else
        {
            digits = Format(power);
        }

        var local = Globals.Me;
        // With no local player, the readout is shown as if the target were the player, which makes
        // it green.
        var relativeToSelf = local == null || target.Id == local.Id;
        // The divisor is at least 1, so a local power of 0 does not divide by zero.
        var ratio = relativeToSelf ? 1d : power / (double)Math.Max(1, Of(local));
        var danger = !relativeToSelf && ratio >= 3;

        // Below 0.75 of the player's power shows green, below 1.5 shows yellow, and anything
        // higher shows red. At three times or more, the red also blinks.
        var color = relativeToSelf || ratio < 0.75
            ? Green
            : ratio < 1.5
                ? Yellow
                : Red;
        // The colour alternates every 250 ms between Red and RedDim.
        if (danger && now / 250 % 2 == 0)
        {
            color = RedDim; // the flashier alarm only lights part of the time
        }

        var label = scanning ? Strings.Scouter.Scanning : danger ? Strings.Scouter.Danger : Strings.Scouter.Label;

        // The bracket hugs the body, not the sprite: sprites are mostly transparent padding and a box
        // around that would float far from what it names.
        var body = target.BodyWorldPos;
        var box = new FloatRect(
            body.X + body.Width * 0.2f,
            body.Y + body.Height * 0.1f,
            body.Width * 0.6f,
            body.Height * 0.9f
        );

        // The brackets close in on the target while the scan and the count-up run.
        var blend = Math.Clamp(elapsed / (float)(ScanMs + CountMs), 0f, 1f);

        // The brackets start 10 px out and meet the box when the count-up ends. Self-readouts keep
        // green brackets even while the colour blinks.
        DrawBrackets(box, relativeToSelf ? Green : color, 10f * (1f - blend));
        DrawPanel(box, label, digits, color);
    }

    private static Entity? FindHovered()
    {
        foreach (var entity in Globals.Entities.Values)
        {
            if (entity is { IsHovered: true } &&
                (entity is Player || entity.Type == EntityType.GlobalEntity))
            {
                return entity;
            }
        }

        return null;
    }

    internal static long Of(Entity entity)
    {
        var vitals = entity.MaxVital;
        return PowerLevel.Of(
            entity.Level,
            entity.Stat,
            vitals is { Length: > 0 } ? vitals[0] : 0L,
            vitals is { Length: > 1 } ? vitals[1] : 0L
        );
    }

    /// <summary>
    /// Four corners cut from the quadrants of one square atlas and placed at the corners of the box,
    /// pushed outwards by <paramref name="spread" />.
    /// </summary>
    private static void DrawBrackets(FloatRect box, Color color, float spread)
    {
        var atlas = Globals.ContentManager.GetTexture(TextureType.Misc, "scouter_corners.png");
        if (atlas == null)
        {
            return;
        }

        // The atlas is assumed square, with each corner taking one quadrant.
        var corner = atlas.Width / 2f;
        var left = box.X - spread;
        var top = box.Y - spread;
        var right = box.X + box.Width + spread - corner;
        var bottom = box.Y + box.Height + spread - corner;

        Graphics.DrawGameTexture(atlas, new FloatRect(0, 0, corner, corner), new FloatRect(left, top, corner, corner), color);
        Graphics.DrawGameTexture(atlas, new FloatRect(corner, 0, corner, corner), new FloatRect(right, top, corner, corner), color);
        Graphics.DrawGameTexture(atlas, new FloatRect(0, corner, corner, corner), new FloatRect(left, bottom, corner, corner), color);
        Graphics.DrawGameTexture(atlas, new FloatRect(corner, corner, corner, corner), new FloatRect(right, bottom, corner, corner), color);
    }

    private static void DrawPanel(FloatRect box, string label, string digits, Color color)
    {
        var panel = Globals.ContentManager.GetTexture(TextureType.Misc, "scouter_panel.png");
        var panelWidth = panel?.Width ?? 150f;
        var panelHeight = panel?.Height ?? 42f;

        // The value is shrunk two sizes at a time until it fits the panel.
        var size = ValueSize;
        var measured = Measure(digits, size);
        // The font shrinks until the panel, with 12 px on the left and 32 px on the right, fits in
        // 280 px and the text is at most 30 px tall. It never goes below size 10.
        for (; size > 10 && (12f + measured.X + 32f > 280f || measured.Y > 30f); size -= 2, measured = Measure(digits, size))
        {
        }

        var width = Math.Max(panelWidth, MathF.Ceiling(12f + measured.X + 32f));
        var x = box.X + box.Width + 12f;
        var viewport = Graphics.WorldViewport;
        // When the panel would leave the viewport on the right, it flips to the left side of the
        // box.
        if (x + width > viewport.X + viewport.Width)
        {
            x = box.X - width - 12f;
        }

        var y = Math.Max(viewport.Y + 4f, box.Y - 6f);

        if (panel != null)
        {
            DrawStretchedPanel(panel, x, y, width, panelHeight);
        }

        TexteMonde.Ecrire(label, _labelFont!, TexteMonde.Taille(LabelSize), x + 12, y + 5, LabelColor);
        var digitsTop = y + 14f + ((24f - measured.Y) / 2f);
        TexteMonde.Ecrire(digits, _valueFont!, TexteMonde.Taille(size), x + 12, digitsTop, color);
    }

    /// <summary>
    /// Measures with the same converter the text itself is drawn by (see <see cref="TexteMonde" />).
    /// </summary>
    private static Vector2 Measure(string text, int size)
    {
        var measure = TexteMonde.Mesurer(text, _valueFont!, TexteMonde.Taille(size));

        return new Vector2(measure.X, measure.Y);
    }

    /// <summary>
    /// Three vertical cuts, sides at native width and only the middle stretched, so the panel's border
    /// keeps its shape however long the string makes the panel.
    /// </summary>
    private static void DrawStretchedPanel(IGameTexture panel, float x, float y, float width, float height)
    {
        const float edge = 36f;

        // A panel no wider than its texture is drawn in one piece, squeezed if needed, because
        // three-slicing would need a negative middle.
        if (width <= panel.Width + 0.5f)
        {
            Graphics.DrawGameTexture(panel, new FloatRect(0, 0, panel.Width, panel.Height), new FloatRect(x, y, width, height), Color.White);

            return;
        }

        var middleSource = panel.Width - (edge * 2);
        Graphics.DrawGameTexture(panel, new FloatRect(0, 0, edge, panel.Height), new FloatRect(x, y, edge, height), Color.White);
        Graphics.DrawGameTexture(panel, new FloatRect(edge, 0, middleSource, panel.Height), new FloatRect(x + edge, y, width - (edge * 2), height), Color.White);
        Graphics.DrawGameTexture(panel, new FloatRect(panel.Width - edge, 0, edge, panel.Height), new FloatRect(x + width - edge, y, edge, height), Color.White);
    }

    private static string Scramble(long value)
    {
        // Scrambled digits match the length of the formatted value, separators included, so the
        // text width barely changes when the real value appears.
        var width = Format(value).Length;
        var characters = new char[width];
        for (var i = 0; i < width; i++)
        {
            characters[i] = (char)('0' + Noise.Next(10));
        }

        return new string(characters);
    }

    /// <summary>
    /// Groups of three are separated by a space whatever the culture. For example, 1234567 becomes
    /// "1 234 567".
    /// </summary>
    private static string Format(long value) => value.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture).Replace(',', ' ');

    private static readonly Color Green = new(255, 0x3C, 0xFF, 0x7A);
    private static readonly Color Yellow = new(255, 0xFF, 0xD8, 0x4A);
    private static readonly Color Red = new(255, 0xFF, 0x4A, 0x4A);
    private static readonly Color RedDim = new(255, 0x96, 0x28, 0x28);
    private static readonly Color LabelColor = new(255, 0x78, 0xCD, 0x96);
    private static readonly Random Noise = new();
}
