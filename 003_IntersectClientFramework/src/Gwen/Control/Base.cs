using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.Gwen.Control.EventArguments;
using Intersect.Client.Framework.Gwen.DragDrop;
using Intersect.Client.Framework.Gwen.Input;
using Intersect.Client.Framework.Input;
using CanvasControl = Intersect.Client.Framework.Gwen.Control.Canvas;

namespace Intersect.Client.Framework.Gwen.Control;

/// <summary>
/// A control of the interface: a rectangle in its parent, with children drawn over it. It docks,
/// aligns and sizes itself in its parent's layout, draws through the skin's renderer, and takes the
/// mouse and keyboard input that <see cref="InputHandler"/> routes to it.
/// </summary>
public class Base : IDisposable
{
    private readonly List<Base> _children = [];

    private Base? _parent;

    private Rectangle _bounds = new(0, 0, 10, 10);

    private Point _minimumSize = new(1, 1);

    private Pos _dock;

    private Margin _margin;

    private Padding _padding;

    private bool _hidden;

    private bool _needsLayout = true;

    private bool _initialized;

    private bool _disposed;

    /// <summary>The parent area and own size this control was last aligned for.</summary>
    private (int, int, int, int)? _alignedFor;

    private Skin.Base? _skin;

    /// <summary>
    /// When set, the children given to this control go to this inner control instead: the
    /// content area of a window, a scroll control or a menu.
    /// </summary>
    protected Base? _innerPanel;

    public Base(Base? parent = null, string? name = null)
    {
        Name = name ?? string.Empty;
        Parent = parent;
    }

    public string Name { get; set; }

    /// <summary>Anything the code attaches to the control.</summary>
    public object? UserData { get; set; }

    #region Tree

    public Base? Parent
    {
        get => _parent;
        set
        {
            if (_parent == value)
            {
                return;
            }

            _parent?.RemoveChild(this, false);
            value?.AddChild(this);
        }
    }

    /// <summary>The children, those of the content area for a control that has one.</summary>
    public virtual List<Base> Children => _innerPanel?.Children ?? _children;

    /// <summary>The control's content area, where its children go.</summary>
    public Base? InnerPanel => _innerPanel;

    /// <summary>The canvas the control is drawn on, or null while it is out of the tree.</summary>
    public Canvas? Canvas
    {
        get
        {
            for (var control = this; control != null; control = control._parent)
            {
                if (control is Canvas canvas)
                {
                    return canvas;
                }
            }

            return null;
        }
    }

    private void AddChild(Base child)
    {
        if (_innerPanel != null && child != _innerPanel)
        {
            _innerPanel.AddChild(child);
            return;
        }

        child._parent?.RemoveChild(child, false);
        _children.Add(child);
        child._parent = this;
        OnChildAdded(child);
    }

    /// <summary>Takes the child out of this control, and disposes of it when asked.</summary>
    public virtual void RemoveChild(Base child, bool dispose)
    {
        if (_innerPanel != null && child._parent == _innerPanel)
        {
            _innerPanel.RemoveChild(child, dispose);
            return;
        }

        if (_children.Remove(child))
        {
            child._parent = null;
            OnChildRemoved(child);
        }

        if (dispose)
        {
            child.Dispose();
        }
    }

    /// <summary>Deletes every child of the content area.</summary>
    public virtual void DeleteAllChildren()
    {
        if (_innerPanel != null)
        {
            _innerPanel.DeleteAllChildren();
            return;
        }

        while (_children.Count > 0)
        {
            RemoveChild(_children[^1], true);
        }
    }

    /// <summary>Takes every child out of the content area, disposing of them when asked.</summary>
    public void ClearChildren(bool dispose)
    {
        var owner = _innerPanel ?? this;
        while (owner._children.Count > 0)
        {
            owner.RemoveChild(owner._children[^1], dispose);
        }
    }

    protected virtual void OnChildAdded(Base child) => Invalidate();

    protected virtual void OnChildRemoved(Base child) => Invalidate();

    /// <summary>The child controls in drawing order, content area included.</summary>
    internal IReadOnlyList<Base> OwnChildren => _children;

