/*
 * Turns the server's world packets into client state: entering the game clears the world, entity
 * packets apply only to entities in Globals.Entities, and local-player packets apply only while
 * Globals.Me exists. Arrays are copied into existing ones by CopyInto, while the bag and spell
 * book grow through Grown to fit the slots named. Friend, party, clan application and quest lists
 * are compared with the previous ones, and News lights a menu badge for what changed, skipping the
 * first list of each kind.
 */
using Intersect.Client.Entities;
using Intersect.Client.General;
using Intersect.Client.Interface.Game;
using Intersect.Client.Items;
using Intersect.Client.Maps;
using Intersect.Client.Spells;
using Intersect.Config;
using Intersect.GameObjects;
using Intersect.Network.Packets.Server;

namespace Intersect.Client.Networking;

/// <summary>
/// The world as the server shows it: entering the game, the map grid, the maps, the entities and
/// their moves, and what the local player holds.
/// </summary>
public static partial class PacketHandler
{
    private static void RegisterWorld()
    {
        On<JoinGamePacket>(_ =>
        {
            // The old world is cleared before the state switches to in-game, so what arrives
            // afterwards lands in an empty world.
            Globals.ClearWorld();
            Globals.WaitingOnServer = false;
            Globals.JoiningGame = true;
            Globals.GameState = GameStates.InGame;
        });
        On<MapGridPacket>(packet => Globals.SetMapGrid(packet.Grid));
        On<EntityPacket>(packet => Entity.Receive(packet));
        On<MapEntitiesPacket>(Entity.ReceiveMapEntities);
        On<EntityMovePacket>(Entity.ReceiveMove);
        On<EntityLeftPacket>(packet => Globals.RemoveEntity(packet.Id));
        On<EntityDirectionPacket>(packet => WithEntity(packet.Id, entity => entity.DirectionFacing = packet.Direction));
        On<EntityVitalsPacket>(packet => WithEntity(packet.Id, entity =>
        {
            // Values are copied over the existing arrays, whose lengths stay; entries past the
            // packet's length keep their old values.
            CopyInto(packet.Vitals, entity.Vital);
            CopyInto(packet.MaxVitals, entity.MaxVital);
        }));
        On<EntityStatsPacket>(packet => WithEntity(packet.Id, entity => CopyInto(packet.Stats, entity.Stat)));
        On<EquipmentPacket>(packet => WithEntity(packet.EntityId, entity =>
        {
            // The local player learns which of its slots it wears; the others, the items they show.
            if (entity == Globals.Me)
            {
                // For the local player the worn inventory slots are copied and set tracking runs;
                // item ids below are copied for every entity, the local player included.
                CopyInto(packet.InventorySlots, entity.MyEquipment);
                PanoplieSuivi.ApresEquipement();
            }

            CopyInto(packet.ItemIds, entity.Equipment);
        }));

        On<ExperiencePacket>(packet => WithMe(me =>
        {
            // The experience gained within a level, once the first figures are known, is shown over the player.
            if (me.ExperienceToNextLevel > 0 && packet.Level == me.Level && packet.Experience > me.Experience)
            {
                // Example: staying at level 5 while going from 120 to 150 shows 30. A level
                // change, a drop, or a packet while ExperienceToNextLevel is not yet positive
                // shows nothing.
                CombatFeedback.OnExperience(packet.Experience - me.Experience);
            }

            // These overwrite the figures compared above, so the comparison must come first.
            me.Level = packet.Level;
            me.Experience = packet.Experience;
            me.ExperienceToNextLevel = packet.ExperienceToNextLevel;
            me.StatPoints = packet.StatPoints;
        }));
        On<WalletPacket>(packet => WithMe(me =>
        {
            me.Zeni = packet.Zeni;
            me.CurrencyItemId = packet.CurrencyItemId;
        }));
        On<InventoryPacket>(packet => WithMe(me =>
        {
            var slots = packet.Slots ?? [];
            // Grown only lengthens the bag to fit the highest slot named; slots the packet does
            // not name keep their previous items.
            me.Inventory = Grown(me.Inventory, slots.Select(slot => slot.Slot));
            // Negative slot numbers are skipped here, and they cannot lengthen the bag either.
            foreach (var slot in slots.Where(slot => slot.Slot >= 0))
            {
                me.Inventory[slot.Slot] = new Item { ItemId = slot.ItemId, Quantity = slot.Quantity, ItemProperties = slot.Properties ?? new() };
            }

            PanoplieSuivi.ApresSacComplet();
        }));
        On<SpellsPacket>(packet => WithMe(me =>
        {
            var slots = packet.Slots ?? [];
            me.Spells = Grown(me.Spells, slots.Select(slot => slot.Slot));
            foreach (var slot in slots.Where(slot => slot.Slot >= 0))
            {
                // The previous spell is kept so TechniqueProgress gets both old and new; an empty
                // SpellId empties the slot.
                var before = me.Spells[slot.Slot];
                me.Spells[slot.Slot] = slot.SpellId == Guid.Empty ? null : new Spell { Id = slot.SpellId, Rank = slot.Rank, Experience = slot.Experience };
                Interface.Game.Techniques.TechniqueProgress.Receive(slot.Slot, before, me.Spells[slot.Slot]);
            }
        }));
        On<HotbarPacket>(packet => WithMe(me =>
        {
            var slots = packet.Slots ?? [];
            // The hotbar keeps its own length. With 10 entries and 6 ids, entries 6 to 9 become
            // null; extra ids are ignored, and an empty Guid also empties an entry.
            for (var index = 0; index < me.Hotbar.Length; index++)
            {
                var id = index < slots.Length ? slots[index] : Guid.Empty;
                me.Hotbar[index] = id == Guid.Empty ? null : new HotbarInstance { ItemOrSpellId = id };
            }
        }));
        On<QuestProgressPacket>(packet => WithMe(me =>
        {
            // The previous progress tells news: a quest counts when it is new or its completion,
            // task or task progress changed; a vanished quest does not.
            var before = me.QuestProgress;
            // ToDictionary throws on a repeated quest id, so each quest may appear once per
            // packet.
            me.QuestProgress = (packet.Quests ?? []).ToDictionary(
                quest => quest.QuestId,
                quest => new QuestProgress { Completed = quest.Completed, TaskId = quest.TaskId, TaskProgress = quest.TaskProgress }
            );
            me.HiddenQuests = packet.HiddenQuests ?? [];
            // Only quests with a target map become map targets.
            Globals.QuestTargets = (packet.Quests ?? []).Where(quest => quest.TargetMapId != Guid.Empty)
                .Select(quest => (quest.QuestId, quest.TargetMapId, quest.TargetX, quest.TargetY)).ToList();
            Interface.Game.Annonces.ObserverQuetes();
            News(me, MenuBadge.Quests, me.QuestProgress.Any(quest => !before.TryGetValue(quest.Key, out var old) ||
                old.Completed != quest.Value.Completed || old.TaskId != quest.Value.TaskId || old.TaskProgress != quest.Value.TaskProgress));
        }));
        On<PlayerTitlesPacket>(packet => WithMe(me =>
        {
            me.TitleIds = packet.TitleIds ?? [];
            me.TitleId = packet.ActiveTitleId;
        }));
        On<PlayerOrnamentsPacket>(packet => WithMe(me =>
        {
            me.OrnamentIds = packet.OrnamentIds ?? [];
            me.OrnamentId = packet.ActiveOrnamentId;
        }));
        On<TeachingsPacket>(packet => WithMe(me =>
        {
            me.TeachingMain = (TeachingMaster)packet.Main;
            me.TeachingSecondary = (TeachingMaster)packet.Secondary;
            me.TeachingRanks = packet.Ranks ?? [];
            me.TeachingTrials = packet.Trials ?? [];
            // The counter rises on every teachings packet, so a changed value shows new data
            // arrived.
            me.TeachingsVersion++;
        }));
        On<PlayerProfessionsPacket>(packet => WithMe(me =>
        {
            me.ProfessionLevels = packet.Levels ?? [];
            me.ProfessionExperience = packet.Experience ?? [];
            me.ProfessionNextLevel = packet.NextLevel ?? [];
            me.ProfessionMaximumLevel = packet.MaximumLevel;
            me.ProfessionSpeedPerLevel = packet.SpeedPerLevel;
            me.ProfessionRarityPerLevel = packet.RarityPerLevel;
            me.ProfessionAbundancePerLevel = packet.AbundancePerLevel;
            me.ProfessionPreciseBase = packet.PreciseBase;
            me.ProfessionPrecisePerLevel = packet.PrecisePerLevel;
            me.ProfessionCraftExperiencePerSecond = packet.CraftExperiencePerSecond;
            // Rises on every professions packet, like the teachings counter.
            me.ProfessionsVersion++;
            LootFeedback.OnProfessionExperience(packet.GainedProfession, packet.Gained);
        }));
        On<KarmaPacket>(packet => WithMe(me => me.Karma = packet.Karma));
        On<KarmaStatusPacket>(packet => WithEntity(packet.PlayerId, entity =>
        {
            // The tier is kept only when the entity is a Player.
            if (entity is Player player)
            {
                player.KarmaTier = (KarmaTier)packet.Tier;
            }
        }));

        On<PartyPacket>(packet => WithMe(me =>
        {
            // News is a change in the set of member ids: a join or leave lights the badge, a
            // change of vitals or level does not.
            var before = me.Party.Select(member => member.Id).ToHashSet();
            me.Party = (packet.Members ?? []).Select(member => (Framework.Entities.IPartyMember)new PartyMember
            {
                // The sprite comes from the member's entity when this client has it loaded,
                // otherwise it stays empty.
                Id = member.Id,
                Name = member.Name,
                Level = member.Level,
                Vital = member.Vital ?? [],
                MaxVital = member.MaxVital ?? [],
                MapId = member.MapId,
                Sprite = Globals.Entities.TryGetValue(member.Id, out var entity) ? entity.Sprite : string.Empty,
            })
            .ToList();
            News(me, MenuBadge.Party, !before.SetEquals(me.Party.Select(member => member.Id)));
        }));
        On<FriendsPacket>(packet => WithMe(me =>
        {
            // Friends are compared by name: only a name missing from the previous list is news;
            // removals and status changes are not.
            var before = me.Friends.Select(friend => friend.Name).ToHashSet();
            me.Friends = (packet.Friends ?? []).Select(friend => (Framework.Entities.IFriendInstance)new FriendInstance
            {
                Name = friend.Name,
                Sprite = friend.Sprite,
                Face = friend.Face,
                Level = friend.Level,
                Online = friend.Online,
                Map = friend.Map,
                LastSeenMinutes = friend.LastSeenMinutes,
            })
            .ToList();
            News(me, MenuBadge.Friends, me.Friends.Any(friend => !before.Contains(friend.Name)));
        }));
        On<GuildPacket>(packet => WithMe(me =>
        {
            me.Guild = packet.Name ?? string.Empty;
            me.Rank = packet.Rank;
            me.GuildTag = packet.Tag ?? string.Empty;
            me.GuildEmblem = packet.Emblem;
            me.GuildColor = packet.Color;
            me.GuildMotd = packet.Motd ?? string.Empty;
            me.GuildLevel = packet.Level;
            me.GuildExperience = packet.Experience;
            me.GuildExperienceToNext = packet.ExperienceToNext;
            me.GuildWeekExperience = packet.WeekExperience;
            me.GuildMembers = packet.Members ?? [];
            me.GuildObjectives = packet.Objectives ?? [];
            // The remaining milliseconds become an end time on the local millisecond clock.
            me.GuildObjectivesEndAt = Intersect.Framework.Core.Timing.Global.Milliseconds + packet.ObjectivesRemainingMs;
            // The previous application ids are read before the list is replaced; any new id is
            // news.
            var before = me.GuildApplications.Select(application => application.Id).ToHashSet();
            me.GuildApplications = packet.Applications ?? [];
            News(me, MenuBadge.Guild, me.GuildApplications.Any(application => !before.Contains(application.Id)));
            me.GuildActivity = packet.Activity ?? [];
        }));
    }

