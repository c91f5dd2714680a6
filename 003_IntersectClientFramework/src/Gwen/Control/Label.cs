using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;

namespace Intersect.Client.Framework.Gwen.Control;

/// <summary>
/// A text: one font and size, a colour per state, aligned in the control inside its padding, on
/// one line or wrapped to the width.
/// </summary>
public class Label : Base
{
    private readonly Dictionary<ComponentState, Color> _textColors = [];

    private string _text = string.Empty;

    private string? _textOverride;

    private IFont? _font;

    private string? _fontName;

    private int _fontSize = 10;

    private Pos _textAlign = Pos.Left | Pos.Top;

    private WrappingBehavior _wrapping;

    private bool _autoSizeToContents = true;

    private readonly bool _textDisabled;

    public Label(Base? parent, string? name = null, bool disableText = false) : base(parent, name)
    {
        _textDisabled = disableText;
        MouseInputEnabled = false;
    }

    /// <summary>The text as typed or given.</summary>
    public virtual string Text
    {
        get => _text;
        set => SetText(value);
    }

    /// <summary>A text drawn in place of <see cref="Text"/>, as the dots of a password.</summary>
    public string? TextOverride
    {
        get => _textOverride;
        set
        {
            _textOverride = value;
            Invalidate();
        }
    }

    /// <summary>The text drawn: the override when there is one.</summary>
    protected string DisplayedText => _textOverride ?? _text;

    public int TextLength => _text.Length;

    public virtual void SetText(string? text, bool doEvents = true)
    {
        text ??= string.Empty;
        if (_text == text)
        {
            return;
        }

        _text = text;
        Invalidate();
        if (doEvents)
        {
            OnTextChanged();
        }
    }

    protected virtual void OnTextChanged()
    {
    }

    public IFont? Font
    {
        get => _font;
        set
        {
            _font = value;
            _fontName = value?.Name;
            Invalidate();
        }
    }

    /// <summary>The name of the font, the skin's when the label names none.</summary>
    public string? FontName
    {
        get => _fontName ?? SafeSkin?.DefaultFont?.Name;
        set
        {
            _fontName = value;
            Invalidate();
        }
    }

    public int FontSize
    {
        get => _fontSize;
        set
        {
            _fontSize = value;
            Invalidate();
        }
    }

    /// <summary>Whether the label, when it names no font, takes the skin's heading font rather than its body font.</summary>
    public bool UsesHeadingFace { get; set; } = true;

    public Pos TextAlign
    {
        get => _textAlign;
        set
        {
            _textAlign = value;
            Invalidate();
        }
    }

    public WrappingBehavior WrappingBehavior
    {
        get => _wrapping;
        set
        {
            _wrapping = value;
            Invalidate();
        }
    }

    /// <summary>Whether the label takes the size of its text at each layout.</summary>
    public bool AutoSizeToContents
    {
        get => _autoSizeToContents;
        set
        {
            _autoSizeToContents = value;
            Invalidate();
        }
    }

    /// <summary>The colour of the Normal state.</summary>
    public Color TextColor
    {
        get => GetTextColor(ComponentState.Normal) ?? SafeSkin?.TextColor ?? Color.White;
        set => SetTextColor(value, ComponentState.Normal);
    }

    /// <summary>A colour drawn whatever the state.</summary>
    public Color? TextColorOverride { get; set; }

    public void SetTextColor(Color color, ComponentState state = ComponentState.Normal) => _textColors[state] = color;

    /// <summary>The colour set for a state, or null when none was.</summary>
    public Color? GetTextColor(ComponentState state) => _textColors.TryGetValue(state, out var color) ? color : null;

    /// <summary>The state whose colour the text takes now.</summary>
    protected virtual ComponentState CurrentState => IsDisabled ? ComponentState.Disabled : ComponentState.Normal;

    protected Color CurrentTextColor(Skin.Base skin)
    {
        if (TextColorOverride is { } colorOverride)
        {
            return colorOverride;
        }

        var state = CurrentState;
        if (GetTextColor(state) is { } color)
        {
            return color;
        }

        return state switch
        {
            ComponentState.Disabled => GetTextColor(ComponentState.Normal) ?? skin.TextColorDisabled,
            ComponentState.Hovered => GetTextColor(ComponentState.Normal) ?? skin.TextColorHovered,
            _ => GetTextColor(ComponentState.Normal) ?? skin.TextColor,
        };
    }

    /// <summary>The font the text is drawn with.</summary>
    protected IFont? ResolvedFont(Skin.Base? skin) =>
        _font ?? (UsesHeadingFace ? skin?.HeadingFont : null) ?? skin?.DefaultFont;

