using Intersect.Enums;
using Intersect.Framework.Core.GameObjects.Achievements;
using Intersect.Framework.Core.GameObjects.DailyRewards;
using Intersect.Framework.Core.GameObjects.Dungeons;
using Intersect.Framework.Core.GameObjects.Resources;
using Intersect.Framework.Core.GameObjects.Rankings;
using Intersect.Framework.Core.GameObjects.WorldMap;
using Intersect.Network.Packets.Client;
using Intersect.Network.Packets.Server;

using Newtonsoft.Json.Linq;

namespace Intersect.Server;

/// <summary>
/// What one character holds of the progression windows.
/// </summary>
public sealed class Progress
{
    public int RewardDay { get; set; } = 1;

    public bool RewardClaimable { get; set; } = true;

    public long RewardsClaimed { get; set; }

    public HashSet<string> Achievements { get; } = [];

    public int TeachingMain { get; set; }

    public int TeachingSecondary { get; set; }

    public Dictionary<string, int> TeachingRanks { get; set; } = [];

    public Dictionary<string, bool> Trials { get; } = [];

    public Guid SummonedFamiliar { get; set; }

    /// <summary>
    /// The familiar summoned, as it stands in the world beside its owner; null when none is.
    /// </summary>
    public Placement? Familiar { get; set; }

    /// <summary>
    /// The professions' levels, from the data's at first.
    /// </summary>
    public PlayerProfessionsPacket? Professions { get; set; }

    public HashSet<Guid> VisitedMaps { get; } = [];
}

/// <summary>
/// A place the world map or a waypoint takes the player to.
/// </summary>
public sealed class Destination
{
    public Guid MapId { get; set; }

    public int X { get; set; }

    public int Y { get; set; }
}

/// <summary>
/// Progression and travel: daily rewards, achievements, rankings, teachings and their trials,
/// professions, titles, ornaments, emotes, familiars, dragon balls, equipped bags, crafting, the
/// world boss, the world map and waypoints.
/// </summary>
public sealed partial class GameServer
{
    /// <summary>
    /// How long a harvested resource takes to grow back.
    /// </summary>
    private const int ResourceRegrowSeconds = 30;

    private readonly Dictionary<Guid, Progress> _progress = [];

    /// <summary>
    /// The world boss standing on its map while its fight lasts, null otherwise; when its fight
    /// began; the announce or fight whose countdown may still start or end it.
    /// </summary>
    private Placement? _boss;

    private DateTime _bossSince;

    private Guid _bossCall;

    public Progress ProgressOf(Session session) =>
        _progress.TryGetValue(session.Character!.Id, out var progress) ? progress : _progress[session.Character.Id] = new Progress();

    private IEnumerable<Guid> Ids(string kind) => Data.Of(kind).Select(GameData.IdOf);

    private void RegisterProgressHandlers()
    {
        On<DailyRewardClaimPacket>(OnDailyRewardClaim);
        Command("demain", "un nouveau jour : la récompense du jour se réclame de nouveau", (session, _) =>
        {
            ProgressOf(session).RewardClaimable = true;
            SendDailyRewards(session);
        });

        Command("succes", "/succes ID : débloque le succès ID", (session, id) => UnlockAchievement(session, id));
        Command("niveau", "/niveau N : votre personnage passe au niveau N", (session, argument) =>
        {
            var character = session.Character!;
            character.Level = int.TryParse(argument, out var level) ? Math.Max(1, level) : character.Level;
            character.Experience = 0;
            SendStats(session);
            SendToMap(character.MapId, EntityOf(character, false), session);
        });
        On<RankingRequestPacket>(OnRankingRequest);
        On<RankingProfileRequestPacket>(OnRankingProfileRequest);

        On<SaveTeachingsPacket>(OnSaveTeachings);
        Command("epreuve", "lance l'épreuve d'un maître (/epreuve reussie la termine)", OnTrialCommand);
        On<TeachingTrialLeavePacket>((session, _) => EndTrial(session, false));

        On<SetActiveTitlePacket>((session, packet) =>
        {
            session.Character!.TitleId = packet.TitleId;
            Send(session, new PlayerTitlesPacket { TitleIds = Ids(Kinds.Title).ToArray(), ActiveTitleId = packet.TitleId });
        });
        On<SetActiveOrnamentPacket>((session, packet) =>
        {
            session.Character!.OrnamentId = packet.OrnamentId;
            Send(session, new PlayerOrnamentsPacket { OrnamentIds = Ids(Kinds.Ornament).ToArray(), ActiveOrnamentId = packet.OrnamentId });
        });
        On<PlayEmotePacket>((session, packet) => SendToMap(session.Character!.MapId, new PlayEmoteResponsePacket { EntityId = session.Character.Id, EmoteId = packet.EmoteId }));
        On<SummonFamiliarPacket>(OnSummonFamiliar);

        On<RetrieveFromEquippedBagPacket>((session, packet) => ChangeBag(session, packet.BagEquipIndex, packet.BagSlot, give: true));
        On<UseItemFromEquippedBagPacket>((session, packet) => ChangeBag(session, packet.BagEquipIndex, packet.BagSlot, give: false));
        On<SwapEquippedBagSlotsPacket>(OnSwapBagSlots);

        Command("atelier", "ouvre l'établi (/atelier journal : les recettes seulement)", (session, argument) =>
            Send(session, new CraftingTablePacket(Ids(Kinds.CraftTables).FirstOrDefault(), argument == "journal", false)));
        On<CraftItemPacket>(OnCraftItem);

        Command("boss", "un boss mondial s'annonce (/boss combat : son combat commence, /boss fin : son résultat)", OnBossCommand);

        Command("carte", "ouvre la carte du monde", (session, _) => SendWorldMap(session, false));
        On<WorldMapTeleportPacket>(OnWorldMapTeleport);
        Command("balises", "ouvre la liste des balises de voyage", (session, _) => SendWaypoints(session));
        On<WaypointTeleportPacket>(OnWaypointTeleport);
    }