    /// <summary>
    /// The characters whose first list of a kind came since the world was last cleared: that list, at
    /// the entry in the game, is no news.
    /// </summary>
    internal static readonly HashSet<(Guid, MenuBadge)> ListsReceived = [];

    /// <summary>
    /// Lights a dock entry's badge when the server's list brings something new (a friend, a party
    /// change, a clan application, a quest's step) and its window is closed; opening it clears it.
    /// </summary>
    private static void News(Player me, MenuBadge badge, bool news)
    {
        // Add is true the first time a pair is seen, so the first list of each kind for this
        // character only records the pair. No news, or no game menu, leaves the badge as it is.
        if (ListsReceived.Add((me.Id, badge)) || !news || Interface.Interface.GameUi?.GameMenu is not { } menu)
        {
            return;
        }

        // Any badge other than quests, friends and party, the guild included, checks the clan
        // window.
        var open = badge switch
        {
            MenuBadge.Quests => menu.JournalOpen,
            MenuBadge.Friends => menu.FriendsOpen,
            MenuBadge.Party => menu.PartyOpen,
            _ => menu.GuildOpen,
        };
        // The badge lights when its window is closed and is cleared when it is open.
        menu.SetNews(badge, !open);
    }

    private static void WithEntity(Guid id, Action<Entity> action)
    {
        // An id not in Globals.Entities drops the packet without effect.
        if (Globals.Entities.TryGetValue(id, out var entity))
        {
            action(entity);
        }
    }

    private static void WithMe(Action<Player> action)
    {
        // With no local player the packet has no effect.
        if (Globals.Me is { } me)
        {
            action(me);
        }
    }

    /// <summary>
    /// The bag and the spell book are as long as the slots the server names.
    /// </summary>
    private static T[] Grown<T>(T[] slots, IEnumerable<int> named)
    {
        // The highest slot plus one; with no slots the default -1 gives 0. Example: a bag of 4
        // with slot 7 named needs 8.
        var needed = named.DefaultIfEmpty(-1).Max() + 1;
        if (needed > slots.Length)
        {
            // Array.Resize makes a new array holding the old items, followed by default entries,
            // so callers must store the returned array. It never shrinks.
            Array.Resize(ref slots, needed);
        }

        return slots;
    }

    /// <summary>
    /// The values received, in their place; those missing keep theirs.
    /// </summary>
    private static void CopyInto<T>(T[]? from, T[]? into)
    {
        if (from != null && into != null)
        {
            // Copies the shorter length: 3 values into an array of 5 replace the first 3 and keep
            // the last 2, and extra values are dropped. A null on either side copies nothing.
            Array.Copy(from, into, Math.Min(from.Length, into.Length));
        }
    }
}
