namespace Intersect.Client.Framework.Gwen;

/// <summary>
/// Where a control docks in its parent, or where a text sits in its control: flags that combine,
/// as <c>Pos.Left | Pos.CenterV</c>.
/// </summary>
[Flags]
public enum Pos
{
    None = 0,

    Left = 1 << 1,

    Right = 1 << 2,

    Top = 1 << 3,

    Bottom = 1 << 4,

    CenterV = 1 << 5,

    CenterH = 1 << 6,

    Fill = 1 << 7,

    Center = CenterV | CenterH,
}