    /// <summary>
    /// The progression the client shows from the start.
    /// </summary>
    public void SendProgress(Session session)
    {
        var character = session.Character!;
        var progress = ProgressOf(session);
        progress.VisitedMaps.Add(character.MapId);
        SendDailyRewards(session);
        SendAchievements(session);
        Send(session, new TeachingsPacket { Main = progress.TeachingMain, Secondary = progress.TeachingSecondary, Ranks = progress.TeachingRanks, Trials = progress.Trials });
        Send(session, ProfessionsOf(session));
        Send(session, new PlayerTitlesPacket { TitleIds = Ids(Kinds.Title).ToArray(), ActiveTitleId = character.TitleId });
        Send(session, new PlayerOrnamentsPacket { OrnamentIds = Ids(Kinds.Ornament).ToArray(), ActiveOrnamentId = character.OrnamentId });
        Send(session, new EmoteListPacket { OwnedEmoteIds = Ids(Kinds.Emote).ToArray() });
        Send(session, new FamiliarListPacket { OwnedFamiliarIds = Ids(Kinds.Familiar).ToArray(), SummonedFamiliarId = progress.SummonedFamiliar });
        Send(session, Data.Section<DragonBallsPacket>("DragonBalls"));
        Send(session, Bags);
        SendHouseStates(session);
        if (_visits.TryGetValue(character.Id, out var house))
        {
            // Back in the game inside the house it stepped into: its interior again.
            Send(session, Interior(session, house));
        }

        SendDungeonStatuses(session);
    }

    public PlayerProfessionsPacket ProfessionsOf(Session session) =>
        ProgressOf(session).Professions ??= Data.Section<PlayerProfessionsPacket>("Professions");

    /// <summary>
    /// The fishing spot a line is cast at: the nearest resource of the rod within three steps in front of
    /// the player, no wider than it is far (the client's cone).
    /// </summary>
    private Placement? FishingSpotFacing(Character character, MapData map) =>
        map.Entities.Where(placement => placement.Type == EntityType.Resource &&
                                        Data.Find(Kinds.Resource, placement.DescriptorId)?.Value<int?>("Tool") == ResourceDescriptor.ResourceTool.FishingRod)
            .Select(placement => (Spot: placement, Dx: placement.X - character.X, Dy: placement.Y - character.Y))
            .Where(spot => spot.Dx * spot.Dx + spot.Dy * spot.Dy is > 0 and <= 10 && character.Direction switch
            {
                Direction.Right => spot.Dx >= 1 && Math.Abs(spot.Dy) <= spot.Dx,
                Direction.Left => spot.Dx <= -1 && Math.Abs(spot.Dy) <= -spot.Dx,
                Direction.Down => spot.Dy >= 1 && Math.Abs(spot.Dx) <= spot.Dy,
                _ => spot.Dy <= -1 && Math.Abs(spot.Dx) <= -spot.Dy,
            })
            .OrderBy(spot => spot.Dx * spot.Dx + spot.Dy * spot.Dy)
            .Select(spot => spot.Spot)
            .FirstOrDefault();

