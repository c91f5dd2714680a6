/*
 * Tests the quest journal, FenetreJournal, and the quest tracker. The constructor registers the
 * fixed quest Quest, with one task counting to 5, and reports it under way. Tests then open the
 * journal by key, through the game menu, or from a tracker card, and click its parts by zone key
 * through ClickZone. They check the listed rows, the tabs, the search, the pins, the guided quest
 * and the requests sent. Rows reads the list back from the journal's click zones after a fresh
 * drawing.
 */
using System.Reflection;

using Intersect.Client.Framework.GenericClasses;
using Intersect.Config;
using Intersect.Client.General;
using Intersect.Client.Interface.Game;
using Intersect.Client.Interface.Game.Quetes;
using Intersect.Client.Interface.Game.Techniques;
using Intersect.Client.Interface.Shared;
using Intersect.Client.Localization;
using Intersect.Client.Networking;
using Intersect.Network.Packets.Client;
using Intersect.Network.Packets.Server;

using Xunit;

namespace Intersect.Tests.Interface;

/// <summary>The quest journal, opened by its key and by the tracker's cards.</summary>
[Collection(InterfaceCollection.Name)]
public sealed class JournalTests : IDisposable
{
    /// <summary>
    /// Fixed ids let the constructor and every test name the same quest and task.
    /// </summary>
    private static readonly Guid Quest = Guid.Parse("02dd65b1-caf9-5bf6-ae81-44ebbee7e16c");

    private static readonly Guid Task = Guid.Parse("76645cd7-bc00-5780-918b-2bc5c63388cf");

    private readonly InGame _game = new();

    public JournalTests()
    {
        _game.EnterAsPlayer();
        // Quitable lets this quest be abandoned from the journal.
        PacketHandler.HandlePacket(new GameObjectPacket("QuestDescriptor", [$$"""
            {"Id":"{{Quest}}","Name":"L'élève de la Tortue","InProgressDescription":"Prouvez votre valeur.","Quitable":true,
             "Tasks":[{"Id":"{{Task}}","Objective":2,"Description":"Vaincre 5 loups des plaines","Quantity":5}],"Folder":""}
            """]));
        // The second list names quests to leave out; the later tabs test shows this with cachee.
        PacketHandler.HandlePacket(new QuestProgressPacket([new QuestProgressEntryPacket(Quest, false, Task, 2)], []));
    }

    public void Dispose() => _game.Dispose();

    /// <summary>
    /// Single fails when the journal is not open, or when two are open.
    /// </summary>
    private FenetreJournal Journal => _game.Canvas.Children.OfType<FenetreJournal>().Single();

    [Fact]
    public void TheQuestsKeyOpensTheJournalAndAQuestAbandonedAfterTheCardIsSent()
    {
        _game.Press(Keys.L);
        Assert.True(_game.Game.GameMenu.JournalOpen);
        Assert.Contains("L'élève de la Tortue", _game.Drawn());

        _game.Game.GameMenu.OpenQuest(Quest);
        // Abandoning first shows a confirmation card, so no request has been sent yet.
        _game.ClickZone(Journal, "abandon");
        Assert.Empty(_game.Requests<AbandonQuestPacket>());
        _game.Click(ConfirmCardWindow.Current!.Children.Single(child => child.Name == "Confirm"));

        Assert.Equal(Quest, _game.Sent<AbandonQuestPacket>().QuestId);

        // The same key closes the journal again.
        _game.Press(Keys.L);
        Assert.False(_game.Game.GameMenu.JournalOpen);
    }

    /// <summary>
    /// more is pasted raw into the JSON and so must begin with a comma. ","OrderValue":1 gives
    /// ..."Folder":"","OrderValue":1}.
    /// </summary>
    private static Guid NewQuest(string name, string more = "")
    {
        var id = Guid.NewGuid();
        PacketHandler.HandlePacket(new GameObjectPacket("QuestDescriptor", [$$"""
            {"Id":"{{id}}","Name":"{{name}}","Tasks":[{"Id":"{{Guid.NewGuid()}}","Objective":0,"Description":"Parler à {{name}}"}],"Folder":""{{more}}}
            """]));
        return id;
    }

