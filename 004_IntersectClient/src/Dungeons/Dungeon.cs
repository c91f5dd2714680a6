using System;
using System.Collections.Generic;
using System.Linq;

using Intersect.Client.Entities;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;
using Intersect.Client.Interface.Game.Chat;
using Intersect.Client.Localization;
using Intersect.Enums;
using Intersect.Framework.Core.GameObjects.Dungeons;
using Intersect.Framework.Core.GameObjects.NPCs;
using Intersect.Framework.Core.Timing;
using Intersect.Models;
using Intersect.Network.Packets.Server;

namespace Intersect.Client.Dungeons;

/// <summary>
/// Client-side dungeon state. Client-authoritative for PRESENTATION only, every value
/// that decides gameplay (clears, locks, rewards, the calendar reset) has exactly one
/// source of truth on the server.
///
/// Statuses are kept per dungeon so the entrance can show the SELECTED difficulty's
/// standing, not always Normal's.
/// </summary>
public static class Dungeon
{
    private static readonly Dictionary<Guid, (DungeonStatusInfo Packet, long ReceivedAt)> Statuses = new();
    private static readonly List<Telegraph> Telegraphs = new();

    /// <summary>
    /// The icon for an entrance NPC.
    /// </summary>
    private static IGameTexture? _icone;

    /// <summary>
    /// A telegraph as received. The wall clock is taken when it ARRIVES, never
    /// out of the packet, so client and server need no synchronized clocks.
    /// </summary>
    public readonly record struct Telegraph(DungeonTelegraphPacket Packet, long ReceivedAt)
    {
        /// <summary>
        /// Duration is floored at 1 ms so a zero or negative duration still fires after arrival,
        /// never at or before it.
        /// </summary>
        public long FiresAt => ReceivedAt + Math.Max(1, Packet.DurationMs);

        /// <summary>
        /// After the last staggered formation resolves. Legacy single-target packets have no
        /// shapes, so they keep the old impact cutoff.
        /// </summary>
        public long LastFiresAt => FiresAt + (Packet.Shapes is { Length: > 0 } ? Packet.Shapes.Max(shape => shape.DelayMs) : 0);

        public BossAbilityKind Kind => (BossAbilityKind)Packet.Kind;

        /// <summary>
        /// HOW LONG the mark stays on the ground, past the last impact, because the
        /// pattern ISN'T over then.
        /// </summary>
        public long EndsAt => Kind switch
        {
            BossAbilityKind.Laser => (!Packet.Locked && (Packet.Shapes?.Length ?? 0) == 0 ? FiresAt : LastFiresAt + 650 + 3200),
            BossAbilityKind.Fissures => LastFiresAt + 3500,
            BossAbilityKind.OrbitalStrike => LastFiresAt + 1000,
            _ => LastFiresAt + ImpactMs,
        };
    }

    /// <summary>
    /// How long after the full draw the damage actually lands. The client holds
    /// impact to the FULL draw, never settles early, because the draw is the
    /// WARNING.
    /// </summary>
    public const long ImpactMs = 280;

    public static DungeonRunPacket? Run { get; private set; }

    public static long RunReceivedAt { get; private set; }

    /// <summary>
    /// KEPT after the run ENDS, so the results screen can still show the room reached
    /// and the time on the clock once the run is gone.
    /// </summary>
    public static DungeonCompletePacket? Completed { get; private set; }

    public static long CompletedAt { get; private set; }

    public static readonly Color Violet = new(255, 185, 140, 255);

    public static bool InRun => Run != null && Run.RunId != Guid.Empty;

    public static DungeonDescriptor? Current => Run == null ? null : DungeonDescriptor.Get(Run.DungeonId);

    /// <summary>
    /// A finished run's clock is frozen at the server's value; a live one adds time since the
    /// packet arrived, floored at 0 so a backwards clock never subtracts. Example: ElapsedMs 60000
    /// received 2500 ms ago shows 62500.
    /// </summary>
    public static long ElapsedMs => Run == null ? 0 : Run.Finished ? Run.ElapsedMs : Run.ElapsedMs + Math.Max(0, Timing.Global.MillisecondsUtc - RunReceivedAt);

