/*
 * Draws the housing visuals that sit over the game world: a plate above each plot, a bobbing entry
 * prompt above the player, and a timed toast after a purchase. The control covers the whole canvas
 * and takes no mouse or keyboard input. Update keeps its size matched to the parent and hides it
 * while there is no local player. Render turns world pixel positions into control-local points
 * through ToLocal. It skips the plates and the prompt while decoration mode is active, and draws
 * the toast whenever a player and a map grid exist.
 */
using Intersect.Client.Framework.Gwen;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.File_Management;
using Intersect.Client.Maps;
using Intersect.Client.General;
using Intersect.Client.Core;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Housing;
using Intersect.Client.Interface.Game.EntityPanel;
using Intersect.Client.Interface.Game.Techniques;
using Intersect.Client.Localization;
using Intersect.Framework.Core;
using Color = Intersect.Color;
using Renderer = Intersect.Client.Framework.Gwen.Renderer.Base;
using Skin = Intersect.Client.Framework.Gwen.Skin.Base;

namespace Intersect.Client.Interface.Game.Housing;

/// <summary>
/// Everything housing draws in the world: a plate over each plot, the entry prompt
/// beside the player, and the ownership toast. One full-canvas child, bounds kept matched
/// to the canvas, everything placed in world pixels.
/// </summary>
internal sealed class HouseOverlay : Base
{
    /// <summary>
    /// Full-opacity span of the toast. A 300 ms fade-in and a 300 ms fade-out sit around it, so the
    /// card is visible for 3900 ms in all.
    /// </summary>
    private const long ToastMs = 3600;

    public HouseOverlay(Canvas canvas) : base(canvas, nameof(HouseOverlay))
    {
        // The layer spans the whole canvas, so it takes neither mouse nor keyboard input.
        MouseInputEnabled = false;
        KeyboardInputEnabled = false;
        SetBounds(0, 0, canvas.Width, canvas.Height);
    }

    protected override bool ShouldClip => false;

    public void Update()
    {
        // SetBounds runs only when the size actually differs, so the overlay follows canvas
        // resizes without resetting its bounds every frame.
        if (Parent is { } parent && (Width != parent.Width || Height != parent.Height))
        {
            SetBounds(0, 0, parent.Width, parent.Height);
        }

        // Hiding also stops Render, so nothing housing-related draws before a local player exists.
        IsHidden = Globals.Me == null;
    }

    private Point ToLocal(float worldX, float worldY)
    {
        // Subtracts the view origin, multiplies by the combined world scale, then divides by the
        // canvas scale. For example, worldX 500, view.X 100 and factor 2 give 800 at zoom 1, and
        // 400 at zoom 2.
        var zoom = (Parent as Canvas)?.Scale ?? 1f;
        var view = Graphics.CurrentView;
        var factor = Graphics.WorldScale * Graphics.EchelleDuMonde;

        return new Point(
            (int)MathF.Round((worldX - view.X) * factor / zoom),
            (int)MathF.Round((worldY - view.Y) * factor / zoom)
        );
    }