    /// <summary>The quests the journal's list shows now, top to bottom (its rows' click zones).</summary>
    private List<Guid> Rows()
    {
        // Drawing rebuilds the zones so they match the current tab and filter.
        _game.Drawn();
        var zones = (System.Collections.IList)typeof(FenetreCharte).GetField("_zones", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Journal)!;
        // Row zones carry the key "ligne:q:" followed by the quest id; the other zones belong to
        // buttons and tabs.
        return zones.Cast<object>()
            .Select(zone => (string)zone.GetType().GetProperty("Cle")!.GetValue(zone)!)
            .Where(key => key.StartsWith("ligne:q:", StringComparison.Ordinal))
            .Select(key => Guid.Parse(key["ligne:q:".Length..]))
            .ToList();
    }

    [Fact]
    public void UnderWayTheQuestsGoByKindThenRankAndTheLogLeavesOutWhatTheirSettingsHide()
    {
        var lettre = NewQuest("Porter une lettre", ""","OrderValue":1""");
        var bois = NewQuest("Ramasser du bois", ""","OrderValue":-1""");
        var entrainement = NewQuest("Entraînement du jour", ""","Repeatable":true,"OrderValue":-5""");
        var vieille = NewQuest("Vieille affaire");
        var gardee = NewQuest("Affaire classée", ""","LogAfterComplete":true""");
        var rumeur = NewQuest("Rumeur du port", ""","LogBeforeOffer":true""");
        var cachee = NewQuest("Rumeur cachée", ""","LogBeforeOffer":true""");
        // Entries marked true with Guid.Empty as their task are finished. Entrainement is marked
        // true but has a task, so it counts as under way. Rumeur has no entry at all.
        PacketHandler.HandlePacket(new QuestProgressPacket([
            new QuestProgressEntryPacket(Quest, false, Task, 2),
            new QuestProgressEntryPacket(lettre, false, Guid.NewGuid(), 0),
            new QuestProgressEntryPacket(bois, false, Guid.NewGuid(), 0),
            // A daily done once and taken again: under way, not finished.
            new QuestProgressEntryPacket(entrainement, true, Guid.NewGuid(), 0),
            new QuestProgressEntryPacket(vieille, true, Guid.Empty, 0),
            new QuestProgressEntryPacket(gardee, true, Guid.Empty, 0),
        ], [cachee]));
        // Bois (-1), then Quest, which sets no OrderValue, then Lettre (1). Entrainement (-5)
        // comes last because it is repeatable.
        _game.Game.GameMenu.ToggleQuestsWindow();

        // The side quests by rank, the dailies after them whatever their rank.
        Assert.Equal([bois, Quest, lettre, entrainement], Rows());

        // The to-do tab shows Rumeur, shown before being offered, but not Cachee, which the
        // packet's second list leaves out.
        _game.ClickZone(Journal, "categorie:AFaire");
        Assert.Equal([rumeur], Rows());

        // Only Gardee, kept after completion, is shown among the finished quests; Vieille is not.
        _game.ClickZone(Journal, "categorie:Terminees");
        Assert.Equal([gardee], Rows());
    }

    [Fact]
    public void ASearchFindsAQuestByItsObjectiveWhateverTheCaseAndAccentsAndTheFollowedTabKeepsThePinnedOnes()
    {
        var lettre = NewQuest("Porter une lettre");
        PacketHandler.HandlePacket(new QuestProgressPacket([
            new QuestProgressEntryPacket(Quest, false, Task, 2),
            new QuestProgressEntryPacket(lettre, false, Guid.NewGuid(), 0),
        ], []));
        _game.Game.GameMenu.ToggleQuestsWindow();

        _game.ClickZone(Journal, "recherche");
        // This matches the task description "Vaincre 5 loups des plaines" despite the upper case.
        _game.Type("LOUPS DES PLAINES");
        Assert.Equal([Quest], Rows());
        _game.ClickZone(Journal, "effacer");
        // "eleve" matches the name "L'élève de la Tortue" despite the accents.
        _game.Type("eleve");
        Assert.Equal([Quest], Rows());
        _game.ClickZone(Journal, "effacer");
        Assert.Equal(2, Rows().Count);

        // Whether Lettre starts pinned is not fixed by this setup, so it is unpinned only if
        // needed.
        if (TrackedQuests.IsPinned(lettre))
        {
            _game.ClickZone(Journal, $"punaise:q:{lettre}");
        }

        Assert.False(TrackedQuests.IsPinned(lettre));
        Assert.True(TrackedQuests.IsPinned(Quest));
        _game.ClickZone(Journal, "filtre:suivies");
        Assert.Equal([Quest], Rows());
        _game.ClickZone(Journal, "filtre:toutes");
        Assert.Equal(2, Rows().Count);
    }

