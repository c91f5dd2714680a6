/*
 * Checks the recipe grid of one craft. Three recipe descriptors and a level table arrive through
 * the packet handler, and J opens the window. Clicks on its zones then pick the craft, a recipe, a
 * filter and the sort tool, and the drawn texts show the order and what is kept.
 */
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Interface.Game.Metiers;
using Intersect.Client.Networking;
using Intersect.Network.Packets.Server;

using Xunit;

namespace Intersect.Tests.Interface;

/// <summary>The professions' window, opened by its key: what a craft makes, split by the level reached.</summary>
[Collection(InterfaceCollection.Name)]
public sealed class ProfessionsTests : IDisposable
{
    /// <summary>
    /// The craft's index in the level table sent below, and the Profession that every recipe names.
    /// </summary>
    private const int Craft = 5;

    private readonly InGame _game = new();

    public void Dispose() => _game.Dispose();

    [Fact]
    public void TheRecipesOpenAtTheLevelReachedAndThoseStillLockedAreFilteredApartAndSorted()
    {
        _game.EnterAsPlayer();
        var sabre = Guid.NewGuid();
        string Recipe(Guid id, string name, int level) =>
            $$"""{"Id":"{{id}}","Name":"{{name}}","ItemId":"{{Guid.NewGuid()}}","Quantity":1,"Profession":{{Craft}},"ProfessionLevel":{{level}},"Ingredients":[]}""";
        PacketHandler.HandlePacket(new GameObjectPacket("CraftingRecipeDescriptor", [
            Recipe(sabre, "Sabre", 1), Recipe(Guid.NewGuid(), "Armure", 1), Recipe(Guid.NewGuid(), "Bâton", 6),
        ]));
        // Of the nine entries only index 5 is 3, so Sabre and Armure (level 1) are reached and
        // Bâton (level 6) is locked.
        PacketHandler.HandlePacket(new PlayerProfessionsPacket { Levels = [1, 1, 1, 1, 1, 3, 1, 1, 1], Experience = new long[9], NextLevel = new long[9] });

        _game.Press(Keys.J);
        var window = _game.Canvas.Children.OfType<FenetreMetiers>().Single();
        _game.ClickZone(window, $"rail-{Craft}");

        // Distinct is taken where order is checked, since a name can be drawn twice: the picked
        // recipe's sheet shows it beside its card.
        List<string> Shown() => _game.Drawn().Where(text => text is "Sabre" or "Armure" or "Bâton").ToList();
        // By level, then by name.
        Assert.Equal(["Armure", "Sabre", "Bâton"], Shown().Distinct());
        // The sheet keeps showing the recipe picked; the grid follows the filter.
        _game.ClickZone(window, $"carte-recette:{sabre}");
        _game.ClickZone(window, "filtre-1");
        Assert.DoesNotContain("Bâton", Shown());
        _game.ClickZone(window, "filtre-2");
        Assert.Contains("Bâton", Shown());
        // Sabre is not checked here, because it stays picked and its sheet still draws it.
        Assert.DoesNotContain("Armure", Shown());
        _game.ClickZone(window, "filtre-0");
        _game.ClickZone(window, "outil:tri");
        // With the sort tool the order is by name alone.
        Assert.Equal(["Armure", "Bâton", "Sabre"], Shown().Distinct());
    }
}
