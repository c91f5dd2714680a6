/*
 * Implements a menu panel that lists rows with an icon, a label, an optional info value and a key
 * chip. Callers pass rows to SetRows, then call Fit. Fit measures the text to pick a width,
 * records the top offset of each row in _tops and resizes the control. Render, hover and click
 * handling all read those cached offsets, so Fit must run again after the rows change. The static
 * helpers DrawPlate, DrawNotch and DrawKey take their position and size as arguments, and
 * DrawPlate shares one cached plate across every instance.
 */
using Intersect;
using Intersect.Client.Core.Controls;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.Gwen;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Input;
using Intersect.Client.Framework.Gwen.Skin.Texturing;
using Intersect.Client.Framework.Input;
using Intersect.Client.Interface.Game.EntityPanel;
using Intersect.Client.Localization;
using Renderer = Intersect.Client.Framework.Gwen.Renderer.Base;

namespace Intersect.Client.Interface.Game;

/// <summary>
/// Describes one row with init-only properties. Label defaults to empty; the other strings stay
/// null unless set, and null or empty means that part is not drawn.
/// </summary>
public sealed class DropdownRow
{
    public string Label { get; init; } = string.Empty;

    public string Icon { get; init; }

    public string Info { get; init; }

    /// <summary>
    /// Only read when Info is non-empty. Good and Refusal draw a coloured pill, Gold draws gold
    /// text, and any other value draws soft text.
    /// </summary>
    public DropdownInfoKind InfoKind { get; init; }

    /// <summary>
    /// Drawn as a chip at the right edge. The widest key in the list sets the width of the column
    /// reserved for every row.
    /// </summary>
    public string Key { get; init; }

    public bool HasNews { get; init; }

    public bool IsUnavailable { get; init; }

    /// <summary>
    /// RuleAbove adds RuleHeight and SeparatorAbove adds SeparatorHeight above the row. If both are
    /// set, both gaps are added.
    /// </summary>
    public bool RuleAbove { get; init; }

    public bool SeparatorAbove { get; init; }

    public bool IsDanger { get; init; }

    public bool TintIcon { get; init; }

    /// <summary>
    /// Runs on click after menus are closed. It is skipped when IsUnavailable is set.
    /// </summary>
    public Action Action { get; init; }
}

public sealed class DropdownPanel : Base
{
    public const int SideMargin = 10;

    /// <summary>
    /// The x where labels start, to the right of the icon box centred on IconCenter.
    /// </summary>
    private const int LabelLeft = 50;

    private const int IconCenter = 25;

    private const int RuleHeight = 9;

    private const int SeparatorHeight = 16;

    private const int BottomPadding = 8;

    private const int InfoGap = 16;

    private const int KeyGap = 8;

    private const int ChipHeight = 18;

    private const int PillPadding = 5;

    private const int LabelSize = 11;

    private const int InfoSize = 10;

    private const int KeySize = 9;

    private const int TitleSize = 9;

    internal static readonly Color Orange = new(255, 255, 122, 26);

    internal static readonly Color OrangeLight = new(255, 255, 172, 82);

    private static readonly Color Gold = new(255, 245, 190, 90);

    private static readonly Color LabelInk = new(255, 223, 229, 242);

    internal static readonly Color SoftInk = new(255, 176, 186, 206);

    private static readonly Color UnavailableInk = new(255, 150, 160, 182);

    internal static readonly Color RuleColor = new(255, 42, 51, 73);

    private static readonly Color GoodPill = new(255, 30, 90, 55);

    private static readonly Color GoodInk = new(255, 140, 230, 170);

    private static readonly Color RefusalPill = new(255, 90, 24, 30);

    private static readonly Color RefusalInk = new(255, 255, 120, 110);

    private static readonly Color FadedIcon = new(102, 255, 255, 255);

    private static readonly Color GlyphInk = new(255, 176, 184, 200);

    private static readonly Color FadedGlyph = new(110, 176, 184, 200);

    private static readonly Color DangerVeil = new(255, 232, 64, 64);

    private static readonly Color SeparatorColor = new(200, 62, 74, 104);

    private static readonly Color PlateShadow = new(120, 0, 0, 0);

    /// <summary>
    /// Shared by all panels and rebuilt only when the texture returned for the plate image is a
    /// different object.
    /// </summary>
    private static Bordered? _plate;

