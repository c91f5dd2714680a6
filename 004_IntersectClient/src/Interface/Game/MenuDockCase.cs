using Intersect.Client.Framework.Gwen;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Renderer;
using Intersect.Client.Framework.Gwen.Skin;
using Intersect.Client.Interface.Game.EntityPanel;
using Base = Intersect.Client.Framework.Gwen.Control.Base;

namespace Intersect.Client.Interface.Game;

/// <summary>
/// One slot of the menu dock: an ingame plate, a per-menu icon, the shortcut key, the open state,
/// and an optional notification badge.
/// </summary>
public sealed class MenuDockCase : Base
{
    public const int Side = 50;

    /// <summary>
    /// The case height, from the plate's resting top down to the bottom of the state strip.
    /// </summary>
    public const int Height = 59;

    private const int KeyLine = 11;
    private const int Lift = 3;
    private const int StateGap = 3;
    private const int StateHeight = 3;
    private const int IconSide = 33;
    private const int KeySize = 9;
    private const int BadgeSize = 13;

    private float _lift;

    public string Label
    {
        get;
        set;
    } = string.Empty;

    public string Key
    {
        get;
        set;
    } = string.Empty;

    /// <summary>
    /// The per-menu icon: a <c>dock_{icon}.png</c> texture is drawn inked; without it the like-named
    /// HUD icon is drawn as it is, and without that the case falls back to the three-bar glyph.
    /// </summary>
    public string Icon
    {
        get;
        init;
    } = string.Empty;

    /// <summary>
    /// The dock-only opacity override, covering plate, edges, icon, key text, and badge.
    /// </summary>
    public float DockAlpha
    {
        get;
        set;
    } = 1;

    public MenuDockCase(Base parent, string name) : base(parent, name)
    {
        MouseInputEnabled = true;
        SetSize(Side, Height);
    }

    /// <summary>
    /// The menu is currently open — the plate and key take the open colors and the state strip lights.
    /// </summary>
    public bool IsOpen { get; set; }

    /// <summary>
    /// The tab this entry stands for is unavailable: it keeps its place but neither lifts nor takes clicks.
    /// </summary>
    public bool IsDimmed { get; set; }

    /// <summary>
    /// The notification count: positive numbers cap at 9+, negative is the pulsing "new" dot, zero hides it.
    /// </summary>
    public int Badge { get; set; }

    /// <summary>
    /// Green badge when set, red otherwise.
    /// </summary>
    public bool BadgeIsGood { get; set; }

    public Action Action { get; init; }

    /// <summary>
    /// The plate's resting top edge, which stays put while the case lifts.
    /// </summary>
    public int PlateTop => Y + 3;

    public void Advance(float seconds)
    {
        var lifted = IsHovered && !IsDimmed ? Lift : 0;
        // Exponential smoothing that holds up at any frame rate: at 60 fps, blend = 1 - e^(-0.3) ≈
        // 0.26, so about a quarter of the remaining distance is covered each frame.
        var blend = 1 - MathF.Exp(-seconds * 18);
        _lift += (lifted - _lift) * blend;
    }

    protected override void Render(Framework.Gwen.Skin.Base skin)
    {
        var renderer = skin.Renderer;
        var hovered = IsHovered && !IsDimmed;
        // The plate rests at y = Lift (3) and rises toward 0 as _lift approaches Lift, so hovering
        // moves it up by at most 3px without leaving the case bounds.
        var top = Lift - (int)MathF.Round(_lift);

        // The plate is a square of Side, drawn at the current lifted top.
        var body = new Intersect.Client.Framework.GenericClasses.Rectangle(0, top, Side, Side);
        var plate = IsOpen ? PlateOpen : hovered ? PlateHover : Plate;
        Fill(renderer, body, plate);
        // The darker lower half starts 25px below the plate top and stays inside the 1px edge.
        Fill(renderer, new Intersect.Client.Framework.GenericClasses.Rectangle(1, top + 25, Side - 2, Side - 26), GalvoriaHud.WithAlpha(PlateBottom, 0.45f));
        Outline(renderer, body, IsOpen ? EdgeOpen : hovered ? EdgeHover : Edge);
        Fill(renderer, new Intersect.Client.Framework.GenericClasses.Rectangle(1, top + 1, Side - 2, 1), Shine);

        DrawIcon(renderer, top, hovered);

        if (!string.IsNullOrEmpty(Key))
        {
            var ink = IsOpen ? OrangeLight : hovered ? KeyInkHover : KeyInk;
            // The key baseline box ends 2px above the plate bottom: top + 50 - 11 - 2 = top + 37.
            GalvoriaHud.TextCenter(
                renderer,
                GalvoriaHud.SmallFont,
                KeySize,
                Key,
                0,
                top + Side - KeyLine - 2,
                Side,
                KeyLine,
                A(ink),
                shadow: false
            );
        }

        // The state strip always occupies its line at the bottom; the open case just lights it.
        Fill(renderer, new Intersect.Client.Framework.GenericClasses.Rectangle(0, Height - StateHeight, Side, StateHeight), IsOpen ? Orange : StateOff);

        DrawBadge(renderer, top);
    }

