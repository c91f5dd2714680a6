using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Gwen;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Input;
using Intersect.Client.Framework.Gwen.Skin.Texturing;
using Intersect.Client.Interface.Game.EntityPanel;

using Base = Intersect.Client.Framework.Gwen.Control.Base;
using Renderer = Intersect.Client.Framework.Gwen.Renderer.Base;

namespace Intersect.Client.Interface.Shared;

/// <summary>
/// The options window's shared drawing: the same fonts and artwork the gameplay panels use,
/// without their fixed geometry — the window and its rows choose their own sizes.
/// </summary>
internal static class OptionsStyle
{
    // Text sizes for the window's labels, help lines and caps.

    public const int LabelSize = 11;
    public const int HelpSize = 10;
    public const int CapsSize = 9;

    public static IFont? Body => GalvoriaHud.SmallFont;

    public static IFont? Strong => GalvoriaHud.StrongFont;

    public static IGameTexture? Texture(string name) => GalvoriaHud.Texture(name);

    public static void Draw(Renderer renderer, string name, int x, int y, Color color)
    {
        GalvoriaHud.Draw(renderer, Texture(name), x, y, color);
    }

    /// <summary>
    /// Stretches an artwork's corners and sides instead of scaling the whole of it: the
    /// chip, the segmented toggle's plate and the selected segment cannot shrink without
    /// their edges turning into a lump of colour.
    /// </summary>
    public static void NinePatch(Renderer renderer, string name, int x, int y, int width, int height, int margin, Color color)
    {
        var texture = Texture(name);
        // Missing textures and empty rectangles draw nothing rather than fail.
        if (texture is null || texture.Width <= 0 || texture.Height <= 0 || width <= 0 || height <= 0)
        {
            return;
        }

        // Cached by both name and margin, because the same artwork drawn with different margins
        // needs its own patch.
        var key = $"{name}|{margin}";
        if (!NinePatches.TryGetValue(key, out var bordered))
        {
            bordered = new Bordered(texture, 0, 0, texture.Width, texture.Height, new Margin(margin));
            NinePatches[key] = bordered;
        }
        bordered.Draw(renderer, new Rectangle(x, y, width, height), color);
    }

    /// <summary>
    /// Tracked caps in the body face, at the caps size.
    /// </summary>
    public static void Caps(Renderer renderer, string text, int x, int y, int height, Color color)
    {
        var width = GalvoriaHud.SpacedWidth(renderer, Body, CapsSize, text, 2);
        // TextSpaced aligns the text's right edge on the point it is given, so x plus the text's
        // width starts the caps at x.
        GalvoriaHud.TextSpaced(renderer, Body, CapsSize, text, x + width, y, height, 2, color);
    }

    /// <summary>The tracked caps' width, for a label placed by its word's middle.</summary>
    public static int CapsWidth(Renderer renderer, string text) => GalvoriaHud.SpacedWidth(renderer, Body, CapsSize, text, 2);

    /// <summary>
    /// A section's mark: a caps label followed by a dark filet that runs from the label's end
    /// to the given width.
    /// </summary>
    public static void Section(Renderer renderer, string text, int x, int y, int width)
    {
        Caps(renderer, text, x, y + 4, 18, Soft);

        // The filet starts HelpSize (10) pixels past the label and is clamped to zero when the
        // label already fills the width.
        var lineLeft = x + CapsWidth(renderer, text) + HelpSize;
        GalvoriaHud.Draw(renderer, Texture("galvoria_option_filet.png"), lineLeft, y + 13,
            Math.Max(0, x + width - lineLeft), 1, SectionLine, 0f, 0f, 1f, 1f);
    }

    /// <summary>The hover veil over a row, with an orange mark at its left.</summary>
    public static void Veil(Renderer renderer, int x, int y, int width, int height)
    {
        GalvoriaHud.Draw(renderer, Texture("galvoria_menu_survol.png"), x + 1, y + 1, width - 2, height - 2, Orange, 0f, 0f, 1f, 1f);
        renderer.DrawColor = Orange;
        // The orange mark stops 5 pixels from each edge; rows shorter than 10 get none.
        renderer.DrawFilledRect(new Rectangle(x + 1, y + 5, 3, Math.Max(0, height - 10)));
    }

    /// <summary>The line under a row.</summary>
    public static void Rule(Renderer renderer, int x, int y, int width)
    {
        if (width <= 0)
        {
            return;
        }

        renderer.DrawColor = RuleColor;
        renderer.DrawFilledRect(new Rectangle(x, y, width, 1));
    }

    /// <summary>Whether the cursor is on the control or any of its children.</summary>
    public static bool IsHoveredWithin(Base control)
    {
        // Walks up from the hovered control, so any descendant of the control counts.
        for (Base? current = InputHandler.HoveredControl; current is not null; current = current.Parent)
        {
            if (ReferenceEquals(current, control))
            {
                return true;
            }
        }

        return false;
    }

    // #F2F2F2 for selected text, #DFE5F2 for labels.
    public static readonly Color White = new(255, 242, 242, 242);
    public static readonly Color Label = new(255, 223, 229, 242);

    // #B0BACE.
    public static readonly Color Soft = new(255, 176, 186, 206);

    // #96A0B6.
    public static readonly Color Dim = new(255, 150, 160, 182);

    /// <summary>
    /// The options glyph colour (#B0B8C8).
    /// </summary>
    public static readonly Color Glyph = new(255, 176, 184, 200);

    /// <summary>
    /// Alpha comes first in these colours: RuleColor's 80 is a faint version of SectionLine, and
    /// NoticeVeil is a translucent Orange.
    /// </summary>
    public static readonly Color Orange = new(255, 255, 122, 26);
    public static readonly Color OrangeLight = new(255, 255, 172, 82);
    public static readonly Color GoldLight = new(255, 255, 226, 150);
    public static readonly Color Night = new(255, 11, 14, 23);
    public static readonly Color RuleColor = new(80, 62, 74, 104);
    public static readonly Color SectionLine = new(255, 62, 74, 104);
    public static readonly Color NoticeVeil = new(160, 255, 122, 26);

    private static readonly Dictionary<string, Bordered> NinePatches = [];
}
