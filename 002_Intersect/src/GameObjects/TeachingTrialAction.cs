/*
 * Int-backed trial actions 0 through 3, with Start as the default.
 */
namespace Intersect.GameObjects;

public enum TeachingTrialAction
{
    Start = 0,
    SwearMain = 1,
    SwearSecondary = 2,
    Renounce = 3,
}
