using System.Numerics;
using Intersect.Client.Core;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;
using Intersect.Client.Localization;
using Intersect.Framework.Core;

namespace Intersect.Client.Entities;

/// <summary>
/// The out-of-view arrows that find the rest of the party.
///
/// A marker appears only when a member leaves the view.
/// </summary>
public static class PartyMarkers
{
    /// <summary>Side of a marker cell in pixels.</summary>
    private const int BadgeSize = 32;

    /// <summary>Directions in the starburst atlas.</summary>
    private const int Directions = 16;

    /// <summary>Clearance between the marker and the edge of the view, in <i>screen</i> pixels.</summary>
    private const int EdgeMargin = 30;

    /// <summary>Gap between the arrow's center and the register, in screen pixels.</summary>
    private const int LabelGap = 16;

    /// <summary>Horizontal padding around a register's text, in screen pixels.</summary>
    private const int LabelPaddingX = 5;

    /// <summary>Vertical padding around a register's text, in screen pixels.</summary>
    private const int LabelPaddingY = 2;

    /// <summary>The member's name's size, at 100% interface scale.</summary>
    private const int NameFontSize = 11;

    /// <summary>The distance's size, at 100% interface scale.</summary>
    private const int DistanceFontSize = 9;

    /// <summary>Vertical motion of the arrow, in screen pixels.</summary>
    private const float BobPixels = 2f;

    /// <summary>Period of that motion.</summary>
    private const float BobPeriodMs = 1200f;

    /// <summary>The member's name.</summary>
    public static readonly Color NameColor = new(255, 140, 235, 170);

    /// <summary>The distance.</summary>
    private static readonly Color DistanceColor = new(255, 176, 184, 200);

    /// <summary>The initial inside the badge.</summary>
    private static readonly Color InitialColor = new(255, 242, 242, 242);

    /// <summary>Shadow under the register's text, offset one screen pixel.</summary>
    private static readonly Color ShadowColor = new(180, 0, 0, 0);

    /// <summary>The band behind the name and the distance.</summary>
    private static readonly Color BandColor = new(170, 11, 14, 23);

    /// <summary>
    /// The fonts are loaded once and then kept. A font that is still missing is requested again on
    /// each frame until it loads.
    /// </summary>
    private static IFont? _nameFont;
    private static IFont? _smallFont;

