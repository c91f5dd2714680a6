using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.Gwen.Control.EventArguments;
using Intersect.Client.Framework.Gwen.ControlInternal;
using Intersect.Client.Framework.Input;

namespace Intersect.Client.Framework.Gwen.Control;

/// <summary>
/// A scroll bar: a track with a thumb whose length shows how much of the content is in view and
/// whose place, dragged or paged by a click on the track, gives the <see cref="ScrollAmount"/>.
/// </summary>
public abstract class ScrollBar : Base
{
    private float _scrollAmount;

    private float _contentSize;

    private float _viewableContentSize;

    private IGameTexture? _background;

    protected ScrollBar(Base? parent, string? name = null) : base(parent, name)
    {
        Bar = new ScrollBarBar(this);
        Bar.Dragged += (_, _) => OnBarMoved();
    }

    /// <summary>The thumb.</summary>
    protected ScrollBarBar Bar { get; }

    /// <summary>How far the view is scrolled, from 0 (start) to 1 (end).</summary>
    public float ScrollAmount => _scrollAmount;

    /// <summary>The length of the content, in units.</summary>
    public float ContentSize
    {
        get => _contentSize;
        set
        {
            _contentSize = value;
            Invalidate();
        }
    }

    /// <summary>The length of the content in view, in units.</summary>
    public float ViewableContentSize
    {
        get => _viewableContentSize;
        set
        {
            _viewableContentSize = value;
            Invalidate();
        }
    }

    /// <summary>The part of the content in view, from 0 to 1.</summary>
    protected float BarRatio => _contentSize <= 0 ? 1 : Math.Clamp(_viewableContentSize / _contentSize, 0, 1);

    /// <summary>Raised when the scroll amount changed.</summary>
    public event GwenEventHandler<EventArgs>? BarMoved;

    /// <summary>Scrolls to an amount from 0 to 1; false when it was already there.</summary>
    public bool SetScrollAmount(float value, bool forceUpdate = false)
    {
        value = Math.Clamp(value, 0, 1);
        if (MathF.Abs(_scrollAmount - value) < 0.0001f && !forceUpdate)
        {
            return false;
        }

        _scrollAmount = value;
        Invalidate();
        BarMoved?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>The texture of the track; by name from the interface textures when none is given.</summary>
    public void SetBackgroundTemplate(IGameTexture? texture, string? fileName)
    {
        _background = texture ?? (string.IsNullOrEmpty(fileName)
            ? null
            : GameContentManager.Current?.GetTexture(TextureType.Gui, fileName));
    }

    /// <summary>The texture of the thumb in a state; by name from the interface textures when none is given.</summary>
    public void SetScrollBarImage(IGameTexture? texture, string? fileName, ComponentState state = ComponentState.Normal)
    {
        Bar.SetStateTexture(
            state,
            texture ?? (string.IsNullOrEmpty(fileName)
                ? null
                : GameContentManager.Current?.GetTexture(TextureType.Gui, fileName))
        );
    }

    /// <summary>The thumb was dragged: the amount follows it.</summary>
    protected abstract void OnBarMoved();

    protected override void OnMouseDown(MouseButton mouseButton, Point mousePosition, bool userAction = true)
    {
        base.OnMouseDown(mouseButton, mousePosition, userAction);
        if (mouseButton == MouseButton.Left)
        {
            PageTowards(CanvasPosToLocal(mousePosition));
        }
    }

    /// <summary>A click on the track scrolls a page towards the click.</summary>
    protected abstract void PageTowards(Point local);

    protected override void Render(Skin.Base skin)
    {
        base.Render(skin);
        if (_background != null)
        {
            skin.Renderer.DrawTexturedRect(_background, RenderBounds, Color.White);
        }
        else if (ShouldDrawBackground)
        {
            skin.Renderer.DrawColor = skin.TextBoxColor;
            skin.Renderer.DrawFilledRect(RenderBounds);
        }
    }
}

/// <summary>The vertical bar of a <see cref="ScrollControl"/>.</summary>
public class VerticalScrollBar : ScrollBar
{
    public VerticalScrollBar(Base? parent, string? name = null) : base(parent, name)
    {
        SetSize(12, 100);
    }

    protected override void Layout(Skin.Base skin)
    {
        base.Layout(skin);
        var height = Math.Max(Math.Min(Height, 12), (int)(Height * BarRatio));
        Bar.SetBounds(0, (int)((Height - height) * ScrollAmount), Width, height);
    }

    protected override void OnBarMoved()
    {
        var travel = Height - Bar.Height;
        SetScrollAmount(travel <= 0 ? 0 : Bar.Y / (float)travel);
    }

    protected override void PageTowards(Point local)
    {
        var page = ContentSize - ViewableContentSize;
        if (page <= 0)
        {
            return;
        }

        var step = ViewableContentSize / page;
        SetScrollAmount(ScrollAmount + (local.Y < Bar.Y ? -step : step));
    }
}

/// <summary>The thumb of a scroll bar, kept to its track.</summary>
public class ScrollBarBar : Thumb
{
    public ScrollBarBar(ScrollBar parent) : base(parent, "Bar")
    {
    }

    protected override void MoveTarget(Base target, int x, int y)
    {
        if (Parent is not { } track)
        {
            return;
        }

        target.SetPosition(0, Math.Clamp(y, 0, Math.Max(0, track.Height - Height)));
    }

    protected override Color BusyColor(Skin.Base skin) => skin.BorderColor;
}
