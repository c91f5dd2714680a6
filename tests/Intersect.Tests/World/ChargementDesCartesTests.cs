/*
 * Checks that a server map packet is read in the background and installed only when Installer
 * runs, that the map is also written to the MapDescriptor disk cache, and that loading the same id
 * from the cache afterwards leaves the installed instance in place. The constructor points the
 * cache at a fresh temp directory. Dispose empties the loading queue and the maps, restores the
 * previous directory and deletes the temp one.
 */
using Intersect.Client.Maps;
using Intersect.Framework.Core.GameObjects.Maps;
using Intersect.Network;
using Intersect.Network.Packets.Server;
using Xunit;

namespace Intersect.Tests.World;

[Collection(MapsCollection.Name)]
public sealed class ChargementDesCartesTests : IDisposable
{
    /// <summary>
    /// Captured before the constructor changes the directory, so Dispose can put it back.
    /// </summary>
    private readonly string _previous = ObjectDataDiskCache<MapDescriptor>.Directory;

    private readonly DirectoryInfo _cache = Directory.CreateTempSubdirectory("cartes");

    public ChargementDesCartesTests() => ObjectDataDiskCache<MapDescriptor>.Directory = _cache.FullName;

    public void Dispose()
    {
        ChargementDesCartes.Vider();
        MapInstance.ClearAll();
        ObjectDataDiskCache<MapDescriptor>.Directory = _previous;
        _cache.Delete(true);
    }

    /// <summary>Installs on "the game thread" what the reads have finished, until nothing blocks any more.</summary>
    private static void InstallAll()
    {
        // A 10 s deadline stops a stuck read from hanging the test. The do-while runs Installer at
        // least once, even if nothing is blocking at the start.
        var until = DateTime.UtcNow.AddSeconds(10);
        do
        {
            // The short sleep gives the background reads time to finish between installs.
            Thread.Sleep(5);
            ChargementDesCartes.Installer();
        }
        while (ChargementDesCartes.Bloque && DateTime.UtcNow < until);
    }

    [Fact]
    public void A_server_map_is_read_aside_kept_in_the_cache_installed_in_the_loop_and_not_replaced_by_its_cached_copy()
    {
        var id = Guid.NewGuid();
        ChargementDesCartes.LireDuServeur(new MapPacket { MapId = id, GridX = 2, GridY = 1, Data = """{ "Name": "Plage" }""" }, false);

        // Nothing is installed outside the loop's turn.
        Assert.False(MapInstance.TryGet(id, out _));

        InstallAll();

        Assert.True(MapInstance.TryGet(id, out var map));
        Assert.True(map.IsLoaded);
        Assert.Equal(("Plage", 2, 1), (map.Name, map.GridX, map.GridY));
        // The read also left a copy in the temp cache directory.
        Assert.True(ObjectDataDiskCache<MapDescriptor>.TryLoad(id, out _));

        ChargementDesCartes.LireDuCache([id]);
        InstallAll();

        // The same reference shows that the cached copy was not installed over the live map.
        Assert.Same(map, MapInstance.Get(id));
    }
}
