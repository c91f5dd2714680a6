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

    /// <summary>The names older windows give to the families above.</summary>
    Unknown = None,
    Ki = KiBlast,
    Form = Transformation,
}
