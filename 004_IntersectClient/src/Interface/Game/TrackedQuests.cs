using System;
using System.Collections.Generic;
using System.Linq;

using Intersect.Client.General;
using Intersect.Framework.Core;
using Intersect.GameObjects;

namespace Intersect.Client.Interface.Game;

/// <summary>
/// The quests the player chose to keep in sight.
/// </summary>
public static class TrackedQuests
{
    /// <summary>
    /// Ordinary pins only; the story quest is counted apart and never fills one of these places.
    /// </summary>
    public const int MaxPinned = 5;

    /// <summary>
    /// How long a quest's entry stays on screen, striked, after its last task
    /// is over, before it is taken out again.
    /// </summary>
    public const long FarewellMs = 4000;

    /// <summary>
    /// Pins, followed quest and story switch are keyed per character by appending its id; the
    /// collapsed state is shared by every character.
    /// </summary>
    private const string PinsPreference = "TrackedQuests_";

    private const string CollapsedPreference = "TrackedQuestsCollapsed";

    private const string FollowedPreference = "TrackedQuestsFollowed_";

    private const string StoryPreference = "TrackedQuestsStory_";

    private static readonly List<Guid> Pins = [];

    private static readonly Dictionary<Guid, long> FinishedAt = [];

    /// <summary>
    /// Each quest's task id as last seen, so the next Observe can tell a quest starting or
    /// stopping.
    /// </summary>
    private static readonly Dictionary<Guid, Guid> KnownTasks = [];

    private static Guid _characterId;

    /// <summary>
    /// Whether the story's entry is shown on the pane, by default; the
    /// player's switch decides from then on.
    /// </summary>
    public static bool StoryShown { get; private set; } = true;

    public static IReadOnlyList<Guid> Pinned => Pins;

    /// <summary>Raised by every change: the pane's version.</summary>
    public static int Version { get; private set; }

    /// <summary>Whether the pane is folded to its header.</summary>
    public static bool Collapsed { get; private set; }

    /// <summary>How many of the pane's own places are taken, the story's aside.</summary>
    public static int Count => Pins.Count(questId => !IsStory(questId));

    /// <summary>
    /// Whether the pane has no place left. The story has its own switch, and
    /// never takes an ordinary pin's place.
    /// </summary>
    public static bool IsFull => Count >= MaxPinned;

    /// <summary>Whether the player watches this quest.</summary>
    public static bool IsPinned(Guid questId) => IsStory(questId) ? StoryShown : Pins.Contains(questId);

    /// <summary>Whether the quest is the story's book.</summary>
    public static bool IsStory(Guid questId) => questId != Guid.Empty && questId == Globals.StoryQuestId;

    /// <summary>
    /// Whether the quest is in its farewell: striked, kept for a moment.
    /// </summary>
    public static bool TryGetFinishedAt(Guid questId, out long finishedAt) => FinishedAt.TryGetValue(questId, out finishedAt);

    /// <summary>The quest whose objective is followed, Guid.Empty when none.</summary>
    public static Guid Followed => _followed;

    static Guid _followed;

    /// <summary>
    /// Follows the quest's objective, or stops following it when it already
    /// was.
    /// </summary>
    public static void Follow(Guid questId) => SetFollowed(_followed == questId ? Guid.Empty : questId);

    /// <summary>
    /// Stops following any quest, leaving the story's own direction.
    /// </summary>
    public static void FollowStory() => SetFollowed(Guid.Empty);

    /// <summary>
    /// Setting the same quest twice does nothing, which saves no preference and bumps no version.
    /// </summary>
    private static void SetFollowed(Guid questId)
    {
        if (_followed == questId)
        {
            return;
        }

        _followed = questId;
        Version++;
        if (_characterId != Guid.Empty)
        {
            // Nothing is saved before a character is loaded, so defaults cannot overwrite a
            // character's stored choice.
            Globals.Database?.SavePreference(FollowedPreference + _characterId, questId == Guid.Empty ? string.Empty : questId.ToString());
        }
    }