    private static IGameTexture _plateTexture;

    private readonly List<DropdownRow> _rows = [];

    /// <summary>
    /// The y offset of each row in local space, parallel to _rows. Fit fills it, and rendering and
    /// hit-testing read it.
    /// </summary>
    private readonly List<int> _tops = [];

    /// <summary>
    /// Width reserved at the right for key chips, including KeyGap. It is 0 when no row has a key
    /// or no renderer was available during Fit.
    /// </summary>
    private int _keyColumn;

    /// <summary>
    /// The first row starts at this offset. Fit adds no extra room for Title or for DrawHeader
    /// output.
    /// </summary>
    public int HeaderHeight { get; set; } = 6;

    public int RowHeight { get; set; } = 42;

    public int MinimumWidth { get; set; } = 240;

    //Constructor
    public DropdownPanel(Base parent, string name) : base(parent, name)
    {
        MouseInputEnabled = true;
    }

    public string Title { get; set; }

    public bool RowRules { get; set; }

    /// <summary>
    /// Returns a minimum width for custom header content. Fit only consults it when a renderer is
    /// available.
    /// </summary>
    public Func<Renderer, int> MeasureHeader { get; set; }

    public Action<Renderer, int> DrawHeader { get; set; }

    /// <summary>
    /// Replaces the rows but leaves _tops alone, so Fit must follow before the layout matches.
    /// </summary>
    public void SetRows(IEnumerable<DropdownRow> rows)
    {
        _rows.Clear();
        _rows.AddRange(rows);
    }

    /// <summary>
    /// Example with MinimumWidth 240, a key chip of 18 and a label measuring 60: _keyColumn is
    /// 18+8=26 and right is 50+60+26+10=146, so width stays 240. For two rows with the second
    /// marked RuleAbove, the tops are 6 and 6+42+9=57, and the height is 57+42+8=107.
    /// </summary>
    public Point Fit()
    {
        var width = MinimumWidth;
        _keyColumn = 0;
        // Without a skin the text cannot be measured. Width then stays at MinimumWidth, but the
        // row offsets are still computed.
        var renderer = SafeSkin?.Renderer;
        if (renderer is not null)
        {
            foreach (var row in _rows)
            {
                if (!string.IsNullOrEmpty(row.Key))
                {
                    _keyColumn = Math.Max(_keyColumn, KeyWidth(renderer, row.Key) + KeyGap);
                }
            }

            foreach (var row in _rows)
            {
                var right = LabelLeft + GalvoriaHud.Measure(renderer, GalvoriaHud.SmallFont, LabelSize, row.Label).X +
                            _keyColumn + SideMargin;
                if (!string.IsNullOrEmpty(row.Info))
                {
                    right += InfoGap + InfoWidth(renderer, row);
                }

                width = Math.Max(width, right);
            }

            if (!string.IsNullOrEmpty(Title))
            {
                // Adds a 12-pixel left inset and the side margin around the letter-spaced title.
                width = Math.Max(width,
                    12 + GalvoriaHud.SpacedWidth(renderer, GalvoriaHud.StrongFont, TitleSize, Title, 1) +
                    SideMargin);
            }

            if (MeasureHeader is not null)
            {
                width = Math.Max(width, MeasureHeader(renderer));
            }
        }

        _tops.Clear();
        var top = HeaderHeight;
        foreach (var row in _rows)
        {
            if (row.RuleAbove)
            {
                top += RuleHeight;
            }

            if (row.SeparatorAbove)
            {
                top += SeparatorHeight;
            }

            _tops.Add(top);
            top += RowHeight;
        }

        var size = new Point(width, top + BottomPadding);
        // Resizes only when the size differs, so repeated Fit calls with the same rows trigger no
        // layout change.
        if (Width != size.X || Height != size.Y)
        {
            SetSize(size.X, size.Y);
        }

        return size;
    }

    /// <summary>
    /// Returning false keeps automatic child sizing from overriding the size set by Fit.
    /// </summary>
    public override bool SizeToChildren(SizeToChildrenArgs args)
    {
        return false;
    }

