namespace Intersect.Client.Framework.Gwen.Control;

/// <summary>Which sides a control sizes to its children, and whether the children size first.</summary>
public class SizeToChildrenArgs
{
    public SizeToChildrenArgs(bool width = true, bool height = true, bool recursive = false)
    {
        Width = width;
        Height = height;
        Recursive = recursive;
    }

    public bool Width { get; }

    public bool Height { get; }

    public bool Recursive { get; }
}
