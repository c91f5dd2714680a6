using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.Gwen.Control.EventArguments;
using Intersect.Client.Framework.Gwen.Control.Control;
using Intersect.Client.Framework.Gwen.Input;

namespace Intersect.Client.Framework.Gwen.Control;

/// <summary>
/// A window: a title bar that drags it and closes it, over a content area where its children go.
/// A modal window darkens the canvas behind it and keeps the clicks from reaching it.
/// </summary>
public class WindowControl : Base
{
    /// <summary>The state of the window that picks the texture it is drawn with.</summary>
    public enum ControlState
    {
        /// <summary>In front of the other windows.</summary>
        Active,

        /// <summary>Behind another window.</summary>
        Inactive,

        /// <summary>Under the pointer.</summary>
        Hovered,
    }

    private readonly Dictionary<ControlState, IGameTexture> _images = [];

    private readonly Titlebar _titlebar;

    private bool _isClosable = true;

    public WindowControl(Base? parent, string? title = "", bool modal = false, string? name = null) : base(parent, name)
    {
        SetSize(300, 200);
        _titlebar = new Titlebar(this);
        _titlebar.Label.Text = title ?? string.Empty;
        var content = new Base(this, "InnerPanel")
        {
            Dock = Pos.Fill,
            MouseInputEnabled = false,
        };
        _innerPanel = content;
        KeyboardInputEnabled = false;
        if (modal)
        {
            MakeModal();
        }
    }

    /// <summary>Raised when the window was closed.</summary>
    public event GwenEventHandler<EventArgs>? Closed;

    public Titlebar Titlebar => _titlebar;

    public Label TitleLabel => _titlebar.Label;

    public Rectangle TitleBarBounds => _titlebar.Bounds;

    /// <summary>Whether the title bar shows the close button.</summary>
    public bool IsClosable
    {
        get => _isClosable;
        set
        {
            _isClosable = value;
            _titlebar.CloseButton.IsHidden = !value;
        }
    }

    /// <summary>Whether closing the window also deletes it.</summary>
    public bool DeleteOnClose { get; set; }

    public bool IsResizable { get; set; } = true;

    public void DisableResizing() => IsResizable = false;

    /// <summary>The padding of the content area.</summary>
    public Padding InnerPanelPadding
    {
        get => InnerPanel!.Padding;
        set => InnerPanel!.Padding = value;
    }

    /// <summary>Whether the window sits over a darkened canvas that keeps the clicks.</summary>
    private bool IsModal => Parent is Modal;

    /// <summary>Puts the window over a layer that covers the canvas and keeps the clicks from what lies under.</summary>
    private void MakeModal()
    {
        if (IsModal || Parent is not { } parent)
        {
            return;
        }

        var modal = new Modal(parent);
        var position = new Point(X, Y);
        Parent = modal;
        SetPosition(position.X, position.Y);
    }

    /// <summary>The texture the window is drawn with in a state, the same for both when no state is given.</summary>
    public void SetImage(IGameTexture? texture, string? fileName, ControlState? state = null)
    {
        texture ??= string.IsNullOrEmpty(fileName)
            ? null
            : GameContentManager.Current?.GetTexture(TextureType.Gui, fileName);
        ControlState[] targets = state is { } only ? [only] : [ControlState.Active, ControlState.Inactive];
        foreach (var target in targets)
        {
            if (texture == null)
            {
                _images.Remove(target);
            }
            else
            {
                _images[target] = texture;
            }
        }
    }

    /// <summary>Whether the window is drawn with an image rather than the skin's plate.</summary>
    internal bool HasImage => _images.Count > 0;

    /// <summary>Hides the window, raises <see cref="Closed"/>, and deletes it when it deletes on close.</summary>
    public virtual void Close()
    {
        Hide();
        Closed?.Invoke(this, EventArgs.Empty);
        if (DeleteOnClose)
        {
            DelayedDelete();
        }
    }

    /// <summary>The pointer is over the window or one of its controls.</summary>
    private bool IsUnderPointer => InputHandler.IsWithin(InputHandler.HoveredControl, this);

    /// <summary>The window is the frontmost of its siblings.</summary>
    private bool IsOnTop => Parent is not { } parent ||
                           parent.OwnChildren.LastOrDefault(child => !child.IsHidden) == this ||
                           parent is Modal;

    protected override void Render(Skin.Base skin)
    {
        base.Render(skin);
        var state = IsOnTop ? ControlState.Active : ControlState.Inactive;
        var image = (IsUnderPointer ? _images.GetValueOrDefault(ControlState.Hovered) : null) ??
                    _images.GetValueOrDefault(state) ??
                    _images.GetValueOrDefault(ControlState.Active);
        var renderer = skin.Renderer;
        if (image != null)
        {
            renderer.DrawTexturedRect(image, RenderBounds, Color.White);
            return;
        }

        if (!ShouldDrawBackground)
        {
            return;
        }

        renderer.DrawColor = skin.BorderColor;
        renderer.DrawFilledRect(RenderBounds);
        renderer.DrawColor = skin.WindowColor;
        renderer.DrawFilledRect(new Rectangle(1, 1, Width - 2, Height - 2));
    }

    protected override void Dispose(bool disposing)
    {
        var modal = Parent as Modal;
        base.Dispose(disposing);
        modal?.Dispose();
    }
}
