/*
 * Checks that CraftingActivityPacket drives the per-crafter progress that Artisanat.Progression
 * reports: a series begun, its next item under the same entry, and its end.
 */
using Intersect.Client.Entities;
using Intersect.Client.Networking;
using Intersect.Network.Packets.Server;

using Xunit;

namespace Intersect.Tests.World;

[Collection(WorldCollection.Name)]
public sealed class ArtisanatTests
{
    [Fact]
    public void A_crafting_series_from_the_server_is_what_the_workshop_reads_and_an_empty_recipe_ends_it()
    {
        var crafter = Guid.NewGuid();

        // This starts item 1 of 3 with a time of 4000; read at once, the progress is still between
        // 0 and a half.
        PacketHandler.HandlePacket(new CraftingActivityPacket(crafter, Guid.NewGuid(), 5, 4000, 1, 3, false));

        Assert.True(Artisanat.Progression(crafter, out var avancee, out var index, out var nombre));
        Assert.Equal((1, 3), (index, nombre));
        Assert.InRange(avancee, 0f, 0.5f);

        // The next item of the series carries on under the same entry; a zero count still counts one.
        PacketHandler.HandlePacket(new CraftingActivityPacket(crafter, Guid.NewGuid(), 5, 4000, 2, 0, false));
        Assert.True(Artisanat.Progression(crafter, out _, out index, out nombre));
        Assert.Equal((2, 1), (index, nombre));

        // Guid.Empty as the recipe with the last flag set ends the entry, and Progression then
        // returns false.
        PacketHandler.HandlePacket(new CraftingActivityPacket(crafter, Guid.Empty, 5, 0, 0, 0, true));
        Assert.False(Artisanat.Progression(crafter, out _, out _, out _));
    }
}
