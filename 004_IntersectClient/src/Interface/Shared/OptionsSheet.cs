/*
 * Lays out and draws a list of OptionRow settings, and turns clicks on them into immediate calls
 * to each row's setters. SetRows stacks the rows top to bottom, stores each row's Top and whether
 * a rule goes under it, sizes the sheet, then positions any row widgets. Think, Render and
 * OnMouseClicked all work from those stored Tops. Think records the row under the cursor, Render
 * draws each row by its Kind from its getters, and clicks call its setters or KeyPicked. Drawing
 * and hit-testing share the geometry constants below, so a change to one side must be matched on
 * the other.
 */
using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.Input;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Gwen;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Input;
using Intersect.Client.Framework.Gwen.Skin.Texturing;
using Intersect.Client.Interface.Game.EntityPanel;

using Base = Intersect.Client.Framework.Gwen.Control.Base;
using Renderer = Intersect.Client.Framework.Gwen.Renderer.Base;
using Skin = Intersect.Client.Framework.Gwen.Skin.Base;

namespace Intersect.Client.Interface.Shared;

/// <summary>
/// The right pane of the Galvoria options window: rows drawn directly, with no panel of their own.
/// Sections are a caps label followed by a dark filet that runs to the right edge
/// (<c>galvoria_option_filet.png</c>), rows are plain text with their grey help line under the
/// label, and a cursor passing over a row paints it with an orange veil
/// (<c>galvoria_menu_survol.png</c>).
///
/// Choosing a value, flipping a switch and picking a key chip apply on the click itself: each row
/// confirms its own change as it happens. Rows whose change costs more carry a marker beside
/// their label.
///
/// Sliders keep their own widget for dragging; the sheet draws the track, the fill up to the
/// value, a notch for each value that exists, and the figure at the right edge.
/// </summary>
internal sealed class OptionsSheet : Base
{
    /// <summary>
    /// Inset on both sides; every widget, switch and chip is measured leftward from Width -
    /// SideMargin.
    /// </summary>
    public const int SideMargin = 16;

    // The size of a key chip.
    public const int ChipWidth = 124;

    /// <summary>
    /// Also used as half the slider hit area's height, which makes that area 20 px tall.
    /// </summary>
    public const int ChipGap = 10;

    // How far each end's name stands from the right edge in a pair row.
    public const int PairNameFromRight = 118;

    /// <summary>
    /// With PairNameFromRight at 118, the two switch centres are 74 px apart. Each reacts within
    /// SegmentHeight (30 px) of its centre, giving zones right-148..right-88 and
    /// right-74..right-14, which never overlap.
    /// </summary>
    public const int PairBarFromRight = 44;
    private const int ToggleWidth = 42;
    private const int ToggleHeight = 22;
    private const int ChipHeight = 28;
    private const int SegmentHeight = 30;
    /// <summary>
    /// Height of the segments' line when a segments row puts its help below; clicks under it miss
    /// the segments.
    /// </summary>
    public const int SegmentsLine = 36;
    /// <summary>
    /// Slider fill and notches start half a knob in from the slider's left and travel Width -
    /// KnobSize.
    /// </summary>
    public const int KnobSize = 20;
    /// <summary>
    /// Column kept free at the right for a slider's figure; the slider widget ends ValueWidth + 12
    /// px before the right edge.
    /// </summary>
    public const int ValueWidth = 44;

    /// <summary>
    /// Replaced wholesale by SetRows; RowAt and Render rely on its order matching the stacked Tops.
    /// </summary>
    private readonly List<OptionRow> _rows = [];

    public OptionsSheet(Base parent, string name) : base(parent, name)
    {
        MouseInputEnabled = true;
    }

    public IReadOnlyList<OptionRow> Rows => _rows;

    /// <summary>
    /// Recomputed on every Think; null when the cursor is outside the sheet or over a heading.
    /// </summary>
    public OptionRow? HoveredRow { get; private set; }

    /// <summary>The pair row the cursor is on, or the last one it was on.</summary>
    public OptionRow? LastHoveredRow { get; private set; }

    /// <summary>How a keys row prints what a key is bound to, and whether it is bound at all.</summary>
    public Func<Control, int, (string Text, bool None)>? KeyLabel { get; set; }

    /// <summary>Whether that binding's chip is waiting on a key, to light it gold.</summary>
    public Func<Control, int, bool>? IsListening { get; set; }

