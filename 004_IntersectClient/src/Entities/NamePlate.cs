/*
 * Builds and draws a player's name plate in window coordinates. ContentOf turns a player into a
 * Content record, Measure sizes it, and DrawInterface lays it out upward from a bottom edge: first
 * the padded name box, then the subtitle, then the title above the topmost line. An ornament, or a
 * translucent dark fill, goes behind the name box only, and all text goes through Write. Each size
 * and padding is scaled through Size and Padding, so measuring and drawing agree at any scale.
 */
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.Gwen.Renderer;
using Intersect.Client.General;
using Intersect.Framework.Core.GameObjects.Ornaments;
using Intersect.Framework.Core.GameObjects.Titles;

namespace Intersect.Client.Entities;

/// <summary>
/// La plaque du nom d'un joueur dans les fenêtres : son titre au-dessus, le sigle de son clan devant son nom,
/// et la parure qui l'encadre.
/// </summary>
public static class NamePlate
{
    private const int NameSize = 10;

    private const int SmallSize = 8;

    private const int PaddingX = 6;

    private const int PaddingY = 2;

    /// <summary>
    /// Ce que montre une plaque : un sigle devant le nom, une ligne sous le nom, le nom, le titre au-dessus, la
    /// parure autour.
    /// </summary>
    public sealed record Content(
        string? Tag,
        Color TagColor,
        string? Subtitle,
        Color? SubtitleColor,
        string Name,
        Color NameColor,
        TitleDescriptor? Title,
        OrnamentDescriptor? Ornament
    );

    /// <summary>La plaque d'un joueur : le sigle de son clan, son nom de cette couleur, son titre, sa parure.</summary>
    public static Content ContentOf(Player player, Color nameColor) => new(
        string.IsNullOrWhiteSpace(player.GuildTag) ? null : $"[{player.GuildTag}]",
        Color.White,
        null,
        null,
        player.Name,
        nameColor,
        player.Title,
        player.Ornament
    );

    /// <summary>
    /// The tag, a space and the name are measured as one line, so the name box is centered on the
    /// whole line. DrawInterface draws the two parts separately but keeps the same total width.
    /// </summary>
    private static string NameLine(Content content) =>
        string.IsNullOrWhiteSpace(content.Tag) ? content.Name : $"{content.Tag} {content.Name}";

    /// <summary>La taille de la plaque, en unités de la fenêtre.</summary>
    public static Point MeasureInterface(Content content, Base renderer, float scale = 1f)
    {
        var (width, height) = Measure(content, renderer, scale);

        return new Point(width, height);
    }

    private static (int Width, int Height) Measure(Content content, Base renderer, float scale)
    {
        var font = Core.Graphics.ActionMsgFont;
        // The padding is added on both sides after measuring. For example, a 60x12 name at scale 1
        // gives a 72x16 box.
        var name = renderer.MeasureText(font, Size(NameSize, scale), NameLine(content));
        var width = name.X + 2 * Padding(PaddingX, scale);
        var height = name.Y + 2 * Padding(PaddingY, scale);

        // The title and subtitle lines get no padding; each widens the plate only when it is wider
        // than the padded name box, and each adds its own height. A 80x10 title over that 72x16
        // box gives 80x26.
        if (content.Title != null)
        {
            var title = renderer.MeasureText(font, Size(SmallSize, scale), content.Title.Name);
            width = Math.Max(width, title.X);
            height += title.Y;
        }

        if (!string.IsNullOrWhiteSpace(content.Subtitle))
        {
            var subtitle = renderer.MeasureText(font, Size(SmallSize, scale), content.Subtitle);
            width = Math.Max(width, subtitle.X);
            height += subtitle.Y;
        }

        return (width, height);
    }

    /// <summary>
    /// Dessine la plaque, centrée sur <paramref name="x"/>, son bas sur <paramref name="bottom"/> (coordonnées
    /// de la fenêtre).
    /// </summary>
    public static void DrawInterface(Content content, Base renderer, int x, int bottom, float scale = 1f)
    {
        var font = Core.Graphics.ActionMsgFont;
        var nameLine = NameLine(content);
        var nameSize = renderer.MeasureText(font, Size(NameSize, scale), nameLine);
        // The box's bottom edge sits exactly on bottom, and it is centered on x by half the
        // measured name width.
        var box = new Rectangle(
            x - nameSize.X / 2 - Padding(PaddingX, scale),
            bottom - nameSize.Y - 2 * Padding(PaddingY, scale),
            nameSize.X + 2 * Padding(PaddingX, scale),
            nameSize.Y + 2 * Padding(PaddingY, scale)
        );

        // top tracks the highest edge drawn so far, so the title can be stacked above the subtitle
        // when there is one.
        var top = box.Y;
        if (!string.IsNullOrWhiteSpace(content.Subtitle))
        {
            var subtitle = renderer.MeasureText(font, Size(SmallSize, scale), content.Subtitle);
            // Only the Y of box changes, not its height, so the box keeps the name's size while
            // moving up by the subtitle's height.
            box = box with { Y = box.Y - subtitle.Y };
            top = box.Y;
            Write(renderer, font, Size(SmallSize, scale), content.Subtitle, x - subtitle.X / 2, box.Bottom - subtitle.Y, content.SubtitleColor ?? Color.White);
        }

        if (content.Ornament is { } ornament)
        {
            DrawOrnament(renderer, ornament, new Rectangle(box.X, box.Y, box.Width, nameSize.Y + 2 * Padding(PaddingY, scale)), scale);
        }
        else
        {
            // Without an ornament, a black rectangle at alpha 140 sits behind the name.
            renderer.DrawColor = new Color(140, 0, 0, 0);
            renderer.DrawFilledRect(new Rectangle(box.X, box.Y, box.Width, nameSize.Y + 2 * Padding(PaddingY, scale)));
        }

        var nameX = x - nameSize.X / 2;
        var nameY = box.Y + Padding(PaddingY, scale);
        if (!string.IsNullOrWhiteSpace(content.Tag))
        {
            Write(renderer, font, Size(NameSize, scale), content.Tag, nameX, nameY, content.TagColor);
            // The name starts after the width of the tag plus a space, which matches the spacing
            // NameLine used when it measured and centered the line.
            var tagWidth = renderer.MeasureText(font, Size(NameSize, scale), content.Tag + " ").X;
            Write(renderer, font, Size(NameSize, scale), content.Name, nameX + tagWidth, nameY, content.NameColor);
        }
        else
        {
            Write(renderer, font, Size(NameSize, scale), content.Name, nameX, nameY, content.NameColor);
        }

        if (content.Title is { } title)
        {
            var titleSize = renderer.MeasureText(font, Size(SmallSize, scale), title.Name);
            // A title with no color of its own uses TitleDescriptor.DefaultColor.
            Write(renderer, font, Size(SmallSize, scale), title.Name, x - titleSize.X / 2, top - titleSize.Y, title.Color ?? TitleDescriptor.DefaultColor);
        }
    }

