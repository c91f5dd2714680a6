using Intersect.Client.Framework.Gwen.Input;

namespace Intersect.Client.Framework.Gwen.Control;

/// <summary>
/// A popup on the canvas, over everything: a list of items, or any content. It opens where it is
/// placed and closes when the player presses anywhere out of it and out of its owner.
/// </summary>
public class Menu : ScrollControl
{
    public Menu(Base? parent, string? name = null) : base(parent, name)
    {
        IsHidden = true;
        Padding = new Padding(1);
    }

    /// <summary>The control the menu belongs to: presses on it leave the menu to it.</summary>
    internal Base? Owner { get; set; }

    /// <summary>Whether the items leave no room on their left for an icon.</summary>
    public bool IconMarginDisabled { get; set; }

    public MenuItem AddItem(string text, string? name = null, object? userData = null)
    {
        var item = new MenuItem(this, name)
        {
            Text = text,
            UserData = userData,
            Dock = Pos.Top,
            Padding = new Padding(IconMarginDisabled ? 6 : 24, 2, 6, 2),
        };
        return item;
    }

    /// <summary>Shows the menu over everything, placed by <see cref="OnPositioningBeforeOpen"/>.</summary>
    public void Open(Pos pos)
    {
        Show();
        BringToFront();
        OnPositioningBeforeOpen();
    }

    public virtual void Close() => Hide();

    /// <summary>A menu whose owner left the screen closes with it.</summary>
    public override void Think()
    {
        base.Think();
        if (Owner != null && !Owner.IsVisibleInTree)
        {
            Close();
        }
    }

    /// <summary>Places the menu before it opens: under the pointer, kept in the canvas.</summary>
    protected virtual void OnPositioningBeforeOpen()
    {
        var mouse = InputHandler.MousePosition;
        var canvas = Canvas;
        var x = canvas == null ? mouse.X : Math.Clamp(mouse.X, 0, Math.Max(0, canvas.Width - Width));
        var y = canvas == null ? mouse.Y : Math.Clamp(mouse.Y, 0, Math.Max(0, canvas.Height - Height));
        SetPosition(x, y);
    }

    protected override void Render(Skin.Base skin)
    {
        base.Render(skin);
        if (!ShouldDrawBackground)
        {
            return;
        }

        skin.Renderer.DrawColor = skin.BorderColor;
        skin.Renderer.DrawFilledRect(RenderBounds);
        skin.Renderer.DrawColor = skin.WindowColor;
        skin.Renderer.DrawFilledRect(new(1, 1, Width - 2, Height - 2));
    }
}

/// <summary>An item of a <see cref="Menu"/>: a text the player picks.</summary>
public class MenuItem : Button
{
    public MenuItem(Base? parent, string? name = null) : base(parent, name)
    {
        TextAlign = Pos.Left | Pos.CenterV;
        ShouldDrawBackground = false;
        SetSize(100, 22);
    }

    protected override void Render(Skin.Base skin)
    {
        if (IsHovered)
        {
            skin.Renderer.DrawColor = skin.ControlColorHovered;
            skin.Renderer.DrawFilledRect(RenderBounds);
        }

        base.Render(skin);
    }
}
