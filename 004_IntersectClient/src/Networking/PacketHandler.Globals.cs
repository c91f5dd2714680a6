/*
 * Each handler copies one server packet's fields into the static Globals state, replacing a null
 * list with an empty one. Some handlers then ask the game interface, when one exists, to open or
 * refresh a window. The fields are set before that call, so a window opened by the same packet can
 * read this packet's values. Without a game interface the state is still stored and only the
 * window call is skipped.
 */
using Intersect.Client.General;
using Intersect.Client.Interface.Game.Chat;
using Intersect.Client.Localization;
using Intersect.Framework.Core.GameObjects.Crafting;
using Intersect.Network.Packets.Server;

namespace Intersect.Client.Networking;

/// <summary>
/// What the server says of the player's own affairs, kept in <see cref="Globals"/> for the windows
/// and the world to read.
/// </summary>
public static partial class PacketHandler
{
    /// <summary>
    /// Receipt time on the UTC millisecond clock, stamped on the wanted contracts and the ribbon
    /// contract as they arrive.
    /// </summary>
    private static long Now => Intersect.Framework.Core.Timing.Global.MillisecondsUtc;

    private static void RegisterGlobals()
    {
        On<CasinoPacket>(packet =>
        {
            Globals.CasinoCurrencyItemId = packet.CurrencyItemId;
            Globals.CasinoMinBet = packet.MinBet;
            Globals.CasinoMaxBet = packet.MaxBet;
            Interface.Interface.GameUi?.OpenCasino(packet.Close);
        });
        On<DailyRewardsPacket>(packet =>
        {
            Globals.DailyRewards = packet.Rewards ?? [];
            Globals.DailyRewardDay = packet.Day;
            Globals.DailyRewardCanClaim = packet.CanClaim;
            Globals.DailyRewardTotal = packet.TotalClaimed;
        });
        On<WantedContractsPacket>(packet =>
        {
            Globals.WantedContracts = packet.Entries ?? [];
            Globals.WantedContractsAt = Now;
        });
        On<RibbonContractHeldPacket>(packet =>
        {
            // A packet whose Has flag is false clears the contract to null whatever Entry holds;
            // the receipt time is stamped either way.
            Globals.RibbonContract = packet.Has ? packet.Entry : null;
            Globals.RibbonContractAt = Now;
        });
        On<WaypointListPacket>(packet =>
        {
            Globals.WaypointIds = packet.WaypointIds ?? [];
            Globals.WaypointNames = packet.WaypointNames ?? [];
            Globals.WaypointCostItemIds = packet.CostItemIds ?? [];
            Globals.WaypointCostAmounts = packet.CostAmounts ?? [];
            Interface.Interface.GameUi?.OpenWaypoints();
        });
        On<AuctionHousePacket>(packet =>
        {
            Globals.AuctionHouseListings = packet.Listings ?? [];
            Globals.AuctionHouseCurrencyItemId = packet.CurrencyItemId;
            Interface.Interface.GameUi?.OpenAuctionHouse(packet);
        });
        On<AchievementsPacket>(packet =>
        {
            Globals.Achievements = packet.Achievements ?? [];
            Globals.AchievementPointsEarned = packet.EarnedPoints;
            Globals.AchievementPointsTotal = packet.TotalPoints;
            Interface.Game.Annonces.ObserverSucces();
        });
        On<AchievementUnlockedPacket>(packet => Interface.Interface.GameUi?.Annonces?.Succes(packet.Id, packet.Name, packet.Points));
        // The line names the packet's label, or, when that label is null or empty, the day text
        // formatted with the packet's day number.
        On<DailyRewardGrantedPacket>(packet => ChatboxMsg.AddMessage(new ChatboxMsg(
            $"{Strings.DailyRewards.Claimed} {(string.IsNullOrEmpty(packet.Label) ? Strings.DailyRewards.Day.ToString(packet.Day) : packet.Label)}",
            CustomColors.Alerts.Accepted
        )));
        On<DragonBallsPacket>(packet => Globals.DragonBalls = packet.Owned ?? []);
        On<EmoteListPacket>(packet => Globals.OwnedEmotes = packet.OwnedEmoteIds ?? []);
        On<FamiliarListPacket>(packet =>
        {
            Globals.OwnedFamiliars = packet.OwnedFamiliarIds ?? [];
            Globals.SummonedFamiliarId = packet.SummonedFamiliarId;
            Interface.Interface.GameUi?.FamiliarWindow?.NotifyUpdate();
        });
        On<WorldMapPacket>(packet =>
        {
            // The spread builds a new collection from the visited maps, or an empty one when the
            // packet's list is null, before the world map opens.
            Globals.VisitedMaps = [.. packet.VisitedMaps ?? []];
            Interface.Interface.GameUi?.OpenWorldMap(packet);
        });
        On<CraftingTablePacket>(packet =>
        {
            // A closing packet clears the active table; otherwise the table is looked up by its id
            // before the workshop call.
            Globals.ActiveCraftingTable = packet.Close ? null : CraftingTableDescriptor.Get(packet.TableId);
            Interface.Interface.GameUi?.OpenWorkshop(packet.JournalMode, packet.Close);
        });
    }
}