    /// <summary>A binding's chip was picked. Its left chip is the primary, its right the secondary.</summary>
    public Action<Control, int>? KeyPicked { get; set; }

    /// <summary>
    /// Measures the rows and places their widgets at the row's own height. <paramref name="top"/>
    /// is where the first row starts.
    /// </summary>
    public void SetRows(IEnumerable<OptionRow> rows, int width, int top = 4)
    {
        // The incoming sequence is read once here, so later changes to it are not seen.
        _rows.Clear();
        _rows.AddRange(rows);

        // Example: top 4 with heights 36 and 52 gives Tops 4 and 40, y ends at 92, and the sheet
        // is sized to height 96.
        var y = top;
        for (var i = 0; i < _rows.Count; i++)
        {
            var row = _rows[i];
            row.Top = y;
            y += row.Height;

            var next = i + 1 < _rows.Count ? _rows[i + 1] : null;
            // A rule goes under every row that is not a heading and is followed by a row that is
            // not a section. The last row never gets one, nor does a row just before a section.
            row.RuleBelow = row.Kind is not (OptionRowKind.Section or OptionRowKind.PairHeader) &&
                            next != null &&
                            next.Kind is not OptionRowKind.Section;
        }

        HoveredRow = null;
        // Seeds it with the first Pair row, so it is already set before the cursor visits any
        // pair; it is null only when no row is a Pair.
        LastHoveredRow = _rows.FirstOrDefault(row => row.Kind == OptionRowKind.Pair);
        SetSize(width, y + 4);
        PlaceWidgets();
    }

    /// <summary>
    /// Gives the same height SetRows passes to SetSize (top, the sum of heights, 4 px bottom
    /// padding), so a container can be sized before the rows are set.
    /// </summary>
    public static int MeasureHeight(IEnumerable<OptionRow> rows, int top = 4) =>
        top + rows.Sum(row => row.Height) + 4;

    /// <summary>
    /// Keeps the base from resizing the sheet to its widgets; the size comes only from SetRows.
    /// </summary>
    public override bool SizeToChildren(SizeToChildrenArgs args) => false;

    public void PlaceWidgets()
    {
        var right = Width - SideMargin;
        foreach (var row in _rows)
        {
            var control = row.Widget;
            if (control is null)
            {
                continue;
            }

            // A row whose Unavailable returns a reason hides its widget. This is evaluated only
            // when PlaceWidgets runs, so the hidden state reflects the last call.
            var disabled = row.Unavailable?.Invoke() is not null;
            control.IsHidden = disabled;
            switch (row.Kind)
            {
                case OptionRowKind.Slider:
                    // The slider's widget is its hit area, taller than the bar that is drawn,
                    // and stays clear of the value's column at the far right.
                    control.SetSize(row.WidgetWidth, 2 * ChipGap);
                    // Example: right 484, WidgetWidth 200, Top 40, Height 36 gives x = 484 - 44 -
                    // 12 - 200 = 228 and y = 40 + 18 - 10 = 48, a 20 px band centred on 58.
                    control.SetPosition(right - ValueWidth - 12 - row.WidgetWidth, row.Top + row.Height / 2 - ChipGap);
                    break;

                default:
                    // Every other widget sits on the right edge, centred on the row.
                    control.SetSize(row.WidgetWidth, SegmentHeight);
                    // Example: a 36 px row puts the 30 px widget 3 px below its Top, flush with
                    // the right edge.
                    control.SetPosition(right - row.WidgetWidth, row.Top + (row.Height - SegmentHeight) / 2);
                    break;
            }
        }
    }

    public override void Think()
    {
        base.Think();

        // Cleared first so a row is not left hovered once the cursor leaves the sheet.
        HoveredRow = null;
        // IsHoveredWithin walks up from the hovered control, so a row still counts as hovered
        // while the cursor is on its own widget.
        if (!OptionsStyle.IsHoveredWithin(this))
        {
            return;
        }

        var local = CanvasPosToLocal(InputHandler.MousePosition);
        // RowAt skips headings, so HoveredRow is never a Section or PairHeader.
        HoveredRow = RowAt(local.Y);
        if (HoveredRow?.Kind == OptionRowKind.Pair)
        {
            // Moves only onto pair rows and keeps the last one when the cursor leaves.
            LastHoveredRow = HoveredRow;
        }
    }

