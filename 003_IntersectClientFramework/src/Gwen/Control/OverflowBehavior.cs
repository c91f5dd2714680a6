namespace Intersect.Client.Framework.Gwen.Control;

/// <summary>What a container does with the content that runs past its edge.</summary>
public enum OverflowBehavior
{
    /// <summary>A scroll bar appears when the content runs past.</summary>
    Auto,

    /// <summary>The content is cut, with no scroll bar.</summary>
    Hidden,

    /// <summary>A scroll bar always shows.</summary>
    Scroll,

    /// <summary>The content is drawn past the edge, uncut.</summary>
    Visible,

    /// <summary>Drawn past the edge, uncut; the control's children stand out of its area.</summary>
    TransparentChildren,
}
