/*
 * Checks through PacketHandler that the client's Dungeon state follows run packets: a run with an
 * id enters it, and an empty RunId ends it and drops the boss telegraphs. It also checks that
 * Globals.ClearWorld forgets both a run and a house purchase, and that a dungeon refusal reaches
 * the chat as its localized string.
 */
using Intersect.Client.Dungeons;
using Intersect.Client.General;
using Intersect.Client.Housing;
using Intersect.Client.Interface.Game.Chat;
using Intersect.Client.Localization;
using Intersect.Client.Networking;
using Intersect.Framework.Core.GameObjects.Dungeons;
using Intersect.Framework.Core.GameObjects.Housing;
using Intersect.Framework.Core.GameObjects.NPCs;
using Intersect.Network.Packets.Server;

using Xunit;

namespace Intersect.Tests.World;

[Collection(WorldCollection.Name)]
public sealed class DungeonsAndHousesTests : IDisposable
{
    /// <summary>
    /// Clearing the world after each test resets Dungeon and Houses for the next one.
    /// </summary>
    public void Dispose() => Globals.ClearWorld();

    [Fact]
    public void A_run_from_the_server_keeps_its_bosses_telegraphs_until_it_ends_and_leaving_the_world_forgets_it()
    {
        // The same packet is sent again later to re-enter a run before ClearWorld.
        var run = new DungeonRunPacket { RunId = Guid.NewGuid(), DungeonId = Guid.NewGuid() };
        PacketHandler.HandlePacket(run);
        Assert.True(Dungeon.InRun);

        PacketHandler.HandlePacket(new DungeonTelegraphPacket { BossId = Guid.NewGuid(), Kind = BossAbilityKind.Beam, DurationMs = 800 });
        Assert.Single(Dungeon.ActiveTelegraphs);

        // An empty RunId ends the run, and the run's telegraphs go with it.
        PacketHandler.HandlePacket(new DungeonRunPacket { RunId = Guid.Empty });
        Assert.False(Dungeon.InRun);
        Assert.Empty(Dungeon.ActiveTelegraphs);

        PacketHandler.HandlePacket(run);
        // Leaving the world ends the run without any end packet from the server.
        Globals.ClearWorld();
        Assert.False(Dungeon.InRun);

        // A refusal goes to the chat of the player who asked.
        PacketHandler.HandlePacket(new DungeonResultPacket(DungeonResult.TooFar));
        // [^1] is the newest chat message.
        Assert.Equal(Strings.Dungeons.ResultTooFar.ToString(), ChatboxMsg.GetMessages()[^1].Message);
    }

    [Fact]
    public void A_house_bought_flashes_for_its_new_owner_until_the_world_is_left()
    {
        PacketHandler.HandlePacket(new HouseResultPacket(HouseResult.Bought, "Maison du lac"));
        // A purchase is stamped with a positive time and keeps the house's name.
        Assert.True(Houses.BoughtAt > 0);
        Assert.Equal("Maison du lac", Houses.BoughtName);

        Globals.ClearWorld();
        Assert.Equal(0, Houses.BoughtAt);
        // Leaving the world also clears the house interior as well as the purchase stamp.
        Assert.Null(Houses.Interior);
    }
}
