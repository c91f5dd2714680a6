namespace Intersect.Client.Framework.Gwen.Control.EventArguments;

/// <summary>The item a <see cref="ComboBox"/> just selected.</summary>
public class ItemSelectedEventArgs : EventArgs
{
    public ItemSelectedEventArgs(MenuItem? selectedItem, bool selectedUserAction = true)
    {
        SelectedItem = selectedItem;
        SelectedUserAction = selectedUserAction;
    }

    public MenuItem? SelectedItem { get; }

    /// <summary>False when the code chose the item rather than the player.</summary>
    public bool SelectedUserAction { get; }
}
