/*
 * Checks the workshop window that a crafting table packet opens. The constructor enters as a
 * player and then sends server game data: a potion item, a herb, a recipe needing three herbs per
 * potion, a table offering that recipe, and a bag of eleven herbs. Tests click named zones of the
 * single FenetreAtelier on the canvas and inspect the CraftItemPacket requests. Dispose clears the
 * active crafting table global before disposing the fixture.
 */
using Intersect.Client.General;
using Intersect.Client.Interface.Game.Crafting;
using Intersect.Client.Networking;
using Intersect.Network.Packets.Client;
using Intersect.Network.Packets.Server;

using Xunit;

namespace Intersect.Tests.Interface;

/// <summary>The workshop a crafting table opens: the most the bag allows, the craft asked for, the journal's read-only mode.</summary>
[Collection(InterfaceCollection.Name)]
public sealed class WorkshopTests : IDisposable
{
    /// <summary>
    /// These static ids are shared by both tests; each test instance re-sends the same descriptors
    /// with them.
    /// </summary>
    private static readonly Guid Table = Guid.NewGuid();

    private static readonly Guid Recipe = Guid.NewGuid();

    private static readonly Guid Potion = Guid.NewGuid();

    private static readonly Guid Herb = Guid.NewGuid();

    private readonly InGame _game = new();

    public WorkshopTests()
    {
        _game.EnterAsPlayer();
        PacketHandler.HandlePacket(new GameObjectPacket("ItemDescriptor", [
            $$"""{"Id":"{{Potion}}","Name":"Potion de soin","ItemType":1,"Price":30}""",
            $$"""{"Id":"{{Herb}}","Name":"Herbe médicinale","ItemType":4,"Price":5,"Stackable":true}""",
        ]));
        PacketHandler.HandlePacket(new GameObjectPacket("CraftingRecipeDescriptor", [
            $$"""{"Id":"{{Recipe}}","Name":"Potion de soin","ItemId":"{{Potion}}","Quantity":1,"Time":2000,"Profession":0,"ProfessionLevel":1,"Ingredients":[{"ItemId":"{{Herb}}","Quantity":3}]}""",
        ]));
        PacketHandler.HandlePacket(new GameObjectPacket("CraftingTableDescriptor", [$$"""{"Id":"{{Table}}","Name":"Établi","Crafts":["{{Recipe}}"]}"""]));
        // Eleven herbs, three a potion: three potions at most.
        PacketHandler.HandlePacket(new InventoryPacket([new InventorySlotPacket(0, Herb, 11)]));
    }

    public void Dispose()
    {
        // A process-wide global, cleared so that no table is still open for the next test in the
        // collection.
        Globals.ActiveCraftingTable = null;
        _game.Dispose();
    }

    /// <summary>
    /// Single throws if there is no workshop or more than one, so each test expects exactly one
    /// open.
    /// </summary>
    private FenetreAtelier Window => _game.Canvas.Children.OfType<FenetreAtelier>().Single();

    [Fact]
    public void TheTableOpensTheWorkshopWhereTheMostTheBagAllowsIsCrafted()
    {
        // The second flag is false here and true in the journal test, which must craft nothing; a
        // true third flag closes the table below.
        PacketHandler.HandlePacket(new CraftingTablePacket(Table, false, false));
        _game.ClickZone(Window, $"recette:{Recipe}");
        // Max gives 11 / 3 = 3 potions (integer division). The following plus must not push past
        // it, so the request still carries 3.
        _game.ClickZone(Window, "quantite:max");
        _game.ClickZone(Window, "quantite:plus");
        _game.ClickZone(Window, "fabriquer");

        var craft = _game.Sent<CraftItemPacket>();
        Assert.Equal((Recipe, 3), (craft.CraftId, craft.Quantity));

        // The server closes the table: the workshop goes.
        PacketHandler.HandlePacket(new CraftingTablePacket(Table, false, true));
        _game.Wait(50);
        Assert.Empty(_game.Canvas.Children.OfType<FenetreAtelier>());
    }

    [Fact]
    public void TheJournalShowsTheRecipesButCraftsNothing()
    {
        // Opened with the second flag set, the journal mode.
        PacketHandler.HandlePacket(new CraftingTablePacket(Table, true, false));
        _game.ClickZone(Window, $"recette:{Recipe}");
        _game.ClickZone(Window, "fabriquer");
        Assert.Empty(_game.Requests<CraftItemPacket>());
    }
}
