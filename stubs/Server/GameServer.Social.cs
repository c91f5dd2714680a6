/*
 * Answers the client's quest, friend, party and guild requests by changing shared state and then
 * resending whole snapshot packets, never partial updates. The people it can name are built on
 * each query from the accounts' characters and from player-type entities placed on maps. Parties
 * are lists of character ids, and the first id is the one treated as leader. Guilds are read from
 * the data on first use and then changed only in memory. Most guild edits go through ChangeGuild,
 * which applies the change and logs it. It then makes sure someone still holds rank 0, drops the
 * guild once it is empty, and resends the guild to its members before and after the change. None
 * of these packets are answered until RegisterSocialHandlers has bound the handlers.
 */
using Intersect.Enums;
using Intersect.Network.Packets.Client;
using Intersect.Network.Packets.Server;

namespace Intersect.Server;

/// <summary>
/// Someone the social windows can name: a character of an account, or another player of the data.
/// </summary>
public sealed record PlayerInfo(
    Guid Id,
    string Name,
    int Level,
    string Sprite,
    string Face,
    string ClassName,
    Guid ClassId,
    Gender Gender,
    Guid MapId,
    bool Online,
    Guid[] Equipment,
    long[] Vital,
    long[] MaxVital
);

/// <summary>
/// A guild, kept while the stand-in runs (the data's, and those players found).
/// </summary>
public sealed class Guild
{
    public string Name { get; set; } = string.Empty;

    public string Tag { get; set; } = string.Empty;

    public int Emblem { get; set; }

    public int Color { get; set; }

    public string Motd { get; set; } = string.Empty;

    public int Level { get; set; } = 1;

    public long Experience { get; set; }

    public long WeekExperience { get; set; }

    public long FoundedAt { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// Each member's id and rank, the leader's rank being 0.
    /// </summary>
    public Dictionary<Guid, int> Members { get; set; } = [];

    /// <summary>
    /// What the data gives of members that are not characters: their names.
    /// </summary>
    public Dictionary<Guid, string> Names { get; set; } = [];

    public List<GuildApplication> Applications { get; set; } = [];

    public List<GuildActivityEntry> Activity { get; set; } = [];

    public List<GuildObjective> Objectives { get; set; } = [];

    public void Log(int type, string actor, string target = "", string meta = "") =>
        Activity.Insert(0, new GuildActivityEntry(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), type, actor, target, meta));
}

/// <summary>
/// Quests, friends, party and guild.
/// </summary>
public sealed partial class GameServer
{
    private readonly List<List<Guid>> _parties = [];

    private List<Guild>? _guilds;

    public List<Guild> Guilds => _guilds ??= Data.Raw("Guilds")?.ToObject<List<Guild>>() ?? [];

    private void RegisterSocialHandlers()
    {
        On<AbandonQuestPacket>(OnAbandonQuest);
        Command("quete", "/quete NOM : la quête NOM commence à sa première étape (/quete NOM fin : elle est finie)", OnQuestCommand);
        On<AddFriendPacket>(OnAddFriend);
        On<RemoveFriendPacket>(OnRemoveFriend);
        On<PartyInvitePacket>(OnPartyInvite);
        On<PartyKickPacket>((session, packet) => LeaveParty(packet.MemberId, session));
        On<PartyLeavePacket>((session, _) => LeaveParty(session.Character!.Id, null));
        On<GuildCreatePacket>(OnGuildCreate);
        On<GuildInvitePacket>(OnGuildInvite);
        On<GuildKickPacket>((session, packet) => ChangeGuild(session, guild => guild.Members.Remove(packet.MemberId), 4, NameOf(packet.MemberId)));
        On<GuildLeavePacket>((session, _) => ChangeGuild(session, guild => guild.Members.Remove(session.Character!.Id), 3, string.Empty));
        On<GuildTransferPacket>(OnGuildTransfer);
        On<GuildMemberRankPacket>(OnGuildMemberRank);
        On<GuildMotdPacket>((session, packet) => ChangeGuild(session, guild => guild.Motd = packet.Motd ?? string.Empty, 9, string.Empty));
        On<GuildIdentityPacket>(
            (session, packet) => ChangeGuild(session, guild => (guild.Tag, guild.Emblem, guild.Color) = (packet.Tag, packet.Emblem, packet.Color), null, string.Empty)
        );
        On<GuildDisbandPacket>(OnGuildDisband);
        On<GuildApplyPacket>(OnGuildApply);
        On<GuildApplicationResponsePacket>(OnGuildApplicationResponse);
        On<GuildDirectoryRequestPacket>((session, packet) => SendGuildDirectory(session, packet.Query, packet.Page, null));
        On<GuildProfileRequestPacket>((session, packet) => SendGuildDirectory(session, string.Empty, 0, GuildNamed(packet.Guild)));
    }

