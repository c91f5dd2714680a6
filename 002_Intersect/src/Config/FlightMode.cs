namespace Intersect.Config;

/// <summary>
/// The flight form a player holds, or none.
/// </summary>
public enum FlightMode
{
    /// <summary>
    /// Zero means not flying.
    /// </summary>
    None = 0,

    Cloud = 1,

    Ki = 2,

    Nuage = 3,
}
