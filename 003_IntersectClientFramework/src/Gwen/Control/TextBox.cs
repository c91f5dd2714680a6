/*
 * Keeps the text of a one-line box with a caret index and a selection end, both counted in
 * characters of Text. Typed characters, Backspace and Delete build a new string and pass it to
 * SetText, and the override raises TextChanged. The arrow keys, Home, End and the mouse move only
 * the two indexes. Render measures the text with the skin's renderer to slide it sideways so the
 * caret stays in view, and keeps that offset in _scrollX from frame to frame. IndexAt uses the
 * same offset, so a click maps to the character drawn under it.
 */
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.Gwen.Control.EventArguments;
using Intersect.Client.Framework.Input;

namespace Intersect.Client.Framework.Gwen.Control;

/// <summary>
/// A line of text the player types into once it has the keyboard: characters go in at the caret,
/// Backspace and Delete take them out, the arrows, Home and End move the caret, Enter submits.
/// </summary>
public class TextBox : Label
{
    /// <summary>How long the caret shows, then hides, in milliseconds.</summary>
    private const long CaretBlinkMs = 500;

    /// <summary>
    /// The caret; it and _cursorEnd are equal unless a span is selected, and either may be the
    /// lower one.
    /// </summary>
    private int _cursorPos;

    private int _cursorEnd;

    private IGameTexture? _background;

    /// <summary>
    /// How far the text is slid left, in units; it is changed only by Render and read by IndexAt.
    /// </summary>
    private int _scrollX;

    public TextBox(Base? parent, string? name = null) : base(parent, name)
    {
        MouseInputEnabled = true;
        KeyboardInputEnabled = true;
        IsTabable = true;
        AutoSizeToContents = false;
        TextAlign = Pos.Left | Pos.CenterV;
        Padding = new Padding(4, 2, 4, 2);
        SetSize(200, 20);
    }

    /// <summary>Raised when the text changed, typed or set.</summary>
    public event GwenEventHandler<EventArgs>? TextChanged;

    /// <summary>Raised when Enter is pressed in the box.</summary>
    public event GwenEventHandler<EventArgs>? SubmitPressed;

    /// <summary>The most characters the box takes; 0 for no limit.</summary>
    public int MaximumLength { get; set; }

    /// <summary>The text shown, dimmed, while the box is empty.</summary>
    public string? PlaceholderText { get; set; }

    public bool SelectAllOnFocus { get; set; }

    /// <summary>The caret, before the character of this index.</summary>
    public int CursorPos
    {
        get => _cursorPos;
        // Clamped to 0 to TextLength, so both ends of a Text slice stay valid.
        set => _cursorPos = Math.Clamp(value, 0, TextLength);
    }

    /// <summary>The other end of the selection; equal to <see cref="CursorPos"/> when nothing is selected.</summary>
    public int CursorEnd
    {
        get => _cursorEnd;
        set => _cursorEnd = Math.Clamp(value, 0, TextLength);
    }

    private bool HasSelection => _cursorPos != _cursorEnd;

    /// <summary>The texture drawn under the text; by name from the interface textures when none is given.</summary>
    public void SetBackgroundTemplate(IGameTexture? texture, string? fileName)
    {
        _background = texture ?? (string.IsNullOrEmpty(fileName)
            ? null
            : GameContentManager.Current?.GetTexture(TextureType.Gui, fileName));
    }

    public override void SetText(string? text, bool doEvents = true)
    {
        base.SetText(text, doEvents);
        // Text set from outside may be shorter than the old text: a caret at 5 becomes 2 after
        // SetText("ab").
        _cursorPos = Math.Min(_cursorPos, TextLength);
        _cursorEnd = Math.Min(_cursorEnd, TextLength);
    }

