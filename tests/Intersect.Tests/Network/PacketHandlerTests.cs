/*
 * Feeds server packets to PacketHandler.HandlePacket and checks the client state they leave. The
 * first class covers game-data lookups, the crafting table, the casino limits and the ribbon
 * contract, inside the client core collection. The second covers the local player, wallet,
 * inventory, spells, vitals and departures, inside the world collection, and clears the world
 * before and after.
 */
using Intersect.Client.General;
using Intersect.Client.Networking;
using Intersect.Enums;
using Intersect.Framework.Core.GameObjects.Crafting;
using Intersect.Network.Packets.Server;
using Intersect.Tests.ClientCore;
using Intersect.Tests.World;

using Xunit;

namespace Intersect.Tests.Network;

[Collection(ClientCoreCollection.Name)]
public class PacketHandlerTests
{
    [Fact]
    public void GameDataFillsTheLookupOfItsKindAndAnUnknownKindIsLeft()
    {
        var id = Guid.NewGuid();

        PacketHandler.HandlePacket(new GameObjectPacket("CraftingTableDescriptor", [$$"""{"Id":"{{id}}","Name":"Établi","Crafts":["{{id}}"]}"""]));
        // An unknown kind must be ignored without throwing; nothing about it is asserted beyond
        // that.
        PacketHandler.HandlePacket(new GameObjectPacket("NoSuchDescriptor", ["{}"]));

        var table = CraftingTableDescriptor.Get(id);
        Assert.Equal("Établi", table!.Name);
        Assert.Equal([id], table.Crafts);

        // The table packet opens the one the data named, and its close forgets it.
        PacketHandler.HandlePacket(new CraftingTablePacket(id, false, false));
        // Same asserts the very object held by the lookup, not an equal copy.
        Assert.Same(table, Globals.ActiveCraftingTable);
        PacketHandler.HandlePacket(new CraftingTablePacket(id, false, true));
        Assert.Null(Globals.ActiveCraftingTable);
    }

    [Fact]
    public void PlayerAffairsLandInGlobals()
    {
        PacketHandler.HandlePacket(new CasinoPacket(Guid.NewGuid(), 25, 900, false));
        Assert.Equal((25, 900), (Globals.CasinoMinBet, Globals.CasinoMaxBet));

        var contract = new RibbonContractEntryPacket { Key = "tete-1" };
        PacketHandler.HandlePacket(new RibbonContractHeldPacket { Has = true, Entry = contract });
        Assert.Same(contract, Globals.RibbonContract);
        // Has false clears the contract even though Entry is still set.
        PacketHandler.HandlePacket(new RibbonContractHeldPacket { Has = false, Entry = contract });
        Assert.Null(Globals.RibbonContract);
    }
}

/// <summary>The world's state is shared with the world's tests.</summary>
[Collection(WorldCollection.Name)]
public class WorldPacketHandlerTests
{
    /// <summary>
    /// Every field is fixed except the id and whether the entity is the local player.
    /// </summary>
    private static EntityPacket Player(Guid id, bool local) =>
        new(id, EntityType.Player, local, "Goku", "goku.png", "", 7, Guid.NewGuid(), 3, 4, Direction.Down, [100, 50], [100, 50], [], Guid.Empty, Guid.Empty, Gender.Male, [], 0);

    [Fact]
    public void TheLocalPlayerAndWhatItHoldsComeFromTheServer()
    {
        Globals.ClearWorld();
        var me = Guid.NewGuid();
        var other = Guid.NewGuid();
        var item = Guid.NewGuid();

        PacketHandler.HandlePacket(Player(me, true));
        PacketHandler.HandlePacket(Player(other, false));
        PacketHandler.HandlePacket(new WalletPacket(1234, item));
        PacketHandler.HandlePacket(new InventoryPacket([new InventorySlotPacket(2, item, 5)]));
        PacketHandler.HandlePacket(new SpellsPacket([new SpellSlotPacket(40, item)]));
        // Vitals then maxima for the other player; its first vital becomes 20.
        PacketHandler.HandlePacket(new EntityVitalsPacket(other, [20, 10], [100, 50]));

        Assert.Equal(me, Globals.Me!.Id);
        Assert.Equal(1234, Globals.Me.Zeni);
        Assert.Equal((item, 5), (Globals.Me.Inventory[2].ItemId, Globals.Me.Inventory[2].Quantity));
        Assert.Equal(item, Globals.Me.Spells[40]!.Id);
        Assert.Equal(20, Globals.Entities[other].Vital[0]);

        // Whoever leaves is forgotten, but never the local player.
        PacketHandler.HandlePacket(new EntityLeftPacket(other, Guid.Empty));
        // The local player's own leave packet must not remove it from Entities.
        PacketHandler.HandlePacket(new EntityLeftPacket(me, Guid.Empty));
        Assert.False(Globals.Entities.ContainsKey(other));
        Assert.Same(Globals.Me, Globals.Entities[me]);
        Globals.ClearWorld();
    }
}