    /// <summary>
    /// Every character and every other player of the data.
    /// </summary>
    public IEnumerable<PlayerInfo> People =>
        Accounts.SelectMany(account => account.Characters)
            .Select(
                character => new PlayerInfo(
                    character.Id,
                    character.Name,
                    character.Level,
                    character.Sprite,
                    character.Face,
                    character.ClassName,
                    character.ClassId,
                    character.Gender,
                    character.MapId,
                    Players.Any(session => session.Character == character),
                    EquippedItems(character),
                    character.Vitals,
                    character.MaxVitals
                )
            )
            .Concat(
                Maps.SelectMany(
                    map => map.Entities.Where(placement => placement.Type == EntityType.Player)
                        .Select(
                            placement => new PlayerInfo(
                                placement.Id,
                                placement.Name,
                                placement.Level,
                                placement.Sprite,
                                string.Empty,
                                string.Empty,
                                Guid.Empty,
                                Gender.Male,
                                map.Id,
                                true,
                                [],
                                placement.Vital,
                                placement.MaxVital
                            )
                        )
                )
            );

    public PlayerInfo? Person(Guid id) => People.FirstOrDefault(person => person.Id == id);

    public PlayerInfo? Person(string name) =>
        People.FirstOrDefault(person => string.Equals(person.Name, name?.Trim(), StringComparison.OrdinalIgnoreCase));

    private string NameOf(Guid id) => Person(id)?.Name ?? Guilds.SelectMany(guild => guild.Names).FirstOrDefault(pair => pair.Key == id).Value ?? string.Empty;

    private Session? SessionOf(Guid characterId) => Players.FirstOrDefault(session => session.Character!.Id == characterId);

    public void SendQuests(Session session)
    {
        var character = session.Character!;
        Send(
            session,
            new QuestProgressPacket(
                character.Quests.Select(pair =>
                {
                    var (map, x, y) = TargetOf(pair.Key, pair.Value.TaskId);
                    return new QuestProgressEntryPacket(pair.Key, pair.Value.Completed, pair.Value.TaskId, pair.Value.Progress, map, x, y);
                }).ToArray(),
                []
            )
        );

        // The story is at the first of its quests (the data's Story list) not yet completed.
        var story = Data.Raw("Story")?.FirstOrDefault(step =>
            !(character.Quests.TryGetValue(step.Value<string>("Quest") is { } id ? Guid.Parse(id) : Guid.Empty, out var quest) && quest.Completed));
        Send(
            session,
            story == null
                ? new StoryPacket()
                : new StoryPacket(Guid.Parse(story.Value<string>("Quest")!), story.Value<string>("Giver") ?? string.Empty, story.Value<string>("Place") ?? string.Empty)
        );

        // The events that offer or take a quest show its mark as the character's quests now stand.
        foreach (var map in Maps)
        {
            foreach (var evenement in map.Entities.Where(placement => placement.Gives != Guid.Empty || placement.Ends != Guid.Empty))
            {
                Send(session, EntityOf(evenement, map.Id, character));
            }
        }
    }

    /// <summary>
    /// Where a quest's task leads: the first one standing on a map of its target, the NPC itself or a
    /// resource that drops the item; nowhere for no task.
    /// </summary>
    private (Guid Map, int X, int Y) TargetOf(Guid questId, Guid taskId)
    {
        var target = Data.Find("QuestDescriptor", questId)?["Tasks"]?.FirstOrDefault(task => task.Value<string>("Id") is { } id && Guid.Parse(id) == taskId)?.Value<string>("TargetId");
        var sources = Data.Of("ResourceDescriptor").Where(resource => resource["Drops"]?.Any(drop => drop.Value<string>("ItemId") == target) == true).Select(GameData.IdOf).ToList();
        return Maps.SelectMany(map => map.Entities.Select(placement => (map.Id, placement)))
            .Where(pair => target != null && (pair.placement.DescriptorId == Guid.Parse(target) || sources.Contains(pair.placement.DescriptorId)))
            .Select(pair => (pair.Id, pair.placement.X, pair.placement.Y)).FirstOrDefault();
    }