    protected override void OnTextChanged()
    {
        base.OnTextChanged();
        TextChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Whether a fragment may go into the text at a position.</summary>
    protected virtual bool IsTextAllowed(string text, int position) =>
        MaximumLength <= 0 || TextLength - Math.Abs(_cursorPos - _cursorEnd) + text.Length <= MaximumLength;

    public void SelectAll()
    {
        // The caret goes to the end and the selection end to the start, so the whole text is
        // selected and typing replaces it.
        _cursorEnd = 0;
        _cursorPos = TextLength;
    }

    /// <summary>Puts a fragment in place of the selection, when it is allowed.</summary>
    private void InsertText(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        // The lower end of the selection; the fragment goes there, in place of the selected span.
        var start = Math.Min(_cursorPos, _cursorEnd);
        if (!IsTextAllowed(text, start))
        {
            return;
        }

        var end = Math.Max(_cursorPos, _cursorEnd);
        // Replacing "bc" in "abcd" (start 1, end 3) with "X" gives "aXd" and a caret at 2.
        var updated = Text[..start] + text + Text[end..];
        // The caret moves before SetText, so TextChanged handlers already see it after the new
        // fragment.
        _cursorPos = start + text.Length;
        _cursorEnd = _cursorPos;
        SetText(updated);
    }

    /// <summary>Takes out the selection; false when nothing was selected.</summary>
    private bool DeleteSelection()
    {
        if (!HasSelection)
        {
            return false;
        }

        var start = Math.Min(_cursorPos, _cursorEnd);
        var end = Math.Max(_cursorPos, _cursorEnd);
        _cursorPos = start;
        _cursorEnd = start;
        SetText(Text[..start] + Text[end..]);
        return true;
    }

    protected override bool OnChar(char character)
    {
        // Control characters such as backspace or return, which also come as characters, are left
        // to the key handlers.
        if (!char.IsControl(character))
        {
            InsertText(character.ToString());
        }

        return true;
    }

    /// <summary>Keys used by the box stop here; the others go on to the game only when they are none of the box's.</summary>
    protected override bool OnKeyPressed(Keys key, bool down) => base.OnKeyPressed(key, down) || key != Keys.Tab;

    protected override bool OnKeyBackspace(bool down)
    {
        // Only the press acts. A selection is deleted first; otherwise the character before the
        // caret goes: "abc" with the caret at 2 becomes "ac" with the caret at 1.
        if (down && !DeleteSelection() && _cursorPos > 0)
        {
            _cursorPos--;
            _cursorEnd = _cursorPos;
            SetText(Text.Remove(_cursorPos, 1));
        }

        return true;
    }

    protected override bool OnKeyDelete(bool down)
    {
        // The character after the caret is taken out, and the caret stays where it is.
        if (down && !DeleteSelection() && _cursorPos < TextLength)
        {
            _cursorEnd = _cursorPos;
            SetText(Text.Remove(_cursorPos, 1));
        }

        return true;
    }

    protected override bool OnKeyLeft(bool down)
    {
        if (down)
        {
            // With a selection, Left only collapses it to its left end; Right below does the same
            // to the right end.
            _cursorPos = HasSelection ? Math.Min(_cursorPos, _cursorEnd) : Math.Max(0, _cursorPos - 1);
            _cursorEnd = _cursorPos;
        }

        return true;
    }

    protected override bool OnKeyRight(bool down)
    {
        if (down)
        {
            _cursorPos = HasSelection ? Math.Max(_cursorPos, _cursorEnd) : Math.Min(TextLength, _cursorPos + 1);
            _cursorEnd = _cursorPos;
        }

        return true;
    }

    protected override bool OnKeyHome(bool down)
    {
        if (down)
        {
            _cursorPos = 0;
            _cursorEnd = 0;
        }

        return true;
    }

    protected override bool OnKeyEnd(bool down)
    {
        if (down)
        {
            _cursorPos = TextLength;
            _cursorEnd = _cursorPos;
        }

        return true;
    }

    /// <summary>Enter raises <see cref="SubmitPressed"/>.</summary>
    protected override bool OnKeyReturn(bool down)
    {
        if (down)
        {
            SubmitPressed?.Invoke(this, EventArgs.Empty);
        }

        return true;
    }

    /// <summary>Escape gives the keyboard back.</summary>
    protected override bool OnKeyEscape(bool down)
    {
        if (down)
        {
            Blur();
        }

        return true;
    }

    protected override void OnKeyboardFocus()
    {
        base.OnKeyboardFocus();
        if (SelectAllOnFocus)
        {
            SelectAll();
        }
    }

    protected override void OnMouseDown(MouseButton mouseButton, Point mousePosition, bool userAction = true)
    {
        base.OnMouseDown(mouseButton, mousePosition, userAction);
        // While the box selects all on focus and does not have it yet, the click keeps that
        // selection instead of placing the caret.
        if (mouseButton != MouseButton.Left || SafeSkin is not { } skin || (SelectAllOnFocus && !HasFocus))
        {
            return;
        }

        _cursorPos = IndexAt(skin, CanvasPosToLocal(mousePosition).X);
        _cursorEnd = _cursorPos;
    }

    /// <summary>The caret index nearest a local x.</summary>
    private int IndexAt(Skin.Base skin, int x)
    {
        if (ResolvedFont(skin) is not { } font)
        {
            return TextLength;
        }

        var text = DisplayedText;
        var left = InnerBounds.X - _scrollX;
        for (var index = 0; index < text.Length; index++)
        {
            var before = skin.Renderer.MeasureText(font, FontSize, text[..index]).X;
            var after = skin.Renderer.MeasureText(font, FontSize, text[..(index + 1)]).X;
            // A click goes before a character when it lands left of that character's middle. With
            // 6-wide characters and left at 4, x 5 gives 0 and x 8 gives 1.
            if (x < left + (before + after) / 2)
            {
                // Math.Min keeps the index within Text even though it is measured on
                // DisplayedText.
                return Math.Min(index, TextLength);
            }
        }

        return TextLength;
    }

    protected override void Render(Skin.Base skin)
    {
        var renderer = skin.Renderer;
        if (_background != null)
        {
            renderer.DrawTexturedRect(_background, RenderBounds, Color.White);
        }
        else if (ShouldDrawBackground)
        {
            // The outer rectangle becomes a one-unit frame, in the border color while focused,
            // around the box's inner fill.
            renderer.DrawColor = HasFocus ? skin.BorderColor : skin.ControlColor;
            renderer.DrawFilledRect(RenderBounds);
            renderer.DrawColor = skin.TextBoxColor;
            renderer.DrawFilledRect(new Rectangle(1, 1, Width - 2, Height - 2));
        }

        if (ResolvedFont(skin) is not { } font)
        {
            return;
        }

        var area = InnerBounds;
        var text = DisplayedText;
        // A fixed sample gives one line height whatever the text holds, so the line does not jump
        // as letters change.
        var textHeight = renderer.MeasureText(font, FontSize, "Hg").Y;
        var y = TextAlign.HasFlag(Pos.CenterV)
            ? area.Y + (area.Height - textHeight) / 2
            : TextAlign.HasFlag(Pos.Bottom) ? area.Y + area.Height - textHeight : area.Y;

        if (string.IsNullOrEmpty(text))
        {
            // Empty text starts unscrolled, and the placeholder shows only while the box is
            // unfocused.
            _scrollX = 0;
            if (!string.IsNullOrEmpty(PlaceholderText) && !HasFocus)
            {
                renderer.DrawColor = skin.TextColorDisabled;
                renderer.RenderText(font, FontSize, new Point(area.X, y), PlaceholderText);
            }
        }
        else
        {
            // The text slides left so that the caret stays in the box.
            var caretX = renderer.MeasureText(font, FontSize, text[..Math.Min(_cursorPos, text.Length)]).X;
            var textWidth = renderer.MeasureText(font, FontSize, text).X;
            // This keeps the caret between _scrollX and _scrollX + width - 1. With width 100 and
            // the caret at 150, a scroll of 0 becomes 51, so the caret lands 99 units in.
            _scrollX = Math.Clamp(_scrollX, Math.Max(0, caretX - area.Width + 1), caretX);
            // Caps the scroll so no blank space shows past the text's end: a 160-wide text in a
            // 100-wide area scrolls at most 61.
            _scrollX = Math.Min(_scrollX, Math.Max(0, textWidth - area.Width + 1));
            // Centre and right alignment apply only while the text fits; wider text is drawn
            // left-aligned and scrolled.
            var x = TextAlign.HasFlag(Pos.CenterH) && textWidth <= area.Width
                ? area.X + (area.Width - textWidth) / 2
                : TextAlign.HasFlag(Pos.Right) && textWidth <= area.Width
                    ? area.X + area.Width - textWidth
                    : area.X - _scrollX;

            if (HasFocus && HasSelection)
            {
                // The selection is shaded from the width of the text before its lower end to the
                // width before its higher end.
                var from = renderer.MeasureText(font, FontSize, text[..Math.Min(_cursorPos, _cursorEnd)]).X;
                var to = renderer.MeasureText(font, FontSize, text[..Math.Max(_cursorPos, _cursorEnd)]).X;
                renderer.DrawColor = skin.SelectionColor;
                renderer.DrawFilledRect(new Rectangle(x + from, y, to - from, textHeight));
            }

            // This color also serves for the caret drawn below.
            renderer.DrawColor = CurrentTextColor(skin);
            renderer.RenderText(font, FontSize, new Point(x, y), text);
            caretX += x;
            // The caret shows for 500 ms and hides for 500 ms, as the tick count divided by 500
            // turns even and odd.
            if (HasFocus && Environment.TickCount64 / CaretBlinkMs % 2 == 0)
            {
                renderer.DrawFilledRect(new Rectangle(caretX, y, 1, textHeight));
            }

            // Returning here keeps the empty-text caret below from being drawn over this one.
            return;
        }

        // On empty text the caret sits at the area's left edge.
        if (HasFocus && Environment.TickCount64 / CaretBlinkMs % 2 == 0)
        {
            renderer.DrawColor = CurrentTextColor(skin);
            renderer.DrawFilledRect(new Rectangle(area.X, y, 1, textHeight));
        }
    }
}