    private void DrawIcon(Framework.Gwen.Renderer.Base renderer, int top, bool hovered)
    {
        // The ingame plate icon: dock_<icon> if present, else the matching HUD glyph (state + plain), drawn as is.
        var dockIcon = GalvoriaHud.Texture($"dock_{Icon}.png");
        // Only dock_ textures are tinted with the state inks below. HUD fallbacks already carry
        // their state in the file name, so they are drawn white.
        var authored = dockIcon is not null && dockIcon.Width > 0 && dockIcon.Height > 0;
        if (!authored)
        {
            var state = IsOpen ? "_down" : hovered ? "_hover" : string.Empty;
            dockIcon = GalvoriaHud.Texture($"hud_{Icon}{state}.png") ?? GalvoriaHud.Texture($"hud_{Icon}.png");
        }

        // A texture with a zero width or height counts as missing, as does null, and the three-bar
        // glyph is drawn instead.
        if (dockIcon is null || dockIcon.Width <= 0 || dockIcon.Height <= 0)
        {
            DrawBars(renderer, top, hovered);
            return;
        }

        // Evaluates to 33, which centers the icon at x = (50 - 33) / 2 = 8.
        var size = Math.Min(IconSide, 37);
        var x = (Side - size) / 2;
        var iconTop = top + 3;
        var ink = authored
            ? IsOpen ? OrangeLight : hovered ? IconInkHover : IconInk
            : GalvoriaHud.White;
        GalvoriaHud.Draw(renderer, dockIcon, x, iconTop, size, size, A(ink));
    }

    private void DrawBars(Framework.Gwen.Renderer.Base renderer, int top, bool hovered)
    {
        var ink = IsOpen ? OrangeLight : hovered ? IconInkHover : IconInk;
        // 20px bars, three 2px lines on a 5px grid, centered on the icon's midline.
        const int barWidth = 20;
        var barX = (Side - barWidth) / 2;
        // The bars start at top + 13 and their rows begin at 13, 18 and 23. The block spans rows
        // 13 to 24, centered on row 19.
        var barTop = top + 19 - 6;
        for (var i = 0; i < 3; i++)
        {
            Fill(renderer, new Intersect.Client.Framework.GenericClasses.Rectangle(barX, barTop + i * 5, barWidth, 2), ink);
        }
    }

    private void DrawBadge(Framework.Gwen.Renderer.Base renderer, int top)
    {
        if (Badge == 0)
        {
            return;
        }

        if (Badge < 0)
        {
            // The brightness factor swings between 0.44 and 1.0 with a period of 2π·260 ≈ 1634 ms.
            // It uses global time, so every dot pulses in step.
            var pulse = 0.72f + 0.28f * MathF.Sin(Intersect.Framework.Core.Timing.Global.Milliseconds / 260f);
            var pulseRect = new Intersect.Client.Framework.GenericClasses.Rectangle(Side - 10, top + 3, 7, 7);
            Fill(renderer, pulseRect, Tint(Orange, pulse));
            Outline(renderer, pulseRect, new Intersect.Color(255, 7, 10, 18));
            return;
        }

        var ring = BadgeIsGood ? Green : Red;
        // Counts of 10 and above all show "9+".
        var text = Badge > 9 ? "9+" : Badge.ToString();
        // At least BadgeSize (13) wide, and it widens to fit the text plus 7px of padding.
        var width = Math.Max(BadgeSize, GalvoriaHud.Measure(renderer, GalvoriaHud.SmallFont, 9, text).X + 7);
        // Right-aligned 2px inside the case edge, following the lifted top.
        var rect = new Intersect.Client.Framework.GenericClasses.Rectangle(Side - width - 2, top + 2, width, BadgeSize);
        Fill(renderer, rect, BadgeIsGood ? BadgeGoodFill : BadgeBadFill);
        Outline(renderer, rect, ring);
        GalvoriaHud.TextCenter(renderer, GalvoriaHud.SmallFont, 9, text, rect.X, rect.Y - 1, rect.Width, rect.Height, A(ring), shadow: false);
    }

