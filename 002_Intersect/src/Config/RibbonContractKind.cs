namespace Intersect.Config;

public enum RibbonContractKind
{
    /// <summary>
    /// Kinds of contract listed in order.
    /// </summary>
    Smuggling,

    HeroHead,

    Sabotage,
}
