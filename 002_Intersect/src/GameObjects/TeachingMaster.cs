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

    Aucun = None,

    Roshi = Tortue,

    Kami = 5,

    Dende = 6,

    Tsuru = 7,
}