    /// <summary>
    /// A strike on a resource takes its share of the resource's life, a quarter more by the profession's
    /// speed per level (the profession is its tool's); the last one harvests it: the player gets its drops,
    /// more by the abundance per level, and the experience it gives, and it grows back a while after.
    /// </summary>
    public void Harvest(Session session, MapData map, Placement resource)
    {
        var character = session.Character!;
        var professions = ProfessionsOf(session);
        if (Data.Find(Kinds.Resource, resource.DescriptorId) is not { } descriptor || resource.Vital[0] <= 0 ||
            descriptor.Value<int?>("Tool") is not (>= 0 and var profession) || profession >= professions.Levels.Length ||
            professions.Levels[profession] < (descriptor.Value<int?>("ProfessionLevel") ?? 0))
        {
            return;
        }

        var bonus = Math.Max(0, professions.Levels[profession] - 1);
        var strike = Math.Max(1L, (long)Math.Round(resource.MaxVital[0] / 4d * (1 + professions.SpeedPerLevel * bonus / 100)));
        resource.Vital[0] = Math.Max(0, resource.Vital[0] - strike);
        SendToMap(map.Id, new ActionMsgPacket(resource.Id, character.Id, $"-{strike}"));
        SendToMap(map.Id, new EntityVitalsPacket(resource.Id, resource.Vital, resource.MaxVital));
        if (resource.Vital[0] > 0)
        {
            return;
        }

        foreach (var drop in descriptor["Drops"]?.Children<JObject>() ?? [])
        {
            var (itemId, quantity) = (Guid.Parse(drop.Value<string>("ItemId")!), (int)Math.Round(drop.Value<int>("Quantity") * (1 + professions.AbundancePerLevel * bonus / 100)));
            if (Random.Next(100) < (drop.Value<int?>("Chance") ?? 100))
            {
                PickUp(session, itemId, quantity);
            }
        }

        GainProfessionExperience(session, profession, descriptor.Value<long?>("ProfessionExperience") ?? 0);
        Later(TimeSpan.FromSeconds(ResourceRegrowSeconds), () =>
        {
            resource.Vital[0] = resource.MaxVital[0];
            SendToMap(map.Id, new EntityVitalsPacket(resource.Id, resource.Vital, resource.MaxVital));
        });
    }

    /// <summary>
    /// A profession's experience, with a level for each threshold passed (shown to the map), then sent
    /// with what was gained.
    /// </summary>
    private void GainProfessionExperience(Session session, int profession, long gained)
    {
        var professions = ProfessionsOf(session);
        professions.Experience[profession] += gained;
        while (professions.Experience[profession] >= professions.NextLevel[profession] && professions.Levels[profession] < professions.MaximumLevel)
        {
            professions.Experience[profession] -= professions.NextLevel[profession];
            professions.Levels[profession]++;
            SendToMap(session.Character!.MapId, new MetierNiveauPacket(session.Character.Id, profession, professions.Levels[profession]));
        }

        (professions.GainedProfession, professions.Gained) = (profession, gained);
        Send(session, professions);
        (professions.GainedProfession, professions.Gained) = (-1, 0);
    }

    /// <summary>
    /// A familiar is summoned (or dismissed, when it is the one summoned), unless the owner's level
    /// is below the one it requires.
    /// </summary>
    private void OnSummonFamiliar(Session session, SummonFamiliarPacket packet)
    {
        var character = session.Character!;
        var progress = ProgressOf(session);
        var familiar = Data.Find(Kinds.Familiar, packet.FamiliarId);
        var required = familiar?.Value<int?>("LevelRequired") ?? 0;
        if (familiar != null && progress.SummonedFamiliar != packet.FamiliarId && character.Level < required)
        {
            Tell(session, $"Il faut être niveau {required} pour invoquer {familiar.Value<string>("Name")}.");
        }
        else
        {
            progress.SummonedFamiliar = progress.SummonedFamiliar == packet.FamiliarId || familiar == null ? Guid.Empty : packet.FamiliarId;
            ShowFamiliar(session, character.MapId);
        }

        Send(session, new FamiliarListPacket { OwnedFamiliarIds = Ids(Kinds.Familiar).ToArray(), SummonedFamiliarId = progress.SummonedFamiliar });
    }

    /// <summary>
    /// The familiar shown before leaves the map it stood on, and the one summoned appears on its
    /// owner's tile.
    /// </summary>
    public void ShowFamiliar(Session session, Guid fromMapId)
    {
        var character = session.Character!;
        var progress = ProgressOf(session);
        if (progress.Familiar is { } shown)
        {
            SendToMap(fromMapId, new EntityLeftPacket(shown.Id, fromMapId));
            if (fromMapId != character.MapId)
            {
                Send(session, new EntityLeftPacket(shown.Id, fromMapId));
            }
        }

        progress.Familiar = Data.Find(Kinds.Familiar, progress.SummonedFamiliar) is { } familiar
            ? new Placement
            {
                DescriptorId = progress.SummonedFamiliar, Name = familiar.Value<string>("Name") ?? string.Empty, Sprite = familiar.Value<string>("Sprite") ?? string.Empty,
                X = character.X, Y = character.Y, Direction = character.Direction,
            }
            : null;
        if (progress.Familiar != null)
        {
            SendToMap(character.MapId, FamiliarEntity(progress.Familiar, character.MapId));
        }
    }

