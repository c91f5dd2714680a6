/*
 * Int-backed objective kinds with explicit values 0 through 6.
 */
namespace Intersect.GameObjects;

public enum TrialObjectiveKind
{
    Check = 0,
    Count = 1,
    Bar = 2,
    EnemyBar = 3,

    Exchange = 4,

    Kill = 5,

    Meter = 6,
}
