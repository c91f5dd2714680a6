/*
 * Ribbon contract kinds. The three unnumbered ones take 0 to 2, and Casse continues at 3.
 */
namespace Intersect.Config;

public enum RibbonContractKind
{
    Smuggling,

    HeroHead,

    Sabotage,

    Casse = 3,

    Head = 4,

    Hunted = 5,

    Tracked = 6,

    Transformed = 7,
}