    /// <summary>Draws this control over its siblings.</summary>
    public void BringToFront()
    {
        if (_parent is not { } parent)
        {
            return;
        }

        if (parent._children[^1] != this)
        {
            parent._children.Remove(this);
            parent._children.Add(this);
        }

        // A modal window comes to the front with the layer it stands on.
        if (parent is Control.Modal)
        {
            parent.BringToFront();
        }
    }

    /// <summary>Draws this control under its siblings.</summary>
    public void SendToBack()
    {
        if (_parent is not { } parent || parent._children[0] == this)
        {
            return;
        }

        parent._children.Remove(this);
        parent._children.Insert(0, this);
    }

    /// <summary>Disposes of the control at the start of the next frame, out of any event being handled.</summary>
    public void DelayedDelete()
    {
        if (Canvas is { } canvas)
        {
            canvas.AddDelayedDelete(this);
        }
        else
        {
            Dispose();
        }
    }

    internal bool IsDisposed => _disposed;

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        InputHandler.Forget(this);
        foreach (var child in _children.ToArray())
        {
            child.Dispose();
        }

        _children.Clear();
        _parent?.RemoveChild(this, false);
    }

    #endregion

    #region Bounds

    public Rectangle Bounds => _bounds;

    /// <summary>The control's own area, in its own coordinates.</summary>
    public Rectangle RenderBounds => new(0, 0, _bounds.Width, _bounds.Height);

    /// <summary>The area left for children and text once the padding is taken.</summary>
    protected Rectangle InnerBounds => new(
        _padding.Left,
        _padding.Top,
        Math.Max(0, _bounds.Width - _padding.Left - _padding.Right),
        Math.Max(0, _bounds.Height - _padding.Top - _padding.Bottom)
    );

    public int X
    {
        get => _bounds.X;
        set => SetBounds(value, _bounds.Y, _bounds.Width, _bounds.Height);
    }

    public int Y
    {
        get => _bounds.Y;
        set => SetBounds(_bounds.X, value, _bounds.Width, _bounds.Height);
    }

    public int Width
    {
        get => _bounds.Width;
        set => SetBounds(_bounds.X, _bounds.Y, value, _bounds.Height);
    }

    public int Height
    {
        get => _bounds.Height;
        set => SetBounds(_bounds.X, _bounds.Y, _bounds.Width, value);
    }

    public Point MinimumSize
    {
        get => _minimumSize;
        set
        {
            _minimumSize = value;
            SetSize(_bounds.Width, _bounds.Height);
        }
    }

    public bool SetPosition(int x, int y) => SetBounds(x, y, _bounds.Width, _bounds.Height);

    public bool SetPosition(float x, float y) => SetPosition((int)x, (int)y);

    public bool SetSize(int width, int height) => SetBounds(_bounds.X, _bounds.Y, width, height);

    /// <summary>Places and sizes the control, no smaller than its minimum size.</summary>
    public virtual bool SetBounds(int x, int y, int width, int height)
    {
        width = Math.Max(width, _minimumSize.X);
        height = Math.Max(height, _minimumSize.Y);
        if (_bounds.X == x && _bounds.Y == y && _bounds.Width == width && _bounds.Height == height)
        {
            return false;
        }

        var old = _bounds;
        _bounds = new Rectangle(x, y, width, height);
        OnBoundsChanged(old);
        return true;
    }

    protected virtual void OnBoundsChanged(Rectangle oldBounds)
    {
        if (oldBounds.Width != _bounds.Width || oldBounds.Height != _bounds.Height)
        {
            Invalidate();
        }

        _parent?.Invalidate();
    }

    /// <summary>A point of this control in canvas coordinates.</summary>
    public Point ToCanvas(Point point)
    {
        for (var control = this; control != null && control is not CanvasControl; control = control._parent)
        {
            point = new Point(point.X + control.X, point.Y + control.Y);
        }

        return point;
    }

    /// <summary>A canvas point in this control's coordinates.</summary>
    public Point CanvasPosToLocal(Point point)
    {
        var origin = ToCanvas(new Point(0, 0));
        return new Point(point.X - origin.X, point.Y - origin.Y);
    }

    #endregion

    #region Layout

    public Pos Dock
    {
        get => _dock;
        set
        {
            if (_dock == value)
            {
                return;
            }

            _dock = value;
            Invalidate();
            _parent?.Invalidate();
        }
    }

    public Margin Margin
    {
        get => _margin;
        set
        {
            _margin = value;
            _parent?.Invalidate();
        }
    }

    public Padding Padding
    {
        get => _padding;
        set
        {
            _padding = value;
            Invalidate();
        }
    }

    /// <summary>Space left between the children docked in this control.</summary>
    public Padding DockChildSpacing { get; set; }

    /// <summary>How the control places itself in its parent at each layout.</summary>
    public Alignments[] Alignment { get; set; } = [];

    /// <summary>Asks for this control to be laid out again before it is next drawn.</summary>
    public void Invalidate() => _needsLayout = true;

    /// <summary>Called once, before the control is first laid out.</summary>
    protected virtual void EnsureInitialized()
    {
    }

    /// <summary>Called on each visible control at every layout pass, before its own layout.</summary>
    protected virtual void DoPrelayout(Skin.Base skin)
    {
    }

    /// <summary>Places the control's own parts; called when it was invalidated.</summary>
    protected virtual void Layout(Skin.Base skin)
    {
    }

    /// <summary>Called at each layout pass before the children are docked: a container sizes its content area.</summary>
    private protected virtual void ArrangeInner()
    {
    }

    /// <summary>Called after the children were laid out.</summary>
    protected virtual void PostLayout(Skin.Base skin)
    {
    }

    internal void RecurseLayout(Skin.Base? skin)
    {
        skin = _skin ?? skin;
        if (_hidden || _disposed)
        {
            return;
        }

        if (!_initialized)
        {
            _initialized = true;
            EnsureInitialized();
        }

        if (skin != null)
        {
            DoPrelayout(skin);
        }

        if (_needsLayout)
        {
            _needsLayout = false;
            if (skin != null)
            {
                Layout(skin);
            }
        }

        ArrangeInner();
        var inner = InnerBounds;
        var area = inner;
        var spacing = DockChildSpacing;
        foreach (var child in _children.ToArray())
        {
            if (child._hidden)
            {
                continue;
            }

            var dock = child._dock;
            var margin = child._margin;
            if (dock.HasFlag(Pos.Fill) || dock == Pos.None)
            {
                // Alignments apply again only when the parent's area or the child's size changed,
                // so a window moved by the player stays where it was put.
                var key = (inner.Width, inner.Height, child.Width, child.Height);
                if (dock == Pos.None && child.Alignment.Length > 0 && child._alignedFor != key)
                {
                    child.ProcessAlignments();
                    child._alignedFor = key;
                }

                continue;
            }

            if (dock.HasFlag(Pos.Top))
            {
                child.SetBounds(
                    area.X + margin.Left,
                    area.Y + margin.Top,
                    area.Width - margin.Left - margin.Right,
                    child.Height
                );
                var taken = margin.Top + child.Height + margin.Bottom + spacing.Top;
                area = new Rectangle(area.X, area.Y + taken, area.Width, Math.Max(0, area.Height - taken));
            }
            else if (dock.HasFlag(Pos.Bottom))
            {
                child.SetBounds(
                    area.X + margin.Left,
                    area.Bottom - margin.Bottom - child.Height,
                    area.Width - margin.Left - margin.Right,
                    child.Height
                );
                var taken = margin.Top + child.Height + margin.Bottom + spacing.Bottom;
                area = new Rectangle(area.X, area.Y, area.Width, Math.Max(0, area.Height - taken));
            }
            else if (dock.HasFlag(Pos.Left))
            {
                child.SetBounds(
                    area.X + margin.Left,
                    area.Y + margin.Top,
                    child.Width,
                    area.Height - margin.Top - margin.Bottom
                );
                var taken = margin.Left + child.Width + margin.Right + spacing.Left;
                area = new Rectangle(area.X + taken, area.Y, Math.Max(0, area.Width - taken), area.Height);
            }
            else if (dock.HasFlag(Pos.Right))
            {
                child.SetBounds(
                    area.Right - margin.Right - child.Width,
                    area.Y + margin.Top,
                    child.Width,
                    area.Height - margin.Top - margin.Bottom
                );
                var taken = margin.Left + child.Width + margin.Right + spacing.Right;
                area = new Rectangle(area.X, area.Y, Math.Max(0, area.Width - taken), area.Height);
            }
        }

        foreach (var child in _children.ToArray())
        {
            if (child._hidden || !child._dock.HasFlag(Pos.Fill))
            {
                continue;
            }

            var margin = child._margin;
            child.SetBounds(
                area.X + margin.Left,
                area.Y + margin.Top,
                area.Width - margin.Left - margin.Right,
                area.Height - margin.Top - margin.Bottom
            );
        }

        foreach (var child in _children.ToArray())
        {
            child.RecurseLayout(skin);
        }

        if (skin != null)
        {
            PostLayout(skin);
        }
    }

    /// <summary>Moves the control where its <see cref="Alignment"/> puts it in its parent.</summary>
    public void ProcessAlignments()
    {
        if (_parent is not { } parent || Alignment.Length == 0)
        {
            return;
        }

        var area = parent.InnerBounds;
        var x = X;
        var y = Y;
        foreach (var alignment in Alignment)
        {
            switch (alignment)
            {
                case Alignments.Top:
                    y = area.Y + _margin.Top;
                    break;
                case Alignments.Bottom:
                    y = area.Bottom - Height - _margin.Bottom;
                    break;
                case Alignments.Left:
                    x = area.X + _margin.Left;
                    break;
                case Alignments.Right:
                    x = area.Right - Width - _margin.Right;
                    break;
                case Alignments.Center:
                    x = area.X + (area.Width - Width) / 2;
                    y = area.Y + (area.Height - Height) / 2;
                    break;
                case Alignments.CenterH:
                    x = area.X + (area.Width - Width) / 2;
                    break;
                case Alignments.CenterV:
                    y = area.Y + (area.Height - Height) / 2;
                    break;
            }
        }

        SetPosition(x, y);
    }

    /// <summary>Sizes the control to hold its visible children, plus its padding.</summary>
    public bool SizeToChildren(bool width = true, bool height = true, bool recursive = false) =>
        SizeToChildren(new SizeToChildrenArgs(width, height, recursive));

    public virtual bool SizeToChildren(SizeToChildrenArgs args)
    {
        var owner = _innerPanel ?? this;
        if (args.Recursive)
        {
            foreach (var child in owner._children)
            {
                if (!child._hidden)
                {
                    child.SizeToChildren(args);
                }
            }
        }

        var right = 0;
        var bottom = 0;
        foreach (var child in owner._children)
        {
            if (child._hidden)
            {
                continue;
            }

            right = Math.Max(right, child.Bounds.Right + child._margin.Right);
            bottom = Math.Max(bottom, child.Bounds.Bottom + child._margin.Bottom);
        }

        if (owner != this)
        {
            right += owner.X + owner._padding.Right;
            bottom += owner.Y + owner._padding.Bottom;
        }

        return SetSize(
            args.Width ? right + _padding.Right : Width,
            args.Height ? bottom + _padding.Bottom : Height
        );
    }

    #endregion

    #region Visibility and state

    public bool IsHidden
    {
        get => _hidden;
        set
        {
            if (_hidden == value)
            {
                return;
            }

            _hidden = value;
            Invalidate();
            _parent?.Invalidate();
            if (value)
            {
                InputHandler.OnHidden(this);
            }
        }
    }

    public bool IsVisibleInParent
    {
        get => !_hidden;
        set => IsHidden = !value;
    }

    /// <summary>Visible, and every parent up to the canvas too.</summary>
    public bool IsVisibleInTree => !_hidden && (_parent?.IsVisibleInTree ?? this is CanvasControl);

    public virtual void Show() => IsHidden = false;

    public virtual void Hide() => IsHidden = true;

    /// <summary>Whether the pointer reaches this control; off, it lets the clicks through to what lies under.</summary>
    public bool MouseInputEnabled { get; set; } = true;

    public bool KeyboardInputEnabled { get; set; }

    /// <summary>A disabled control takes no click.</summary>
    public virtual bool IsDisabled { get; set; }

    /// <summary>Whether Tab can give this control the keyboard.</summary>
    public bool IsTabable { get; set; }

    public bool ShouldDrawBackground { get; set; } = true;

    /// <summary>Whether the game's own input is held back while this control is on screen.</summary>
    public virtual bool IsBlockingInput { get; set; }

    /// <summary>Whether the control's children and drawing are cut to its bounds.</summary>
    protected virtual bool ShouldClip { get; set; } = true;

    /// <summary>A hint that the control may be drawn once into a texture; it is drawn directly.</summary>
    public bool ShouldCacheToTexture { get; set; }

    public bool IsHovered => InputHandler.HoveredControl == this;

    public bool HasFocus => InputHandler.KeyboardFocus == this;

    /// <summary>Whether the left button went down on this control and is still held.</summary>
    protected bool IsActive => InputHandler.MouseFocus == this;

    #endregion

    #region Skin and drawing

    public Skin.Base? Skin
    {
        get => _skin ?? _parent?.Skin;
        set
        {
            _skin = value;
            Invalidate();
        }
    }

    /// <summary>The skin, or null while the control is out of any skinned tree.</summary>
    public Skin.Base? SafeSkin => Skin;

    internal string? ToolTipText { get; private set; }

    public IFont? TooltipFont { get; set; }

    public int TooltipFontSize { get; set; } = 10;

    public void SetToolTipText(string? text) => ToolTipText = string.IsNullOrEmpty(text) ? null : text;

    /// <summary>Draws this control then its children, offset and clipped to its place on the canvas.</summary>
    internal void DoRender(Skin.Base skin)
    {
        skin = _skin ?? skin;
        if (_hidden || _disposed)
        {
            return;
        }

        var renderer = skin.Renderer;
        var oldOffset = renderer.RenderOffset;
        var oldClip = renderer.ClipRegion;
        renderer.AddRenderOffset(_bounds);

        RenderUnder(skin);

        var clip = ShouldClip;
        if (clip)
        {
            renderer.AddClipRegion(RenderBounds);
            renderer.StartClip();
        }

        if (!clip || renderer.ClipRegionVisible)
        {
            Render(skin);
            foreach (var child in _children.ToArray())
            {
                child.DoRender(skin);
            }
        }

        if (clip)
        {
            renderer.ClipRegion = oldClip;
            renderer.StartClip();
        }

        RenderOver(skin);
        renderer.RenderOffset = oldOffset;
    }

    /// <summary>Drawn under the control, out of its clip.</summary>
    protected virtual void RenderUnder(Skin.Base skin)
    {
    }

    /// <summary>Draws the control itself, under its children.</summary>
    protected virtual void Render(Skin.Base skin)
    {
    }

    /// <summary>Drawn over the control and its children, out of its clip.</summary>
    protected virtual void RenderOver(Skin.Base skin)
    {
    }

    /// <summary>Called on each visible control once a frame.</summary>
    public virtual void Think()
    {
    }

    internal void ThinkTree()
    {
        if (_hidden || _disposed)
        {
            return;
        }

        Think();
        foreach (var child in _children.ToArray())
        {
            child.ThinkTree();
        }
    }

    #endregion

    #region Input

    public event GwenEventHandler<MouseButtonState>? Clicked;

    public event GwenEventHandler<MouseButtonState>? DoubleClicked;

    public event GwenEventHandler<EventArgs>? HoverEnter;

    public event GwenEventHandler<EventArgs>? HoverLeave;

    /// <summary>The topmost visible control that takes the mouse at this local point.</summary>
    public virtual Base? GetControlAt(int x, int y)
    {
        if (_hidden || x < 0 || y < 0 || x >= Width || y >= Height)
        {
            return null;
        }

        for (var index = _children.Count - 1; index >= 0; index--)
        {
            var child = _children[index];
            if (child.GetControlAt(x - child.X, y - child.Y) is { } found)
            {
                return found;
            }
        }

        return MouseInputEnabled ? this : null;
    }

    internal void InputMouseMoved(int x, int y, int dx, int dy) => OnMouseMoved(x, y, dx, dy);

    internal void InputMouseDown(MouseButton button, Point position) => OnMouseDown(button, position);

    internal void InputMouseUp(MouseButton button, Point position) => OnMouseUp(button, position);

    internal void InputMouseClicked(MouseButton button, Point position) => OnMouseClicked(button, position);

    internal void InputMouseDoubleClicked(MouseButton button, Point position) =>
        OnMouseDoubleClicked(button, position);

    internal bool InputMouseWheeled(int delta) => OnMouseWheeled(delta);

    internal void InputMouseEntered() => OnMouseEntered();

    internal void InputMouseLeft() => OnMouseLeft();

    internal bool InputKey(Keys key, bool down) => OnKeyPressed(key, down);

    internal bool InputChar(char character) => OnChar(character);

    internal void InputKeyboardFocus() => OnKeyboardFocus();

    internal void InputLostKeyboardFocus() => OnLostKeyboardFocus();

    /// <summary>The pointer moved over this control, or anywhere while it holds the mouse; canvas coordinates.</summary>
    protected virtual void OnMouseMoved(int x, int y, int dx, int dy)
    {
    }

    protected virtual void OnMouseDown(MouseButton mouseButton, Point mousePosition, bool userAction = true)
    {
    }

    protected virtual void OnMouseUp(MouseButton mouseButton, Point mousePosition, bool userAction = true)
    {
    }

    /// <summary>A button went down and up on this control; raises <see cref="Clicked"/>.</summary>
    protected virtual void OnMouseClicked(MouseButton mouseButton, Point mousePosition, bool userAction = true)
    {
        Clicked?.Invoke(this, new MouseButtonState(mouseButton, mousePosition, false));
    }

    protected virtual void OnMouseDoubleClicked(MouseButton mouseButton, Point mousePosition, bool userAction = true)
    {
        DoubleClicked?.Invoke(this, new MouseButtonState(mouseButton, mousePosition, true));
    }

    /// <summary>The wheel turned over this control; unless it scrolls, its parent gets the turn.</summary>
    protected virtual bool OnMouseWheeled(int delta) => _parent?.OnMouseWheeled(delta) ?? false;

    protected virtual void OnMouseEntered() => HoverEnter?.Invoke(this, EventArgs.Empty);

    protected virtual void OnMouseLeft() => HoverLeave?.Invoke(this, EventArgs.Empty);

    /// <summary>A key went down or up while this control has the keyboard; true when it used it.</summary>
    protected virtual bool OnKeyPressed(Keys key, bool down) => key switch
    {
        Keys.Return => OnKeyReturn(down),
        Keys.Escape => OnKeyEscape(down),
        Keys.Back => OnKeyBackspace(down),
        Keys.Delete => OnKeyDelete(down),
        Keys.Left => OnKeyLeft(down),
        Keys.Right => OnKeyRight(down),
        Keys.Home => OnKeyHome(down),
        Keys.End => OnKeyEnd(down),
        Keys.Tab => OnKeyTab(down),
        _ => false,
    };

    protected virtual bool OnKeyReturn(bool down) => false;

    protected virtual bool OnKeyEscape(bool down) => false;

    protected virtual bool OnKeyBackspace(bool down) => false;

    protected virtual bool OnKeyDelete(bool down) => false;

    protected virtual bool OnKeyLeft(bool down) => false;

    protected virtual bool OnKeyRight(bool down) => false;

    protected virtual bool OnKeyHome(bool down) => false;

    protected virtual bool OnKeyEnd(bool down) => false;

    protected virtual bool OnKeyTab(bool down) => false;

    /// <summary>A character was typed while this control has the keyboard.</summary>
    protected virtual bool OnChar(char character) => false;

    protected virtual void OnKeyboardFocus()
    {
    }

    protected virtual void OnLostKeyboardFocus()
    {
    }

    /// <summary>Gives this control the keyboard.</summary>
    public void Focus(bool moveMouse = false)
    {
        InputHandler.SetKeyboardFocus(this);
        if (moveMouse)
        {
            InputHandler.MoveMouseOver(this);
        }
    }

    /// <summary>Takes the keyboard away from this control.</summary>
    public void Blur()
    {
        if (HasFocus)
        {
            InputHandler.SetKeyboardFocus(null);
        }
    }

    public virtual bool DragAndDrop_CanAcceptPackage(Package package) => false;

    public virtual bool DragAndDrop_HandleDrop(Package package, int x, int y) => false;

    #endregion
}
