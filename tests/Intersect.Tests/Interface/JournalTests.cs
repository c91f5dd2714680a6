using Intersect.Client.Framework.GenericClasses;
using Intersect.Config;
using Intersect.Client.General;
using Intersect.Client.Interface.Game.Quetes;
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
    private static readonly Guid Quest = Guid.Parse("02dd65b1-caf9-5bf6-ae81-44ebbee7e16c");

    private static readonly Guid Task = Guid.Parse("76645cd7-bc00-5780-918b-2bc5c63388cf");

    private readonly InGame _game = new();

    public JournalTests()
    {
        _game.EnterAsPlayer();
        PacketHandler.HandlePacket(new GameObjectPacket("QuestDescriptor", [$$"""
            {"Id":"{{Quest}}","Name":"L'élève de la Tortue","InProgressDescription":"Prouvez votre valeur.","Quitable":true,
             "Tasks":[{"Id":"{{Task}}","Objective":2,"Description":"Vaincre 5 loups des plaines","Quantity":5}],"Folder":""}
            """]));
        PacketHandler.HandlePacket(new QuestProgressPacket([new QuestProgressEntryPacket(Quest, false, Task, 2)], []));
    }

    public void Dispose() => _game.Dispose();

    private FenetreJournal Journal => _game.Canvas.Children.OfType<FenetreJournal>().Single();

    [Fact]
    public void TheQuestsKeyOpensTheJournalAndAQuestAbandonedAfterTheCardIsSent()
    {
        _game.Press(Keys.L);
        Assert.True(_game.Game.GameMenu.JournalOpen);
        Assert.Contains("L'élève de la Tortue", _game.Drawn());

        _game.Game.GameMenu.OpenQuest(Quest);
        _game.ClickZone(Journal, "abandon");
        Assert.Empty(_game.Requests<AbandonQuestPacket>());
        ConfirmCardWindow.Current!.Confirm();

        Assert.Equal(Quest, _game.Sent<AbandonQuestPacket>().QuestId);

        _game.Press(Keys.L);
        Assert.False(_game.Game.GameMenu.JournalOpen);
    }

    [Fact]
    public void ABountyTakenShowsOnTheTrackerWhoseCardOpensItInTheJournalWhereItIsDropped()
    {
        var target = Guid.NewGuid();
        PacketHandler.HandlePacket(new WantedContractsPacket([
            new WantedContractEntryPacket { Kind = WantedContractKind.PoliceBounty, TargetId = target, Name = "Tao Pai Pai", Level = 30, Zeni = 5000 },
        ]));
        _game.Wait(50);
        var tracker = _game.Game.QuestTracker!;
        Assert.False(tracker.IsHidden);

        _game.Click(tracker.Children.Single(child => child.Name == $"Contract_{target}"));
        Assert.True(_game.Game.GameMenu.JournalOpen);
        Assert.Contains("Arrêter Tao Pai Pai", _game.Drawn());

        _game.ClickZone(Journal, "abandon-contrat");
        ConfirmCardWindow.Current!.Confirm();
        var drop = _game.Sent<WantedContractPacket>();
        Assert.Equal((WantedContractKind.PoliceBounty, target, false), (drop.Kind, drop.TargetId, drop.Take));
    }

    [Fact]
    public void TheStoryTheServerTellsHeadsTheTrackerWithWhomToSeeAndWhere()
    {
        var chapter = Guid.NewGuid();
        PacketHandler.HandlePacket(new GameObjectPacket("QuestDescriptor", [$$"""
            {"Id":"{{chapter}}","Name":"Le tournoi","Tasks":[{"Id":"{{Guid.NewGuid()}}","Objective":0,"Description":"Parler à la Tortue"}],"Folder":"Chapitre 1"}
            """]));
        PacketHandler.HandlePacket(new StoryPacket(chapter, "Tortue Géniale", "Kame House"));
        _game.Wait(50);

        Assert.False(_game.Game.QuestTracker!.IsHidden);
        var drawn = _game.Drawn();
        Assert.Contains("Le tournoi", drawn);
        Assert.Contains(Strings.Story.Talk.ToString("Tortue Géniale"), drawn);
        Assert.Contains("Kame House", drawn);
    }
}