    protected override void Render(Skin skin)
    {
        // Base drawing comes first, so the housing art lands on top of it.
        base.Render(skin);

        var me = Globals.Me;
        var grid = Globals.MapGrid;
        // With no player or no grid, the toast is skipped too.
        if (me == null || grid == null)
        {
            return;
        }

        var renderer = skin.Renderer;
        var d = CharteScreen.Design.For(Width, Height);
        var now = Timing.Global.MillisecondsUtc;
        var tileWidth = Options.Instance.Map.TileWidth;
        var tileHeight = Options.Instance.Map.TileHeight;

        // Plot plates, for every map in the grid.
        if (!Decoration.Active)
        {
            foreach (var id in grid)
            {
                // Empty grid cells and maps not yet loaded contribute no plates.
                if (id == Guid.Empty || !MapInstance.TryGet(id, out var map))
                {
                    continue;
                }

                foreach (var plot in Houses.PlotsOf(map))
                {
                    DrawPlate(renderer, d, map, plot, tileWidth, tileHeight);
                }
            }

            // The prompt sits above the player and bobs upward a few design pixels.
            if (Houses.PromptFor(me) is { } prompt)
            {
                var body = me.BodyWorldPos;
                var at = ToLocal(body.X + body.Width / 2f, body.Y);
                // Phase repeats every 1600 ms. The bob is 0 at phase 0 and reaches -5·S at phase
                // 0.5, where cos(π) = -1, so the pill rises and settles smoothly.
                var phase = (now % 1600) / 1600f;
                var bob = (int)MathF.Round(-5 * d.S * (1 - MathF.Cos(phase * MathF.PI * 2)) / 2);

                // The pill's anchor is L(14) above the top of the player's body, plus the current
                // bob offset.
                HouseArt.Pill(
                    renderer,
                    d,
                    at.X,
                    at.Y - d.L(14) + bob,
                    Strings.Housing.PromptKey,
                    prompt.Text,
                    prompt.Detail,
                    prompt.Refused
                );
            }
        }

        DrawToast(renderer, d, now);
    }

    private void DrawPlate(
        Renderer renderer,
        CharteScreen.Design d,
        MapInstance map,
        Houses.Plot plot,
        int tileWidth,
        int tileHeight
    )
    {
        var content = HouseArt.PlateOf(plot);
        float worldX, worldY;

        // Centered horizontally on the footprint. Vertically it sits at the footprint's bottom
        // edge minus the capsule texture height and 2 px; without a texture, the footprint height
        // in pixels stands in. For example, footprint Y 3, height 2, 32 px tiles and a 96 px
        // texture give map.Y + 160 - 96 - 2 = map.Y + 62.
        if (plot.Capsule is { } capsule)
        {
            // The plate rides the top of the capsule's artwork.
            var footprint = plot.Footprint;
            worldX = map.X + (footprint.X + footprint.Width / 2f) * tileWidth;
            var height = HouseWorld.CapsuleTexture(capsule)?.Height ?? footprint.Height * tileHeight;
            worldY = map.Y + (footprint.Y + footprint.Height) * tileHeight - height - 2;
        }
        else
        {
            // On the lawn itself — no structure to hang a plate from.
            worldX = map.X + (plot.Terrain.X + plot.Terrain.Width / 2f) * tileWidth;
            // Half a tile below the terrain's top row, centered across its width.
            worldY = map.Y + plot.Terrain.Y * tileHeight + tileHeight / 2f;
        }

        var at = ToLocal(worldX, worldY);
        // Culling allows L(200) of slack on both sides and L(60) below the bottom edge. Any plate
        // whose anchor is above the top edge is dropped with no slack.
        if (at.X < -d.L(200) || at.X > Width + d.L(200) || at.Y < 0 || at.Y > Height + d.L(60))
        {
            return;
        }

        HouseArt.Plate(renderer, d, at.X, at.Y, content);
    }