    /// <summary>
    /// The familiar follows its owner: it takes the tile the owner left, or the owner's own tile
    /// when the owner turns to face it.
    /// </summary>
    public void FollowOwner(Session session, int toX, int toY)
    {
        var character = session.Character!;
        if (ProgressOf(session).Familiar is not { } familiar || (familiar.X, familiar.Y) == (toX, toY))
        {
            return;
        }

        (familiar.X, familiar.Y, familiar.Direction) = (toX, toY, character.Direction);
        SendToMap(character.MapId, new EntityMovePacket(familiar.Id, character.MapId, toX, toY, familiar.Direction, false));
    }

    /// <summary>
    /// A familiar as the world shows it: an entity of its sprite, that no one fights.
    /// </summary>
    public EntityPacket FamiliarEntity(Placement familiar, Guid mapId)
    {
        var entity = EntityOf(familiar, mapId);
        entity.Aggression = NpcAggression.Neutral;
        entity.CanBeAttacked = false;
        return entity;
    }

    private DailyRewardEntry[] DailyRewards => Data.Raw("DailyRewards")?.ToObject<DailyRewardEntry[]>() ?? [];

    private void SendDailyRewards(Session session)
    {
        var progress = ProgressOf(session);
        Send(session, new DailyRewardsPacket { Rewards = DailyRewards, Day = progress.RewardDay, CanClaim = progress.RewardClaimable, TotalClaimed = progress.RewardsClaimed });
    }

    private void OnDailyRewardClaim(Session session, DailyRewardClaimPacket packet)
    {
        var progress = ProgressOf(session);
        var reward = DailyRewards.FirstOrDefault(entry => entry.Day == progress.RewardDay);
        if (!progress.RewardClaimable || reward == null)
        {
            Tell(session, "La récompense du jour a déjà été réclamée.", ChatMessageType.StatusChannels);
            return;
        }

        Earn(session, reward.Zeni);
        GiveExperience(session, reward.Experience);
        if (Data.Named(Kinds.Item, reward.ItemName) is { } item)
        {
            GiveItem(session, GameData.IdOf(item), Math.Max(1, reward.ItemQuantity));
        }

        Send(session, new DailyRewardGrantedPacket { Day = progress.RewardDay, Label = reward.Label });
        progress.RewardClaimable = false;
        progress.RewardsClaimed++;
        progress.RewardDay = progress.RewardDay % Math.Max(1, DailyRewards.Length) + 1;
        SendDailyRewards(session);
    }

    private AchievementProgress[] Achievements(Session session)
    {
        var done = ProgressOf(session).Achievements;
        var achievements = Data.Raw("Achievements")?.ToObject<AchievementProgress[]>() ?? [];
        foreach (var achievement in achievements.Where(achievement => done.Contains(achievement.Id)))
        {
            achievement.Completed = true;
            achievement.Value = achievement.Objective;
        }

        return achievements;
    }

    private void SendAchievements(Session session)
    {
        var achievements = Achievements(session);
        Send(
            session,
            new AchievementsPacket
            {
                Achievements = achievements,
                EarnedPoints = achievements.Where(achievement => achievement.Completed).Sum(achievement => achievement.Points),
                TotalPoints = achievements.Sum(achievement => achievement.Points),
            }
        );
    }

    private void UnlockAchievement(Session session, string id)
    {
        if (Achievements(session).FirstOrDefault(achievement => achievement.Id == id) is not { } achievement)
        {
            Tell(session, "Ce succès n'existe pas : " + string.Join(", ", Achievements(session).Select(known => known.Id)), ChatMessageType.StatusChannels);
            return;
        }

        ProgressOf(session).Achievements.Add(id);
        Send(session, new AchievementUnlockedPacket { Id = achievement.Id, Name = achievement.Name, Points = achievement.Points });
        SendAchievements(session);
    }

