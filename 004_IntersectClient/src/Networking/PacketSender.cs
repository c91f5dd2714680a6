/*
 * Turns each client request into one packet object and hands it straight to Network.SendPacket,
 * with no checks or state of its own, so the caller must validate slots, quantities, ids and text
 * first. The methods are grouped by area and each is a single expression. Default arguments become
 * literal packet fields: Guid.Empty for no target, empty strings and zeros. Whatever the server
 * sends back arrives separately through PacketHandler.HandlePacket, so nothing here waits for or
 * returns an answer.
 */
using Intersect.Enums;
using Intersect.Framework.Core.GameObjects.Dungeons;
using Intersect.Framework.Core.GameObjects.Housing;
using Intersect.Framework.Core.GameObjects.Maps;
using Intersect.Framework.Core.GameObjects.Rankings;
using Intersect.Framework.Core.Market;
using Intersect.Network;
using Intersect.Network.Packets.Client;

namespace Intersect.Client.Networking;

/// <summary>
/// Every request the client makes of the server: each method builds its packet and sends it.
/// </summary>
public static class PacketSender
{
    // Account and characters.

    public static void SendLogin(string username, string password) => Network.SendPacket(new LoginPacket(username, password));

    /// <summary>
    /// The email goes out as given, even blank; FieldChecking.IsValidEmail and IsValidUsername are
    /// the form rules a caller can apply before this point.
    /// </summary>
    public static void SendCreateAccount(string username, string password, string email) =>
        Network.SendPacket(new CreateAccountPacket(username, password, email));

    /// <summary>
    /// With the default false the packet asks for a full logout; true asks to go back to the
    /// character list, and the flag is the only content.
    /// </summary>
    public static void SendLogout(bool returnToCharacterSelect = false) => Network.SendPacket(new LogoutPacket(returnToCharacterSelect));

    public static void SendNewCharacter() => Network.SendPacket(new NewCharacterPacket());

    /// <summary>
    /// The sprite travels as a plain int beside the class id, with no range check here.
    /// </summary>
    public static void SendCreateCharacter(string name, Guid classId, int sprite) => Network.SendPacket(new CreateCharacterPacket(name, classId, sprite));

    public static void SendDeleteCharacter(Guid characterId) => Network.SendPacket(new DeleteCharacterPacket(characterId));

    public static void SendSelectCharacter(Guid characterId) => Network.SendPacket(new SelectCharacterPacket(characterId));

    public static void SendRequestPasswordReset(string nameOrEmail) => Network.SendPacket(new RequestPasswordResetPacket(nameOrEmail));

    // The world.

    public static void SendMove(Guid mapId, int x, int y, Direction direction) => Network.SendPacket(new MovePacket(mapId, x, y, direction));

    /// <summary>
    /// Only the facing is sent, with no map or tile, unlike SendMove, which carries both.
    /// </summary>
    public static void SendDirection(Direction direction) => Network.SendPacket(new DirectionPacket(direction));

    /// <summary>
    /// Several maps can be asked for in one packet, one cache key each; an empty array still sends
    /// a packet.
    /// </summary>
    public static void SendNeedMap(ObjectCacheKey<MapDescriptor>[] keys) => Network.SendPacket(new GetObjectData<MapDescriptor>(keys));

    /// <summary>
    /// The clash fields are filled with 0, 0 and Coup is set after construction. For example,
    /// SendAttack(id, true) sends a heavy Ordinaire attack with circle 0, gap 0 and Coup 0.
    /// SendFrappeDeClash below uses the same packet with those two numbers filled.
    /// </summary>
    public static void SendAttack(Guid target, bool heavy = false, GesteDeCoup geste = GesteDeCoup.Ordinaire, byte coup = 0) =>
        Network.SendPacket(new AttackPacket(target, heavy, geste, 0, 0) { Coup = coup });

    /// <summary>
    /// A press on a clash circle: the circle's number and how early (negative) or late it came.
    /// </summary>
    public static void SendFrappeDeClash(Guid target, int cercle, int ecart) =>
        Network.SendPacket(new AttackPacket(target, false, GesteDeCoup.FrappeDeClash, cercle, ecart));

    /// <summary>
    /// Each axis fits in a signed byte (-128 to 127), so a caller holding ints must narrow them
    /// before the call.
    /// </summary>
    public static void SendVanishRequest(sbyte sensX, sbyte sensY) => Network.SendPacket(new VanishRequestPacket(sensX, sensY));

    public static void SendSprint(bool sprinting) => Network.SendPacket(new SprintPacket(sprinting));

    /// <summary>
    /// Unlike the vanish request, the direction here is a pair of floats, sent together with a
    /// target id.
    /// </summary>
    public static void SendDashRequest(float sensX, float sensY, Guid cibleId) => Network.SendPacket(new DashRequestPacket(sensX, sensY, cibleId));