    /// <summary>
    /// Draws one arrowed register per party member who is not on screen — the arrow first, the name
    /// beside it on the inner side.
    /// </summary>
    public static void Draw()
    {
        // Nothing is drawn for a party of one, since the only member would be the local player.
        if (Core.Graphics.Renderer is not {} renderer ||
            Globals.Me is not {Party: {Count: > 1} party} me)
        {
            return;
        }

        var texture = Globals.ContentManager.GetTexture(TextureType.Gui, "hud_groupe_fleches.png");
        _nameFont ??= Globals.ContentManager.GetFont("sairanom") ?? Globals.ContentManager.GetFont("rajdhanibold");
        _smallFont ??= Globals.ContentManager.GetFont("chakrapetch");

        if (texture is null || _nameFont is null || _smallFont is null)
        {
            return;
        }

        // One badge pixel on screen is `pixel` world units.
        var zoom = Math.Max(0.25f, Core.Graphics.WorldScale);
        var pixel = 1f / zoom;

        var view = Core.Graphics.CurrentView;
        var viewport = Core.Graphics.WorldViewport;
        var center = new Vector2(viewport.X + viewport.Width / 2f, viewport.Y + viewport.Height / 2f);

        // The margin is in screen pixels, so it is converted to world units. On a very small view
        // this can leave no room, and then nothing is drawn.
        var halfWidth = viewport.Width / 2f - EdgeMargin * pixel;
        var halfHeight = viewport.Height / 2f - EdgeMargin * pixel;
        if (halfWidth <= 0 || halfHeight <= 0)
        {
            return;
        }

        // The bob moves along the arrow's direction, not straight up. It has an amplitude of 2
        // screen pixels and repeats every 1.2 s.
        var bob = MathF.Sin(Timing.Global.Milliseconds * (float)(2 * Math.PI / BobPeriodMs)) * BobPixels * pixel;
        var tileWidth = Math.Max(1, Options.Instance.Map.TileWidth);
        var tileHeight = Math.Max(1, Options.Instance.Map.TileHeight);

        foreach (var member in party)
        {
            if (member.Id == me.Id || !Globals.Entities.TryGetValue(member.Id, out var entity))
            {
                // Not loaded: no position to show.
                continue;
            }

            if (entity is not Player player || player.IsDisposed || player.LatestMap is null)
            {
                continue;
            }

            var target = player.Center;
            var bounds = player.BodyWorldPos;
            // The test uses the body's rectangle, not its center. A member who is only partly
            // visible still gets no marker.
            if (bounds.Right > viewport.X && bounds.X < viewport.X + viewport.Width &&
                bounds.Bottom > viewport.Y && bounds.Y < viewport.Y + viewport.Height)
            {
                // The body is on screen: no marker needed.
                continue;
            }

            var toward = target - center;
            // A member standing at the view's center has no direction, and Normalize would return
            // NaN.
            if (toward.LengthSquared() < 1f)
            {
                continue;
            }

            // This is the smaller factor that brings the vector onto the inset rectangle's edge.
            // An axis with zero length is left out of the minimum.
            var scale = MathF.Min(
                toward.X == 0 ? float.MaxValue : halfWidth / MathF.Abs(toward.X),
                toward.Y == 0 ? float.MaxValue : halfHeight / MathF.Abs(toward.Y)
            );
            var direction = Vector2.Normalize(toward);
            var angle = MathF.Atan2(toward.Y, toward.X);
            // The angle is rounded to the nearest of the 16 sectors of 22.5° each. The double
            // modulo maps negative angles, and the rounding at ±π, into 0–15. Example: -90° gives
            // -4, which becomes 12.
            var index = (((int)MathF.Round(angle / (float)(2 * Math.PI / Directions)) % Directions) + Directions) %
                        Directions;

            // The register: the member's name and the distance in tiles from the local player, left-aligned.
            var from = me.Center;
            var name = player.Name ?? string.Empty;
            // The distance is the Chebyshev distance in whole tiles, with the fraction dropped,
            // measured separately along each axis.
            var distance = Strings.Parties.Tiles.ToString(
                (int)MathF.Max(MathF.Abs(target.X - from.X) / tileWidth, MathF.Abs(target.Y - from.Y) / tileHeight)
            );

            var nameSize = renderer.MeasureText(name, _nameFont, NameFontSize, pixel);
            var smallSize = renderer.MeasureText(distance, _smallFont, DistanceFontSize, pixel);
            var padding = 6 * pixel;
            var labelWidth = nameSize.X + padding + smallSize.X + 2 * LabelPaddingX * pixel;
            var labelHeight = MathF.Max(nameSize.Y, smallSize.Y) + 2 * LabelPaddingY * pixel;

            // The register goes beside the arrow on a side wall, above or below it on a top or bottom one.
            var onSide = MathF.Abs(direction.X) * halfHeight >= MathF.Abs(direction.Y) * halfWidth;

            // The register sits on the inner side of the arrow, kept inside the view.
            Vector2 LabelOrigin(Vector2 insigne)
            {
                var gap = LabelGap * pixel;
                float left;
                float top;
                if (onSide)
                {
                    // The label is placed toward the view's center. On the right wall (X > 0) it
                    // goes to the left of the arrow.
                    left = direction.X > 0 ? insigne.X - gap - labelWidth : insigne.X + gap;
                    top = insigne.Y - labelHeight / 2f;
                }
                else
                {
                    left = insigne.X - labelWidth / 2f;
                    top = direction.Y > 0 ? insigne.Y - gap - labelHeight : insigne.Y + gap;
                }

                // The label is kept 2 screen pixels inside the view. Clamp throws if the label is
                // wider than the view minus that margin.
                return new Vector2(
                    Math.Clamp(left, viewport.X + 2 * pixel, viewport.X + viewport.Width - labelWidth - 2 * pixel),
                    Math.Clamp(top, viewport.Y + 2 * pixel, viewport.Y + viewport.Height - labelHeight - 2 * pixel)
                );
            }

            // The arrow and its register travel as one rectangle.
            FloatRect Insigne(Vector2 insigne)
            {
                var label = LabelOrigin(insigne);
                var half = BadgeSize / 2f * pixel;
                var left = MathF.Min(insigne.X - half, label.X);
                var top = MathF.Min(insigne.Y - half, label.Y);
                var right = MathF.Max(insigne.X + half, label.X + labelWidth);
                var bottom = MathF.Max(insigne.Y + half, label.Y + labelHeight);

                return new FloatRect(left, top, right - left, bottom - top);
            }

            // The whole block of arrow and label is pushed clear of interface areas before the bob
            // is added. The label is computed again from the final tip, so the two stay together.
            var tip = QuestMarkers.HorsDeLInterface(center + toward * scale, viewport, pixel, Insigne) + direction * bob;

            // Snapped to device pixels.
            var x = Snap(tip.X - BadgeSize / 2f * pixel, view.X, zoom);
            var y = Snap(tip.Y - BadgeSize / 2f * pixel, view.Y, zoom);

            Core.Graphics.DrawGameTexture(
                texture,
                new FloatRect(index * BadgeSize, 0f, BadgeSize, BadgeSize),
                new FloatRect(x, y, BadgeSize * pixel, BadgeSize * pixel),
                Color.White
            );

            // The member's initial, at the arrow's center.
            var initial = string.IsNullOrEmpty(name) ? "?" : name.Substring(0, 1).ToUpperInvariant();
            var initialSize = renderer.MeasureText(initial, _nameFont, NameFontSize, pixel);
            DrawText(
                renderer,
                initial,
                _nameFont,
                NameFontSize,
                Snap(x + BadgeSize / 2f * pixel - initialSize.X / 2f, view.X, zoom),
                Snap(y + BadgeSize / 2f * pixel - initialSize.Y / 2f, view.Y, zoom),
                pixel,
                InitialColor
            );

            var labelOrigin = LabelOrigin(tip);
            var labelX     = Snap(labelOrigin.X, view.X, zoom);
            var labelY     = Snap(labelOrigin.Y, view.Y, zoom);

            // The band behind both words.
            Core.Graphics.DrawGameTexture(
                renderer.WhitePixel,
                new FloatRect(0f, 0f, 1f, 1f),
                new FloatRect(labelX, labelY, labelWidth, labelHeight),
                BandColor
            );
            // And a thin stroke on its left edge.
            Core.Graphics.DrawGameTexture(
                renderer.WhitePixel,
                new FloatRect(0f, 0f, 1f, 1f),
                new FloatRect(labelX, labelY, 2 * pixel, labelHeight),
                NameColor
            );

            // The text is inset by LabelPaddingX, which is 5, matching the literal here. It is not
            // snapped, unlike the y values.
            var textX = labelX + 5 * pixel;
            var nameY = Snap(labelY + (labelHeight - nameSize.Y) / 2f, view.Y, zoom);

            DrawText(renderer, name, _nameFont, NameFontSize, textX, nameY, pixel, NameColor);
            DrawText(
                renderer,
                distance,
                _smallFont,
                DistanceFontSize,
                Snap(textX + nameSize.X + padding, view.X, zoom),
                Snap(labelY + (labelHeight - smallSize.Y) / 2f, view.Y, zoom),
                pixel,
                DistanceColor
            );
        }
    }

    /// <summary>A register's text, over a shadow a screen pixel away.</summary>
    private static void DrawText(
        GameRenderer renderer,
        string text,
        IFont font,
        int size,
        float x,
        float y,
        float pixel,
        Color color
    )
    {
        // The renderer draws at an absolute position: subtract the camera's origin so the label tracks
        // the map, and hand it the whole screen as its viewport.
        var view = Core.Graphics.CurrentView;
        // The whole screen is passed as the viewport so the renderer does not cut off labels near
        // the edge.
        var viewport = new FloatRect(0f, 0f, renderer.ScreenWidth, renderer.ScreenHeight);

        renderer.DrawString(
            text,
            font,
            size,
            x + pixel - view.X,
            y + pixel - view.Y,
            pixel,
            ShadowColor,
            true,
            viewport: viewport
        );

        renderer.DrawString(text, font, size, x - view.X, y - view.Y, pixel, color, true, viewport: viewport);
    }

    /// <summary>An origin on a screen pixel's grid.</summary>
    private static float Snap(float world, float viewOrigin, float zoom) =>
        viewOrigin + MathF.Round((world - viewOrigin) * zoom) / zoom;

}