    /// <summary>
    /// A board's value for one player: level-based boards from the characters, a dungeon's time from
    /// the best solo run played in the query's dungeon (its target) at the query's tier (its option),
    /// the others from the data's "Rankings" table, by player name.
    /// </summary>
    private long RankingValue(PlayerInfo person, RankingQuery query) =>
        query.Board switch
        {
            RankingBoard.Dungeon or RankingBoard.Boss when !query.Group && _bestSeconds.TryGetValue((person.Id, query.Target, (DungeonDifficulty)query.Option), out var best) => best,
            RankingBoard.Level => person.Level,
            RankingBoard.Power => person.Level * 100L + person.MaxVital.Sum() / 10,
            _ => Data.Raw("Rankings")?[person.Name]?[query.Board.ToString()]?.Value<long>() ?? 0,
        };

    private void OnRankingRequest(Session session, RankingRequestPacket packet)
    {
        var query = packet.Query ?? new RankingQuery();
        List<RankingEntryInfo> entries;
        if (query.Board is RankingBoard.Guilds or RankingBoard.GuildLevel)
        {
            entries = Guilds.Select(
                    guild => new RankingEntryInfo
                    {
                        Id = Guid.Empty, Name = guild.Name, Value = query.Period == RankingPeriod.Week ? guild.WeekExperience : guild.Experience, Detail = guild.Level,
                        Members = guild.Members.Count, GuildName = guild.Name, GuildTag = guild.Tag, GuildEmblem = guild.Emblem, GuildColor = guild.Color,
                        LeaderName = NameOf(guild.Members.FirstOrDefault(pair => pair.Value == 0).Key),
                    }
                )
                .ToList();
        }
        else
        {
            entries = People.Select(
                    person => new RankingEntryInfo
                    {
                        Id = person.Id, Name = person.Name, ClassId = person.ClassId, Sprite = person.Sprite, Level = person.Level,
                        Value = RankingValue(person, query), GuildName = Guilds.FirstOrDefault(guild => guild.Members.ContainsKey(person.Id))?.Name ?? string.Empty,
                    }
                )
                .Where(entry => entry.Value > 0)
                .ToList();
        }

        // A time ranks lowest first, any other value highest first.
        entries = (query.Board is RankingBoard.Dungeon or RankingBoard.Boss ? entries.OrderBy(entry => entry.Value) : entries.OrderByDescending(entry => entry.Value)).ToList();
        for (var index = 0; index < entries.Count; index++)
        {
            entries[index].Rank = index + 1;
        }

        // On the clan boards, one's place is one's clan's entry.
        var me = query.Board is RankingBoard.Guilds or RankingBoard.GuildLevel
            ? entries.FirstOrDefault(entry => entry.Name == GuildOf(session)?.Name)
            : entries.FirstOrDefault(entry => entry.Id == session.Character!.Id);
        var ahead = me != null && me.Rank > 1 ? Math.Abs(entries[me.Rank - 2].Value - me.Value) : 0;
        Send(
            session,
            new RankingPacket
            {
                Query = query, Entries = entries.Take(50).ToArray(), Me = me, MeGap = ahead, Total = entries.Count, NextInSeconds = 300,
                WeekResetInSeconds = (long)(DateTime.UtcNow.Date.AddDays(7 - (int)DateTime.UtcNow.DayOfWeek) - DateTime.UtcNow).TotalSeconds,
                Places = me != null ? [new RankingPlaceInfo { Query = query, Rank = me.Rank }] : [], Ready = true,
            }
        );
    }

    private void OnRankingProfileRequest(Session session, RankingProfileRequestPacket packet)
    {
        var person = Person(packet.PlayerId);
        Send(
            session,
            new RankingProfilePacket
            {
                PlayerId = packet.PlayerId, Found = person != null, Name = person?.Name ?? string.Empty, ClassId = person?.ClassId ?? Guid.Empty,
                Sprite = person?.Sprite ?? string.Empty, Level = person?.Level ?? 0, Power = person != null ? RankingValue(person, new RankingQuery { Board = RankingBoard.Power }) : 0,
                GuildName = person != null ? Guilds.FirstOrDefault(guild => guild.Members.ContainsKey(person.Id))?.Name ?? string.Empty : string.Empty,
                Online = person?.Online ?? false,
            }
        );
    }

    private void OnSaveTeachings(Session session, SaveTeachingsPacket packet)
    {
        var progress = ProgressOf(session);
        (progress.TeachingMain, progress.TeachingSecondary, progress.TeachingRanks) = (packet.Main, packet.Secondary, packet.Ranks ?? []);
        Send(session, new TeachingsPacket { Main = progress.TeachingMain, Secondary = progress.TeachingSecondary, Ranks = progress.TeachingRanks, Trials = progress.Trials });
    }

    private void OnTrialCommand(Session session, string argument)
    {
        if (argument == "reussie")
        {
            EndTrial(session, true);
            return;
        }

        var trial = Data.Section<TeachingTrialPacket>("Trial");
        trial.RemainingMs = trial.DurationMs;
        Send(session, trial);
    }