    protected override void OnMouseClicked(Framework.Input.MouseButton mouseButton, Intersect.Point mousePosition, bool userAction = true)
    {
        // The base handler runs first, so base click handling still happens for right clicks and
        // for dimmed cases.
        base.OnMouseClicked(mouseButton, mousePosition, userAction);

        if (mouseButton != Framework.Input.MouseButton.Left || IsDimmed)
        {
            return;
        }

        // Action is optional, and with no Action set a left click does nothing extra.
        Action?.Invoke();
    }

    /// <summary>
    /// Every fill and outline passes through here, so DockAlpha reaches all dock drawing.
    /// </summary>
    private Color A(Color color) => GalvoriaHud.WithAlpha(color, DockAlpha);

    /// <summary>
    /// The alpha is kept and only R, G and B are scaled. The arguments run in (A, R, G, B) order,
    /// like the color constructors below.
    /// </summary>
    private static Color Tint(Color color, float value)
        => new((int)color.A, (int)(color.R * value), (int)(color.G * value), (int)(color.B * value));

    private void Fill(Framework.Gwen.Renderer.Base renderer, Intersect.Client.Framework.GenericClasses.Rectangle rectangle, Color color)
    {
        renderer.DrawColor = A(color);
        renderer.DrawFilledRect(rectangle);
    }

    private void Outline(Framework.Gwen.Renderer.Base renderer, Intersect.Client.Framework.GenericClasses.Rectangle rectangle, Color color)
    {
        renderer.DrawColor = A(color);
        // The side edges are shortened by 2px so that corners are not drawn twice, which would
        // show with translucent colors. This needs a rectangle at least 2px tall.
        renderer.DrawFilledRect(new Intersect.Client.Framework.GenericClasses.Rectangle(rectangle.X, rectangle.Y, rectangle.Width, 1));
        renderer.DrawFilledRect(new Intersect.Client.Framework.GenericClasses.Rectangle(rectangle.X, rectangle.Bottom - 1, rectangle.Width, 1));
        renderer.DrawFilledRect(new Intersect.Client.Framework.GenericClasses.Rectangle(rectangle.X, rectangle.Y + 1, 1, rectangle.Height - 2));
        renderer.DrawFilledRect(new Intersect.Client.Framework.GenericClasses.Rectangle(rectangle.Right - 1, rectangle.Y + 1, 1, rectangle.Height - 2));
    }

    private static readonly Color Plate = new(255, 23, 31, 49);
    private static readonly Color PlateBottom = new(255, 17, 23, 37);
    private static readonly Color PlateHover = new(255, 30, 40, 62);
    private static readonly Color PlateOpen = new(255, 38, 50, 78);
    private static readonly Color Edge = new(255, 50, 64, 95);
    private static readonly Color EdgeHover = new(255, 51, 65, 95);
    private static readonly Color EdgeOpen = new(255, 74, 90, 128);
    private static readonly Color Shine = new(60, 255, 255, 255);
    private static readonly Color Orange = new(255, 255, 122, 26);
    private static readonly Color StateOff = new(255, 26, 33, 51);
    private static readonly Color OrangeLight = new(255, 255, 172, 82);
    private static readonly Color IconInk = new(255, 198, 208, 228);
    private static readonly Color IconInkHover = new(255, 238, 242, 250);
    private static readonly Color KeyInk = new(255, 95, 106, 130);
    private static readonly Color KeyInkHover = new(255, 143, 155, 180);
    private static readonly Color BadgeGoodFill = new(255, 14, 42, 28);
    private static readonly Color BadgeBadFill = new(255, 50, 15, 21);
    private static readonly Color Red = new(255, 255, 110, 124);
    private static readonly Color Green = new(255, 126, 226, 168);
}
