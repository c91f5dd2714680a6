using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Gwen.Input;

namespace Intersect.Client.Framework.Gwen.Control;

/// <summary>
/// The root of an interface: it holds the skin, and each frame it thinks, lays out and draws the
/// whole tree. Its coordinates are screen pixels divided by <see cref="Scale"/>.
/// </summary>
public class Canvas : Base
{
    private readonly List<Base> _delayedDeletes = [];

    public Canvas(Skin.Base skin, string? name = null) : base(null, name)
    {
        Skin = skin;
        MouseInputEnabled = false;
        ShouldClip = false;
    }

    /// <summary>How many screen pixels one unit of the canvas takes.</summary>
    public float Scale { get; set; } = 1f;

    internal void AddDelayedDelete(Base control)
    {
        if (!_delayedDeletes.Contains(control))
        {
            _delayedDeletes.Add(control);
        }
    }

    /// <summary>
    /// Once a frame, before drawing: disposes of the controls deleted since, lets every visible
    /// control think, and lays the tree out.
    /// </summary>
    public void DoThink()
    {
        ProcessDelayedDeletes();
        ThinkTree();
        RecurseLayout(Skin);
        InputHandler.OnCanvasThink(this);
    }

    private void ProcessDelayedDeletes()
    {
        while (_delayedDeletes.Count > 0)
        {
            var controls = _delayedDeletes.ToArray();
            _delayedDeletes.Clear();
            foreach (var control in controls)
            {
                control.Dispose();
            }
        }
    }

    /// <summary>Draws the tree, then the tooltip of the control under the pointer.</summary>
    public void RenderCanvas()
    {
        if (Skin is not { } skin)
        {
            return;
        }

        var renderer = skin.Renderer;
        renderer.Scale = Scale;
        renderer.RenderOffset = new Point(0, 0);
        renderer.ClipRegion = new Rectangle(0, 0, Width, Height);
        renderer.DrawColor = Color.White;
        renderer.Begin();
        renderer.StartClip();
        DoRender(skin);
        renderer.RenderOffset = new Point(0, 0);
        renderer.ClipRegion = new Rectangle(0, 0, Width, Height);
        renderer.StartClip();
        RenderToolTip(skin);
        renderer.EndClip();
        renderer.End();
    }

    private void RenderToolTip(Skin.Base skin)
    {
        if (InputHandler.HoveredControl is not { ToolTipText: { } text } control ||
            control.Canvas != this ||
            !control.IsVisibleInTree ||
            (control.TooltipFont ?? skin.DefaultFont) is not { } font)
        {
            return;
        }

        var renderer = skin.Renderer;
        var size = renderer.MeasureText(font, control.TooltipFontSize, text);
        var mouse = InputHandler.MousePosition;
        var box = new Rectangle(
            Math.Clamp(mouse.X - size.X / 2 - 4, 0, Math.Max(0, Width - size.X - 8)),
            Math.Max(0, mouse.Y - size.Y - 14),
            size.X + 8,
            size.Y + 6
        );
        renderer.DrawColor = skin.ToolTipBackground;
        renderer.DrawFilledRect(box);
        renderer.DrawColor = skin.TextColor;
        renderer.RenderText(font, control.TooltipFontSize, new Point(box.X + 4, box.Y + 3), text);
    }

    /// <summary>
    /// Closes the open menus; given the control a press fell on, keeps the menu it falls in and the
    /// menu whose owner it falls on.
    /// </summary>
    public void CloseMenus(Base? target = null)
    {
        foreach (var menu in OwnChildren.OfType<Menu>().ToArray())
        {
            if (menu.IsHidden ||
                (target != null &&
                 (InputHandler.IsWithin(target, menu) ||
                  (menu.Owner != null && InputHandler.IsWithin(target, menu.Owner)))))
            {
                continue;
            }

            menu.Close();
        }
    }

    /// <summary>The control under a canvas point, or null when the point only reaches the canvas.</summary>
    public override Base? GetControlAt(int x, int y)
    {
        var found = base.GetControlAt(x, y);
        return found == this ? null : found;
    }
}
