/*
 * Wanted-contract kinds. Criminal and Police take 0 and 1, and the rest continue from 2.
 */
namespace Intersect.Config;

public enum WantedContractKind
{
    Criminal,

    Police,

    Bounty = 2,

    Faction = 3,

    Gang = 4,

    PoliceBounty = 5,
}
