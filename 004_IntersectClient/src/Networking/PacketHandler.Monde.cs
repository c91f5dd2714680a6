/*
 * Each handler hands one world window's packet to that window or to a static helper. It reaches
 * the game interface through GameUi, so each interface call is skipped when no game interface
 * exists. A market result is described once, then given to the market window and, when asked, to
 * the chat; detention status is stored on the local player.
 */
using Intersect.Client.General;
using Intersect.Client.Interface.Game;
using Intersect.Client.Interface.Game.Boss;
using Intersect.Client.Interface.Game.Chat;
using Intersect.Network.Packets.Server;

namespace Intersect.Client.Networking;

/// <summary>
/// The windows of the world the server opens and answers: the market and the shops, the wanted
/// board and the bounty desk, the Red Ribbon, the tracking radar, detention and pursuit, the world
/// boss, the players online.
/// </summary>
public static partial class PacketHandler
{
    /// <summary>
    /// Null when there is no game interface; every use below is a null-conditional call.
    /// </summary>
    private static GameInterface? GameUi => Interface.Interface.GameUi;

    static partial void RegisterWorldUi()
    {
        On<CasinoResultPacket>(packet => GameUi?.CasinoWindow?.ShowResult(packet.Reels, packet.Winnings, packet.NewGold));

        On<MarketOpenPacket>(packet =>
        {
            // Only an opening packet acts; one with Open false changes nothing here.
            if (packet.Open)
            {
                GameUi?.OpenMarket();
            }
        });
        On<MarketListingsPacket>(packet => GameUi?.Hdv?.OnListings(packet));
        On<MarketMyListingsResultPacket>(packet => GameUi?.Hdv?.OnMyListings(packet));
        On<MarketPricesResultPacket>(MarketPrices.OnResult);
        On<MarketResultPacket>(packet =>
        {
            var window = GameUi?.Hdv;
            // Describe is told whether the market window is open, and returns the text, whether it
            // succeeded and whether the chat should also get it; the chat colour follows the
            // success.
            var (text, success, notify) = MarketWindow.Describe(packet, window is { IsOpen: true });
            window?.OnResult(packet, text, success);
            if (notify)
            {
                ChatboxMsg.AddMessage(new ChatboxMsg(text, success ? CustomColors.Alerts.Info : CustomColors.Alerts.Error));
            }
        });

        On<WantedBoardPacket>(WantedBoardWindow.Open);
        On<WantedTurnInPacket>(WantedTurnInWindow.Open);
        On<WantedTurnInResultPacket>(packet => WantedTurnInWindow.Current?.ShowResult(packet));
        On<RubanRougePacket>(RubanRougeWindow.Open);
        On<TrackingRadarPacket>(packet => TrackingRadarWindow.Open(packet.Entries ?? [], packet.Radars));
        On<TrackingRadarResultPacket>(packet =>
            TrackingRadarWindow.Current?.ShowResult(packet.TargetId, packet.Result, packet.MapName, packet.Radars));

        On<HellBailOfferPacket>(packet => HellBailWindow.Open(packet.Bail, packet.Place));
        On<HellStatusPacket>(packet => WithMe(me =>
        {
            // The remaining sentence becomes an end time on the local millisecond clock: at 10000
            // ms with 5000 ms left it ends at 15000. Zero or negative stores 0.
            me.HellSentenceEndsAt = packet.SentenceMs > 0 ? Intersect.Framework.Core.Timing.Global.Milliseconds + packet.SentenceMs : 0;
            me.HellBail = packet.Bail;
            me.DetentionPlace = packet.Place;
        }));
        On<RecherchePacket>(RecherchePanel.Recevoir);

        On<BossMondialPacket>(BossMondial.OnEtat);
        On<BossMondialResultPacket>(BossMondial.OnResultat);
        On<JoueursEnLignePacket>(packet => MiniMapPanel.JoueursEnLigne = packet.Nombre);
    }
}