    public static IReadOnlyList<Telegraph> ActiveTelegraphs => Telegraphs;

    public static void OnStatuses(DungeonStatusesPacket packet)
    {
        var now = Timing.Global.MillisecondsUtc;
        // The packet is the full list, so entries missing from it are dropped rather than kept
        // stale.
        Statuses.Clear();
        foreach (var status in packet.Statuses ?? [])
        {
            Statuses[status.DungeonId] = (status, now);
        }
    }

    public static void OnRun(DungeonRunPacket packet)
    {
        var wasRunning = InRun;
        // An empty RunId means no run; it is stored as null so InRun and Current agree.
        Run = packet.RunId == Guid.Empty ? null : packet;
        RunReceivedAt = Timing.Global.MillisecondsUtc;

        // Leaving a run drops every telegraph, so no mark from the dungeon outlives it on the map.
        if (!InRun)
        {
            Telegraphs.Clear();

            // On the server's word, not ours.
            if (wasRunning)
            {
                Interface.Game.Dungeons.DungeonInterface.CloseInside();
            }
        }
        else
        {
            // Any run packet while in a run closes the entry picker, even on a repeat update.
            Interface.Game.Dungeons.DungeonInterface.CloseEntry();
        }
    }

    public static void OnTelegraph(DungeonTelegraphPacket packet)
    {
        var now = Timing.Global.MillisecondsUtc;
        // Prunes expired marks on every arrival, and a locked telegraph replaces the unlocked one
        // of the same boss and kind, so the aim preview and the locked mark never draw together.
        Telegraphs.RemoveAll(telegraph => now > telegraph.EndsAt || (packet.Locked && !telegraph.Packet.Locked && telegraph.Packet.BossId == packet.BossId && telegraph.Packet.Kind == packet.Kind));
        Telegraphs.Add(new Telegraph(packet, now));
        DungeonWorld.OnTelegraph(packet);
    }

    public static void OnComplete(DungeonCompletePacket packet)
    {
        Completed = packet;
        CompletedAt = Timing.Global.MillisecondsUtc;
        Interface.Game.Dungeons.DungeonInterface.OpenEnd();
    }

    public static void OnResult(DungeonResultPacket packet)
    {
        // Shown to the PLAYER who asked, never broadcast, because a rejected entry or a
        // nudge is none of the rest of the party's business.
        switch (packet.Result)
        {
            case DungeonResult.Entered:
                Chat(Strings.Dungeons.ResultEntered.ToString(packet.Name), success: true);

                break;
            case DungeonResult.NotLeader:
                Chat(Strings.Dungeons.ResultNotLeader.ToString(packet.Name), success: false);

                break;
            case DungeonResult.TooFar:
                Chat(Strings.Dungeons.ResultTooFar, success: false);

                break;
            case DungeonResult.AlreadyInRun:
                Chat(Strings.Dungeons.ResultAlreadyInRun, success: false);

                break;
            case DungeonResult.Invalid:
                Chat(Strings.Dungeons.ResultInvalid, success: false);
                Interface.Game.Dungeons.DungeonInterface.CloseEntry();

                break;
            case DungeonResult.DoorLocked:
                // A door locked by an NPC names it; otherwise the message shows Amount.
                Chat(string.IsNullOrEmpty(packet.Name) ? Strings.Dungeons.ResultDoorLocked.ToString(packet.Amount) : Strings.Dungeons.ResultDoorLockedNpc.ToString(packet.Name), success: false);

                break;
            case DungeonResult.RoomFinished:
                Chat(Strings.Dungeons.ResultRoomCleared.ToString(packet.Name), success: true);

                break;
            case DungeonResult.BeanUsed:
                Chat(Strings.Dungeons.ResultBeanUsed.ToString(packet.Name, packet.Amount), success: false);

                break;
            case DungeonResult.Failed:
                Chat(Strings.Dungeons.ResultFailed.ToString(packet.Name), success: false);

                break;
            case DungeonResult.Left:
                Chat(Strings.Dungeons.ResultLeft.ToString(packet.Name), success: false);

                break;
            case DungeonResult.Rejoined:
                Chat(Strings.Dungeons.ResultRejoined.ToString(packet.Name), success: true);

                break;
            case DungeonResult.LeftBehind:
                Chat(Strings.Dungeons.ResultLeftBehind.ToString(packet.Name), success: false);

                break;
            case DungeonResult.DifficultyLocked:
                Chat(Strings.Dungeons.ResultDifficultyLocked.ToString(packet.Name), success: false);

                break;
        }
    }

