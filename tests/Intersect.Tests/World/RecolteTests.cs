using Intersect.Client.Entities;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.General;
using Intersect.Client.Maps;
using Intersect.Enums;
using Intersect.Framework.Core.GameObjects.Resources;
using Intersect.Tests.Interface;

using Xunit;

namespace Intersect.Tests.World;

[Collection(WorldCollection.Name)]
public sealed class RecolteTests : IDisposable
{
    private readonly Guid _map = Guid.NewGuid();

    private readonly Player _me = new(Guid.NewGuid());

    public RecolteTests()
    {
        var grid = new Guid[1, 1];
        grid[0, 0] = _map;
        Globals.SetMapGrid(grid);
        MapInstance.Lookup.Set(_map, new MapInstance(_map));
        Globals.Me = _me;
        Globals.AddEntity(_me);
        _me.MoveTo(_map, 5, 5, Direction.Right);
    }

    public void Dispose() => Globals.ClearWorld();

    private Resource Spot(int tool, int level, int x, int y, long health = 10)
    {
        var descriptor = new ResourceDescriptor(Guid.NewGuid()) { Tool = tool, ProfessionLevel = level };
        ResourceDescriptor.Lookup.Set(descriptor.Id, descriptor);
        var resource = new Resource(Guid.NewGuid(), descriptor.Id);
        resource.MoveTo(_map, x, y, Direction.Down);
        resource.MaxVital[(int)Vital.Health] = 10;
        resource.Vital[(int)Vital.Health] = health;
        Globals.AddEntity(resource);

        return resource;
    }

    [Fact]
    public void A_resource_asks_the_level_of_the_profession_its_tool_belongs_to()
    {
        var spot = Spot(ResourceDescriptor.ResourceTool.FishingRod, 5, 7, 5);
        var tree = Spot(ResourceDescriptor.ResourceTool.Axe, 1, 6, 4);
        var herb = Spot(ResourceDescriptor.ResourceTool.None, 3, 4, 4);

        Assert.Equal(
            (Professions.PecheurId, Professions.BucheronId, Professions.HerboristeId),
            (Recolte.Metier(spot), Recolte.Metier(tree), Recolte.Metier(herb))
        );

        _me.ProfessionLevels = [9, 9, 9, 4];
        Assert.True(Recolte.NiveauTropBas(spot, _me, false));
        Assert.False(Recolte.NiveauTropBas(tree, _me, false));

        // A profession nobody harvests asks nothing, whatever its level says.
        Assert.False(Recolte.NiveauTropBas(herb, _me, false));

        _me.ProfessionLevels = [1, 1, 1, 5];
        Assert.False(Recolte.NiveauTropBas(spot, _me, false));
    }

    [Fact]
    public void A_gesture_at_the_nearest_spot_in_the_cone_starts_a_cast_the_angler_keeps_posing()
    {
        // Closer, but behind him; in the cone, but farther.
        Spot(ResourceDescriptor.ResourceTool.FishingRod, 1, 4, 5);
        Spot(ResourceDescriptor.ResourceTool.FishingRod, 1, 8, 5);
        var near = Spot(ResourceDescriptor.ResourceTool.FishingRod, 1, 7, 6);

        Assert.Same(near, Recolte.CoinDePecheDevant(_me));
        Assert.Null(Recolte.PoseDePeche(_me));

        Recolte.SurCoupLocal(near, _me);

        // Not attacking any more, the cast still holds the angler in its first frame.
        Assert.False(_me.IsAttacking);
        Assert.Equal(0, Recolte.PoseDePeche(_me));

        // An exhausted spot and a level too low start nothing.
        var other = new Player(Guid.NewGuid());
        Globals.AddEntity(other);
        other.MoveTo(_map, 2, 2, Direction.Down);
        var dead = Spot(ResourceDescriptor.ResourceTool.FishingRod, 1, 2, 3, health: 0);
        var deep = Spot(ResourceDescriptor.ResourceTool.FishingRod, 50, 2, 4);
        Recolte.SurCoupLocal(dead, other);
        Recolte.SurCoupLocal(deep, other);
        Assert.Null(Recolte.PoseDePeche(other));
    }

    [Fact]
    public void A_cast_lands_then_a_strike_on_the_water_and_the_spots_last_blow_pull_the_catch_out()
    {
        using var screen = new TestScreen();
        var spot = Spot(ResourceDescriptor.ResourceTool.FishingRod, 1, 7, 6);
        spot.Update();
        var corps = new FloatRect(160, 132, 32, 48);

        // Each frame the angler's rod is drawn, which runs his session, and the harvest's pass reads the server.
        void Images(Func<bool> jusqua, int ms)
        {
            var fin = DateTime.UtcNow.AddMilliseconds(ms);
            while (!jusqua() && DateTime.UtcNow < fin)
            {
                Recolte.DessinerCanne(_me, null!, new FloatRect(0, 0, 32, 48), corps, false);
                Recolte.Dessiner();
                Thread.Sleep(15);
            }
        }

        Recolte.SurCoupLocal(spot, _me);
        Images(() => false, 1000);
        Assert.Equal(0, Recolte.PoseDePeche(_me));

        // The server's next blow takes the spot's last points: the angler strikes the float on the water...
        Recolte.SurMessage(spot, "-10");
        Images(() => false, 120);
        Assert.Equal(0, Recolte.PoseDePeche(_me));

        // ...and the spot runs out: the catch comes out, the angler in his catching frame, pulled back.
        spot.Vital[(int)Vital.Health] = 0;
        spot.Update();
        Images(() => Recolte.PoseDePeche(_me) == 1 && Recolte.PoseElan(_me, corps).X < corps.X, 600);
        Assert.Equal(1, Recolte.PoseDePeche(_me));
        Assert.InRange(Recolte.PoseElan(_me, corps).X, corps.X - 2, corps.X - 1);
    }
}
