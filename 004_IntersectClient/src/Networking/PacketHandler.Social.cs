using Intersect.Client.General;
using Intersect.Client.Interface.Game;
using Intersect.Client.Interface.Game.Chat;
using Intersect.Client.Interface.Game.Rankings;
using Intersect.Client.Interface.Game.Trades;
using Intersect.GameObjects;
using Intersect.Network.Packets.Server;

namespace Intersect.Client.Networking;

/// <summary>
/// What the chat, the rankings, the clans and the trade are told: a line of the chat and its
/// corrected text, an emote over who plays it, a ranking's
/// page and a player's profile, a page of the clans' directory or a clan's page, where the story
/// stands, the state of the trade.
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
            packet.Target,
            packet.MessageId
        )));
        On<ChatReprisePacket>(packet => ChatboxMsg.Reprendre(packet.MessageId, packet.Texte));
        On<PlayEmoteResponsePacket>(packet => WithEntity(packet.EntityId, entity =>
        {
            if (EmoteDescriptor.Get(packet.EmoteId) is { } emote)
            {
                entity.ShowEmote(emote);
            }
        }));
        On<RankingPacket>(RankingState.OnRanking);
        On<RankingProfilePacket>(RankingState.OnProfile);
        On<GuildDirectoryPacket>(packet => WithMe(me =>
        {
            me.GuildDirectory = packet.Entries ?? [];
            me.GuildDirectoryPage = packet.Page;
            me.GuildDirectoryTotal = packet.Total;
            me.GuildAppliedTo = packet.AppliedTo ?? string.Empty;
            me.GuildProfile = packet.Profile ?? me.GuildProfile;
        }));
        On<StoryPacket>(packet =>
        {
            var previous = Globals.StoryQuestId;
            Globals.StoryQuestId = packet.QuestId;
            Globals.StoryGiver = packet.Giver ?? string.Empty;
            Globals.StoryPlace = packet.Place ?? string.Empty;
            StoryThread.Observe(previous, packet.QuestId, Globals.StoryGiver, Globals.StoryPlace);
        });
        On<TradeStatusPacket>(packet => TradeState.Apply(packet.MyZeni, packet.TheirZeni, packet.MyReady, packet.TheirReady, packet.Revision));
    }
}
