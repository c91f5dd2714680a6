using System.Reflection;

using Intersect.Client.Maps;
using Intersect.Configuration;
using Xunit;

namespace Intersect.Tests.World;

[Collection(MapsCollection.Name)]
public sealed class MeteoTests : IDisposable
{
    private readonly string _previous = ClientConfiguration.ResourcesDirectory;

    private readonly DirectoryInfo _resources = Directory.CreateTempSubdirectory("meteo");

    public void Dispose()
    {
        ClientConfiguration.ResourcesDirectory = _previous;
        _resources.Delete(true);
    }

    [Fact]
    public void A_map_takes_its_declared_zone_and_its_sky_from_the_zone_most_of_its_region_declares()
    {
        var (foret1, foret2, montagne, nonDeclaree, inconnue, dedans) =
            (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        File.WriteAllText(
            Path.Combine(_resources.FullName, "meteo.json"),
            $$"""{ "cartes": { "{{foret1}}": "Foret", "{{foret2}}": "foret", "{{montagne}}": "Montagne", "{{inconnue}}": "Volcan" } }"""
        );
        File.WriteAllText(
            Path.Combine(_resources.FullName, "carte_monde.json"),
            $$"""{ "cartes": [ { "id": "{{foret1}}", "zone": "Nord" }, { "id": "{{foret2}}", "zone": "Nord" }, { "id": "{{montagne}}", "zone": "Nord" }, { "id": "{{nonDeclaree}}", "zone": "nord" } ] }"""
        );
        ClientConfiguration.ResourcesDirectory = _resources.FullName;

        Assert.Equal(Meteo.GenreZone.Foret, Meteo.ZoneDe(new MapInstance(foret2)));
        Assert.Equal(Meteo.GenreZone.Montagne, Meteo.ZoneDe(new MapInstance(montagne)));
        // An unknown zone name is skipped: the map's own indoor flag decides, else temperate.
        Assert.Equal(Meteo.GenreZone.Tempere, Meteo.ZoneDe(new MapInstance(inconnue)));
        Assert.Equal(Meteo.GenreZone.Interieur, Meteo.ZoneDe(new MapInstance(dedans) { IsIndoors = true }));

        // The region votes for the forest (two maps against one), so an undeclared map of it has a forest
        // sky while a mountain map keeps its own zone but shares the region's sky.
        Assert.Equal(Meteo.GenreZone.Foret, Meteo.GenreDuCiel(new MapInstance(nonDeclaree)));
        Assert.Equal(Meteo.GenreZone.Foret, Meteo.GenreDuCiel(new MapInstance(montagne)));
        Assert.Equal(Meteo.GenreZone.Interieur, Meteo.GenreDuCiel(new MapInstance(dedans) { IsIndoors = true }));
    }

    [Fact]
    public void The_shipped_weather_file_makes_the_eastern_plain_a_desert()
    {
        File.Copy(Path.Combine(AppContext.BaseDirectory, "../../../../../004_IntersectClient/resources/meteo.json"), Path.Combine(_resources.FullName, "meteo.json"));
        ClientConfiguration.ResourcesDirectory = _resources.FullName;
        // The file is looked at every two seconds at most: this reading is a new one.
        typeof(Meteo).GetField("_verificationFichier", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, 0L);

        Assert.Equal(Meteo.GenreZone.Desert, Meteo.ZoneDe(new MapInstance(Guid.Parse("8fd61ded-9b3d-50ce-bda8-a6f252740018"))));
    }
}
