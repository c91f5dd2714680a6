namespace Intersect.Config;

/// <summary>
/// What a flight state change means, for the client to react.
/// </summary>
public enum FlightEvent
{
    /// <summary>
    /// The state changed.
    /// </summary>
    State,

    /// <summary>
    /// Sent to the client when flight begins.
    /// </summary>
    TakeOff,

    /// <summary>
    /// The form ended gently.
    /// </summary>
    Land,

    /// <summary>
    /// A downward move while flying.
    /// </summary>
    Dive,

    /// <summary>
    /// The ground gone with nothing under the feet.
    /// </summary>
    Fall,

    /// <summary>
    /// A second stance refused to start inside its own cooldown.
    /// </summary>
    CloudRefused,

    Chute,

    Refuse,

    None,

    Cloud,
}