    /// <summary>
    /// La parure autour de la boîte du nom : sa lueur et son cadre derrière, ses pièces sur les côtés, au sommet
    /// et au socle. Une pièce sans image manque seule.
    /// </summary>
    private static void DrawOrnament(Base renderer, OrnamentDescriptor ornament, Rectangle box, float scale)
    {
        // This returns null when there is no content manager or no texture for that part, and the
        // calls below then skip that piece only.
        IGameTexture? Part(string part) =>
            Globals.ContentManager?.GetTexture(TextureType.Gui, OrnamentDescriptor.TextureName(ornament.Style, part));

        if (Part(OrnamentDescriptor.GlowPart) is { } glow)
        {
            // The glow spreads 8 scaled pixels past every edge of the box and is drawn first, so
            // the frame and pieces cover it.
            var spread = Padding(8, scale);
            renderer.DrawTexturedRect(glow, new Rectangle(box.X - spread, box.Y - spread, box.Width + 2 * spread, box.Height + 2 * spread), Color.White);
        }

        if (Part(OrnamentDescriptor.FramePart) is { } frame)
        {
            renderer.DrawTexturedRect(frame, box, Color.White);
        }
        else
        {
            // When there is no frame texture, a darker fill at alpha 160 stands in for it.
            renderer.DrawColor = new Color(160, 0, 0, 0);
            renderer.DrawFilledRect(box);
        }

        // Each anchor places a piece outside the box edge it touches: a left piece has anchor X 1
        // and so ends at the box's left edge, a top piece has anchor Y 1 and sits above the box.
        // The emblem is centered on the middle of the left edge.
        Piece(renderer, Part(OrnamentDescriptor.LeftPart), box.X, box.Y + box.Height / 2, 1f, 0.5f, scale);
        Piece(renderer, Part(OrnamentDescriptor.RightPart), box.X + box.Width, box.Y + box.Height / 2, 0f, 0.5f, scale);
        Piece(renderer, Part(OrnamentDescriptor.TopPart), box.X + box.Width / 2, box.Y, 0.5f, 1f, scale);
        Piece(renderer, Part(OrnamentDescriptor.BottomPart), box.X + box.Width / 2, box.Y + box.Height, 0.5f, 0f, scale);
        Piece(renderer, Part(OrnamentDescriptor.EmblemPart), box.X, box.Y + box.Height / 2, 0.5f, 0.5f, scale);
    }

    /// <summary>Une pièce à sa taille (mise à l'échelle), son ancre (<paramref name="anchorX"/>, <paramref name="anchorY"/>) sur le point donné.</summary>
    private static void Piece(Base renderer, IGameTexture? texture, int x, int y, float anchorX, float anchorY, float scale)
    {
        if (texture == null)
        {
            return;
        }

        var width = (int)MathF.Round(texture.Width * scale);
        var height = (int)MathF.Round(texture.Height * scale);
        // For example, a 20x30 texture at anchor (1, 0.5) on the point (100, 50) is drawn at (80,
        // 35), size 20x30.
        renderer.DrawTexturedRect(texture, new Rectangle(x - (int)(width * anchorX), y - (int)(height * anchorY), width, height), Color.White);
    }

    private static void Write(Base renderer, IFont? font, int size, string text, int x, int y, Color color)
    {
        // The shadow is black, offset one pixel down and right. Its alpha is capped at 200 and at
        // the text's own alpha, so faded text casts a faded shadow.
        renderer.DrawColor = new Color(Math.Min(color.A, (byte)200), 0, 0, 0);
        renderer.RenderText(font, size, new Point(x + 1, y + 1), text);
        renderer.DrawColor = color;
        renderer.RenderText(font, size, new Point(x, y), text);
    }

    /// <summary>
    /// The size is clamped to at least 1, so a very small scale cannot give a zero font size. For
    /// example, 8 × 0.05 rounds to 0 and becomes 1. Padding, by contrast, may round to 0.
    /// </summary>
    private static int Size(int size, float scale) => Math.Max(1, (int)MathF.Round(size * scale));

    private static int Padding(int padding, float scale) => (int)MathF.Round(padding * scale);
}