    protected override void Render(Skin skin)
    {
        var renderer = skin.Renderer;
        var width = Width;
        var right = width - SideMargin;
        // Local cursor position, used below to light the single segment, chip or switch under it.
        var mouse = CanvasPosToLocal(InputHandler.MousePosition);

        foreach (var row in _rows)
        {
            switch (row.Kind)
            {
                case OptionRowKind.Section:
                    // Sections get no chrome, hover or rule; only their caps label and filet are
                    // drawn.
                    OptionsStyle.Section(renderer, row.Label, SideMargin, row.Top + 4, width - 2 * SideMargin);
                    break;

                case OptionRowKind.PairHeader:
                    // Each end's name centred over its own switch.
                    DrawCentered(renderer, row.Label, right - PairNameFromRight, row.Top, row.Height);
                    DrawCentered(renderer, row.Help ?? string.Empty, right - PairBarFromRight, row.Top, row.Height);
                    break;

                default:
                    // Unavailable is invoked again on every frame, so the greyed label and reason
                    // text follow it live, independently of PlaceWidgets.
                    var reason = row.Unavailable?.Invoke();
                    var disabled = reason is not null;
                    // An unavailable row never shows as hovered.
                    var hover = ReferenceEquals(row, HoveredRow) && !disabled;

                    DrawChrome(renderer, row, width, hover, reason);

                    // The widget's line: the label's, or the row's middle.
                    var y = HelpBelow(row) ? row.Top + 18 : row.Top + row.Height / 2;
                    switch (row.Kind)
                    {
                        case OptionRowKind.Toggle:
                            DrawToggle(renderer, right - ToggleWidth, y, row.Get?.Invoke() ?? false, hover, disabled);
                            break;

                        case OptionRowKind.Segments:
                            // int.MinValue as the cursor X fails every segment's range test, so no
                            // segment is hovered; it is also used when the cursor is under the
                            // segments line.
                            DrawSegments(renderer, row, right, y, hover && OnSegmentsLine(row, mouse.Y) ? mouse.X : int.MinValue);
                            break;

                        case OptionRowKind.Slider:
                            DrawSlider(renderer, row, right, y, disabled);
                            break;

                        case OptionRowKind.Keys:
                            // Same int.MinValue convention: no chip lights when the row is not
                            // hovered.
                            DrawKeys(renderer, row, right, y, hover ? mouse.X : int.MinValue);
                            break;

                        case OptionRowKind.Pair:
                            // Whichever switch the cursor is close to sideways is the one it hovers.
                            var hoverPrimary = hover && Math.Abs(mouse.X - (right - PairNameFromRight)) <= SegmentHeight;
                            var hoverSecondary = hover && Math.Abs(mouse.X - (right - PairBarFromRight)) <= SegmentHeight;
                            // x is the switch centre minus 21, half of ToggleWidth. The
                            // unavailable flag is always false here, so pair switches never use
                            // the greyed artwork.
                            DrawToggle(renderer, right - PairNameFromRight - 21, y, row.Get?.Invoke() ?? false, hoverPrimary, false);
                            DrawToggle(renderer, right - PairBarFromRight - 21, y, row.GetSecond?.Invoke() ?? false, hoverSecondary, false);
                            break;
                    }

                    // The rule under every row that is followed by another row.
                    if (row.RuleBelow)
                    {
                        // Drawn at the row's bottom, which is the next row's Top.
                        OptionsStyle.Rule(renderer, SideMargin, row.Top + row.Height, width - 2 * SideMargin);
                    }

                    break;
            }
        }
    }