    private void EndTrial(Session session, bool success)
    {
        var trial = Data.Section<TeachingTrialPacket>("Trial");
        if (success)
        {
            ProgressOf(session).Trials[trial.TrialId] = true;
        }

        Send(
            session,
            new TeachingTrialResultPacket
            {
                Master = trial.Master, TrialId = trial.TrialId, Name = trial.Name, Success = success,
                Message = success ? "Épreuve réussie." : "Épreuve abandonnée.",
            }
        );
        var progress = ProgressOf(session);
        Send(session, new TeachingsPacket { Main = progress.TeachingMain, Secondary = progress.TeachingSecondary, Ranks = progress.TeachingRanks, Trials = progress.Trials });
    }

    private EquippedBagsPacket? _bags;

    private EquippedBagsPacket Bags => _bags ??= Data.Section<EquippedBagsPacket>("EquippedBags");

    /// <summary>
    /// An item leaves its bag: into the inventory, or used up.
    /// </summary>
    private void ChangeBag(Session session, int bag, int slot, bool give)
    {
        if (bag < 0 || bag >= Bags.Bags.Length || slot < 0 || slot >= Bags.Bags[bag].Items.Length || Bags.Bags[bag].Items[slot] is not { ItemId: var itemId } item ||
            itemId == Guid.Empty)
        {
            return;
        }

        if (give && !GiveItem(session, itemId, Math.Max(1, item.Quantity)))
        {
            Tell(session, "Votre sac est plein.", ChatMessageType.StatusChannels);
            return;
        }

        item.Quantity = give ? 0 : item.Quantity - 1;
        if (item.Quantity <= 0)
        {
            Bags.Bags[bag].Items[slot] = new EquippedBagItemData();
        }

        Send(session, Bags);
    }

    private void OnSwapBagSlots(Session session, SwapEquippedBagSlotsPacket packet)
    {
        bool Valid(int bag, int slot) => bag >= 0 && bag < Bags.Bags.Length && slot >= 0 && slot < Bags.Bags[bag].Items.Length;
        if (!Valid(packet.SrcBagEquipIndex, packet.SrcBagSlot) || !Valid(packet.DstBagEquipIndex, packet.DstBagSlot))
        {
            return;
        }

        var source = Bags.Bags[packet.SrcBagEquipIndex].Items;
        var target = Bags.Bags[packet.DstBagEquipIndex].Items;
        (source[packet.SrcBagSlot], target[packet.DstBagSlot]) = (target[packet.DstBagSlot], source[packet.SrcBagSlot]);
        Send(session, Bags);
    }

    /// <summary>
    /// A recipe of the data turns its ingredients into its item, as many times as asked and the
    /// ingredients allow; an empty recipe stops the craft.
    /// </summary>
    private void OnCraftItem(Session session, CraftItemPacket packet)
    {
        var character = session.Character!;
        if (packet.CraftId == Guid.Empty || Data.Find(Kinds.Crafts, packet.CraftId) is not { } recipe)
        {
            Send(session, new CraftingActivityPacket { EntityId = character.Id, Finished = true });
            return;
        }

        var ingredients = (recipe["Ingredients"] as JArray ?? []).Select(ingredient => (Id: Guid.Parse(ingredient.Value<string>("ItemId")!), Quantity: ingredient.Value<int>("Quantity"))).ToList();
        var made = 0;
        for (; made < Math.Max(1, packet.Quantity); made++)
        {
            var slots = ingredients.Select(ingredient => (ingredient, Slot: Array.FindIndex(character.Inventory, slot => slot.ItemId == ingredient.Id && slot.Quantity >= ingredient.Quantity)))
                .ToList();
            if (slots.Any(found => found.Slot < 0))
            {
                break;
            }

            foreach (var (ingredient, slot) in slots)
            {
                TakeItem(session, slot, ingredient.Quantity);
            }

            GiveItem(session, Guid.Parse(recipe.Value<string>("ItemId")!), Math.Max(1, recipe.Value<int?>("Quantity") ?? 1));
        }

        // Each item made gives the recipe's experience, or its time's at the professions' rate per second.
        var profession = recipe.Value<int?>("Profession") ?? 0;
        var duration = recipe.Value<long?>("Time") ?? 1000;
        if (made == 0)
        {
            Tell(session, "Il vous manque des ingrédients.", ChatMessageType.StatusChannels);
        }
        else if (profession >= 0 && profession < ProfessionsOf(session).Levels.Length)
        {
            var each = recipe.Value<long?>("ProfessionExperience") is > 0 and var experience
                ? experience
                : Math.Max(1L, (long)Math.Round(duration / 1000d * ProfessionsOf(session).CraftExperiencePerSecond));
            GainProfessionExperience(session, profession, made * each);
        }

        Send(
            session,
            new CraftingActivityPacket
            {
                EntityId = character.Id, RecipeId = packet.CraftId, Profession = profession, Duration = duration,
                Index = made, Count = Math.Max(1, packet.Quantity), Finished = true,
            }
        );

        // Once its gesture is over, an empty recipe ends the work the client shows.
        Later(TimeSpan.FromMilliseconds(duration), () => Send(session, new CraftingActivityPacket { EntityId = character.Id, Finished = true }));
    }

