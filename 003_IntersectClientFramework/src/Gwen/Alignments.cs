namespace Intersect.Client.Framework.Gwen;

/// <summary>
/// How a control places itself inside its parent at each layout; a control lists several
/// (<c>[Alignments.Top, Alignments.CenterH]</c>).
/// </summary>
public enum Alignments
{
    Top,

    Bottom,

    Left,

    Right,

    Center,

    CenterH,

    CenterV,
}