    protected override void OnMouseClicked(MouseButton mouseButton, Point mousePosition, bool userAction = true)
    {
        // The base handler runs first; the row logic below runs after it.
        base.OnMouseClicked(mouseButton, mousePosition, userAction);

        var local = CanvasPosToLocal(mousePosition);
        var row = RowAt(local.Y);
        // A click on a heading or between rows gives no row, and a row with an unavailability
        // reason ignores clicks.
        if (row is null || row.Unavailable?.Invoke() is not null)
        {
            return;
        }

        var right = Width - SideMargin;
        switch (row.Kind)
        {
            case OptionRowKind.Toggle:
                // Comparing with != true means a missing getter counts as off, so the switch is
                // set to true.
                row.Set?.Invoke(row.Get?.Invoke() != true);
                break;

            case OptionRowKind.Segments:
                // When the help sits under the segments, a click in the help band selects nothing.
                var segment = OnSegmentsLine(row, local.Y) ? SegmentAt(row, right, local.X) : -1;
                if (segment >= 0)
                {
                    row.SetChoice?.Invoke(segment);
                }

                break;

            case OptionRowKind.Keys:
                // Chips mirror DrawKeys: with right 484, the primary spans 226..349 and the
                // secondary 360..483. The 10 px gap between them selects nothing, and slot 1 takes
                // any x from right - 124 onward.
                var primaryLeft = right - 2 * ChipWidth - ChipGap;
                var slot = local.X >= right - ChipWidth
                    ? 1
                    : local.X >= primaryLeft && local.X < right - ChipWidth - ChipGap ? 0 : -1;
                if (slot >= 0)
                {
                    KeyPicked?.Invoke(row.KeyControl, slot);
                }

                break;

            case OptionRowKind.Pair:
                // The two zones do not overlap, so at most one switch flips per click.
                if (Math.Abs(local.X - (right - PairNameFromRight)) <= SegmentHeight)
                {
                    row.Set?.Invoke(row.Get?.Invoke() != true);
                }
                else if (Math.Abs(local.X - (right - PairBarFromRight)) <= SegmentHeight)
                {
                    row.SetSecond?.Invoke(row.GetSecond?.Invoke() != true);
                }

                break;
        }
    }

    /// <summary>
    /// Rows do not overlap because SetRows stacks them, so at most one row matches; headings are
    /// never returned.
    /// </summary>
    private OptionRow? RowAt(int y) =>
        _rows.FirstOrDefault(
            row => row.Kind is not (OptionRowKind.Section or OptionRowKind.PairHeader) &&
                   y >= row.Top &&
                   y < row.Top + row.Height
        );

    /// <summary>Whether a segments row puts its help line under the segments rather than beside them.</summary>
    private static bool HelpBelow(OptionRow row) =>
        row.Kind == OptionRowKind.Segments && !string.IsNullOrEmpty(row.Help) && row.Height >= 52;

    /// <summary>
    /// When the help is not below, the whole row counts as the segments line.
    /// </summary>
    private static bool OnSegmentsLine(OptionRow row, int y) => !HelpBelow(row) || y < row.Top + SegmentsLine;

    private void DrawChrome(Renderer renderer, OptionRow row, int width, bool hovered, string? reason)
    {
        var top = row.Top;
        var height = row.Height;
        // Slider rows get neither the veil nor the orange label; the slider widget handles its own
        // interaction.
        var veiled = hovered && row.Kind != OptionRowKind.Slider;
        if (veiled)
        {
            OptionsStyle.Veil(renderer, 0, top, width, height);
        }

        var x = SideMargin;
        if (row.Dot is { } dot)
        {
            // The dot shifts the label 18 px right, and the marker below follows it.
            OptionsStyle.Draw(renderer, "galvoria_option_point.png", x + 2, top + height / 2 - 4, dot);
            x += 18;
        }

        // Priority: an unavailability reason greys the label, otherwise hover turns it orange.
        var color = reason is not null ? OptionsStyle.Dim : veiled ? OptionsStyle.OrangeLight : OptionsStyle.Label;
        // The reason, when present, replaces the help line in the same place.
        var help = reason ?? row.Help;
        int labelMiddle;
        if (HelpBelow(row))
        {
            // Label in the first 36 px, help starting at top + 33, and the segments drawn on the
            // label's line (top + 18).
            GalvoriaHud.TextLeft(renderer, OptionsStyle.Body, OptionsStyle.LabelSize, row.Label, x, top, SegmentsLine, color, false);
            GalvoriaHud.TextLeft(
                renderer, OptionsStyle.Body, OptionsStyle.HelpSize, help ?? string.Empty, x, top + SegmentsLine - 3, 18,
                OptionsStyle.Dim, false
            );
            labelMiddle = top + 18;
        }
        else if (!string.IsNullOrEmpty(help))
        {
            // Label in a 21 px band from top + 3, help from top + 22.
            GalvoriaHud.TextLeft(renderer, OptionsStyle.Body, OptionsStyle.LabelSize, row.Label, x, top + 3, 21, color, false);
            GalvoriaHud.TextLeft(renderer, OptionsStyle.Body, OptionsStyle.HelpSize, help, x, top + ToggleHeight, 18, OptionsStyle.Dim, false);
            labelMiddle = top + 13;
        }
        else
        {
            GalvoriaHud.TextLeft(renderer, OptionsStyle.Body, OptionsStyle.LabelSize, row.Label, x, top, height, color, false);
            labelMiddle = top + height / 2;
        }

        if (row.AppliesOnConfirm)
        {
            var labelWidth = GalvoriaHud.Measure(renderer, OptionsStyle.Body, OptionsStyle.LabelSize, row.Label).X;
            // The marker sits 8 px after the measured label and is centred on labelMiddle,
            // whichever of the three layouts was used.
            OptionsStyle.Draw(renderer, "galvoria_option_relance.png", x + labelWidth + 8, labelMiddle - 8, OptionsStyle.Glyph);
        }
    }