    private void OnQuestCommand(Session session, string argument)
    {
        var done = argument.EndsWith(" fin", StringComparison.OrdinalIgnoreCase);
        var name = done ? argument[..^4].Trim() : argument.Trim();
        if (Data.Named("QuestDescriptor", name) is not { } quest)
        {
            return;
        }

        var firstTask = quest["Tasks"]?.FirstOrDefault()?.Value<string>("Id") is { } task ? Guid.Parse(task) : Guid.Empty;
        session.Character!.Quests[GameData.IdOf(quest)] = done ? (true, Guid.Empty, 0) : (false, firstTask, 0);
        SendQuests(session);
    }

    private void OnAbandonQuest(Session session, AbandonQuestPacket packet)
    {
        if (session.Character!.Quests.Remove(packet.QuestId))
        {
            SendQuests(session);
        }
    }

    public void SendFriends(Session session)
    {
        var friends = session.Character!.Friends.Select(name => Person(name))
            .Where(person => person != null)
            .Select(person => new FriendEntryPacket(person!.Name, person.Online, MapOf(person.MapId)?.Name ?? string.Empty, person.Sprite, person.Face, person.Level, person.Online ? -1 : 60))
            .ToArray();
        Send(session, new FriendsPacket(friends));
    }

    private void OnAddFriend(Session session, AddFriendPacket packet)
    {
        var character = session.Character!;
        if (Person(packet.Name) is not { } person || person.Id == character.Id)
        {
            Tell(session, $"Aucun joueur ne s'appelle {packet.Name}.", ChatMessageType.StatusChannels);
            return;
        }

        if (!character.Friends.Contains(person.Name, StringComparer.OrdinalIgnoreCase))
        {
            character.Friends.Add(person.Name);
        }

        SendFriends(session);
    }

    private void OnRemoveFriend(Session session, RemoveFriendPacket packet)
    {
        session.Character!.Friends.RemoveAll(name => string.Equals(name, packet.Name, StringComparison.OrdinalIgnoreCase));
        SendFriends(session);
    }

    private List<Guid>? PartyIds(Guid id) => _parties.FirstOrDefault(party => party.Contains(id));

    /// <summary>
    /// The party members who are in the game, the player included.
    /// </summary>
    public IEnumerable<Session> PartyOf(Session session) =>
        PartyIds(session.Character!.Id) is { } party ? party.Select(SessionOf).Where(member => member != null)! : [session];

    public void SendParty(Session session)
    {
        var members = PartyIds(session.Character!.Id)?.Select(Person).Where(person => person != null)
                          .Select(person => new PartyMemberPacket(person!.Id, person.Name, person.Level, person.Vital, person.MaxVital, person.MapId))
                          .ToArray() ??
                      [];
        Send(session, new PartyPacket(members));
    }

    private void SendPartyToMembers(IEnumerable<Guid> members)
    {
        foreach (var member in members.Select(SessionOf).Where(member => member != null))
        {
            SendParty(member!);
        }
    }

    /// <summary>
    /// The one invited joins at once: the stand-in has no one to ask.
    /// </summary>
    private void OnPartyInvite(Session session, PartyInvitePacket packet)
    {
        var me = session.Character!.Id;
        var target = packet.TargetId != Guid.Empty ? Person(packet.TargetId) : Person(packet.TargetName);
        if (target == null || target.Id == me || !target.Online)
        {
            Tell(session, "Ce joueur n'est pas en ligne.", ChatMessageType.StatusChannels);
            return;
        }

        if (PartyIds(target.Id) != null)
        {
            Tell(session, $"{target.Name} est déjà dans un groupe.", ChatMessageType.StatusChannels);
            return;
        }

        var party = PartyIds(me);
        if (party == null)
        {
            party = [me];
            _parties.Add(party);
        }

        party.Add(target.Id);
        Tell(session, $"{target.Name} rejoint le groupe.", ChatMessageType.Party);
        SendPartyToMembers(party);
    }

    /// <summary>
    /// A member leaves, or is removed by the leader; a party of one is no more.
    /// </summary>
    private void LeaveParty(Guid memberId, Session? byLeader)
    {
        if (PartyIds(memberId) is not { } party || (byLeader != null && party[0] != byLeader.Character!.Id))
        {
            return;
        }

        party.Remove(memberId);
        if (party.Count < 2)
        {
            _parties.Remove(party);
        }

        SendPartyToMembers(party.Append(memberId).ToList());
    }

