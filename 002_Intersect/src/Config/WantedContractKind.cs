namespace Intersect.Config;

public enum WantedContractKind
{
    /// <summary>
    /// Which side posted the contract.
    /// </summary>
    Criminal,

    Police,
}
