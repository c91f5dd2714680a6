/*
 * Draws an achievement badge into a rectangle using direct renderer calls. Draw paints the
 * background first: layered gold fills when the award is obtained, otherwise a flat fill that
 * brightens on hover. It then draws an outline whose colour follows the obtained, hovered or
 * custom state, then an icon centred in a square about 26/40 of the shorter side. DrawIcon picks
 * the mark from the feat, building it from diamonds, one-pixel rows, a texture or text. A custom
 * achievement may show its sprite's standing frame instead. Disc and Ring draw circles as
 * one-pixel rows and are public. The caller's alpha multiplies every colour, so the whole badge
 * fades together.
 */
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Gwen.Renderer;
using Intersect.Client.General;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Interface.Game.EntityPanel;
using Intersect.Client.Interface.Game.Techniques;
using static Intersect.Client.Interface.Game.Techniques.CharteScreen;
using Intersect.Framework.Core.GameObjects.Dungeons;

namespace Intersect.Client.Interface.Game.Dungeons;

// The badge for a dungeon achievement: a framed case with the feat's mark inside, lit in gold once obtained.
internal static class DungeonMedal
{
    private static readonly Color Back = new(255, 10, 18, 32);
    private static readonly Color BackHot = new(255, 17, 26, 44);

    public static void Draw(
        Intersect.Client.Framework.Gwen.Renderer.Base renderer,
        Design d,
        Rectangle rect,
        DungeonAchievementInfo info,
        bool dimmed,
        bool hot,
        float alpha
    )
    {
        var obtained = info.Obtained;

        // Stacks a gold gradient, then a translucent dark fill, then a fainter gold gradient, so
        // the case stays dark with a gold tint.
        if (obtained)
        {
            TechniqueArt.FillVertical(renderer, rect,
                TechniqueArt.Alpha(TechniqueArt.Gold, 0.22f * alpha), TechniqueArt.Alpha(TechniqueArt.Gold, 0.06f * alpha));

            TechniqueArt.Fill(renderer, rect, TechniqueArt.Alpha(Back, 0.55f * alpha));
            TechniqueArt.FillVertical(renderer, rect,
                TechniqueArt.Alpha(TechniqueArt.Gold, 0.18f * alpha), TechniqueArt.Alpha(TechniqueArt.Gold, 0.04f * alpha));
        }
        else
        {
            TechniqueArt.Fill(renderer, rect, TechniqueArt.Alpha(hot ? BackHot : Back, alpha));
        }

        // Obtained gold takes precedence over hover, and hover over the custom red tint. Every
        // other case uses the plain line colour.
        var rim = obtained
            ? TechniqueArt.Gold
            : hot
                ? TechniqueArt.Soft
                : info.Custom
                    ? TechniqueArt.Alpha(TechniqueArt.Red, 0.6f)
                    : TechniqueArt.Line2;
        TechniqueArt.Outline(renderer, rect, TechniqueArt.Alpha(rim, alpha));

        // The icon is fully opaque when obtained and 0.85 otherwise, falling to 0.28 when dimmed.
        // Each value is also multiplied by alpha.
        var art = alpha * (obtained ? 1f : dimmed ? 0.28f : 0.85f);
        // A 40×40 case gets a 26×26 icon box with a 7-pixel margin on each side.
        var size = Math.Min(rect.Width, rect.Height) * 26 / 40;
        var box = new Rectangle(rect.X + (rect.Width - size) / 2, rect.Y + (rect.Height - size) / 2, size, size);

        DrawIcon(renderer, d, box, info, art);

        if (obtained)
        {
            // A gold diamond in the corner marks an obtained award.
            var w = Math.Max(4, rect.Width * 8 / 40);
            // The diamond is 8/40 of the case width but at least 4 pixels, inset 3 design units
            // from the bottom-right corner.
            DungeonHud.Diamond(renderer, rect.Right - w - d.L(3f), rect.Bottom - w / 2 - d.L(3f), w,
                TechniqueArt.Alpha(TechniqueArt.Gold, alpha));
        }
    }