    private Guild? GuildNamed(string name) =>
        Guilds.FirstOrDefault(guild => string.Equals(guild.Name, name?.Trim(), StringComparison.OrdinalIgnoreCase));

    public Guild? GuildOf(Session session) => Guilds.FirstOrDefault(guild => guild.Members.ContainsKey(session.Character!.Id));

    private GuildMember MemberOf(Guild guild, Guid id)
    {
        var person = Person(id);
        return new GuildMember
        {
            Id = id,
            Name = person?.Name ?? guild.Names.GetValueOrDefault(id) ?? string.Empty,
            Rank = guild.Members[id],
            Level = person?.Level ?? 1,
            ClassId = person?.ClassId ?? Guid.Empty,
            ClassName = person?.ClassName ?? string.Empty,
            Equipment = person?.Equipment ?? [],
            Gender = person?.Gender ?? Gender.Male,
            MapName = person != null ? MapOf(person.MapId)?.Name ?? string.Empty : string.Empty,
            Online = person?.Online ?? false,
            Sprite = person?.Sprite ?? string.Empty,
        };
    }

    public void SendGuild(Session session)
    {
        if (GuildOf(session) is not { } guild)
        {
            Send(session, new GuildPacket());
            return;
        }

        Send(
            session,
            new GuildPacket(
                guild.Name,
                guild.Members[session.Character!.Id],
                guild.Tag,
                guild.Emblem,
                guild.Color,
                guild.Motd,
                guild.Level,
                guild.Experience,
                1000L * guild.Level - guild.Experience,
                guild.WeekExperience,
                guild.Members.Keys.Select(id => MemberOf(guild, id)).OrderBy(member => member.Rank).ToArray(),
                guild.Objectives.ToArray(),
                (long)(DateTime.UtcNow.Date.AddDays(7 - (int)DateTime.UtcNow.DayOfWeek) - DateTime.UtcNow).TotalMilliseconds,
                guild.Applications.ToArray(),
                guild.Activity.Take(30).ToArray()
            )
        );
    }

    private void SendGuildToMembers(Guild guild, params Guid[] others)
    {
        foreach (var member in guild.Members.Keys.Concat(others).Select(SessionOf).Where(member => member != null))
        {
            SendGuild(member!);
        }
    }

    /// <summary>
    /// A change the player makes to its guild, logged in its activity under the client's code (by
    /// the player, or by the actor named), then shown to its members (and to whoever it removed).
    /// </summary>
    private void ChangeGuild(Session session, Action<Guild> change, int? activity, string target, string meta = "", string? actor = null)
    {
        if (GuildOf(session) is not { } guild)
        {
            Tell(session, "Vous n'avez pas de clan.", ChatMessageType.StatusChannels);
            return;
        }

        var before = guild.Members.Keys.ToArray();
        change(guild);
        if (activity is { } type)
        {
            guild.Log(type, actor ?? session.Character!.Name, target, meta);
        }

        if (guild.Members.Count > 0 && !guild.Members.ContainsValue(0))
        {
            guild.Members[guild.Members.Keys.First()] = 0;
        }

        if (guild.Members.Count == 0)
        {
            Guilds.Remove(guild);
        }

        SendGuildToMembers(guild, before);
    }

    private void OnGuildCreate(Session session, GuildCreatePacket packet)
    {
        var name = packet.Name?.Trim() ?? string.Empty;
        if (name.Length == 0 || GuildNamed(name) != null || GuildOf(session) != null)
        {
            Tell(session, name.Length == 0 ? "Le nom du clan est vide." : "Ce nom de clan est pris, ou vous avez déjà un clan.", ChatMessageType.StatusChannels);
            return;
        }

        if (!Spend(session, Options.Instance.Guild.CreationCost))
        {
            return;
        }

        var guild = new Guild { Name = name, Members = { [session.Character!.Id] = 0 } };
        guild.Log(0, session.Character.Name);
        Guilds.Add(guild);
        SendGuild(session);
    }

    private void OnGuildInvite(Session session, GuildInvitePacket packet)
    {
        if (Person(packet.Name) is not { } person || Guilds.Any(guild => guild.Members.ContainsKey(person.Id)))
        {
            Tell(session, $"{packet.Name} ne peut pas rejoindre le clan.", ChatMessageType.StatusChannels);
            return;
        }

        ChangeGuild(session, guild => guild.Members[person.Id] = Options.Instance.Guild.Ranks.Length - 1, 2, string.Empty, actor: person.Name);
    }

