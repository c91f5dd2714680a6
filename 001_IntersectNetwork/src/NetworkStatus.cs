namespace Intersect.Network;

/// <summary>
/// Where the client's connection to the server stands, as the main menu shows it.
/// </summary>
public enum NetworkStatus
{
    Unknown,

    Connecting,

    Online,

    Offline,

    Failed,

    HandshakeFailure,

    ServerFull,

    VersionMismatch,
}
