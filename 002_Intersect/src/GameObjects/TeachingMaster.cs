namespace Intersect.GameObjects;

/// <summary>
/// None at zero stands for no master; backed by int.
/// </summary>
public enum TeachingMaster
{
    None = 0,
    Piccolo = 1,
    Tortue = 2,
    Tenshinhan = 3,
    Krillin = 4,

    // The enrolment screens read the master of a player without one, None, as Aucun.
    Aucun = None,

    // TeachingTexts keys it "tortue", the Tortue of Teachings.
    Roshi = Tortue,

    Kami = 5,

    Dende = 6,

    Tsuru = 7,
}