    private static void Chat(string text, bool success)
    {
        ChatboxMsg.AddMessage(new ChatboxMsg(text, success ? CustomColors.Alerts.Accepted : CustomColors.Alerts.Declined, ChatMessageType.Dungeon, string.Empty));
    }


    public static long ChestReadyInSeconds(Guid dungeonId)
    {
        if (!Statuses.TryGetValue(dungeonId, out var status))
        {
            return 0;
        }

        // Integer seconds since the statuses arrived; the countdown is held locally, with no new
        // packet per second. Example: 300 s reported, 42.9 s ago, shows 258.
        var elapsed = (Timing.Global.MillisecondsUtc - status.ReceivedAt) / 1000;

        // Clamped at 0, which also means ready; an unknown dungeon likewise reports 0.
        return Math.Max(0, status.Packet.ChestReadyInSeconds - elapsed);
    }

    public static DungeonStatusInfo? StatusOf(Guid dungeonId)
    {
        return Statuses.TryGetValue(dungeonId, out var status) ? status.Packet : null;
    }

    public static IGameTexture? Icone => _icone ??= Globals.ContentManager?.GetTexture(TextureType.Misc, "icone_entree_donjon_32x32.png");

    public static DungeonDescriptor? EntranceNear(Player me)
    {
        foreach (var dungeon in DungeonDescriptor.Lookup.Values.OfType<DungeonDescriptor>())
        {
            if (dungeon.EntranceMapId != me.MapId || dungeon.Rooms.Count == 0)
            {
                continue;
            }

            // Chebyshev distance, so diagonals count as one tile: within 2 tiles means a 5×5
            // square around the entrance. Dungeons with no rooms are never offered.
            if (Math.Max(Math.Abs(me.X - dungeon.EntranceX), Math.Abs(me.Y - dungeon.EntranceY)) <= 2)
            {
                return dungeon;
            }
        }

        return null;
    }

    public static DungeonRoom? CurrentRoom
    {
        get
        {
            var desc = Current;
            // Null when there is no run, the descriptor is unknown, or the server's room index
            // falls outside the client's room list.
            return Run is not { } run || run.RoomIndex < 0 || desc == null || run.RoomIndex >= desc.Rooms.Count ? null : desc.Rooms[run.RoomIndex];
        }
    }

    /// <summary>
    /// The boss NEAREST the player, for the boss bar. Names come from preceding walls, no
    /// boss is assumed or ordained.
    /// </summary>
    public static Entity? NearestBoss(Player me)
    {
        Entity? best = null;
        var bestDistance = int.MaxValue;
        foreach (var entity in Globals.Entities.Values)
        {
            // Only living entities with a positive enrage percent on the player's map count as
            // bosses.
            if (entity == null || entity.BossEnragePercent <= 0 || entity.MapId != me.MapId || entity.Vital[(int)Vital.Health] <= 0)
            {
                continue;
            }

            var distance = Math.Max(Math.Abs(entity.X - me.X), Math.Abs(entity.Y - me.Y));
            // Strict less-than keeps the first boss found on a tie; anything beyond 16 tiles is
            // ignored.
            if (distance <= 16 && distance < bestDistance)
            {
                bestDistance = distance;
                best = entity;
            }
        }

        return best;
    }

    /// <summary>
    /// The telegraph in force on this player's map, if any. Textual mirror of the world marks for accessibility.
    /// </summary>
    public static Telegraph? CurrentAlert(Player me)
    {
        var now = Timing.Global.MillisecondsUtc;
        // Walks newest first, so the most recent telegraph still before its last impact wins.
        for (var index = Telegraphs.Count - 1; index >= 0; index--)
        {
            var telegraph = Telegraphs[index];
            if (telegraph.Packet.MapId == me.MapId && now < telegraph.LastFiresAt)
            {
                return telegraph;
            }
        }

        return null;
    }

