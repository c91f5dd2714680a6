using Intersect.Client.Framework.Gwen.Control.EventArguments;
using Intersect.Client.Framework.Input;

namespace Intersect.Client.Framework.Gwen.Control;

/// <summary>
/// A button showing the chosen item of a list: a click opens the list under it, a click on an
/// item chooses it and raises <see cref="ItemSelected"/>.
/// </summary>
public class ComboBox : Button
{
    private readonly Menu _menu;

    private MenuItem? _selectedItem;

    public ComboBox(Base? parent, string? name = null) : base(parent, name)
    {
        TextAlign = Pos.Left | Pos.CenterV;
        Padding = new Padding(6, 2, 20, 2);
        SetSize(100, 20);
        _menu = new Menu(null, "ComboBoxMenu")
        {
            Owner = this,
            IconMarginDisabled = true,
        };
    }

    public event GwenEventHandler<ItemSelectedEventArgs>? ItemSelected;

    private IReadOnlyList<MenuItem> Items => _menu.Children.OfType<MenuItem>().ToList();

    private bool IsOpen => !_menu.IsHidden && _menu.Parent != null;

    /// <summary>The chosen item; setting it shows it without raising <see cref="ItemSelected"/>.</summary>
    public MenuItem? SelectedItem
    {
        get => _selectedItem;
        set
        {
            _selectedItem = value;
            Text = value?.Text ?? string.Empty;
        }
    }

    /// <summary>Adds an item; the first one added is shown chosen.</summary>
    public MenuItem AddItem(string label, string? name = null, object? userData = null)
    {
        var item = _menu.AddItem(label, name, userData);
        item.Font = Font;
        item.FontSize = FontSize;
        item.Clicked += (_, _) => SelectItem(item);
        if (_selectedItem == null)
        {
            SelectedItem = item;
        }

        return item;
    }

    /// <summary>Removes every item.</summary>
    public void DeleteAll()
    {
        _menu.DeleteAll();
        SelectedItem = null;
    }

    /// <summary>Chooses an item as the player does: it is shown, the list closes, the event is raised.</summary>
    private void SelectItem(MenuItem item, bool userAction = true)
    {
        SelectedItem = item;
        Close();
        ItemSelected?.Invoke(this, new ItemSelectedEventArgs(item, userAction));
    }

    private void Open()
    {
        if (Canvas is not { } canvas)
        {
            return;
        }

        _menu.Parent = canvas;
        var items = Items;
        var height = 2;
        foreach (var item in items)
        {
            item.Font = Font;
            item.FontSize = FontSize;
            height += item.Height;
        }

        var origin = ToCanvas(new Point(0, Height));
        _menu.SetSize(Width, Math.Min(height, Math.Max(40, canvas.Height - origin.Y)));
        _menu.SetPosition(origin.X, origin.Y);
        _menu.Show();
        _menu.BringToFront();
    }

    private void Close() => _menu.Hide();

    protected override void OnMouseClicked(MouseButton mouseButton, Point mousePosition, bool userAction = true)
    {
        base.OnMouseClicked(mouseButton, mousePosition, userAction);
        if (mouseButton != MouseButton.Left)
        {
            return;
        }

        if (IsOpen)
        {
            Close();
        }
        else
        {
            Open();
        }
    }

    public override void Hide()
    {
        Close();
        base.Hide();
    }

    protected override void Dispose(bool disposing)
    {
        _menu.Dispose();
        base.Dispose(disposing);
    }

    protected override void Render(Skin.Base skin)
    {
        base.Render(skin);
        // The arrow that tells the list opens downward.
        var renderer = skin.Renderer;
        renderer.DrawColor = CurrentTextColor(skin);
        var centerX = Width - 10;
        var top = Height / 2 - 2;
        for (var row = 0; row < 4; row++)
        {
            renderer.DrawFilledRect(new(centerX - 3 + row, top + row, 7 - row * 2, 1));
        }
    }
}
