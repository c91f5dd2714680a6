/*
 * Checks how map attributes are parsed from JSON and looked up by tile, when an entity counts as
 * dead, and how the camera is clamped to the map's edges.
 */
using System.Text;
using Intersect.Client.Entities;
using Intersect.Client.Maps;
using Intersect.Enums;
using Intersect.Framework.Core.GameObjects.Maps.Attributes;
using Xunit;

namespace Intersect.Tests.World;

[Collection(WorldCollection.Name)]
public sealed class MapAndVitalsTests
{
    [Fact]
    public void Attributes_are_read_at_their_tiles_with_their_own_fields()
    {
        // Types are given by name or by number, one entry lies far outside the map, and fields
        // that belong to a specific type ride along.
        var data = """
            [
                { "X": 1, "Y": 2, "Type": "Blocked" },
                { "X": 3, "Y": 4, "Type": "Animation", "IsBlock": true },
                { "X": 0, "Y": 0, "Type": "Critter", "Sprite": "rat.png", "Speed": 300 },
                { "X": 999, "Y": 0, "Type": "Blocked" },
                { "X": 2, "Y": 2, "Type": 1 }
            ]
            """;
        var map = new MapInstance(Guid.NewGuid()) { AttributeData = Encoding.UTF8.GetBytes(data) };

        Assert.IsType<MapBlockedAttribute>(map.AttributeAt(1, 2));
        // The numeric type 1 is read as Blocked, the same as the name.
        Assert.IsType<MapBlockedAttribute>(map.AttributeAt(2, 2));
        Assert.True(Assert.IsType<MapAnimationAttribute>(map.AttributeAt(3, 4)).IsBlock);
        Assert.Equal(("rat.png", 300), (((MapCritterAttribute)map.AttributeAt(0, 0)!).Sprite, ((MapCritterAttribute)map.AttributeAt(0, 0)!).Speed));
        Assert.Null(map.AttributeAt(1, 1));
        // A negative coordinate or one at MapWidth is off the map and yields null, not an
        // exception.
        Assert.Null(map.AttributeAt(-1, 2));
        Assert.Null(map.AttributeAt(Options.Instance.Map.MapWidth, 0));
    }

    [Fact]
    public void An_entity_is_dead_only_once_its_health_is_spent()
    {
        var entity = new Entity(Guid.NewGuid(), EntityType.GlobalEntity);
        // There is one vital slot for each Vital enum value.
        Assert.Equal(Enum.GetValues<Vital>().Length, entity.Vital.Length);
        Assert.False(entity.IsDead);

        // Health of 1 out of 50 is still alive; only 0 counts as dead.
        entity.MaxVital[(int)Vital.Health] = 50;
        entity.Vital[(int)Vital.Health] = 1;
        Assert.False(entity.IsDead);

        entity.Vital[(int)Vital.Health] = 0;
        Assert.True(entity.IsDead);
    }
}

/// <summary>
/// The second argument sets how far the centre stays from a held edge. With 100 on a 0–1000 map, 50
/// clamps to 100 and 950 to 900; an unheld start leaves 50 as it is.
/// </summary>
public sealed class CameraTests
{
    [Theory]
    [InlineData(50f, true, true, 100f)]
    [InlineData(950f, true, true, 900f)]
    [InlineData(50f, false, true, 50f)]
    [InlineData(500f, true, true, 500f)]
    public void The_view_stops_at_the_edges_the_map_holds(float center, bool holdStart, bool holdEnd, float expected)
    {
        Assert.Equal(expected, Intersect.Client.Core.Graphics.Hold(center, 100f, 0f, 1000f, holdStart, holdEnd));
    }

    [Fact]
    public void A_map_smaller_than_the_view_is_centred_between_held_edges()
    {
        // A 400 extent cannot fit inside 0–300, so the view is centred at (0 + 300) / 2 = 150.
        Assert.Equal(150f, Intersect.Client.Core.Graphics.Hold(20f, 400f, 0f, 300f, true, true));
    }
}
