using Intersect.Client.Interface.Game.Chat;
using Intersect.Client.Interface.Game.Rankings;
using Intersect.Client.Interface.Game.Trades;
using Intersect.Network.Packets.Server;

namespace Intersect.Client.Networking;

/// <summary>
/// What the chat, the rankings and the trade are told: a line of the chat, a ranking's page and a
/// player's profile, the state of the trade.
/// </summary>
public static partial class PacketHandler
{
    static partial void RegisterSocial()
    {
        // A player's line is white; the game's own lines (no speaker) take the alerts' colour.
        On<ChatMessagePacket>(packet => ChatboxMsg.AddMessage(new ChatboxMsg(
            packet.Message,
            string.IsNullOrEmpty(packet.Target) ? CustomColors.Alerts.Info : Color.White,
            packet.Type,
            packet.Target
        )));
        On<RankingPacket>(RankingState.OnRanking);
        On<RankingProfilePacket>(RankingState.OnProfile);
        On<TradeStatusPacket>(packet => TradeState.Apply(packet.MyZeni, packet.TheirZeni, packet.MyReady, packet.TheirReady, packet.Revision));
    }
}
