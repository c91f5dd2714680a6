namespace Intersect.Client.Framework.Gwen.DragDrop;

/// <summary>What is carried in a drag and offered to the control it is dropped on.</summary>
public class Package
{
    public string? Name { get; set; }

    public object? UserData { get; set; }
}
