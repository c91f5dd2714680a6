using Intersect.Client.Interface.Game.Enseignements;
using Intersect.Network.Packets.Server;

namespace Intersect.Client.Networking;

/// <summary>
/// What feeds the player's own windows and HUD beyond what the world handling keeps: a master's
/// trial, its state and its end.
/// </summary>
public static partial class PacketHandler
{
    static partial void RegisterCharacter()
    {
        On<TeachingTrialPacket>(MasterTrial.OnState);
        On<TeachingTrialResultPacket>(MasterTrial.OnResult);
    }
}