    /// <summary>
    /// The world boss: its announce counts down to its fight (or /boss combat starts it now), in
    /// which it stands on its map as an NPC that players strike; its defeat, /boss fin or the fight's
    /// own countdown (a retreat) ends it.
    /// </summary>
    private void OnBossCommand(Session session, string argument)
    {
        switch (argument)
        {
            case "fin":
                EndBoss(retreat: false);
                break;
            case "combat":
                StartBossFight();
                break;
            default:
                var call = _bossCall = Guid.NewGuid();
                var announce = BossState(1, true);
                SendToPlayers(announce);
                Later(TimeSpan.FromMilliseconds(announce.RestantMs), () =>
                {
                    if (_bossCall == call)
                    {
                        StartBossFight();
                    }
                });
                break;
        }
    }

    /// <summary>
    /// The data's world boss in a state, with its life and the time left to its fight while it
    /// stands; the announce's banner only when it is asked for.
    /// </summary>
    private BossMondialPacket BossState(int etat, bool banner)
    {
        var state = Data.Section<BossMondialPacket>("WorldBoss");
        (state.Etat, state.Joueurs) = (etat, Players.Count());
        if (_boss != null)
        {
            state.Vie = _boss.Vital[0];
            state.RestantMs = Math.Max(0, state.RestantMs - (long)(DateTime.UtcNow - _bossSince).TotalMilliseconds);
        }

        if (!banner)
        {
            state.Annonce = string.Empty;
        }

        return state;
    }

    /// <summary>
    /// The fight begins: the boss stands on its map (its place and sprite from the data, its name
    /// and life the announce's) for the announce's time.
    /// </summary>
    private void StartBossFight()
    {
        var state = Data.Section<BossMondialPacket>("WorldBoss");
        if (_boss != null || MapOf(state.CarteId) is not { } map)
        {
            return;
        }

        var call = _bossCall = Guid.NewGuid();
        _bossSince = DateTime.UtcNow;
        _boss = Data.Section<Placement>("WorldBoss");
        (_boss.Name, _boss.Vital, _boss.MaxVital) = (state.Nom, [state.Vie, 100], [state.VieMax, 100]);
        map.Entities.Add(_boss);
        SendToMap(map.Id, EntityOf(_boss, map.Id));
        SendToPlayers(BossState(2, true));
        Later(TimeSpan.FromMilliseconds(state.RestantMs), () =>
        {
            if (_bossCall == call)
            {
                EndBoss(retreat: true);
            }
        });
    }

    /// <summary>
    /// A strike takes the data's "Coup" from the boss's life, shown to its map and to every player's
    /// bar; the last one defeats it.
    /// </summary>
    private void StrikeBoss(Session session, MapData map)
    {
        var strike = Math.Min(_boss!.Vital[0], Data.Raw("WorldBoss")?.Value<long?>("Coup") ?? 1);
        _boss.Vital[0] -= strike;
        SendToMap(map.Id, new ActionMsgPacket(_boss.Id, session.Character!.Id, $"-{strike}"));
        SendToMap(map.Id, new EntityVitalsPacket(_boss.Id, _boss.Vital, _boss.MaxVital));
        if (_boss.Vital[0] > 0)
        {
            SendToPlayers(BossState(2, false));
        }
        else
        {
            EndBoss(retreat: false);
        }
    }

    /// <summary>
    /// The end: the boss leaves its map, then each player gets the end and the data's result (the
    /// fight's own length) and its loot; a boss that retreats leaves none.
    /// </summary>
    private void EndBoss(bool retreat)
    {
        _bossCall = Guid.Empty;
        var result = Data.Section<BossMondialResultPacket>("WorldBossResult");
        result.Joueurs = Players.Count();
        if (retreat)
        {
            (result.Victoire, result.Butin) = (false, []);
        }

        if (_boss != null && MapOf(Data.Section<BossMondialPacket>("WorldBoss").CarteId) is { } map)
        {
            result.DureeMs = (long)(DateTime.UtcNow - _bossSince).TotalMilliseconds;
            map.Entities.Remove(_boss);
            SendToMap(map.Id, new EntityLeftPacket(_boss.Id, map.Id));
        }

        _boss = null;
        SendToPlayers(BossState(3, false));
        foreach (var player in Players)
        {
            Send(player, result);
            foreach (var item in result.Butin.Select(name => Data.Named(Kinds.Item, name)).OfType<JObject>())
            {
                PickUp(player, GameData.IdOf(item), 1);
            }
        }
    }