    private static void Unfollow(Guid questId)
    {
        if (_followed == questId)
        {
            SetFollowed(Guid.Empty);
        }
    }

    /// <summary>True when the quest stays pinned; False when the pane had no place left.</summary>
    public static bool Toggle(Guid questId)
    {
        if (IsStory(questId))
        {
            ToggleStory();

            return true;
        }
        // Unpinning also ends any farewell and following of that quest, so no stale strike or
        // direction remains.
        if (Pins.Remove(questId))
        {
            FinishedAt.Remove(questId);
            Unfollow(questId);
            Changed();

            return true;
        }
        // A full pane refuses the pin and returns false, leaving the pins unchanged.
        if (IsFull)
        {
            return false;
        }

        Pins.Add(questId);
        Changed();

        return true;
    }

    /// <summary>
    /// The book of the story is watched or not, without being forgotten when
    /// the pinning goes: the story counts out of the places an ordinary quest
    /// takes.
    /// </summary>
    public static void ToggleStory()
    {
        StoryShown = !StoryShown;
        var story = Globals.StoryQuestId;
        if (!StoryShown)
        {
            Pins.Remove(story);
            FinishedAt.Remove(story);
        }
        else if (InProgress(story) && !Pins.Contains(story))
        {
            Pins.Add(story);
        }
        if (_characterId != Guid.Empty)
        {
            Globals.Database?.SavePreference(StoryPreference + _characterId, StoryShown.ToString());
        }
        Changed();
    }

    public static void ToggleCollapsed()
    {
        Collapsed = !Collapsed;
        // Saved under a key with no character id, so folding follows the player across characters.
        Globals.Database?.SavePreference(CollapsedPreference, Collapsed.ToString());
        Version++;
    }

    /// <summary>
    /// Takes out the finished quests the farewell is over for.
    /// </summary>
    public static void Prune(long now)
    {
        // A quest is dropped once 4000 ms have passed since it finished: finished at 10000, gone
        // from 14000 on.
        var gone = FinishedAt.Where(pair => now - pair.Value >= FarewellMs).Select(pair => pair.Key).ToList();
        if (gone.Count == 0)
        {
            return;
        }

        foreach (var questId in gone)
        {
            FinishedAt.Remove(questId);
            Pins.Remove(questId);
            Unfollow(questId);
        }

        Changed();
    }

    /// <summary>
    /// Reconciles the pins with the player's quests, tasks started and
    /// finished: finishing keeps the pin for a moment before taking it out,
    /// and retaking a quest pins it again unless the pane is full.
    /// </summary>
    public static void Observe()
    {
        var player = Globals.Me;
        if (player == null)
        {
            return;
        }
        // On a character change the pins are loaded and the tasks recorded before any comparison,
        // so existing quests are not mistaken for newly started ones.
        if (player.Id != _characterId)
        {
            Load(player.Id);
            Remember();

            return;
        }

        var now = Timing.Global.MillisecondsUtc;
        var changed = false;
        foreach (var (questId, progression) in player.QuestProgress)
        {
            // A quest counts as started only if a non-empty task was recorded for it last time.
            var started = KnownTasks.TryGetValue(questId, out var previous) && previous != Guid.Empty;
            var running = progression.TaskId != Guid.Empty;
            if (!started && running)
            {
                FinishedAt.Remove(questId);
                // A newly started quest is pinned only if there is room, or, for the story, if the
                // story is shown.
                if (!Pins.Contains(questId) && (IsStory(questId) ? StoryShown : !IsFull))
                {
                    Pins.Add(questId);
                }

                changed = true;
            }
            else if (started && !running && Pins.Contains(questId))
            {
                Unfollow(questId);
                // A completed quest stays pinned and striked for its farewell; one stopped without
                // completing leaves at once.
                if (progression.Completed)
                {
                    FinishedAt[questId] = now;
                }
                else
                {
                    Pins.Remove(questId);
                }

                changed = true;
            }
        }

        // A quest the player left behind is taken out of the pane at once.
        foreach (var questId in KnownTasks.Keys)
        {
            if (!player.QuestProgress.ContainsKey(questId) && Pins.Remove(questId))
            {
                FinishedAt.Remove(questId);
                Unfollow(questId);
                changed = true;
            }
        }

        // Following ends as soon as the followed quest has no running task or is gone from the
        // player's quests.
        if (_followed != Guid.Empty && (!player.QuestProgress.TryGetValue(_followed, out var followed) || followed.TaskId == Guid.Empty))
        {
            SetFollowed(Guid.Empty);
        }

        // Tasks are recorded on every pass, even without change, so the next pass compares against
        // the current state.
        Remember();
        if (changed)
        {
            Changed();
        }
    }