    private static void DrawToggle(Renderer renderer, int x, int middle, bool on, bool hovered, bool unavailable)
    {
        // Unavailable artwork overrides both the on state and hover.
        var artwork = unavailable
            ? "galvoria_option_bascule_eteint.png"
            : on
                ? hovered ? "galvoria_option_bascule_actif_survol.png" : "galvoria_option_bascule_actif.png"
                : hovered ? "galvoria_option_bascule_survol.png" : "galvoria_option_bascule.png";
        // Centred vertically on middle, with its left edge at x.
        OptionsStyle.Draw(renderer, artwork, x, middle - ToggleHeight / 2, GalvoriaHud.White);
    }

    /// <summary>
    /// Each segment is its text width plus 18, at least 34. Without a renderer the text is
    /// estimated at 7 px per character, so "Low" gives 21 + 18 = 39.
    /// </summary>
    private static int[] SegmentWidths(Renderer? renderer, OptionRow row) =>
        row.Choices
            .Select(
                choice => Math.Max(
                    34,
                    (renderer is null
                        ? choice.Length * 7
                        : GalvoriaHud.Measure(renderer, OptionsStyle.Body, OptionsStyle.HelpSize, choice).X) + 18
                )
            )
            .ToArray();

    private int SegmentAt(OptionRow row, int right, int x)
    {
        // With no skin the seven-pixel estimate is used for hit-testing instead of the measured
        // text.
        var widths = SegmentWidths(SafeSkin?.Renderer, row);
        // Mirrors DrawSegments: the plate starts at right - total - 6 and the first segment 3 px
        // inside it.
        var left = right - widths.Sum() - 6 + 3;
        for (var index = 0; index < widths.Length; index++)
        {
            if (x >= left && x < left + widths[index])
            {
                return index;
            }

            left += widths[index];
        }

        return -1;
    }

    private static void DrawSegments(Renderer renderer, OptionRow row, int right, int middle, int mouseX)
    {
        var widths = SegmentWidths(renderer, row);
        var total = widths.Sum();
        // The plate is 6 px wider than the segments, with 3 px padding each side. Widths 39 and 50
        // give total 89 and a plate starting at right - 95.
        var left = right - total - 6;
        var top = middle - SegmentHeight / 2;
        OptionsStyle.NinePatch(renderer, "galvoria_option_segments.png", left, top, total + 6, SegmentHeight, 8, GalvoriaHud.White);

        // A missing getter yields -1, so no segment is drawn as chosen.
        var chosen = row.GetChoice?.Invoke() ?? -1;
        var x = left + 3;
        for (var index = 0; index < widths.Length; index++)
        {
            var hovered = mouseX >= x && mouseX < x + widths[index];
            if (index == chosen)
            {
                OptionsStyle.NinePatch(renderer, "galvoria_option_segment_actif.png", x, top + 3, widths[index], 24, 8, GalvoriaHud.White);
            }
            else if (hovered)
            {
                OptionsStyle.NinePatch(renderer, "galvoria_option_segment_survol.png", x, top + 3, widths[index], 24, 8, GalvoriaHud.White);
            }
            else if (index > 0 && index != chosen + 1)
            {
                // A separator between two segments that are neither chosen.
                renderer.DrawColor = new Color(120, 62, 74, 104);
                // Separators are skipped before the first segment and right after the chosen one,
                // whose artwork already marks the edge.
                renderer.DrawFilledRect(new Rectangle(x, top + 9, 1, 12));
            }

            // Chosen wins over hover in the text colour, as it does for the artwork.
            var color = index == chosen ? OptionsStyle.GoldLight : hovered ? OptionsStyle.OrangeLight : OptionsStyle.Glyph;
            GalvoriaHud.TextCenter(
                renderer, OptionsStyle.Body, OptionsStyle.HelpSize, row.Choices[index], x, top, widths[index], SegmentHeight,
                color, false
            );
            x += widths[index];
        }
    }