    /// <summary>
    /// Uses the first binding with a real key, formatted with its modifier. It returns null when no
    /// controls are active, the control has no mapping, or every binding is Keys.None, and a null
    /// key draws no chip.
    /// </summary>
    public static string KeyOf(Control control)
    {
        if (Controls.ActiveControls?.TryGetMappingFor(control, out var mapping) == true)
        {
            var binding = mapping.Bindings.FirstOrDefault(binding => binding.Key != Keys.None);
            if (binding is not null)
            {
                return Strings.Keys.FormatKeyName(binding.Modifier, binding.Key);
            }
        }

        return null;
    }

    internal static void DrawPlate(Renderer renderer, int width, int height)
    {
        // Returns without drawing if the texture is missing or either size is non-positive.
        var plate = GalvoriaHud.Texture("galvoria_menu_plaque.png");
        if (plate is null || plate.Width <= 0 || plate.Height <= 0 || width <= 0 || height <= 0)
        {
            return;
        }

        if (_plate is null || !ReferenceEquals(_plateTexture, plate))
        {
            _plate = new Bordered(plate, 0, 0, plate.Width, plate.Height, new Margin(10, 16, 10, 16));
            _plateTexture = plate;
        }

        // The translucent shadow copy is drawn first, offset by (2,4), so the plate covers it. An
        // orange strip is then drawn across the top edge, inset by 7 on each side.
        _plate.Value.Draw(renderer, new Rectangle(2, 4, width, height), PlateShadow);
        _plate.Value.Draw(renderer, new Rectangle(0, 0, width, height), GalvoriaHud.White);
        GalvoriaHud.Draw(renderer, GalvoriaHud.Texture("galvoria_menu_filet.png"), 7, 0, width - 14, 2, Orange);
    }

    /// <summary>
    /// Centres the pointer texture on centerX and starts it at height-1, so it overlaps the bottom
    /// edge by one pixel.
    /// </summary>
    internal static void DrawNotch(Renderer renderer, int centerX, int height)
    {
        var texture = GalvoriaHud.Texture("galvoria_menu_pointe.png");
        if (texture is null || texture.Width <= 0)
        {
            return;
        }

        GalvoriaHud.Draw(renderer, texture, centerX - texture.Width / 2, height - 1, GalvoriaHud.White);
    }

    protected override void Render(Intersect.Client.Framework.Gwen.Skin.Base skin)
    {
        var renderer = skin.Renderer;
        var width = Width;
        // The title rule runs at y 26 from x 10 to width-10.
        if (!string.IsNullOrEmpty(Title))
        {
            var titleWidth = GalvoriaHud.SpacedWidth(renderer, GalvoriaHud.StrongFont, TitleSize, Title, 1);
            GalvoriaHud.TextSpaced(renderer, GalvoriaHud.StrongFont, TitleSize, Title, 12 + titleWidth, 2, 24, 1, Gold);
            DrawRule(renderer, 10, 26, width - 10);
        }

        DrawHeader?.Invoke(renderer, width);
        // Computed once per frame, so every row compares against the same index.
        var hovered = HoveredRow();
        // Both bounds are checked so a list changed without a new Fit never reads past _tops.
        for (var index = 0; index < _rows.Count && index < _tops.Count; index++)
        {
            var row = _rows[index];
            var top = _tops[index];
            if (row.RuleAbove)
            {
                // Centres the line in the gap above the row: with top 57 it lands at 57-9+4=52.
                DrawRule(renderer, LabelLeft, top - RuleHeight + RuleHeight / 2, width - SideMargin);
            }

            if (row.SeparatorAbove)
            {
                // Draws a one-pixel strip centred in the 16-pixel gap at top-8, spanning from
                // SideMargin+6 to width-SideMargin-6.
                GalvoriaHud.Draw(renderer, GalvoriaHud.Texture("galvoria_menu_filet.png"), SideMargin + 6, top - SeparatorHeight / 2,
                    width - SideMargin * 2 - 12, 1, SeparatorColor);
            }
            else if (RowRules && index > 0 && !row.RuleAbove)
            {
                DrawRule(renderer, LabelLeft, top, width - SideMargin);
            }

            DrawRow(renderer, row, top, width, index == hovered);
        }
    }