    /// <summary>Sizes the label to its text and padding, but for the side its dock stretches.</summary>
    public void SizeToContents()
    {
        if (SafeSkin is not { } skin)
        {
            return;
        }

        var lines = Lines(skin);
        var size = MeasureLines(skin, lines);
        var width = Dock & (Pos.Top | Pos.Bottom | Pos.Fill);
        var height = Dock & (Pos.Left | Pos.Right | Pos.Fill);
        SetSize(
            width != Pos.None ? Width : size.X + Padding.Left + Padding.Right + ExtraWidth,
            height != Pos.None ? Height : size.Y + Padding.Top + Padding.Bottom
        );
    }

    /// <summary>Room added beside the text when the label sizes to it.</summary>
    protected virtual int ExtraWidth => 0;

    protected override void Layout(Skin.Base skin)
    {
        base.Layout(skin);
        if (_autoSizeToContents)
        {
            SizeToContents();
        }
    }

    /// <summary>The text cut in lines: at the line breaks, and at the width when it wraps.</summary>
    protected List<string> Lines(Skin.Base skin)
    {
        var text = DisplayedText;
        var lines = new List<string>();
        var font = ResolvedFont(skin);
        var width = Width - Padding.Left - Padding.Right;
        foreach (var paragraph in text.Split('\n'))
        {
            if (_wrapping == WrappingBehavior.NoWrap || _autoSizeToContents || font == null || width <= 0)
            {
                lines.Add(paragraph);
                continue;
            }

            var line = string.Empty;
            foreach (var word in paragraph.Split(' '))
            {
                var candidate = line.Length == 0 ? word : line + " " + word;
                if (line.Length > 0 && skin.Renderer.MeasureText(font, _fontSize, candidate).X > width)
                {
                    lines.Add(line);
                    line = word;
                }
                else
                {
                    line = candidate;
                }
            }

            lines.Add(line);
        }

        return lines;
    }

    private int LineHeight(Skin.Base skin) =>
        ResolvedFont(skin) is { } font ? skin.Renderer.MeasureText(font, _fontSize, "Hg").Y : _fontSize;

    private Point MeasureLines(Skin.Base skin, List<string> lines)
    {
        var font = ResolvedFont(skin);
        var width = 0;
        foreach (var line in lines)
        {
            width = Math.Max(width, font == null ? 0 : skin.Renderer.MeasureText(font, _fontSize, line).X);
        }

        return new Point(width, lines.Count * LineHeight(skin));
    }

    /// <summary>Where a character of the drawn text starts, in the label's coordinates.</summary>
    public Point GetCharacterPosition(int index)
    {
        if (SafeSkin is not { } skin)
        {
            return new Point(Padding.Left, Padding.Top);
        }

        var text = DisplayedText;
        index = Math.Clamp(index, 0, text.Length);
        var origin = TextOrigin(skin, Lines(skin));
        var font = ResolvedFont(skin);
        var before = font == null ? 0 : skin.Renderer.MeasureText(font, _fontSize, text[..index]).X;
        return new Point(origin.X + before, origin.Y);
    }

    /// <summary>The top left of the first line, as the alignment places the text.</summary>
    private Point TextOrigin(Skin.Base skin, List<string> lines)
    {
        var area = InnerBounds;
        var size = MeasureLines(skin, lines);
        var font = ResolvedFont(skin);
        var firstWidth = lines.Count == 0 || font == null ? 0 : skin.Renderer.MeasureText(font, _fontSize, lines[0]).X;
        return new Point(AlignX(area, firstWidth), AlignY(area, size.Y));
    }

    private int AlignX(Rectangle area, int width)
    {
        if (_textAlign.HasFlag(Pos.CenterH))
        {
            return area.X + (area.Width - width) / 2;
        }

        return _textAlign.HasFlag(Pos.Right) ? area.X + area.Width - width : area.X;
    }

    private int AlignY(Rectangle area, int height)
    {
        if (_textAlign.HasFlag(Pos.CenterV))
        {
            return area.Y + (area.Height - height) / 2;
        }

        return _textAlign.HasFlag(Pos.Bottom) ? area.Y + area.Height - height : area.Y;
    }

    protected override void Render(Skin.Base skin)
    {
        base.Render(skin);
        RenderText(skin);
    }

    /// <summary>Writes the text, line by line, in the colour of the current state.</summary>
    protected void RenderText(Skin.Base skin)
    {
        if (_textDisabled || string.IsNullOrEmpty(DisplayedText) || ResolvedFont(skin) is not { } font)
        {
            return;
        }

        var renderer = skin.Renderer;
        var lines = Lines(skin);
        var size = MeasureLines(skin, lines);
        var area = InnerBounds;
        var lineHeight = LineHeight(skin);
        var y = AlignY(area, size.Y);
        renderer.DrawColor = CurrentTextColor(skin);
        foreach (var line in lines)
        {
            var width = renderer.MeasureText(font, _fontSize, line).X;
            renderer.RenderText(font, _fontSize, new Point(AlignX(area, width), y), line);
            y += lineHeight;
        }
    }
}
