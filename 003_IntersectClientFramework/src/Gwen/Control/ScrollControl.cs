namespace Intersect.Client.Framework.Gwen.Control;

/// <summary>
/// A view on content taller than itself: its children go to an inner panel that slides under the
/// view, moved by the vertical bar or the mouse wheel. Content wider than the view is cut.
/// </summary>
public class ScrollControl : Base
{
    /// <summary>How far one notch of the wheel scrolls, in units.</summary>
    public const int WheelStep = 40;

    private readonly VerticalScrollBar _verticalScrollBar;

    private readonly Base _content;

    private bool _canScrollH;

    private bool _canScrollV = true;

    private OverflowBehavior _overflowX = OverflowBehavior.Hidden;

    private OverflowBehavior _overflowY = OverflowBehavior.Auto;

    public ScrollControl(Base? parent, string? name = null) : base(parent, name)
    {
        _verticalScrollBar = new VerticalScrollBar(this, "VerticalScrollBar")
        {
            Dock = Pos.Right,
            IsHidden = true,
        };
        _verticalScrollBar.BarMoved += (_, _) => PlaceContent();
        _content = new Base(this, "InnerPanel")
        {
            MouseInputEnabled = false,
        };
        _innerPanel = _content;
    }

    public VerticalScrollBar VerticalScrollBar => _verticalScrollBar;

    public OverflowBehavior OverflowX
    {
        get => _overflowX;
        set
        {
            _overflowX = value;
            Invalidate();
        }
    }

    public OverflowBehavior OverflowY
    {
        get => _overflowY;
        set
        {
            _overflowY = value;
            Invalidate();
        }
    }

    /// <summary>Both overflows at once.</summary>
    public OverflowBehavior Overflow
    {
        get => _overflowY;
        set
        {
            OverflowX = value;
            OverflowY = value;
        }
    }

    protected override bool ShouldClip
    {
        get => _overflowY is not (OverflowBehavior.Visible or OverflowBehavior.TransparentChildren);
        set => base.ShouldClip = value;
    }

    /// <summary>Which ways the view scrolls; only the vertical way has a bar.</summary>
    public void EnableScroll(bool horizontal, bool vertical)
    {
        _canScrollH = horizontal;
        _canScrollV = vertical;
        UpdateScrollBars();
    }

    /// <summary>How far down the view is scrolled, in units.</summary>
    public int VerticalScroll
    {
        get => (int)MathF.Round(Travel * _verticalScrollBar.ScrollAmount);
        set
        {
            UpdateScrollBars();
            var travel = Travel;
            _verticalScrollBar.SetScrollAmount(travel <= 0 ? 0 : value / (float)travel, true);
        }
    }

    private int Travel => Math.Max(0, _content.Height - Height);

    /// <summary>Deletes the content.</summary>
    public void DeleteAll() => _content.DeleteAllChildren();

    /// <summary>Measures the content, shows the bar when it runs past, and places it at the scroll.</summary>
    public void UpdateScrollBars()
    {
        var contentWidth = 0;
        var contentHeight = 0;
        foreach (var child in _content.OwnChildren)
        {
            if (child.IsHidden)
            {
                continue;
            }

            contentWidth = Math.Max(contentWidth, child.Bounds.Right + child.Margin.Right);
            contentHeight = Math.Max(contentHeight, child.Bounds.Bottom + child.Margin.Bottom);
        }

        contentHeight += _content.Padding.Bottom;
        var showBar = _canScrollV &&
                      (_overflowY == OverflowBehavior.Scroll ||
                       (_overflowY == OverflowBehavior.Auto && contentHeight > Height));
        _verticalScrollBar.IsHidden = !showBar;
        if (showBar)
        {
            _verticalScrollBar.SetBounds(Width - _verticalScrollBar.Width, 0, _verticalScrollBar.Width, Height);
        }

        var viewWidth = Width - (showBar ? _verticalScrollBar.Width : 0);
        _content.SetSize(
            _canScrollH ? Math.Max(viewWidth, contentWidth) : viewWidth,
            _canScrollV ? Math.Max(Height, contentHeight) : Height
        );
        _verticalScrollBar.ContentSize = _content.Height;
        _verticalScrollBar.ViewableContentSize = Height;
        PlaceContent();
    }

    private void PlaceContent() =>
        _content.SetPosition(0, -(int)MathF.Round(Travel * _verticalScrollBar.ScrollAmount));

    private protected override void ArrangeInner() => UpdateScrollBars();

    protected override void PostLayout(Skin.Base skin)
    {
        base.PostLayout(skin);
        UpdateScrollBars();
    }

    protected override bool OnMouseWheeled(int delta)
    {
        var travel = Travel;
        if (!_canScrollV || _verticalScrollBar.IsHidden || travel <= 0)
        {
            return base.OnMouseWheeled(delta);
        }

        _verticalScrollBar.SetScrollAmount((VerticalScroll - delta * WheelStep) / (float)travel);
        return true;
    }
}
