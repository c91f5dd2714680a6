using Intersect.Client.Entities;
using Intersect.Client.Framework.Graphics;

namespace Intersect.Client.Interface.Menu;

/// <summary>
/// The character on the menu's stage: the standing body and its worn paperdolls, facing one of the
/// sheet's directions, on an aura, appearing in a rise of light when it is shown anew.
/// </summary>
internal sealed class MenuCharacterStage
{
    /// <summary>Height of the figure's frame on the stage, in design pixels.</summary>
    private const float FigureHeight = 420f;

    /// <summary>How long the appearance lasts, in milliseconds.</summary>
    private const float MaterializeMs = 700f;

    /// <summary>The sheet rows in turning order: facing, right, back, left (rows 0 down, 1 left, 2 right, 3 up).</summary>
    private static readonly int[] TurnOrder = [0, 2, 3, 1];

    private static readonly Color BlueAura = new(255, 90, 170, 255);

    private static readonly Color GreenAura = new(255, 110, 235, 120);

    /// <summary>The sheet row the figure faces; 0 faces the player.</summary>
    public int Direction { get; set; }

    /// <summary>Turns the figure a quarter to the right (1) or to the left (-1).</summary>
    public void Turn(int sense)
    {
        var directions = Math.Max(1, Options.Instance.Sprites.Directions);
        var order = TurnOrder.Where(row => row < directions).ToArray();
        var index = Math.Max(0, Array.IndexOf(order, Direction));
        Direction = order[((index + Math.Sign(sense)) % order.Length + order.Length) % order.Length];
    }

    /// <summary>The square of the head in the facing frame of a sprite, for the list icons.</summary>
    public static (IGameTexture Texture, float X, float Y, float Width)? HeadCrop(string sprite)
    {
        if (SpriteSheets.StandingBody(sprite) is not { IsEmpty: false } pose)
        {
            return null;
        }

        var (x, y, width, height) = pose.Frame;
        var columns = Math.Max(1, pose.Texture.Width / width);
        var rows = Math.Max(1, pose.Texture.Height / height);
        // The head starts where the art starts, under the sheet's transparent padding.
        var top = Math.Min(SpriteMeasure.TopMargin(pose.Texture, columns, rows), Math.Max(0, height - width));
        return (pose.Texture, x, y + top, Math.Min(width, height));
    }

    /// <summary>
    /// Draws the figure with its feet at (<paramref name="x"/>, <paramref name="ground"/>), in
    /// design units.
    /// </summary>
    public void Draw(long now, float x, float ground, MenuCharacterLook look, float alpha, long materializedAt, bool green)
    {
        if (alpha <= 0.001f || SpriteSheets.StandingBody(look.Sprite, null, Direction) is not { IsEmpty: false } body)
        {
            return;
        }

        var appear = MenuDraw.Clamp01((now - materializedAt) / MaterializeMs);
        var eased = MenuDraw.EaseOut(appear);
        var scale = FigureHeight / body.Frame.Height;
        var width = body.Frame.Width * scale;
        // A slow breath lifts the figure by a few pixels.
        var bob = MathF.Sin(now / 600f) * 3f;
        var top = ground - FigureHeight + bob + (1f - eased) * 24f;
        var left = x - width / 2f;

        var aura = green ? GreenAura : BlueAura;
        if (MenuTextures.Radial is { } glow)
        {
            var pulse = 0.85f + 0.15f * MathF.Sin(now / 900f);
            MenuDraw.Texture(glow, x - width * 0.9f, ground - FigureHeight * 0.95f, width * 1.8f, FigureHeight * 1.05f, MenuDraw.Alpha(aura, 0.35f * alpha * pulse * eased));
            MenuDraw.Texture(glow, x - width * 0.7f, ground - 30f, width * 1.4f, 60f, MenuDraw.Rgba(0, 0, 0, 0.45f * alpha), GameBlendModes.None);
        }

        var figureAlpha = alpha * eased;
        DrawFrame(body, left, top, scale, MenuDraw.Alpha(Color.White, figureAlpha));
        foreach (var (paperdoll, color) in look.Paperdolls)
        {
            if (SpriteSheets.StandingOutfit(look.Sprite, paperdoll, body, Direction) is { IsEmpty: false } outfit)
            {
                DrawFrame(outfit, left, top, scale, MenuDraw.Alpha(color, figureAlpha));
            }
        }

        // The appearance: a column of light that fades as the figure settles.
        if (appear < 1f)
        {
            var flash = (1f - appear) * alpha;
            MenuDraw.Rect(x - width * 0.35f, top - 40f, width * 0.7f, FigureHeight + 40f, MenuDraw.Alpha(aura, 0.35f * flash), GameBlendModes.Add);
            DrawFrame(body, left, top, scale, MenuDraw.Rgba(255, 255, 255, 0.8f * flash), GameBlendModes.Add);
        }
    }

    private static void DrawFrame(SpriteSheets.Pose pose, float left, float top, float scale, Color color, GameBlendModes mode = GameBlendModes.None)
    {
        if (color.A == 0)
        {
            return;
        }

        var renderer = MenuDraw.Renderer;
        var (sx, sy, sw, sh) = pose.Frame;
        // Pixel art stays crisp: no filtering, and the figure lands on whole screen pixels.
        renderer.LinearFiltering = false;
        renderer.DrawTexture(
            pose.Texture,
            sx,
            sy,
            sw,
            sh,
            MathF.Round(left * MenuDraw.Scale),
            MathF.Round(top * MenuDraw.Scale),
            MathF.Round(sw * scale * MenuDraw.Scale),
            MathF.Round(sh * scale * MenuDraw.Scale),
            color,
            null,
            mode
        );
        renderer.LinearFiltering = true;
    }
}
