namespace Intersect.GameObjects;

/// <summary>
/// None at zero means no family; int-backed.
/// </summary>
public enum TechniqueFamily
{
    None = 0,
    KiBlast = 1,
    Beam = 2,
    Melee = 3,
    Support = 4,
    Transformation = 5,
    Ultimate = 6,

    /// <summary>A technique thrown as a projectile, shown like a beam.</summary>
    Projectile = 7,

    // SpellMastery reads a family left unnamed, the default None, as Unknown.
    Unknown = None,
    // TechniquesWindow filters with it the family SpellMastery gives as KiBlast.
    Ki = KiBlast,
    // PersonnageScreen compares it with SpellMastery.FamilyOf, which gives Transformation.
    Form = Transformation,
}
