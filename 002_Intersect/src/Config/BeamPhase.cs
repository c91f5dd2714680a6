/*
 * Byte-backed phases of a beam: None, Charging, Firing, FlyingUp, Declined.
 */
namespace Intersect.Config;

public enum BeamPhase : byte
{
    None = 0,

    Charging = 1,

    Firing = 2,

    FlyingUp = 3,

    Declined = 4,
}
