/*
 * Outcomes of a tracking-radar request, with Found as the zero value.
 */
namespace Intersect.Config;

public enum TrackingRadarResult
{
    Found,

    Jammed,

    Offline,

    NotWanted,

    NoRadar,

    NotAllowed,

    TargetNotWanted,

    TargetOffline,
}
