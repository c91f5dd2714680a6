namespace Intersect.Config;

public enum KarmaTier
{
    /// <summary>
    /// First value, the default.
    /// </summary>
    Neutral,

    Hero,

    Suspect,

    Criminal,

    Good = Hero,

    Heroic = Hero,

    Villain = Criminal,
}