    /// <summary>
    /// The map id is sent with the byte array exactly as the caller built it; nothing here checks
    /// its length against the map.
    /// </summary>
    public static void SendEauDesCases(Guid mapId, byte[] cases) => Network.SendPacket(new EauDesCasesPacket(mapId, cases));

    public static void SendActivateEvent(Guid eventId) => Network.SendPacket(new ActivateEventPacket(eventId));

    /// <summary>
    /// The answer is a single byte, so at most 256 distinct choices can be told apart.
    /// </summary>
    public static void SendEventResponse(Guid eventId, byte response) => Network.SendPacket(new EventResponsePacket(eventId, response));

    /// <summary>
    /// The target defaults to an empty string for channels that name no recipient.
    /// </summary>
    public static void SendChatMsg(string message, byte channel, string target = "") => Network.SendPacket(new ChatMsgPacket(message, channel, target));

    // Inventory, equipment, stats and spells.

    public static void SendUseItem(int slot, Guid targetId = default) => Network.SendPacket(new UseItemPacket(slot, targetId));

    /// <summary>
    /// The quantity is sent as asked; nothing here compares it with what the slot holds.
    /// </summary>
    public static void SendDropItem(int slot, int quantity) => Network.SendPacket(new DropItemPacket(slot, quantity));

    public static void SendSwapItems(int from, int to) => Network.SendPacket(new SwapItemsPacket(from, to));

    /// <summary>
    /// Without a target the id is Guid.Empty, the same default that SendUseItem uses.
    /// </summary>
    public static void SendUseSpell(int slot, Guid targetId = default) => Network.SendPacket(new UseSpellPacket(slot, targetId));

    /// <summary>
    /// CibleLiee is set through the initializer after the constructor's four fields. One packet
    /// covers starting, charging and cancelling, told apart by the two flags.
    /// </summary>
    public static void SendBeam(int slot, bool charging, bool cancel, float angle, Guid cibleLiee) =>
        Network.SendPacket(new BeamRequestPacket(slot, charging, cancel, angle) { CibleLiee = cibleLiee });

    public static void SendUnequipItem(int slot) => Network.SendPacket(new UnequipItemPacket(slot));

    /// <summary>
    /// The stat is a byte index and points a count, so several points can go to one stat in a
    /// single request.
    /// </summary>
    public static void SendUpgradeStat(byte stat, int points) => Network.SendPacket(new UpgradeStatPacket(stat, points));

    public static void SendReinitialiserLesPoints() => Network.SendPacket(new ReinitialiserLesPointsPacket());

    public static void SendEvolveSpell(int slot) => Network.SendPacket(new EvolveSpellPacket(slot));

    public static void SendForgetSpell(int slot) => Network.SendPacket(new ForgetSpellPacket(slot));

    /// <summary>
    /// The type and index are raw ints, and their meaning is left to the two ends.
    /// </summary>
    public static void SendHotbarUpdate(int slot, int type, int index) => Network.SendPacket(new HotbarUpdatePacket(slot, type, index));

    public static void SendSetActiveTitle(Guid titleId) => Network.SendPacket(new SetActiveTitlePacket(titleId));

    public static void SendSetActiveOrnament(Guid ornamentId) => Network.SendPacket(new SetActiveOrnamentPacket(ornamentId));

    public static void SendPlayEmote(Guid emoteId) => Network.SendPacket(new PlayEmotePacket(emoteId));

    public static void SendSummonFamiliar(Guid familiarId) => Network.SendPacket(new SummonFamiliarPacket(familiarId));

    /// <summary>
    /// bagEquipIndex picks which equipped bag is meant, and bagSlot picks the slot inside it.
    /// </summary>
    public static void SendRetrieveFromEquippedBag(int bagEquipIndex, int bagSlot) =>
        Network.SendPacket(new RetrieveFromEquippedBagPacket(bagEquipIndex, bagSlot));

    public static void SendUseItemFromEquippedBag(int bagEquipIndex, int bagSlot) =>
        Network.SendPacket(new UseItemFromEquippedBagPacket(bagEquipIndex, bagSlot));

    /// <summary>
    /// Source and destination may be different equipped bags, each given by an equip index and a
    /// slot.
    /// </summary>
    public static void SendSwapEquippedBagSlots(int srcBagEquipIndex, int srcBagSlot, int dstBagEquipIndex, int dstBagSlot) =>
        Network.SendPacket(new SwapEquippedBagSlotsPacket(srcBagEquipIndex, srcBagSlot, dstBagEquipIndex, dstBagSlot));

    public static void SendCraftItem(Guid craftId, int quantity) => Network.SendPacket(new CraftItemPacket(craftId, quantity));

