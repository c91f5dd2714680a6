/*
 * Drives the local player's stepping on a two-map world, with one blocked tile at (5,4) on the
 * western map. The tests cover blocked steps, crossing from one map to the next, stopping at the
 * world's edge, how server positions are applied, and how held keys become a direction.
 */
using System.Text;
using Intersect.Client.Entities;
using Intersect.Client.General;
using Intersect.Client.Maps;
using Intersect.Enums;
using Xunit;

namespace Intersect.Tests.World;

[Collection(WorldCollection.Name)]
public sealed class MovementTests : IDisposable
{
    private readonly Guid _west = Guid.NewGuid();

    private readonly Guid _east = Guid.NewGuid();

    private readonly Player _me = new(Guid.NewGuid());

    public MovementTests()
    {
        var grid = new Guid[2, 1];
        grid[0, 0] = _west;
        grid[1, 0] = _east;
        Globals.SetMapGrid(grid);
        // The only blocked tile, just right of the (4,4) start used by the first test.
        Load(_west, """[{ "X": 5, "Y": 4, "Type": "Blocked" }]""");
        Load(_east, "[]");
        Globals.Me = _me;
        Globals.AddEntity(_me);
    }

    private static void Load(Guid id, string attributes)
    {
        var map = new MapInstance(id) { AttributeData = Encoding.UTF8.GetBytes(attributes) };
        MapInstance.Lookup.Set(id, map);
    }

    public void Dispose() => Globals.ClearWorld();

    [Fact]
    public void A_blocked_tile_stops_the_step_and_only_turns_the_player()
    {
        _me.MoveTo(_west, 4, 4, Direction.Down);

        // The step is refused, but the facing still turns toward it.
        Assert.False(_me.TryMove(Direction.Right));

        Assert.Equal((4, 4, false), (_me.X, _me.Y, _me.IsMoving));
        Assert.Equal(Direction.Right, _me.DirectionFacing);

        Assert.True(_me.TryMove(Direction.Up));
        Assert.Equal((_west, 4, 3, true), (_me.MapId, _me.X, _me.Y, _me.IsMoving));
        // After a step up, the player is already on the new tile and drawn one tile height below
        // it, then slides up.
        Assert.Equal(Options.Instance.Map.TileHeight, _me.OffsetY);
    }

    [Fact]
    public void Crossing_the_edge_steps_onto_the_neighbour_map_and_the_world_edge_holds()
    {
        var lastColumn = Options.Instance.Map.MapWidth - 1;
        // Starting from the last column, a step right has to leave this map.
        _me.MoveTo(_west, lastColumn, 2, Direction.Right);

        // The player lands in column 0 of the eastern map, on the same row.
        Assert.True(_me.TryMove(Direction.Right));
        Assert.Equal((_east, 0, 2), (_me.MapId, _me.X, _me.Y));

        _me.MoveTo(_east, lastColumn, 2, Direction.Right);
        // No map lies east of the eastern one, so the step is refused and the player stays in
        // place.
        Assert.False(_me.TryMove(Direction.Right));
        Assert.Equal((_east, lastColumn), (_me.MapId, _me.X));

        // Row 0 with no map to the north also holds.
        _me.MoveTo(_west, 3, 0, Direction.Up);
        Assert.False(_me.TryMove(Direction.Up));
    }

    [Fact]
    public void A_server_move_to_the_next_tile_is_walked_and_a_far_one_is_a_jump()
    {
        _me.MoveTo(_west, 2, 2, Direction.Down);
        // An adjacent target with no direction is walked. The facing comes from the step, and the
        // player is drawn one tile width back (a negative offset).
        _me.MoveTo(_west, 3, 2, Direction.None);

        Assert.True(_me.IsMoving);
        Assert.Equal(Direction.Right, _me.DirectionFacing);
        Assert.Equal(-Options.Instance.Map.TileWidth, _me.OffsetX);

        // A target several tiles away is placed at once, with no offset, facing the given
        // direction.
        _me.MoveTo(_east, 10, 10, Direction.Up);

        Assert.False(_me.IsMoving);
        Assert.Equal((_east, 10, 10, 0f), (_me.MapId, _me.X, _me.Y, _me.OffsetX));
        Assert.Equal(Direction.Up, _me.DirectionFacing);
    }

    /// <summary>
    /// Columns: up, down, left, right, diagonals allowed, current facing, and expected direction.
    /// Opposite keys cancel each other out. Without diagonals, two keys keep the axis of the
    /// current facing.
    /// </summary>
    [Theory]
    [InlineData(true, false, false, false, true, Direction.Down, Direction.Up)]
    [InlineData(true, true, false, false, true, Direction.Down, Direction.None)]
    [InlineData(true, false, false, true, true, Direction.Down, Direction.UpRight)]
    [InlineData(true, false, false, true, false, Direction.Down, Direction.Up)]
    [InlineData(true, false, false, true, false, Direction.Right, Direction.Right)]
    [InlineData(false, false, false, false, true, Direction.Left, Direction.None)]
    public void The_held_keys_give_the_direction(bool up, bool down, bool left, bool right, bool diagonals, Direction facing, Direction expected)
    {
        Assert.Equal(expected, Player.DirectionFromInput(up, down, left, right, diagonals, facing));
    }
}