    private static void Load(Guid characterId)
    {
        _characterId = characterId;
        Pins.Clear();
        FinishedAt.Clear();
        KnownTasks.Clear();
        var player = Globals.Me;
        var database = Globals.Database;
        if (player == null || database == null)
        {
            return;
        }

        var preference = PinsPreference + characterId;
        // The story stays shown unless "False" was stored; a missing preference means shown.
        StoryShown = database.LoadPreference(StoryPreference + characterId) != false.ToString();
        if (database.HasPreference(preference))
        {
            foreach (var token in database.LoadPreference(preference).Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                // Saved pins are re-checked: unknown ids, quests without a running task,
                // duplicates and pins beyond the limit are dropped.
                if (Guid.TryParse(token, out var questId) && InProgress(questId) && !Pins.Contains(questId) && (IsStory(questId) ? StoryShown : !IsFull))
                {
                    Pins.Add(questId);
                }
            }
        }
        else
        {
            // First connection for this player: the quests the log lists are
            // the ones worth watching until it says otherwise.
            var quests = player.QuestProgress.Keys
                .Where(questId => InProgress(questId) && !IsStory(questId))
                .Select(questId => QuestDescriptor.TryGet(questId, out var quest) ? quest : default)
                .OfType<QuestDescriptor>()
                .OrderBy(quest => quest.OrderValue)
                .ThenBy(quest => quest.Name)
                .Take(MaxPinned);
            // At most five ordinary quests, in quest order then name; the story is added apart
            // when shown and running.
            Pins.AddRange(quests.Select(quest => quest.Id));
            if (StoryShown && InProgress(Globals.StoryQuestId))
            {
                Pins.Add(Globals.StoryQuestId);
            }
        }

        Collapsed = database.LoadPreference(CollapsedPreference) == bool.TrueString;
        _followed = Guid.Empty;
        // A saved followed quest is restored only while it is running and pinned; otherwise
        // nothing is followed.
        if (Guid.TryParse(database.LoadPreference(FollowedPreference + characterId), out var followed) && InProgress(followed) && Pins.Contains(followed))
        {
            _followed = followed;
        }

        Changed();
    }

    private static bool InProgress(Guid questId) =>
        Globals.Me is { QuestProgress: var progress } && progress.TryGetValue(questId, out var found) &&
        found.TaskId != Guid.Empty;

    private static void Remember()
    {
        KnownTasks.Clear();
        if (Globals.Me == null)
        {
            return;
        }

        foreach (var (questId, progression) in Globals.Me.QuestProgress)
        {
            KnownTasks[questId] = progression.TaskId;
        }
    }

    private static void Changed()
    {
        Version++;
        if (_characterId != Guid.Empty)
        {
            // Pins are saved as comma-joined ids, the form Load splits back on commas.
            Globals.Database?.SavePreference(PinsPreference + _characterId, string.Join(',', Pins));
        }
    }
}