    private static void DrawIcon(
        Intersect.Client.Framework.Gwen.Renderer.Base renderer,
        Design d,
        Rectangle box,
        DungeonAchievementInfo info,
        float alpha
    )
    {
        var cx = box.X + box.Width / 2;
        var cy = box.Y + box.Height / 2;
        // u is one twenty-sixth of the box width, so the shapes below are laid out on a 26-unit
        // grid. A 26-pixel box gives u = 1.
        var u = box.Width / 26f;

        switch (info.Feat)
        {
            // One, two or three marks in one colour — the rank itself is the number.
            case DungeonFeat.Speed:
            case DungeonFeat.Life:
            case DungeonFeat.Power:
            {
                // The count is the feat's numeric value plus one. The same value, cast to a
                // difficulty, picks the colour.
                var count = (int)info.Feat + 1;
                var color = TechniqueArt.Alpha(Intersect.Client.Dungeons.Dungeon.DifficultyColor((DungeonDifficulty)info.Feat), alpha);
                var pip = (int)MathF.Round(9 * u);
                var gap = (int)MathF.Round(1 * u);
                // With u = 1 and three pips, each pip is 9 wide with a gap of 1, for a total of
                // 29. The first pip is drawn at cx - 14, and each one after it sits 10 pixels
                // further right.
                var total = count * pip + (count - 1) * gap;
                for (var i = 0; i < count; i++)
                {
                    DungeonHud.Diamond(renderer, cx - total / 2 + i * (pip + gap), cy, pip, color);
                }
            }

                break;

            case DungeonFeat.NoSurge:
            {
                // The bean sprite, struck through.
                var texture = GameContentManager.Current.GetTexture(TextureType.Item, "haricot_magique.png");
                // The bean texture fills a 24-unit square centred in the box.
                var icon = (int)MathF.Round(24 * u);
                GalvoriaHud.Draw(renderer, texture, cx - icon / 2, cy - icon / 2, icon, icon,
                    TechniqueArt.Alpha(TechniqueArt.White, alpha));

                // A red slash across it.
                var bar = Math.Max(2, (int)MathF.Round(2.5f * u));
                // The slash is span columns, each 2 pixels wide and at least 2 tall, climbing 5/6
                // of a pixel per step. With u = 1 and span 22, column 0 sits at cy+10 and column
                // 21 at cy-7.
                var span = (int)MathF.Round(22 * u);
                for (var i = 0; i < span; i++)
                {
                    var x = cx - span / 2 + i;
                    var y = cy + span / 2 - i * 5 / 6 - span / 12;
                    TechniqueArt.Fill(renderer, new Rectangle(x, y - bar / 2, 2, bar),
                        TechniqueArt.Alpha(TechniqueArt.Red, alpha));
                }
            }

                break;

            case DungeonFeat.NoLevelling:
            {
                var ink = TechniqueArt.Alpha(TechniqueArt.Text, alpha);
                // The head is a disc of radius 4.5 units, centred 6.5 units below the box top.
                Disc(renderer, cx, box.Y + (int)MathF.Round(6.5f * u), 4.5f * u, ink);

                var top = box.Y + (int)MathF.Round(13 * u);
                var topWidth = 18 * u;
                var rows = (int)MathF.Round(11 * u);

                // The shoulders start 13 units down as one-pixel rows. For the first four rows the
                // width shrinks by 1.6×(4−i)u to round the top. With u = 1 the widths run 12, 13,
                // 15, 16, then 18 for every row after.
                for (var i = 0; i < rows; i++)
                {
                    var behind = MathF.Max(0f, 4 - i) * u;
                    var width = (int)MathF.Round(topWidth - behind * 1.6f);
                    TechniqueArt.Fill(renderer, new Rectangle(cx - width / 2, top + i, width, 1), ink);
                }
            }

                break;

            case DungeonFeat.NoBreak:
                // The size passed to d.Pt is 15/26 of the box width divided by d.S, so the text
                // grows and shrinks with the case.
                TechniqueArt.TextCenter(renderer, TechniqueArt.Heavy, d.Pt(15 * box.Width / (26f * d.S)), "×10", cx, cy,
                    TechniqueArt.Alpha(TechniqueArt.Text, alpha));
                break;

            case DungeonFeat.NoAfk:
            // Through the when guard, a None feat without a usable sprite is drawn as the clock. A
            // None feat that has a sprite falls through to the default case.
            case DungeonFeat.None when !HasSprite(info):
            {
                // A clock face: a ring with two hands.
                var gold = TechniqueArt.Alpha(TechniqueArt.Cyan, alpha);
                // The ring has radius 10u and is at least 2 pixels thick. One hand runs about 7u
                // up from the centre and the other 6u to the right.
                Ring(renderer, cx, cy, 10 * u, Math.Max(2, (int)MathF.Round(2 * u)), gold);
                TechniqueArt.Fill(renderer,
                    new Rectangle(cx - (int)u, cy - (int)MathF.Round(7 * u), Math.Max(2, (int)MathF.Round(2 * u)),
                        (int)MathF.Round(8 * u)), gold);
                TechniqueArt.Fill(renderer, new Rectangle(cx, cy - (int)u, (int)MathF.Round(6 * u),
                    Math.Max(2, (int)MathF.Round(2 * u))), gold);
            }

                break;

            default:
                // Feats not matched above show the custom sprite when one exists. Otherwise they
                // show a red diamond two thirds of the box width, centred.
                if (HasSprite(info))
                {
                    Face(renderer, info.Sprite, box, alpha);
                }
                else
                {
                    DungeonHud.Diamond(renderer, cx - box.Width / 3, cy, box.Width * 2 / 3,
                        TechniqueArt.Alpha(TechniqueArt.Red, alpha));
                }

                break;
        }
    }