    /// <summary>
    /// The ranks are keyed by string and passed as the caller's dictionary, together with the main
    /// and secondary choices.
    /// </summary>
    public static void SendSaveTeachings(int main, int secondary, Dictionary<string, int> ranks) =>
        Network.SendPacket(new SaveTeachingsPacket(main, secondary, ranks));

    public static void SendTeachingTrialLeave() => Network.SendPacket(new TeachingTrialLeavePacket());

    public static void SendDailyRewardClaim() => Network.SendPacket(new DailyRewardClaimPacket());

    // Quests and contracts.

    public static void SendAbandonQuest(Guid questId) => Network.SendPacket(new AbandonQuestPacket(questId));

    /// <summary>
    /// take true asks for the contract on the target and false gives it up, both through the same
    /// packet.
    /// </summary>
    public static void SendWantedContract(Config.WantedContractKind kind, Guid targetId, bool take) =>
        Network.SendPacket(new WantedContractPacket(kind, targetId, take));

    public static void SendWantedTurnInClaim() => Network.SendPacket(new WantedTurnInClaimPacket());

    /// <summary>
    /// A ribbon contract is named by a string key rather than a Guid, with the same take flag as
    /// the wanted contract.
    /// </summary>
    public static void SendRibbonContract(string key, bool take) => Network.SendPacket(new RibbonContractPacket(key, take));

    public static void SendBlackMarketBuy(Config.BlackMarketArticle article) => Network.SendPacket(new BlackMarketBuyPacket(article));

    public static void SendTrackingRadarLocate(Guid targetId) => Network.SendPacket(new TrackingRadarLocatePacket(targetId));

    public static void SendPayHellBail() => Network.SendPacket(new PayHellBailPacket());

    // Friends and party.

    public static void SendAddFriend(string name) => Network.SendPacket(new AddFriendPacket(name));

    public static void SendRemoveFriend(string name) => Network.SendPacket(new RemoveFriendPacket(name));

    /// <summary>
    /// The two overloads fill the same packet. By name, the id is Guid.Empty; by id, below, the
    /// name is an empty string, so exactly one field is meaningful.
    /// </summary>
    public static void SendPartyInvite(string name) => Network.SendPacket(new PartyInvitePacket(Guid.Empty, name));

    public static void SendPartyInvite(Guid targetId) => Network.SendPacket(new PartyInvitePacket(targetId, string.Empty));

    public static void SendPartyKick(Guid memberId) => Network.SendPacket(new PartyKickPacket(memberId));

    public static void SendPartyLeave() => Network.SendPacket(new PartyLeavePacket());

    // Guild.

    public static void SendGuildDirectory(string query, int page) => Network.SendPacket(new GuildDirectoryRequestPacket(query, page));

    public static void SendGuildProfile(string guild) => Network.SendPacket(new GuildProfileRequestPacket(guild));

    public static void SendGuildApply(string guild) => Network.SendPacket(new GuildApplyPacket(guild));

    public static void SendGuildApplicationResponse(Guid applicantId, bool accept) =>
        Network.SendPacket(new GuildApplicationResponsePacket(applicantId, accept));

    public static void SendGuildCreate(string name) => Network.SendPacket(new GuildCreatePacket(name));

    public static void SendGuildIdentity(string tag, int emblem, int color) => Network.SendPacket(new GuildIdentityPacket(tag, emblem, color));

    public static void SendGuildMotd(string motd) => Network.SendPacket(new GuildMotdPacket(motd));

    public static void SendInviteGuild(string name) => Network.SendPacket(new GuildInvitePacket(name));

    public static void SendKickGuildMember(Guid memberId) => Network.SendPacket(new GuildKickPacket(memberId));

    /// <summary>
    /// Promote and demote build the same GuildMemberRankPacket, so the change of direction comes
    /// only from the rank value the caller passes.
    /// </summary>
    public static void SendPromoteGuildMember(Guid memberId, int rank) => Network.SendPacket(new GuildMemberRankPacket(memberId, rank));

    public static void SendDemoteGuildMember(Guid memberId, int rank) => Network.SendPacket(new GuildMemberRankPacket(memberId, rank));

    public static void SendTransferGuild(Guid memberId) => Network.SendPacket(new GuildTransferPacket(memberId));

    public static void SendLeaveGuild() => Network.SendPacket(new GuildLeavePacket());

    public static void SendGuildDisband() => Network.SendPacket(new GuildDisbandPacket());

    // Market, auction house, casino, rankings.

    public static void SendMarketSearch(string query, MarketCategory category, MarketSort sort, int page) =>
        Network.SendPacket(new MarketSearchPacket(query, category, sort, page));

    public static void SendMarketMyListings() => Network.SendPacket(new MarketMyListingsPacket());

    /// <summary>
    /// The price is per unit and a long. For example, 3 items at 1500 each send quantity 3 and
    /// unitPrice 1500, and no total is computed here.
    /// </summary>
    public static void SendMarketSell(int slot, int quantity, long unitPrice) => Network.SendPacket(new MarketSellPacket(slot, quantity, unitPrice));