    [Fact]
    public void AQuestWhoseTaskTheServerPlacesIsFollowedFromTheJournalAndGuidedTo()
    {
        var map = Guid.NewGuid();
        PacketHandler.HandlePacket(new MapGridPacket(new[,] { { map } }));
        var lettre = NewQuest("Porter une lettre");
        // Both quests place their current task on the one map the grid holds.
        PacketHandler.HandlePacket(new QuestProgressPacket([
            new QuestProgressEntryPacket(Quest, false, Task, 2, map, 24, 5),
            new QuestProgressEntryPacket(lettre, false, Guid.NewGuid(), 0, map, 3, 3),
        ], []));
        _game.Game.GameMenu.OpenQuest(lettre);

        // The arrow zone makes the open quest the guided one.
        _game.ClickZone(Journal, "fleche");

        Assert.Equal(lettre, Intersect.Client.Entities.QuestMarkers.GuidedQuest());
        Assert.Contains(Strings.QuestTracker.Following.ToString(), _game.Drawn());
    }

    [Fact]
    public void ABountyTakenShowsOnTheTrackerWhoseCardOpensItInTheJournalWhereItIsDropped()
    {
        var target = Guid.NewGuid();
        PacketHandler.HandlePacket(new WantedContractsPacket([
            new WantedContractEntryPacket { Kind = WantedContractKind.PoliceBounty, TargetId = target, Name = "Tao Pai Pai", Level = 30, Zeni = 5000 },
        ]));
        // The wait lets the tracker take in the contract before it is read.
        _game.Wait(50);
        var tracker = _game.Game.QuestTracker!;
        Assert.False(tracker.IsHidden);

        // Each contract card is named Contract_ followed by its target's id.
        _game.Click(tracker.Children.Single(child => child.Name == $"Contract_{target}"));
        Assert.True(_game.Game.GameMenu.JournalOpen);
        Assert.Contains("Arrêter Tao Pai Pai", _game.Drawn());

        _game.ClickZone(Journal, "abandon-contrat");
        // Confirm is called on the card directly rather than by clicking it.
        ConfirmCardWindow.Current!.Confirm();
        var drop = _game.Sent<WantedContractPacket>();
        // Take set to false means the contract is dropped.
        Assert.Equal((WantedContractKind.PoliceBounty, target, false), (drop.Kind, drop.TargetId, drop.Take));
    }

    [Fact]
    public void TheStoryTheServerTellsHeadsTheTrackerWithWhomToSeeAndWhere()
    {
        var chapter = Guid.NewGuid();
        PacketHandler.HandlePacket(new GameObjectPacket("QuestDescriptor", [$$"""
            {"Id":"{{chapter}}","Name":"Le tournoi","Tasks":[{"Id":"{{Guid.NewGuid()}}","Objective":0,"Description":"Parler à la Tortue"}],"Folder":"Chapitre 1"}
            """]));
        // The story names the chapter's quest, whom to see, and where.
        PacketHandler.HandlePacket(new StoryPacket(chapter, "Tortue Géniale", "Kame House"));
        _game.Wait(50);

        Assert.False(_game.Game.QuestTracker!.IsHidden);
        var drawn = _game.Drawn();
        Assert.Contains("Le tournoi", drawn);
        // Talk formats its text with the name given in the story.
        Assert.Contains(Strings.Story.Talk.ToString("Tortue Géniale"), drawn);
        Assert.Contains("Kame House", drawn);
    }
}