    protected override void OnMouseClicked(MouseButton mouseButton, Point mousePosition, bool userAction = true)
    {
        base.OnMouseClicked(mouseButton, mousePosition, userAction);
        // Only the local y is used, so a click anywhere across a row's vertical band selects it.
        // Clicks in the header, gaps or bottom padding give -1 and are ignored.
        var index = RowAt((int)CanvasPosToLocal(mousePosition).Y);
        if (index < 0 || index >= _rows.Count)
        {
            return;
        }

        var row = _rows[index];
        // Clicking an unavailable row leaves the menu open and runs nothing.
        if (row.IsUnavailable)
        {
            return;
        }

        Canvas?.CloseMenus();
        row.Action?.Invoke();
    }

    private int HoveredRow()
    {
        if (!IsHovered)
        {
            return -1;
        }

        return RowAt((int)CanvasPosToLocal(InputHandler.MousePosition).Y);
    }

    /// <summary>
    /// A linear scan over half-open bands [top, top+RowHeight). Gaps between rows belong to no row.
    /// </summary>
    private int RowAt(int y)
    {
        for (var index = 0; index < _tops.Count; index++)
        {
            if (y >= _tops[index] && y < _tops[index] + RowHeight)
            {
                return index;
            }
        }

        return -1;
    }

    private void DrawRow(Renderer renderer, DropdownRow row, int top, int width, bool hovered)
    {
        // Unavailable rows never show the hover look, even under the pointer.
        hovered &= !row.IsUnavailable;
        var middle = top + RowHeight / 2;
        if (hovered)
        {
            var tint = row.IsDanger ? DangerVeil : Orange;
            // The tinted veil is inset by one pixel top and bottom, and a 3-pixel accent bar is
            // drawn on the left edge, inset by 4.
            GalvoriaHud.Draw(renderer, GalvoriaHud.Texture("galvoria_menu_survol.png"), 0, top + 1, width, RowHeight - 2, tint);
            renderer.DrawColor = tint;
            renderer.DrawFilledRect(new Rectangle(0, top + 4, 3, RowHeight - 8));
        }

        GalvoriaHud.Draw(renderer, GalvoriaHud.Texture(hovered ? "galvoria_menu_case_survol.png" : "galvoria_menu_case.png"), SideMargin,
            middle - 15, GalvoriaHud.White);
        if (!string.IsNullOrEmpty(row.Icon))
        {
            var icon = GalvoriaHud.Texture(row.Icon);
            if (icon is { Width: > 0, Height: > 0 })
            {
                // For tinted icons the precedence is unavailable, then danger, then hovered, then
                // plain glyph ink. Untinted icons are drawn white, or faded when unavailable.
                GalvoriaHud.Draw(renderer, icon, IconCenter - icon.Width / 2, middle - icon.Height / 2,
                    row.TintIcon ? (row.IsUnavailable ? FadedGlyph : row.IsDanger ? RefusalInk : hovered ? OrangeLight : GlyphInk) : row.IsUnavailable ? FadedIcon : GalvoriaHud.White);
            }
        }

        if (row.HasNews)
        {
            GalvoriaHud.Draw(renderer, GalvoriaHud.Texture("galvoria_menu_point.png"), IconCenter + 8, middle - 19, GalvoriaHud.White);
        }

        // Same precedence as the icon tint: unavailable, then danger, then hovered, then normal.
        var labelInk = row.IsUnavailable ? UnavailableInk : row.IsDanger ? RefusalInk : hovered ? OrangeLight : LabelInk;
        GalvoriaHud.TextLeft(renderer, GalvoriaHud.SmallFont, LabelSize, row.Label, LabelLeft, top, RowHeight, labelInk);

        var right = width - SideMargin;
        if (!string.IsNullOrEmpty(row.Key))
        {
            DrawKey(renderer, row.Key, right, middle);
        }

        // The whole key column is subtracted even for rows without a key, so info values line up
        // across rows.
        right -= _keyColumn;
        if (string.IsNullOrEmpty(row.Info))
        {
            return;
        }

        switch (row.InfoKind)
        {
            case DropdownInfoKind.Good:
                DrawPill(renderer, row.Info, right, middle, GoodPill, GoodInk);
                break;
            case DropdownInfoKind.Refusal:
                DrawPill(renderer, row.Info, right, middle, RefusalPill, RefusalInk);
                break;
            case DropdownInfoKind.Gold:
                GalvoriaHud.TextRight(renderer, GalvoriaHud.SmallFont, InfoSize, row.Info, right, top, RowHeight, Gold);
                break;
            default:
                GalvoriaHud.TextRight(renderer, GalvoriaHud.SmallFont, InfoSize, row.Info, right, top, RowHeight, SoftInk);
                break;
        }
    }

