namespace Intersect.Enums;

/// <summary>The admin actions the game sends; each one is a class in Intersect.Admin.Actions.</summary>
public enum AdminAction
{
    GiveItem,

    GiveSpell,

    GiveOrnament,

    GiveTitle,

    SetClass,

    SetKarma,

    SetLevel,

    SetZeni,
}
