/*
 * Builds a tooltip-like card from pieces added by subclasses through the Add helpers, which give
 * each piece its width right away so its text wraps correctly. Once filled, FinalizeWindow stacks
 * the pieces in the order they were added, sizes the card to them, places it beside the cursor
 * inside the parent and shows it. ClearComponents disposes every piece so the next description
 * starts empty.
 */
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Input;
using Intersect.Client.Interface.Game.DescriptionWindows.Components;
using Intersect.Client.Interface.Game.Techniques;

namespace Intersect.Client.Interface.Game.DescriptionWindows;

/// <summary>
/// A description that follows the cursor: pieces (a head, lines, text, rows) stacked in a dark card,
/// set beside the cursor and kept inside the screen.
/// </summary>
public class DescriptionWindowBase : Base
{
    protected const int CardWidth = 260;

    private const int Padding = 10;

    private readonly List<ComponentBase> _components = [];

    public DescriptionWindowBase(Base parent, string name) : base(parent, name)
    {
        MouseInputEnabled = false;
        SetSize(CardWidth, Padding * 2);
    }

    protected HeaderComponent AddHeader(string name, bool centered = false) => Add(new HeaderComponent(this, name, centered));

    protected DividerComponent AddDivider(string name, bool spaced = true) => Add(new DividerComponent(this, name), spaced ? 9 : 3);

    protected DescriptionComponent AddDescription(string name, bool centered = false) => Add(new DescriptionComponent(this, name, centered));

    protected RowContainerComponent AddRowContainer(string name) => Add(new RowContainerComponent(this, name));

    private T Add<T>(T component, int height = 0) where T : ComponentBase
    {
        // Each piece gets the inner width 240 (260 less 10 on each side) before any content goes
        // in, and y 0 until FinalizeWindow stacks it; dividers get a fixed height of 9 or 3, the
        // others start at 0 and grow.
        component.SetBounds(Padding, 0, CardWidth - Padding * 2, height);
        _components.Add(component);
        return component;
    }

    /// <summary>Drops the pieces, for a new description.</summary>
    protected void ClearComponents()
    {
        foreach (var component in _components)
        {
            component.Dispose();
        }

        _components.Clear();
    }

    /// <summary>Stacks the pieces, sizes the card to them and sets it beside the cursor.</summary>
    protected void FinalizeWindow()
    {
        var y = Padding;
        foreach (var component in _components)
        {
            component.SetPosition(Padding, y);
            y = component.Y + component.Height + 4;
        }

        // The last 4-pixel gap is removed: pieces 20 and 30 high give y = 10+20+4+30+4 = 68, so
        // the card is 68 - 4 + 10 = 74 high.
        SetSize(CardWidth, y - 4 + Padding);
        if (Parent is { } screen)
        {
            // The cursor position is converted to the parent's coordinates, the space the card is
            // placed in.
            var mouse = screen.CanvasPosToLocal(InputHandler.MousePosition);
            // The card goes 16 pixels right of the cursor, and flips to 16 pixels left of it when
            // it would pass the parent's right edge.
            var x = mouse.X + 16 + Width > screen.Width ? mouse.X - 16 - Width : mouse.X + 16;
            // Math.Max keeps each clamp range valid when the card is bigger than the parent,
            // pinning it at 0.
            SetPosition(Math.Clamp(x, 0, Math.Max(0, screen.Width - Width)), Math.Clamp(mouse.Y + 16, 0, Math.Max(0, screen.Height - Height)));
        }

        Show();
        BringToFront();
    }

    protected override void Render(Framework.Gwen.Skin.Base skin)
    {
        var card = new Framework.GenericClasses.Rectangle(0, 0, Width, Height);
        TechniqueArt.Fill(skin.Renderer, card, new Color(242, 8, 11, 19));
        TechniqueArt.Outline(skin.Renderer, card, TechniqueArt.Line2);
    }
}
