/*
 * A vertically scrolling list that holds one selected row. Each row is a label docked to the top,
 * so rows stack in the order they were added. A left click on a row calls SelectRow on its list,
 * which stores the row and raises RowSelected. Each row compares itself with SelectedRow when it
 * paints its highlight.
 */
using Intersect.Client.Framework.Gwen.Control.EventArguments;
using Intersect.Client.Framework.Input;

namespace Intersect.Client.Framework.Gwen.Control;

/// <summary>A scrolling list of text rows, one of which the player selects with a click.</summary>
public class ListBox : ScrollControl
{
    public ListBox(Base? parent, string? name = null) : base(parent, name)
    {
        // Only vertical scrolling is enabled, so rows keep the view's width and are cut rather
        // than scrolled sideways.
        EnableScroll(false, true);
    }

    public ListBoxRow? SelectedRow { get; private set; }

    public event GwenEventHandler<EventArgs>? RowSelected;

    public ListBoxRow AddRow(string text, string? name = null, object? userData = null) =>
        new(this, name)
        {
            Text = text,
            UserData = userData,
            Dock = Pos.Top,
        };

    /// <summary>
    /// Passing null clears the selection. Selecting the row already selected raises no event.
    /// </summary>
    public void SelectRow(ListBoxRow? row)
    {
        if (SelectedRow == row)
        {
            return;
        }

        SelectedRow = row;
        RowSelected?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>A row of a <see cref="ListBox"/>, lit while it is the selected one.</summary>
public class ListBoxRow : Label
{
    private readonly ListBox _list;

    public ListBoxRow(ListBox list, string? name = null) : base(list, name)
    {
        _list = list;
        MouseInputEnabled = true;
        AutoSizeToContents = false;
        TextAlign = Pos.Left | Pos.CenterV;
        Padding = new Padding(4, 0, 4, 0);
        SetSize(100, 20);
    }

    public bool IsSelected => _list.SelectedRow == this;

    protected override void OnMouseClicked(MouseButton mouseButton, Point mousePosition, bool userAction = true)
    {
        base.OnMouseClicked(mouseButton, mousePosition, userAction);
        if (mouseButton == MouseButton.Left)
        {
            _list.SelectRow(this);
        }
    }

    protected override void Render(Skin.Base skin)
    {
        // The fill is drawn before base.Render so the row's text lands on top of it. Selection
        // takes the selection colour even while hovered.
        if (IsSelected || IsHovered)
        {
            skin.Renderer.DrawColor = IsSelected ? skin.SelectionColor : skin.ControlColorHovered;
            skin.Renderer.DrawFilledRect(RenderBounds);
        }

        base.Render(skin);
    }
}
