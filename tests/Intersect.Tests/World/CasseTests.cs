/*
 * Checks how the client's Casse keeps damage states, keyed by map, object and part, from server
 * packets. The tests cover a single hit, delayed results queued behind each other on one object, a
 * full map snapshot that replaces the known states, and the shipped catalogue matched to a map
 * through its signature. Each test registers its own MapInstance so the map's CasseObjets list can
 * be checked. Dispose empties both static stores so no state carries into the next test. Sharing
 * MapsCollection keeps xUnit from running these tests alongside others that use the same statics.
 */
using Intersect.Client.Maps;
using Intersect.Config;
using Intersect.Framework.Core.GameObjects.Casse;
using Intersect.Network.Packets.Server;
using Xunit;

namespace Intersect.Tests.World;

[Collection(MapsCollection.Name)]
public sealed class CasseTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own map id.
    /// </summary>
    private readonly Guid _mapId = Guid.NewGuid();

    private readonly MapInstance _map;

    public CasseTests()
    {
        _map = new MapInstance(_mapId);
        // Registered in the map lookup so the assertions on _map.CasseObjets can see what Casse
        // records for this id.
        MapInstance.Lookup.Set(_mapId, _map);
    }

    public void Dispose()
    {
        // Casse's memory is dropped first, then every registered map, so the next test starts with
        // neither.
        Casse.Oublier();
        MapInstance.ClearAll();
    }

    /// <summary>
    /// Partie is always 0 and PointsMax always 100. X 40, Y 50 and Graine 7 come back unchanged in
    /// the recorded strike, for example (40f, 50f, 7, Hache). With the default delai of 0 the
    /// result is applied as soon as it is received.
    /// </summary>
    private CasseCoupPacket Hit(int objet, CasseEtat etat, int points, CasseCoup coup = CasseCoup.Hache, int delai = 0) => new()
    {
        MapId = _mapId,
        Objet = objet,
        Partie = 0,
        Coup = coup,
        Etat = etat,
        Points = points,
        PointsMax = 100,
        X = 40,
        Y = 50,
        Graine = 7,
        DelaiMs = delai,
    };

    [Fact]
    public void A_hit_sets_the_part_state_and_the_map_draws_the_object_until_it_is_intact_again()
    {
        Casse.Recevoir(Hit(3, CasseEtat.Abime, 40));

        var etat = Casse.EtatDe(_mapId, 3, 0);
        Assert.NotNull(etat);
        Assert.Equal((CasseEtat.Abime, 40, 100), (etat.Etat, etat.Points, etat.Max));
        // The hit's position, seed and kind are stored as one strike entry on the part.
        Assert.Equal([(40f, 50f, 7, CasseCoup.Hache)], etat.Coups);
        Assert.Equal([3], _map.CasseObjets);

        // Back to intact: the part is forgotten, and the map draws its tiles again.
        Casse.Recevoir(Hit(3, CasseEtat.Intact, 100));

        Assert.Null(Casse.EtatDe(_mapId, 3, 0));
        Assert.Empty(_map.CasseObjets);
    }

    [Fact]
    public void A_delayed_result_waits_and_keeps_later_results_of_its_object_behind_it()
    {
        // This result is held for 40 ms, and the fire result sent right after it queues behind it.
        Casse.Recevoir(Hit(5, CasseEtat.Abime, 60, delai: 40));
        Casse.Recevoir(Hit(5, CasseEtat.Feu, 20, CasseCoup.Feu));

        // Neither is applied yet: the second waits behind the first, on the same object.
        Assert.Null(Casse.EtatDe(_mapId, 5, 0));

        // Sleeping 60 ms outlasts the 40 ms delay. DessinerAir is the call that releases both
        // queued results in order, so the later Feu result is the one left.
        Thread.Sleep(60);
        Casse.DessinerAir();

        var etat = Casse.EtatDe(_mapId, 5, 0);
        Assert.NotNull(etat);
        Assert.Equal((CasseEtat.Feu, 20), (etat.Etat, etat.Points));
    }

    [Fact]
    public void The_map_states_replace_the_known_ones_and_a_fire_keeps_burning_from_where_the_server_is()
    {
        Casse.Recevoir(Hit(1, CasseEtat.Abime, 10));

        // Reading the clock before and after Recevoir bounds the fire's start. For example, avant
        // 10000 and apres 10002 put Depuis between 5000 and 5002, which is the FeuMs of 5000 taken
        // off.
        var avant = Intersect.Framework.Core.Timing.Global.Milliseconds;
        Casse.Recevoir(new CasseEtatsPacket
        {
            MapId = _mapId,
            Etats =
            [
                new CasseEtatPacket { Objet = 2, Partie = 1, Etat = CasseEtat.Feu, Points = 30, PointsMax = 80, FeuMs = 5000 },
            ],
        });
        var apres = Intersect.Framework.Core.Timing.Global.Milliseconds;

        // The part only in the old states is gone; the burning one started 5 s ago.
        Assert.Null(Casse.EtatDe(_mapId, 1, 0));
        var feu = Casse.EtatDe(_mapId, 2, 1);
        Assert.NotNull(feu);
        Assert.Equal((CasseEtat.Feu, 30, 80), (feu.Etat, feu.Points, feu.Max));
        Assert.InRange(feu.Depuis, avant - 5000, apres - 5000);
        // Object 1 left the map's list together with its state, and only object 2 is drawn as
        // broken.
        Assert.Equal([2], _map.CasseObjets);
    }

    [Fact]
    public void The_shipped_catalogue_gives_the_village_wall_to_the_map_whose_data_carries_its_signature()
    {
        var village = Guid.Parse("615daae1-eb5f-5d02-859b-33f50396d46f");
        // The path climbs five folders up from the test output to the client's resources, so it
        // depends on the build layout.
        var catalogue = CasseDonnees.Lire(Path.Combine(AppContext.BaseDirectory, "../../../../../004_IntersectClient/resources/casse.json"));
        var reperee = catalogue.Cartes[village];

        var carte = new MapInstance(village);
        // The $$ raw string keeps the single braces literal JSON and interpolates only {{...}}.
        carte.LireDonnees($$"""{ "Name": "Village du Sud", "CasseSignature": "{{reperee.Signature}}" }""");

        Assert.Equal(reperee.Signature, carte.CasseSignature);
        // The wall stands on (14, 22) to (16, 23); a strike on its middle finds it.
        var mur = reperee.ObjetAuPixel(15 * 32 + 16, 22 * 32 + 16, 32);
        Assert.Equal((0, CasseGenre.Muret), (mur, reperee.Objets[0].Genre));
    }
}
