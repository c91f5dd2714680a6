/*
 * Draws a fixed-layout preview of the local player's sprite, with a health bar and name above its
 * head, each shown or hidden as the State callback reports. State and the two optional caption
 * callbacks are read again on every render, so the preview follows option changes as they happen.
 * A missing player texture is replaced by a fallback entity texture; if that also fails, the
 * overlays still draw at a default head height of 136.
 */
using System;
using Intersect.Client.Entities;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.Gwen;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.General;
using Intersect.Client.Interface.Game.EntityPanel;
using Skin = Intersect.Client.Framework.Gwen.Skin;

namespace Intersect.Client.Interface.Shared;

/// <summary>
/// Preview of the player's sprite with the overhead name and health bar as the current
/// options would show them.
/// </summary>
internal sealed class OverheadPreview : Base
{
    private const string FallbackSprite = "krillin.png";

    public string Heading { get; set; } = string.Empty;

    public OverheadPreview(Base parent, string name) : base(parent, name)
    {
        MouseInputEnabled = false;
    }

    /// <summary>
    /// The hovered option, the name color and whether the name and the health bar are shown.
    /// </summary>
    public Func<(string Hovered, Color NameColor, bool ShowName, bool ShowHealth)> State { get; set; }

    public Func<string, string> HoveredCaption { get; set; }

    public Func<bool, bool, string> VisibilityCaption { get; set; }

    protected override void Render(Skin.Base skin)
    {
        var renderer = skin.Renderer;
        OptionsStyle.Caps(renderer, Heading, 16, 12, 18, OptionsStyle.Soft);
        OptionsStyle.Draw(renderer, "galvoria_option_apercu.png", 14, 40, GalvoriaHud.White);

        // Without a State callback, only the heading and the icon are drawn.
        if (State?.Invoke() is not { } state)
        {
            return;
        }

        var player = Globals.Me;
        var spriteName = player?.Sprite;
        var texture = player?.Texture;
        if (texture == null)
        {
            spriteName = FallbackSprite;
            texture = Globals.ContentManager.GetTexture(TextureType.Entity, FallbackSprite);
        }

        var headTop = 136;
        if (texture != null && texture.Width > 0 && texture.Height > 0)
        {
            // The sheet's top-left cell is the default pose. A non-empty standing pose from the
            // sprite sheets replaces both the texture and the frame.
            var frame = DefaultFrame(texture);
            if (Intersect.Options.IsLoaded &&
                SpriteSheets.StandingBody(spriteName, ((IAsset)texture).Name, 0) is { IsEmpty: false } pose)
            {
                texture = pose.Texture;
                frame = pose.Frame;
            }

            var (frameX, frameY, frameWidth, frameHeight) = frame;
            // This is an integer scale held to 1 through 3 that brings the frame near 150 pixels.
            // A 48-pixel frame gives 150 / 48 = 3 and draws 144 tall; a 64-pixel frame gives 2.
            var scale = Math.Clamp(150 / Math.Max(1, frameHeight), 1, 3);
            var width = frameWidth * scale;
            var height = frameHeight * scale;
            // The sprite is centered in a 170-pixel column starting at x 14, with its feet resting
            // on y 266.
            var x = 14 + (170 - width) / 2;
            var y = 266 - height;

            GalvoriaHud.Draw(renderer, OptionsStyle.Texture("galvoria_option_point.png"), x + width / 2 - 26, y + height - 10, 52, 14, new Color(90, 0, 0, 0), 0f, 0f, 1f, 1f);
            renderer.DrawColor = GalvoriaHud.White;
            renderer.DrawTexturedRect(
                texture,
                new Rectangle(x, y, width, height),
                GalvoriaHud.White,
                (frameX + 0.25f) / texture.Width,
                (frameY + 0.25f) / texture.Height,
                (frameX + frameWidth + 0.75f) / texture.Width,
                (frameY + frameHeight + 0.75f) / texture.Height
            );

            var topMargin = GalvoriaHud.TopMargin(texture, new Rectangle(frameX, frameY, frameWidth, frameHeight));
            // The frame's top margin is multiplied by the same scale, so headTop is in the
            // sprite's screen pixels; 99 below is the middle of that 14-to-184 column.
            headTop = y + topMargin * scale;
        }

        var centerX = 99;
        var barY = headTop - 14;
        if (state.ShowHealth)
        {
            OptionsStyle.NinePatch(renderer, "galvoria_bar_track.png", centerX - 30, barY, 60, 10, 5, GalvoriaHud.White);
            // The fill is a fixed 44 of the track's 60 pixels, independent of the player's actual
            // vitals.
            OptionsStyle.NinePatch(renderer, "galvoria_bar_fill_pv.png", centerX - 30, barY, 44, 10, 5, GalvoriaHud.White);
        }

        if (state.ShowName)
        {
            // The name's 22-pixel box ends 2 pixels above the bar when the bar is shown, otherwise
            // 4 pixels above the head line.
            var nameBottom = state.ShowHealth ? barY - 2 : headTop - 4;
            var name = player?.Name ?? "Krillin";
            GalvoriaHud.TextCenter(renderer, GalvoriaHud.NameFont, 12, name, 14, nameBottom - 22, 170, 22, state.NameColor, true);
        }

        // Each caption line is drawn only when its callback is set and returns non-null.
        var hoveredCaption = HoveredCaption?.Invoke(state.Hovered);
        if (hoveredCaption != null)
        {
            GalvoriaHud.TextCenter(renderer, OptionsStyle.Body, 10, hoveredCaption, 8, 298, Width - 16, 20, OptionsStyle.Soft, false);
        }

        var visibilityCaption = VisibilityCaption?.Invoke(state.ShowName, state.ShowHealth);
        if (visibilityCaption != null)
        {
            GalvoriaHud.TextCenter(renderer, OptionsStyle.Body, 10, visibilityCaption, 8, 316, Width - 16, 20, OptionsStyle.Dim, false);
        }
    }

    private static (int X, int Y, int Width, int Height) DefaultFrame(IGameTexture texture)
    {
        // Without loaded options, the sheet is taken as 4 frames by 4 directions; Math.Max keeps a
        // zero setting from dividing by zero.
        var frames = Intersect.Options.IsLoaded ? Math.Max(1, Intersect.Options.Instance.Sprites.NormalFrames) : 4;
        var directions = Intersect.Options.IsLoaded ? Math.Max(1, Intersect.Options.Instance.Sprites.Directions) : 4;
        return (0, 0, texture.Width / frames, texture.Height / directions);
    }
}