    private void DrawToast(Renderer renderer, CharteScreen.Design d, long now)
    {
        // A BoughtAt of 0 means no purchase to announce. Past 3900 ms the toast is finished.
        var age = now - Houses.BoughtAt;
        if (Houses.BoughtAt == 0 || age > ToastMs + 300)
        {
            return;
        }

        // Ramps up linearly over 300 ms, holds, then ramps down. Age 150 gives 0.5, and age 3750
        // gives 1 - 150/300 = 0.5.
        var alpha = age < 300 ? age / 300f : age > ToastMs ? 1f - (age - ToastMs) / 300f : 1f;
        // Starts offset by L(-10) and eases to 0 over the first 400 ms, so the card slides down
        // into place.
        var lift = (int)MathF.Round((1f - MathF.Min(1f, age / 400f)) * d.L(-10));

        var name = Houses.BoughtName.ToUpperInvariant();
        var title = Strings.Housing.ToastBought.ToString().ToUpperInvariant();
        var titleWidth = TechniqueArt.SpacedWidth(
            renderer,
            TechniqueArt.Label,
            d.Pt(12),
            title,
            d.Em(0.22f, 12)
        );
        var nameWidth = TechniqueArt.Measure(renderer, TechniqueArt.Display, d.Pt(26), name).X + d.L(8);
        var noteWidth = TechniqueArt.Measure(
            renderer,
            TechniqueArt.Body,
            d.Pt(13.5f),
            (string)Strings.Housing.ToastBoughtText
        ).X;
        // L(112) leaves room for the badge and padding, and the rest fits whichever of title, name
        // or note is widest.
        var width = d.L(112) + Math.Max(titleWidth, Math.Max(nameWidth, noteWidth));
        var height = d.L(80);
        // Centered horizontally, with its top at design Y 96 plus the slide offset.
        var card = new Rectangle(Width / 2 - width / 2, d.Y(96) + lift, width, height);

        // Drawing order matters: the dark fill, then a gradient over the left half, then the
        // border patch on top.
        TechniqueArt.Patch(renderer, "tech_chanfrein10.png", card, TechniqueArt.Alpha(new Color(240, 10, 12, 20), alpha), 12);
        TechniqueArt.FillHorizontal(
            renderer,
            new Rectangle(card.X + d.L(6), card.Y + 1, card.Width / 2, card.Height - 2),
            TechniqueArt.Alpha(new Color(140, 40, 30, 8), alpha),
            TechniqueArt.Alpha(new Color(60, 40, 30, 8), alpha),
            TechniqueArt.Alpha(new Color(0, 40, 30, 8), alpha)
        );
        TechniqueArt.Patch(
            renderer,
            "tech_chanfrein10_bord.png",
            card,
            TechniqueArt.Alpha(new Color(153, 255, 208, 106), alpha),
            12
        );

        // The crest opens the card.
        var badge = new Rectangle(card.X + d.L(14), card.Y + d.L(12), d.L(56), d.L(56));
        TechniqueArt.GlowRect(
            renderer,
            badge,
            TechniqueArt.Alpha(TechniqueArt.Gold, 0.28f * alpha),
            false,
            "tech_lueur.png"
        );
        TechniqueArt.Outline(
            renderer,
            badge,
            TechniqueArt.Alpha(new Color(128, 255, 208, 106), alpha),
            1
        );
        // The crest sits inside the 56-unit badge with an 8-unit inset, so it is 40 units square.
        var crest = GameContentManager.Current.GetTexture(TextureType.Item, "capsule_bleue.png");
        GalvoriaHud.Draw(
            renderer,
            crest,
            badge.X + d.L(8),
            badge.Y + d.L(8),
            d.L(40),
            d.L(40),
            TechniqueArt.Alpha(TechniqueArt.White, alpha)
        );

        var textX = badge.Right + d.L(16);
        TechniqueArt.Spaced(renderer, TechniqueArt.Label, d.Pt(12), title, textX, card.Y + d.L(18), d.Em(0.22f, 12), TechniqueArt.Alpha(TechniqueArt.Gold, alpha));

        // Measured again so the name's vertical center falls on L(40) inside the card.
        var nameMeasure = TechniqueArt.Measure(renderer, TechniqueArt.Display, d.Pt(26), name);
        var styled = TechniqueArt.Stops.Solid(TechniqueArt.Text);
        TechniqueArt.Styled(renderer, TechniqueArt.Display, d.Pt(26), name, textX, card.Y + d.L(40) - nameMeasure.Y / 2, styled, alpha, true);

        TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, d.Pt(13.5f), (string)Strings.Housing.ToastBoughtText, textX, card.Y + d.L(62), TechniqueArt.Alpha(TechniqueArt.Soft, alpha));
    }
}