    private Dictionary<string, Destination> Teleports => Data.Raw("Teleports")?.ToObject<Dictionary<string, Destination>>() ?? [];

    private void SendWorldMap(Session session, bool returnFromEnma)
    {
        // The destinations in the world map file's own keys; whether each is open, from the data.
        var destinations = (Data.Raw("WorldMap") as JArray ?? []).Select(entry =>
        {
            var destination = entry.ToObject<WorldMapDestination>()!;
            destination.Unlocked = (bool?)entry["Unlocked"] ?? false;
            return destination;
        }).ToArray();
        Send(session, new WorldMapPacket { Destinations = destinations, VisitedMaps = ProgressOf(session).VisitedMaps.ToArray(), RetourDEnma = returnFromEnma });
    }

    private void OnWorldMapTeleport(Session session, WorldMapTeleportPacket packet)
    {
        if (!Teleports.TryGetValue(packet.DestinationId ?? string.Empty, out var destination))
        {
            // An empty destination from the return window puts the player back at the start.
            var start = Data.Section<StartData>("Start");
            destination = new Destination { MapId = start.MapId, X = start.X, Y = start.Y };
        }

        Warp(session, destination.MapId, destination.X, destination.Y);
    }

    private void SendWaypoints(Session session)
    {
        var waypoints = Data.Of(Kinds.Waypoint);
        Send(
            session,
            new WaypointListPacket
            {
                WaypointIds = waypoints.Select(GameData.IdOf).ToArray(),
                WaypointNames = waypoints.Select(waypoint => waypoint.Value<string>("DisplayName") is { Length: > 0 } shown ? shown : waypoint.Value<string>("Name") ?? string.Empty).ToArray(),
                CostItemIds = waypoints.Select(waypoint => Guid.TryParse(waypoint.Value<string>("CostItemId"), out var id) ? id : Guid.Empty).ToArray(),
                CostAmounts = waypoints.Select(waypoint => waypoint.Value<int?>("CostAmount") ?? 0).ToArray(),
            }
        );
    }

    /// <summary>
    /// A waypoint takes its cost from the inventory, then the player to its place.
    /// </summary>
    private void OnWaypointTeleport(Session session, WaypointTeleportPacket packet)
    {
        if (Data.Find(Kinds.Waypoint, packet.WaypointId) is not { } waypoint || !Guid.TryParse(waypoint.Value<string>("MapId"), out var mapId))
        {
            return;
        }

        var costItem = Guid.TryParse(waypoint.Value<string>("CostItemId"), out var itemId) ? itemId : Guid.Empty;
        var cost = waypoint.Value<int?>("CostAmount") ?? 0;
        if (costItem != Guid.Empty && cost > 0 &&
            !TakeItem(session, Array.FindIndex(session.Character!.Inventory, slot => slot.ItemId == costItem && slot.Quantity >= cost), cost))
        {
            Tell(session, $"Il faut {cost} {ItemName(costItem)} pour voyager.", ChatMessageType.StatusChannels);
            return;
        }

        Warp(session, mapId, waypoint.Value<int>("X"), waypoint.Value<int>("Y"));
    }

    /// <summary>
    /// The player is put on another tile, on its map or another: it leaves the others where it was
    /// and gets the maps around its new place.
    /// </summary>
    public void Warp(Session session, Guid mapId, int x, int y)
    {
        var character = session.Character!;
        if (MapOf(mapId) == null)
        {
            return;
        }

        var changed = character.MapId != mapId;
        if (changed)
        {
            SendToMap(character.MapId, new EntityLeftPacket(character.Id, character.MapId), session);
        }

        var fromMapId = character.MapId;
        (character.MapId, character.X, character.Y) = (mapId, x, y);
        ShowFamiliar(session, fromMapId);
        ProgressOf(session).VisitedMaps.Add(mapId);
        Send(session, new EntityMovePacket(character.Id, mapId, x, y, character.Direction, true));
        if (changed)
        {
            SendMapArea(session);
            SendToMap(mapId, EntityOf(character, false), session);
        }
        else
        {
            SendToMap(mapId, new EntityMovePacket(character.Id, mapId, x, y, character.Direction, false), session);
        }
    }
}
