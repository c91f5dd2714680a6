namespace Intersect.Client.Core;

public static partial class Main
{
    /// <summary>
    /// Connects to the server of the settings, and hands each packet that arrived since the last
    /// frame to the packet handler.
    /// </summary>
    static partial void UpdateNetwork() => Networking.Network.Update();
}
