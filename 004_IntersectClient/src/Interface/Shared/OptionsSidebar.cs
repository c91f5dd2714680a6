using Intersect.Client.Framework.Input;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Gwen;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Input;
using Intersect.Client.Interface.Game;
using Intersect.Client.Interface.Game.EntityPanel;

using Base = Intersect.Client.Framework.Gwen.Control.Base;
using Skin = Intersect.Client.Framework.Gwen.Skin.Base;

namespace Intersect.Client.Interface.Shared;

/// <summary>
/// The options window's left navigation: a caps heading, then one item per page down a single
/// column, each a full-width tab with its glyph and its label. The selected item uses the
/// selected tab artwork, the hovered one the hover artwork.
///
/// It is drawn rather than built with <c>TabButton</c> because that button sizes itself to its
/// label, while these items all take the column's full width.
/// </summary>
internal sealed class OptionsSidebar : Base
{
    private const int ItemTop = 36;
    private const int ItemStep = 44;
    private const int NavigationLeft = 8;
    private const int ItemWidth = 168;
    private const int ItemHeight = 38;

    public string Heading { get; set; } = string.Empty;

    public (string Label, string Glyph)[] Items { get; set; } = [];

    public OptionsSidebar(Base parent, string name) : base(parent, name)
    {
        MouseInputEnabled = true;
    }

    public int Selected { get; set; }
    public Action<int>? Picked { get; set; }

    protected override void Render(Skin skin)
    {
        var renderer = skin.Renderer;
        // Draws from pixel 14 with this fixed geometry; only the items come from Items.
        OptionsStyle.Caps(renderer, Heading, 14, 12, 18, OptionsStyle.Dim);
        var hovered = HoveredItem();
        for (var index = 0; index < Items.Length; index++)
        {
            var y = ItemTop + index * ItemStep;
            var selected = index == Selected;
            // The selected item's artwork wins over the hover's.
            var artwork = selected ? "galvoria_tab_selected.png" : index == hovered ? "galvoria_tab_hover.png" : "galvoria_tab.png";
            OptionsStyle.NinePatch(
                renderer, artwork, NavigationLeft, y, ItemWidth, ItemHeight,
                10, GalvoriaHud.White
            );
            OptionsStyle.Draw(
                renderer, "galvoria_option_glyphe_" + Items[index].Glyph + ".png", 18,
                y + 7,
                selected || index == hovered ? OptionsStyle.OrangeLight : OptionsStyle.Glyph
            );
            GalvoriaHud.TextLeft(
                renderer,
                OptionsStyle.Body,
                11,
                Items[index].Label,
                52, y,
                ItemHeight, selected ? OptionsStyle.White : index == hovered ? OptionsStyle.OrangeLight : OptionsStyle.Soft,
                false
            );
        }
    }

    protected override void OnMouseClicked(MouseButton mouseButton, Point mousePosition, bool userAction = true)
    {
        base.OnMouseClicked(mouseButton, mousePosition, userAction);
        // Picked fires even for the item already selected; Selected is not changed here, so the
        // handler must set it.
        var index = ItemAt(CanvasPosToLocal(mousePosition));
        if (index >= 0)
        {
            Picked?.Invoke(index);
        }
    }

    private int HoveredItem()
    {
        if (!IsHovered)
        {
            return -1;
        }

        return ItemAt(CanvasPosToLocal(InputHandler.MousePosition));
    }

    private int ItemAt(Point local)
    {
        if (local.X < NavigationLeft ||
            local.X >= NavigationLeft + ItemWidth ||
            local.Y < ItemTop)
        {
            return -1;
        }

        // Each 44-pixel step holds a 38-pixel item and a 6-pixel gap: y = 36 + 44 + 40 lies in
        // that gap and hits nothing.
        var index = (local.Y - ItemTop) / ItemStep;
        if (index >= Items.Length || (local.Y - ItemTop) % ItemStep >= ItemHeight)
        {
            return -1;
        }

        return index;
    }
}
