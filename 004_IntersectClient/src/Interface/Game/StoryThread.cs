using System.Collections.Generic;
using System.Linq;

using Intersect.Client.Framework.File_Management;
using Intersect.Client.General;
using Intersect.Client.Localization;
using Intersect.Configuration;
using Intersect.GameObjects;

using Newtonsoft.Json.Linq;

namespace Intersect.Client.Interface.Game;

/// <summary>
/// Where each story quest stands in its chapter, and the required level each
/// one asks for.
/// </summary>
public static class StoryThread
{
    /// <summary>The level a quest asks for to start, 0 when there is none.</summary>
    public static int NiveauRequis(QuestDescriptor quest) =>
        quest.Requirements?.Lists?
            .SelectMany(liste => liste.Conditions ?? [])
            .OfType<Intersect.Framework.Core.GameObjects.Conditions.ConditionMetadata.LevelOrStatCondition>()
            .Where(condition => condition.ComparingLevel
                && !condition.Negated
                && condition.Comparator == Intersect.Framework.Core.GameObjects.Events.VariableComparator.GreaterOrEqual)
            .Select(condition => condition.Value)
            .DefaultIfEmpty(0)
            .Max()
        ?? 0;

    /// <summary>The character the story was last observed for.</summary>
    static System.Guid _characterId;

    /// <summary>Whether the quest lies in a "Chapitre" folder.</summary>
    public static bool IsStoryQuest(QuestDescriptor quest) =>
        quest?.Folder?.Trim().StartsWith("Chapitre", System.StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>The quest's chapter folder in capitals, "CHAPITRE 10".</summary>
    public static string ChapterLabel(QuestDescriptor quest)
    {
        // Only quests of a "Chapitre" folder have a chapter label; any other quest, or null, gets
        // an empty string.
        if (!IsStoryQuest(quest))
        {
            return string.Empty;
        }

        // The folder is trimmed before translation so stray spaces never yield a different label.
        return Traduction.Contenu(quest.Folder.Trim()).ToUpperInvariant();
    }

    /// <summary>
    /// Cached ranks per quest, null cached too for a quest missing from its own chapter list.
    /// </summary>
    static readonly Dictionary<System.Guid, (int Rank, int Total)?> Ranks = [];
    /// <summary>
    /// -1 never equals a lookup count, so the first call always starts from an empty cache.
    /// </summary>
    private static int _rankedQuests = -1;

    /// <summary>
    /// Where this quest stands among its chapter's, "4 / 5", null when it is
    /// not a quest of the story.
    /// </summary>
    public static (int Rank, int Total)? RankOf(QuestDescriptor quest)
    {
        if (!IsStoryQuest(quest))
        {
            return default;
        }

        // The cache is only valid for one quest count: adding or removing a quest clears it,
        // though a reorder at an equal count keeps stale ranks.
        var total = QuestDescriptor.Lookup.Count;
        if (total != _rankedQuests)
        {
            Ranks.Clear();
            _rankedQuests = total;
        }
        if (Ranks.TryGetValue(quest.Id, out var cached))
        {
            return cached;
        }

        var siblings = Siblings(quest);
        // Rank is 1-based: the fourth of five siblings gives (4, 5).
        var index = siblings.FindIndex(sibling => sibling.Id == quest.Id);
        return Ranks[quest.Id] = index < 0 ? null : (index + 1, siblings.Count);
    }

    /// <summary>The last quest of its chapter: finishing it finishes the chapter.</summary>
    public static bool IsLastOfChapter(QuestDescriptor quest) =>
        RankOf(quest) is { Rank: var rank, Total: var total } && rank == total;

    /// <summary>The quests of the same chapter, in their order then their name.</summary>
    private static List<QuestDescriptor> Siblings(QuestDescriptor quest) =>
        QuestDescriptor.Lookup.Values
            .OfType<QuestDescriptor>()
            .Where(other => string.Equals(other.Folder?.Trim(), quest.Folder?.Trim(), System.StringComparison.OrdinalIgnoreCase))
            .OrderBy(other => other.OrderValue)
            .ThenBy(other => other.Name)
            .ToList();

    /// <summary>
    /// Null until the first title lookup, then kept for the life of the process, so edits to
    /// histoire.json need a restart.
    /// </summary>
    static Dictionary<string, string> _chapterTitles;

    /// <summary>
    /// The title written for a story folder in histoire.json, null when there
    /// is none, or none for that chapter.
    /// </summary>
    public static string ChapterTitle(string folder)
    {
        // Blank or null folders never reach the file, so they cannot load it or hit an empty key.
        if (string.IsNullOrWhiteSpace(folder))
        {
            return default;
        }

        return TitreDepuisHistoire(folder);
    }

    /// <summary>
    /// Seeks the chapter's title among those of histoire.json, loaded once.
    /// </summary>
    private static string TitreDepuisHistoire(string folder)
    {
        _chapterTitles ??= LoadChapterTitles();

        // Keys are trimmed and matched case-insensitively, so " chapitre 2" finds "Chapitre 2".
        return _chapterTitles.TryGetValue(folder.Trim(), out var title) ? Traduction.Contenu(title) : default;
    }

    /// <summary>
    /// Every chapter title of histoire.json, by its key under "Chapitres".
    /// </summary>
    private static Dictionary<string, string> LoadChapterTitles()
    {
        var titles = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        // Any failure to read or parse the file leaves whatever titles were gathered so far,
        // possibly none, rather than throwing; that result is cached.
        try
        {
            var path = System.IO.Path.Combine(ClientConfiguration.ResourcesDirectory, "histoire.json");
            if (!Coffre.Existe(path))
            {
                return titles;
            }
            if (JObject.Parse(Coffre.LireTexte(path))["Chapitres"] is not JObject chapitres)
            {
                return titles;
            }

            foreach (var (numero, token) in chapitres)
            {
                // Only non-blank string values are kept; numbers, objects and empty titles under
                // "Chapitres" are skipped.
                if (token is JValue { Type: JTokenType.String } valeur && !string.IsNullOrWhiteSpace((string)valeur))
                {
                    titles[numero.Trim()] = ((string)valeur).Trim();
                }
            }
        }
        catch
        {
        }

        return titles;
    }

    /// <summary>
    /// Announces the next story quest once the previous one is completed; the
    /// first call for a character only records it.
    /// </summary>
    public static void Observe(System.Guid previous, System.Guid current, string giver, string place)
    {
        var player = Globals.Me;
        if (player == null)
        {
            return;
        }
        // A new character only records its id here, so a login never announces a story step it did
        // not see happen.
        if (player.Id != _characterId)
        {
            _characterId = player.Id;
            return;
        }
        // No announcement without a real previous quest, or when the quest did not change.
        if (previous == System.Guid.Empty || previous == current)
        {
            return;
        }
        // The previous quest must be known and completed; abandoning it or switching without
        // finishing says nothing.
        if (!player.QuestProgress.TryGetValue(previous, out var progression) || !progression.Completed)
        {
            return;
        }

        Annonces.Histoire(previous, current, giver, place);
    }
}
