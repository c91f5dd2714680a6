using Intersect.Client.General;
using Intersect.Client.Networking;
using Intersect.Framework.Core.GameObjects.Crafting;
using Intersect.Network.Packets.Server;
using Intersect.Tests.ClientCore;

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
        PacketHandler.HandlePacket(new GameObjectPacket("NoSuchDescriptor", ["{}"]));

        var table = CraftingTableDescriptor.Get(id);
        Assert.Equal("Établi", table!.Name);
        Assert.Equal([id], table.Crafts);

        // The table packet opens the one the data named, and its close forgets it.
        PacketHandler.HandlePacket(new CraftingTablePacket(id, false, false));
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
        PacketHandler.HandlePacket(new RibbonContractHeldPacket { Has = false, Entry = contract });
        Assert.Null(Globals.RibbonContract);
    }
}