    /// <summary>
    /// A member's new rank, logged as a promotion when it is above the one he had (0 being the highest).
    /// </summary>
    private void OnGuildMemberRank(Session session, GuildMemberRankPacket packet)
    {
        var rank = Math.Max(1, packet.Rank);
        ChangeGuild(
            session,
            guild => guild.Members[packet.MemberId] = rank,
            GuildOf(session)?.Members.GetValueOrDefault(packet.MemberId) > rank ? 5 : 6,
            NameOf(packet.MemberId),
            Options.Instance.Guild.Ranks.ElementAtOrDefault(rank)?.Title ?? string.Empty
        );
    }

    private void OnGuildTransfer(Session session, GuildTransferPacket packet) =>
        ChangeGuild(
            session,
            guild =>
            {
                if (guild.Members.ContainsKey(packet.MemberId))
                {
                    guild.Members[session.Character!.Id] = 1;
                    guild.Members[packet.MemberId] = 0;
                }
            },
            7,
            NameOf(packet.MemberId)
        );

    private void OnGuildDisband(Session session, GuildDisbandPacket packet)
    {
        if (GuildOf(session) is not { } guild)
        {
            return;
        }

        var members = guild.Members.Keys.ToArray();
        guild.Members.Clear();
        Guilds.Remove(guild);
        SendGuildToMembers(guild, members);
    }

    private void OnGuildApply(Session session, GuildApplyPacket packet)
    {
        if (GuildNamed(packet.Guild) is not { } guild || GuildOf(session) != null)
        {
            return;
        }

        var character = session.Character!;
        guild.Applications.RemoveAll(application => application.Id == character.Id);
        guild.Applications.Add(new GuildApplication(character.Id, character.Name, character.Level, character.ClassName, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
        SendGuildDirectory(session, string.Empty, 0, guild);
        SendGuildToMembers(guild);
    }

    private void OnGuildApplicationResponse(Session session, GuildApplicationResponsePacket packet) =>
        ChangeGuild(
            session,
            guild =>
            {
                if (guild.Applications.RemoveAll(application => application.Id == packet.ApplicantId) > 0 && packet.Accept)
                {
                    guild.Members[packet.ApplicantId] = Options.Instance.Guild.Ranks.Length - 1;
                }
            },
            packet.Accept ? 2 : null,
            string.Empty,
            actor: NameOf(packet.ApplicantId)
        );

    /// <summary>
    /// A page of ten guilds matching the search, with the page of one guild when asked.
    /// </summary>
    private void SendGuildDirectory(Session session, string query, int page, Guild? profile)
    {
        var found = Guilds.Where(guild => string.IsNullOrWhiteSpace(query) || guild.Name.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
        var entries = found.Skip(Math.Max(0, page) * 10)
            .Take(10)
            .Select(
                guild => new GuildDirectoryEntry(guild.Name, guild.Members.Count, NameOf(guild.Members.FirstOrDefault(pair => pair.Value == 0).Key), guild.FoundedAt, guild.Level)
                {
                    Tag = guild.Tag, Emblem = guild.Emblem, Color = guild.Color,
                }
            )
            .ToArray();
        var appliedTo = Guilds.FirstOrDefault(guild => guild.Applications.Any(application => application.Id == session.Character!.Id))?.Name ?? string.Empty;
        var packet = new GuildDirectoryPacket(entries, query ?? string.Empty, page, found.Count, appliedTo);
        if (profile != null)
        {
            packet.Profile = new GuildProfile(
                profile.Name,
                NameOf(profile.Members.FirstOrDefault(pair => pair.Value == 0).Key),
                profile.FoundedAt,
                profile.Members.Keys.Select(id => MemberOf(profile, id)).ToArray()
            )
            {
                Level = profile.Level,
                Tag = profile.Tag,
                Experience = profile.Experience,
                ExperienceToNext = 1000L * profile.Level - profile.Experience,
                Emblem = profile.Emblem,
                Color = profile.Color,
                WeekExperience = profile.WeekExperience,
                ObjectivesDone = profile.Objectives.Count(objective => objective.Done),
                ObjectivesTotal = profile.Objectives.Count,
            };
        }

        Send(session, packet);
    }
}
