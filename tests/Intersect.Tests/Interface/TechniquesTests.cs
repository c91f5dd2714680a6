/*
 * Tests the techniques window, its evolution cinematic and the teachings tree. Spell descriptors
 * and slots come through the packet handler, the game's own toggles open the windows, and the
 * tests read back the evolve and save requests. The evolved name is drawn only once the server's
 * slots packet names it.
 */
using Intersect.Client.General;
using Intersect.Client.Networking;
using Intersect.GameObjects;
using Intersect.Network.Packets.Client;
using Intersect.Network.Packets.Server;

using Xunit;

namespace Intersect.Tests.Interface;

/// <summary>The techniques window and its evolution, and the teachings tree, opened by their owners.</summary>
[Collection(InterfaceCollection.Name)]
public sealed class TechniquesTests : IDisposable
{
    private readonly InGame _game = new();

    public TechniquesTests() => _game.EnterAsPlayer();

    public void Dispose() => _game.Dispose();

    /// <summary>
    /// Works like ShopsTests.Descriptor, fixed to spell descriptors.
    /// </summary>
    private static Guid Spell(string json)
    {
        var id = Guid.NewGuid();
        PacketHandler.HandlePacket(new GameObjectPacket("SpellDescriptor", [$$"""{"Id":"{{id}}",{{json}}}"""]));
        return id;
    }

    [Fact]
    public void ATopRankTechniqueEvolvesFromTheTechniquesWindowAndTheCinematicNamesWhatTheServerGave()
    {
        var rafale = Spell(""" "Name":"Rafale de ki","Mastery":{"ExperiencePerRank":20} """);
        // Boule de ki evolves into Rafale de ki at evolution level 1, and slot 0 holds the Boule.
        var boule = Spell($$""" "Name":"Boule de ki","Mastery":{"ExperiencePerRank":20,"EvolvesIntoId":"{{rafale}}","EvolutionLevel":1} """);
        PacketHandler.HandlePacket(new SpellsPacket([new SpellSlotPacket(0, boule, 5, 0)]));

        _game.Game.GameMenu.ToggleSpellsWindow();
        _game.Wait(50);
        var window = _game.Game.FenetreTechniques;
        Assert.True(window.IsVisible());

        // Evolving slot 0 sends its index, hides the window and shows the cinematic screen.
        _game.ClickZone(window, "evoluer:0");

        Assert.Equal(0, _game.Sent<EvolveSpellPacket>().Slot);
        var screen = _game.Game.TechniquesWindow!;
        Assert.True(screen.IsVisible());
        Assert.False(window.IsVisible());
        // The next stage is not named yet, because the request alone gives no name.
        Assert.DoesNotContain("RAFALE DE KI", _game.Drawn());

        // The server's answer: the slot holds the next stage, which the cinematic names.
        PacketHandler.HandlePacket(new SpellsPacket([new SpellSlotPacket(0, rafale, 1, 0)]));
        _game.Wait(50);
        Assert.Contains("RAFALE DE KI", _game.Drawn());
    }

    [Fact]
    public void RanksPutInTheTeachingsTreeAreSavedTogetherOnValidation()
    {
        PacketHandler.HandlePacket(new ExperiencePacket(25, 0, 100, 0));
        // Tortue is the main master and none the secondary, with empty lists.
        PacketHandler.HandlePacket(new TeachingsPacket((int)TeachingMaster.Tortue, (int)TeachingMaster.None, [], []));

        _game.Game.ToggleTeachingsScreen();
        _game.Wait(50);
        var screen = _game.Game.EnseignementsScreen;
        Assert.True(screen.IsVisible());

        _game.ClickHit(screen, "noeud-poings");
        _game.ClickHit(screen, "noeud-poings");
        // Two clicks on the same node raise its rank to 2 without saving anything.
        Assert.Empty(_game.Requests<SaveTeachingsPacket>());

        _game.ClickHit(screen, "valider");

        // Validation sends both masters and the ranks together in one request.
        var saved = _game.Sent<SaveTeachingsPacket>();
        Assert.Equal(((int)TeachingMaster.Tortue, (int)TeachingMaster.None), (saved.Main, saved.Secondary));
        Assert.Equal(2, saved.Ranks["poings"]);
    }
}