    // Custom achievements may name a sprite to draw in the case.
    private static bool HasSprite(DungeonAchievementInfo info) =>
        info.Custom && !string.IsNullOrWhiteSpace(info.Sprite);

    // The standing frame from the sprite sheet, scaled up and clipped to the case.
    private static void Face(Intersect.Client.Framework.Gwen.Renderer.Base renderer, string sprite, Rectangle box, float alpha)
    {
        // When the standing frame cannot be resolved, nothing is drawn and the case stays empty.
        if (DungeonEntryWindow.StandingFrame(sprite) is not var (texture, sx, sy, fw, fh))
        {
            return;
        }

        // A 32-pixel frame in a 26-pixel box scales by about 1.38 to 44 pixels. It is drawn
        // starting a fifth of its height above the box, so mostly the upper part shows once
        // clipped.
        var scale = box.Width * 1.7f / fw; // a little wider than the case, the head is what reads
        var w = (int)(fw * scale);
        var h = (int)(fh * scale);
        // The value from BeginClip is handed back to EndClip, so clipping returns to its prior
        // state for the drawing that follows.
        var before = TechniqueArt.BeginClip(renderer, box);
        // The texture coordinates are the frame's corners divided by the texture's size.
        GalvoriaHud.Draw(renderer, texture, box.X + (box.Width - w) / 2, box.Y - h / 5, w, h,
            TechniqueArt.Alpha(TechniqueArt.White, alpha), sx / texture.Width, sy / texture.Height,
            (sx + fw) / texture.Width, (sy + fh) / texture.Height);
        TechniqueArt.EndClip(renderer, before);
    }

    /// <summary>
    /// Covers rows from floor(-r) up to ceil(r). Each row's width is twice the chord measured at
    /// the row's centre, y + 0.5. With radius 4.5, row 0 gives √20 ≈ 4.47 and a width of 9. Row -5
    /// gives zero and is skipped.
    /// </summary>
    public static void Disc(Intersect.Client.Framework.Gwen.Renderer.Base renderer, int centerX, int centerY, float radius, Color color)
    {
        var top = (int)MathF.Floor(-radius);
        for (var y = top; y < (int)MathF.Ceiling(radius); y++)
        {
            var offset = y + 0.5f;
            var chord = MathF.Sqrt(MathF.Max(0f, radius * radius - offset * offset));
            var width = (int)MathF.Round(chord * 2);
            if (width > 0)
            {
                TechniqueArt.Fill(renderer, new Rectangle(centerX - width / 2, centerY + y, width, 1), color);
            }
        }
    }

    // A ring by scanlines — two spans per row wherever the row crosses the hole.
    public static void Ring(Intersect.Client.Framework.Gwen.Renderer.Base renderer, int centerX, int centerY, float radius, int thickness, Color color)
    {
        // Where a row's centre lies within the inner radius, a hole is cut. With radius 10 and
        // thickness 2, row 0 gives outer 10 and hole 8, which draws two 2-pixel spans at cx-10 and
        // cx+8.
        var inner = radius - thickness;
        var top = (int)MathF.Floor(-radius);
        for (var y = top; y < (int)MathF.Ceiling(radius); y++)
        {
            var offset = y + 0.5f;
            var outer = MathF.Sqrt(MathF.Max(0f, radius * radius - offset * offset));
            var hole = MathF.Abs(offset) < inner ? MathF.Sqrt(MathF.Max(0f, inner * inner - offset * offset)) : 0f;
            var o = (int)MathF.Round(outer);
            var h = (int)MathF.Round(hole);
            if (o <= 0)
            {
                continue;
            }

            // Rows above and below the hole are filled solid.
            if (h <= 0)
            {
                TechniqueArt.Fill(renderer, new Rectangle(centerX - o, centerY + y, o * 2, 1), color);
            }
            else
            {
                TechniqueArt.Fill(renderer, new Rectangle(centerX - o, centerY + y, o - h, 1), color);
                TechniqueArt.Fill(renderer, new Rectangle(centerX + h, centerY + y, o - h, 1), color);
            }
        }
    }
}
