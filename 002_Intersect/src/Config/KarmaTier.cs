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

    Good,

    // PersonnageScreen's band names the top tier Heroic and lights it for the player's tier, which TierOf gives as Hero.
    Heroic = Hero,
}