    /// <summary>
    /// Draws a one-pixel horizontal line and does nothing when the span is empty or reversed.
    /// </summary>
    private static void DrawRule(Renderer renderer, int left, int y, int right)
    {
        if (right <= left)
        {
            return;
        }

        renderer.DrawColor = RuleColor;
        renderer.DrawFilledRect(new Rectangle(left, y, right - left, 1));
    }

    /// <summary>
    /// Falls back to SmallFont when StrongFont is null.
    /// </summary>
    private static IFont KeyFont => GalvoriaHud.StrongFont ?? GalvoriaHud.SmallFont;

    /// <summary>
    /// Keeps chips at least square: a key measuring 5 gives max(18, 15) = 18.
    /// </summary>
    private static int KeyWidth(Renderer renderer, string key)
    {
        return Math.Max(ChipHeight, GalvoriaHud.Measure(renderer, KeyFont, KeySize, key).X + 10);
    }

    /// <summary>
    /// Matches the width DrawPill uses for pill kinds, so Fit reserves exactly what is drawn. Other
    /// kinds use the bare text width.
    /// </summary>
    private static int InfoWidth(Renderer renderer, DropdownRow row)
    {
        var text = GalvoriaHud.Measure(renderer, GalvoriaHud.SmallFont, InfoSize, row.Info).X;
        return row.InfoKind is DropdownInfoKind.Good or DropdownInfoKind.Refusal
            ? Math.Max(ChipHeight, text + PillPadding * 2)
            : text;
    }

    /// <summary>
    /// Right-aligns the chip at right and centres it vertically on middle. It returns the chip
    /// width.
    /// </summary>
    internal static int DrawKey(Renderer renderer, string key, int right, int middle)
    {
        var width = KeyWidth(renderer, key);
        var x = right - width;
        var y = middle - ChipHeight / 2;
        DrawThreeSlice(renderer, GalvoriaHud.Texture("galvoria_menu_touche.png"), x, y, width, ChipHeight, 8, GalvoriaHud.White);
        GalvoriaHud.TextCenter(renderer, KeyFont, KeySize, key, x, y, width, ChipHeight, SoftInk);
        return width;
    }

    private static void DrawPill(Renderer renderer, string text, int right, int middle, Color fill, Color ink)
    {
        var width = Math.Max(ChipHeight, GalvoriaHud.Measure(renderer, GalvoriaHud.SmallFont, InfoSize, text).X + PillPadding * 2);
        var x = right - width;
        var y = middle - ChipHeight / 2;
        DrawThreeSlice(renderer, GalvoriaHud.Texture("galvoria_menu_pastille.png"), x, y, width, ChipHeight, 9, fill);
        GalvoriaHud.TextCenter(renderer, GalvoriaHud.SmallFont, InfoSize, text, x, y, width, ChipHeight, ink);
    }

    /// <summary>
    /// Stretches only the middle of the texture. With cap 8 on a texture 32 wide, ratio is 0.25:
    /// the left and right quarters are drawn at 8 pixels each and the centre half fills the rest.
    /// The width is raised to at least two caps so the end pieces never overlap.
    /// </summary>
    private static void DrawThreeSlice(
        Renderer renderer,
        IGameTexture? texture,
        int x,
        int y,
        int width,
        int height,
        int cap,
        Color color
    )
    {
        if (texture is null || texture.Width <= 0)
        {
            return;
        }

        width = Math.Max(width, cap * 2);
        var ratio = cap / (float)texture.Width;
        GalvoriaHud.Draw(renderer, texture, x, y, cap, height, color, 0, 0, ratio, 1);
        GalvoriaHud.Draw(renderer, texture, x + cap, y, width - cap * 2, height, color, ratio, 0, 1 - ratio, 1);
        GalvoriaHud.Draw(renderer, texture, x + width - cap, y, cap, height, color, 1 - ratio, 0, 1, 1);
    }
}