    /// <summary>
    /// The buyer also sends a unit price along with the listing id and quantity.
    /// </summary>
    public static void SendMarketBuy(Guid listingId, int quantity, long unitPrice) => Network.SendPacket(new MarketBuyPacket(listingId, quantity, unitPrice));

    public static void SendMarketCancel(Guid listingId) => Network.SendPacket(new MarketCancelPacket(listingId));

    public static void SendMarketCollect() => Network.SendPacket(new MarketCollectPacket());

    /// <summary>
    /// Many item ids go in one request; the slot number travels with them unchanged.
    /// </summary>
    public static void SendMarketPrices(Guid[] itemIds, int slot) => Network.SendPacket(new MarketPricesPacket(itemIds, slot));

    /// <summary>
    /// One packet serves every auction house action. Fields an action does not use keep their
    /// defaults: Guid.Empty, 0, an empty search text and itemType -1. For example, a search sends
    /// only the action, the text and perhaps an item type.
    /// </summary>
    public static void SendAuctionHouseAction(
        AuctionHouseAction action,
        Guid listingId = default,
        int inventorySlot = 0,
        int quantity = 0,
        long price = 0,
        string searchText = "",
        int itemType = -1
    ) =>
        Network.SendPacket(new AuctionHouseActionPacket(action, listingId, inventorySlot, quantity, price, searchText, itemType));

    /// <summary>
    /// The bet is an int, and nothing here checks it against the player's money.
    /// </summary>
    public static void SendCasinoBet(int bet) => Network.SendPacket(new CasinoBetPacket(bet));

    public static void SendRankingRequest(RankingQuery query) => Network.SendPacket(new RankingRequestPacket(query));

    public static void SendRankingProfileRequest(Guid playerId) => Network.SendPacket(new RankingProfileRequestPacket(playerId));

    // Travel, dungeons and houses.

    public static void SendWaypointTeleport(Guid waypointId) => Network.SendPacket(new WaypointTeleportPacket(waypointId));

    /// <summary>
    /// World map destinations are named by a string id, unlike waypoints, which use a Guid.
    /// </summary>
    public static void SendWorldMapTeleport(string destinationId) => Network.SendPacket(new WorldMapTeleportPacket(destinationId));

    public static void SendDungeonEnter(Guid dungeonId, DungeonDifficulty difficulty) => Network.SendPacket(new DungeonEnterPacket(dungeonId, difficulty));

    public static void SendDungeonLeave() => Network.SendPacket(new DungeonLeavePacket());

    /// <summary>
    /// The offsets place the chosen capsule on the terrain of the given map.
    /// </summary>
    public static void SendHouseBuy(Guid mapId, Guid terrainId, Guid capsuleId, int offsetX, int offsetY) =>
        Network.SendPacket(new HouseBuyPacket(mapId, terrainId, capsuleId, offsetX, offsetY));

    /// <summary>
    /// An upgrade names only the capsule and offsets, with no map or terrain, unlike buying.
    /// </summary>
    public static void SendHouseUpgrade(Guid capsuleId, int offsetX, int offsetY) => Network.SendPacket(new HouseUpgradePacket(capsuleId, offsetX, offsetY));

    public static void SendHouseSell() => Network.SendPacket(new HouseSellPacket());

    public static void SendHouseDoor(Guid mapId, Guid terrainId) => Network.SendPacket(new HouseDoorPacket(mapId, terrainId));

    /// <summary>
    /// The whole access setting is sent at once as one HouseAccess value.
    /// </summary>
    public static void SendHouseAccess(HouseAccess access) => Network.SendPacket(new HouseSetAccessPacket(access));

    public static void SendHouseShowOut(Guid visitorId) => Network.SendPacket(new HouseShowOutPacket(visitorId));

    /// <summary>
    /// open true lets the knocking visitor in, and false turns them away.
    /// </summary>
    public static void SendHouseKnockAnswer(Guid visitorId, bool open) => Network.SendPacket(new HouseKnockAnswerPacket(visitorId, open));

    /// <summary>
    /// The furniture id, item id, tile, variant and mirror flag all travel together, so one request
    /// places or re-places a piece.
    /// </summary>
    public static void SendHouseFurniturePlace(Guid furnitureId, Guid itemId, int x, int y, int variant, bool mirror) =>
        Network.SendPacket(new HouseFurniturePlacePacket(furnitureId, itemId, x, y, variant, mirror));

    public static void SendHouseFurnitureStore(Guid furnitureId) => Network.SendPacket(new HouseFurnitureStorePacket(furnitureId));

    public static void SendHouseFurnitureUse(Guid furnitureId) => Network.SendPacket(new HouseFurnitureUsePacket(furnitureId));
}