    /// <summary>
    /// Client clock for server request throttling. The server repeats same-entrance rate limits and result feedback.
    /// </summary>
    private static long _nextInteract;

    /// <summary>
    /// Interacts with the nearest dungeon ENTRANCE: the difficulty picker through Entry. The
    /// caller must first consume wall clicks on doors and switches, else every click time-outs and reopens the picker.
    /// </summary>
    public static bool TryInteract(Player me)
    {
        // Returns true near an entrance even while throttled, so the click counts as handled and
        // reaches nothing else.
        if (InRun || EntranceNear(me) is not { } entrance)
        {
            return false;
        }

        var now = Timing.Global.MillisecondsUtc;
        if (now >= _nextInteract)
        {
            // At most one picker open per 700 ms, however fast the clicks come.
            _nextInteract = now + 700;
            Interface.Game.Dungeons.DungeonInterface.OpenEntry(entrance);
        }

        return true;
    }

    // On logout.
    public static void Reset()
    {
        Statuses.Clear();
        Telegraphs.Clear();
        Run = null;
        Completed = null;
        // RunReceivedAt and the interaction throttle are left as they are; they only matter
        // alongside a new run packet or a click.
        CompletedAt = 0;
    }

    #region Difficulty presentation, from the CLIENT's own copy of the preset
    // Numbers read off the DESCRIPTOR the player's already downloaded, never off a chat
    // line, so the picker and the HUD need no server round-trip to draw themselves.

    public static string DifficultyName(DungeonDifficulty difficulty)
    {
        return difficulty switch
        {
            DungeonDifficulty.Hard => Strings.Dungeons.DifficultyHard,
            DungeonDifficulty.Heroic => Strings.Dungeons.DifficultyHeroic,
            _ => Strings.Dungeons.DifficultyNormal,
        };
    }


    /// <summary>
    /// A tier's COLOUR.
    /// </summary>
    public static Color DifficultyColor(DungeonDifficulty difficulty)
    {
        return difficulty switch
        {
            DungeonDifficulty.Hard => Interface.Game.Techniques.TechniqueArt.Gold,
            DungeonDifficulty.Heroic => Violet,
            _ => Interface.Game.Techniques.TechniqueArt.Green,
        };
    }

    /// <summary>
    /// A percent is shown as a factor. Example: 150 becomes 1.5.
    /// </summary>
    public static string Multiplier(int percent) => Interface.Game.Techniques.TechniqueArt.Number(percent / 100d);

    /// <summary>
    /// The HIGHEST tier unlocked for this character here.
    /// </summary>
    public static DungeonDifficulty HighestUnlocked(Guid dungeonId)
    {
        var cleared = StatusOf(dungeonId)?.ClearedMask ?? 0;
        var best = DungeonDifficulty.Normal;

        // Scans every tier and keeps the last one unlocked, so a gap in the unlock rules never
        // stops the scan early.
        for (var difficulty = DungeonDifficulty.Normal; difficulty <= DungeonDifficulty.Heroic; difficulty++)
        {
            if (DungeonRules.IsUnlocked(cleared, difficulty))
            {
                best = difficulty;
            }
        }

        return best;
    }

    private static string AbilityName(BossAbilityKind kind)
    {
        return kind switch
        {
            BossAbilityKind.RapidFire => Strings.Dungeons.AbilityCharge,
            BossAbilityKind.Hail => Strings.Dungeons.AbilityRocks,
            BossAbilityKind.Laser => Strings.Dungeons.AbilityEyeBeam,
            BossAbilityKind.Fissures => Strings.Dungeons.AbilityFissures,
            BossAbilityKind.OrbitalStrike => Strings.Dungeons.AbilityGoldRain,
            _ => Strings.Dungeons.AbilityShockwave,
        };
    }