    private static void DrawSlider(Renderer renderer, OptionRow row, int right, int middle, bool unavailable)
    {
        // Nothing is drawn for an unavailable row or a widget that is not a Slider, matching the
        // hidden widget.
        if (unavailable || row.Widget is not Slider slider)
        {
            return;
        }

        var left = slider.X;
        var width = slider.Width;
        var span = slider.Maximum - slider.Minimum;
        // Example: minimum 0, maximum 100, value 25 gives ratio 0.25; an empty or inverted span
        // gives 0.
        var ratio = span <= 0 ? 0 : Math.Clamp((slider.Value - slider.Minimum) / span, 0, 1);

        OptionsStyle.NinePatch(renderer, "galvoria_bar_track.png", left, middle - 5, width, 10, 5, GalvoriaHud.White);
        // Knob centre example: width 200, ratio 0.25 gives 10 + round(180 × 0.25) = 55, and the
        // fill is 59 px wide, never less than 10.
        var knob = KnobSize / 2 + (int)Math.Round((width - KnobSize) * ratio);
        OptionsStyle.NinePatch(renderer, "galvoria_bar_fill.png", left, middle - 5, Math.Max(10, knob + 4), 10, 5, GalvoriaHud.White);

        var notches = row.Notches?.Invoke();
        // Notches are drawn only when there are at least two and the span is positive, using the
        // same mapping as the knob.
        if (notches is { Length: > 1 } && span > 0)
        {
            renderer.DrawColor = new Color(90, 255, 255, 255);
            foreach (var notch in notches)
            {
                var x = left + KnobSize / 2 + (int)Math.Round((width - KnobSize) * Math.Clamp((notch - slider.Minimum) / span, 0, 1));
                renderer.DrawFilledRect(new Rectangle(x, middle + 9, 1, 4));
            }
        }

        var value = row.Value?.Invoke();
        if (value is not null)
        {
            // The figure is right-aligned on the row's right edge, inside the column that
            // ValueWidth keeps free.
            GalvoriaHud.TextRight(renderer, OptionsStyle.Strong, 13, value, right, middle - ChipHeight / 2, ChipHeight, OptionsStyle.GoldLight, false);
        }
    }

    private void DrawKeys(Renderer renderer, OptionRow row, int right, int middle, int mouseX)
    {
        for (var slot = 0; slot < 2; slot++)
        {
            // The same chip positions OnMouseClicked tests against.
            var left = slot == 1 ? right - ChipWidth : right - 2 * ChipWidth - ChipGap;
            var listening = IsListening?.Invoke(row.KeyControl, slot) ?? false;
            // With no KeyLabel the chip shows empty text and is drawn as unbound.
            var (text, none) = KeyLabel?.Invoke(row.KeyControl, slot) ?? (string.Empty, true);
            var hovered = mouseX >= left && mouseX < left + ChipWidth;

            // A chip waiting on a key uses the listening artwork regardless of hover or binding.
            var artwork = listening
                ? "galvoria_option_touche_ecoute.png"
                : none
                    ? hovered ? "galvoria_option_touche_vide_survol.png" : "galvoria_option_touche_vide.png"
                    : hovered ? "galvoria_option_touche_survol.png" : "galvoria_option_touche.png";
            OptionsStyle.Draw(renderer, artwork, left, middle - ChipHeight / 2, GalvoriaHud.White);

            var color = listening ? OptionsStyle.GoldLight : none ? OptionsStyle.Dim : GalvoriaHud.White;
            GalvoriaHud.TextCenter(
                renderer, OptionsStyle.Body, OptionsStyle.HelpSize, text, left, middle - ChipHeight / 2 - 1, ChipWidth, ChipHeight,
                color, false
            );
        }
    }

    private static void DrawCentered(Renderer renderer, string text, int center, int top, int height)
    {
        // Centres the caps on the given x by shifting left by half their tracked width.
        var width = OptionsStyle.CapsWidth(renderer, text);
        OptionsStyle.Caps(renderer, text, center - width / 2, top, height, OptionsStyle.Dim);
    }
}
