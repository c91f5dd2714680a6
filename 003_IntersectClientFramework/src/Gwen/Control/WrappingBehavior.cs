namespace Intersect.Client.Framework.Gwen.Control;

/// <summary>Whether a label's text runs on one line or wraps to the label's width.</summary>
public enum WrappingBehavior
{
    NoWrap,

    Wrap,

    Wrapped = Wrap,
}