    private static string JoinAbilities(IEnumerable<byte> abilities)
    {
        // The low 7 bits hold the ability kind; bit 128 only marks enraged use and is masked off,
        // and duplicate names are listed once. Example: 130 and 2 both name kind 2.
        var names = abilities.Select(code => AbilityName((BossAbilityKind)(code & 127))).Distinct().ToList();
        if (names.Count == 0)
        {
            return string.Empty;
        }

        // Example: three names give "A, B" + AbilityAnd + "C"; one name stands alone.
        var joined = names.Count == 1 ? names[0] : string.Join(", ", names.Take(names.Count - 1)) + Strings.Dungeons.AbilityAnd + names[^1];

        return joined;
    }


    private static string Capitalize(string text) => string.IsNullOrEmpty(text) ? text : char.ToUpperInvariant(text[0]) + text[1..];

    /// <summary>
    /// What is DIFFERENT about a room on this difficulty, one line for the dungeon bar and
    /// the announcement, or "" when the room plays as authored and there is nothing to say.
    /// </summary>
    public static string RoomModifier(DungeonDescriptor dungeon, int roomIndex, DungeonDifficulty difficulty)
    {
        // No ability codes for the room, or no status at all, means nothing to say.
        var codes = StatusOf(dungeon.Id)?.RoomAbilities.ElementAtOrDefault(roomIndex);
        if (codes is not { Length: > 0 })
        {
            return string.Empty;
        }

        var settings = dungeon.Settings(difficulty);

        // Codes without bit 128 are in the pattern from the start; those with it are enraged-only.
        var always = JoinAbilities(codes.Where(code => (code & 128) == 0));
        var enraged = JoinAbilities(codes.Where(code => (code & 128) != 0));

        // Enraged abilities are hidden when the tier turns them off; when the tier has any, the
        // line names only the enraged ones, worded by when they arrive.
        var result = string.IsNullOrEmpty(enraged) || settings.EnragedAbilities == DungeonEnragedAbilities.None
            ? always
            : settings.EnragedAbilities == DungeonEnragedAbilities.FromFight
                ? Strings.Dungeons.ModFromStart.ToString(enraged)
                : Strings.Dungeons.ModEnragedLater.ToString(enraged);

        // Telegraph speed is noted only when the tier moves it off 100 percent, joined to the
        // ability line with a middle dot.
        var quicker = settings.TelegraphPercent < 100 ? Strings.Dungeons.ModShorter.ToString() : settings.TelegraphPercent > 100 ? Strings.Dungeons.ModLonger.ToString() : string.Empty;
        if (!string.IsNullOrEmpty(quicker))
        {
            result = string.IsNullOrEmpty(result) ? quicker : result + " · " + quicker;
        }

        return Capitalize(result);
    }


    /// <summary>
    /// "12:34", or "1:05:06" once over an hour: the purge clock and the results screen,
    /// where a stopwatch and not a calendar is wanted.
    /// </summary>
    public static string Clock(long seconds)
    {
        seconds = Math.Max(0, seconds);

        // Negative input shows as 00:00. Example: 3906 gives "1:05:06" and 754 gives "12:34";
        // minutes are padded only below an hour.
        return seconds >= 3600 ? $"{seconds / 3600}:{(seconds / 60) % 60:00}:{seconds % 60:00}" : $"{seconds / 60:00}:{seconds % 60:00}";
    }

    /// <summary>
    /// "12 min" or "1 h 05" for a record clear TIME, worded apart from Clock so nothing
    /// drawn on the results screen is also a running clock.
    /// </summary>
    public static string Duration(long seconds)
    {
        seconds = Math.Max(0, seconds);

        // Minutes round up with a floor of 1, so 0 s reads as 1 min and 61 s as 2 min. At an hour
        // or more the remainder is dropped: 3906 gives 1 h 05.
        return seconds < 3600 ? Strings.Dungeons.DurationMinutes.ToString(Math.Max(1, (seconds + 59) / 60)) : Strings.Dungeons.Duration.ToString(seconds / 3600, $"{(seconds / 60) % 60:00}");
    }
    #endregion
}
