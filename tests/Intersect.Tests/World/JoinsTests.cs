/*
 * Drives the running client from outside. Frame feeds held keys and the left button through a
 * MonoInput and then updates the player, and server packets go through PacketHandler. The tests
 * check which target the attack key picks, how a click walks the player to a resource and strikes
 * it, flight, the martial arts' move echo, fishing, turning, heavy attacks, dashing, quest marks
 * and the saving of the last place. The constructor builds a one-map world with the player at (5,
 * 5) facing Right, so "in front" means x 6. It also installs the input and sets the game state to
 * InGame. Dispose restores the input manager and game state, switches the martial arts off and
 * clears the world.
 */
using System.Reflection;
using System.Text;
using Intersect.Client.Core.Controls;
using Intersect.Client.Core;
using Intersect.Client.Entities;
using Intersect.Client.Entities.Events;
using Intersect.Client.Framework.Database;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Gwen.Input;
using Intersect.Client.General;
using Intersect.Client.Interface.Menu;
using Intersect.Client.Maps;
using Intersect.Client.MonoGame.Input;
using Intersect.Client.Networking;
using Intersect.Config;
using Intersect.Enums;
using Intersect.Framework.Core;
using Intersect.Framework.Core.Entities;
using Intersect.Framework.Core.GameObjects.Resources;
using Intersect.Network.Packets.Client;
using Intersect.Network.Packets.Server;
using Intersect.Tests.Interface;
using Xunit;
using Keys = Intersect.Client.Framework.GenericClasses.Keys;

namespace Intersect.Tests.World;

/// <summary>
/// The world's entry points as the running client reaches them: the attack key, a click on a resource, the
/// dash key, and the server's entities, strikes and slides.
/// </summary>
[Collection(MapsCollection.Name)]
public sealed class JoinsTests : IDisposable
{
    private readonly Guid _here = Guid.NewGuid();

    private readonly Player _me = new(Guid.NewGuid());

    /// <summary>
    /// Saved at construction so Dispose can restore whatever state was there before.
    /// </summary>
    private readonly GameStates _state = Globals.GameState;

    /// <summary>
    /// The tests supply input only through its ExtraKeys and ExtraLeft.
    /// </summary>
    private readonly MonoInput _input = new(null) { Active = false };

    public JoinsTests()
    {
        // A one-by-one grid holding only _here.
        Globals.SetMapGrid(new[,] { { _here } });
        // The empty attribute array gives the map no blocking tiles to read.
        MapInstance.Lookup.Set(_here, new MapInstance(_here) { AttributeData = Encoding.UTF8.GetBytes("[]") });
        Globals.Me = _me;
        Globals.AddEntity(_me);
        // Facing Right places the tile in front at (6, 5) and the one behind at (4, 5).
        _me.MoveTo(_here, 5, 5, Direction.Right);
        // Keyboard focus is cleared and Controls are reset so the key presses reach the game.
        InputHandler.SetKeyboardFocus(null);
        Controls.ActiveControls = new Controls();
        Globals.InputManager = _input;
        Globals.GameState = GameStates.InGame;
    }

    public void Dispose()
    {
        Globals.InputManager = null;
        Globals.GameState = _state;
        Options.Instance.Combat.Heritage.Actif = false;
        Globals.ClearWorld();
    }

    /// <summary>
    /// The same packet makes an NPC by default. Passing EntityType.Resource makes an entity the
    /// tests cast to Resource.
    /// </summary>
    private Entity Npc(int x, int y, NpcAggression aggression = NpcAggression.Aggressive, EntityType type = EntityType.Npc) =>
        Entity.Receive(
            new EntityPacket(Guid.NewGuid(), type, false, "Loup", "loup", "", 3, _here, x, y, Direction.Left, [100, 50], [100, 50], [], Guid.NewGuid(), Guid.Empty, Gender.Male, [], 0)
            {
                Aggression = aggression,
            }
        );

    /// <summary>One frame with these keys held (and the left button when <paramref name="click"/>).</summary>
    private void Frame(bool click, params Keys[] keys)
    {
        // The previous frame's keys are cleared so they are not still held in this one.
        _input.ExtraKeys.Clear();
        _input.ExtraKeys.AddRange(keys);
        _input.ExtraLeft = click;
        // Input is updated before the player, so the player's Update reads this frame's keys and
        // click.
        _input.Update();
        _me.Update();
    }

    [Fact]
    public void The_attack_key_takes_the_foe_in_reach_in_front_rather_than_the_one_behind()
    {
        // One foe is behind at x 4, one is adjacent in front at x 6, and one is in front but four
        // tiles away at x 9. The attack key must pick x 6.
        Npc(4, 5);
        var front = Npc(6, 5);
        Npc(9, 5);

        Frame(false, Keys.E);

        Assert.Equal(front.Id, _me.TargetId);
        Assert.True(_me.IsAttacking);
    }

    [Fact]
    public void An_npc_the_server_calls_aggressive_puts_the_player_in_a_chase_and_a_neutral_one_does_not()
    {
        var neutral = Npc(7, 5, NpcAggression.Neutral);
        Assert.Equal(NpcAggression.Neutral, neutral.Aggression);
        Assert.False(Heritage.Cible.ChasseDePres(_me));

        // The same id sent again with Aggressive updates the entity that already exists.
        PacketHandler.HandlePacket(
            new EntityPacket(neutral.Id, EntityType.Npc, false, "Loup", "loup", "", 3, _here, 7, 5, Direction.Left, [100, 50], [100, 50], [], Guid.Empty, Guid.Empty, Gender.Male, [], 0)
            {
                Aggression = NpcAggression.Aggressive,
            }
        );
        Assert.True(Heritage.Cible.ChasseDePres(_me));
    }

    [Fact]
    public void A_player_who_comes_into_view_flying_is_in_the_air_at_once_and_lands_when_the_server_says_so()
    {
        var flyer = new EntityPacket(Guid.NewGuid(), EntityType.Player, false, "Krilin", "krilin", "", 5, _here, 8, 5, Direction.Left, [100, 50], [100, 50], [], Guid.Empty, Guid.Empty, Gender.Male, [], 0)
        {
            FlightMode = FlightMode.Ki,
        };
        // A player that arrives in Ki flight mode is in the air from the first packet.
        PacketHandler.HandlePacket(flyer);
        var entity = Globals.Entities[flyer.Id];
        Assert.True(Flight.IsAirborne(entity));

        flyer.FlightMode = FlightMode.None;
        // The same packet with FlightMode None lands the player.
        PacketHandler.HandlePacket(flyer);
        Assert.False(Flight.IsAirborne(entity));
    }

    [Fact]
    public void The_servers_echo_keeps_the_move_of_the_martial_arts_and_an_empty_echo_refuses_it()
    {
        Options.Instance.Combat.Heritage.Actif = true;
        var foe = Npc(6, 5);
        _me.AttackTimer = Timing.Global.Milliseconds + 2000;
        // The move is recorded against the foe before the server's echo arrives.
        _me.NoterLeCoupHeritage(CoupHeritage.Direct, 0, foe.Id);

        // An echo carrying the Direct byte keeps the move and does not count it as refused.
        PacketHandler.HandlePacket(new EntityAttackPacket(_me.Id, foe.Id, 400) { Coup = (byte)CoupHeritage.Direct });
        Assert.Equal(CoupHeritage.Direct, _me.CoupEnCours);
        Assert.False(_me.DernierCoupRefuseHeritage);

        // An echo without a Coup byte refuses the move and clears the move in progress.
        PacketHandler.HandlePacket(new EntityAttackPacket(_me.Id, foe.Id, 400));
        Assert.True(_me.DernierCoupRefuseHeritage);
        Assert.Equal(CoupHeritage.Aucun, _me.CoupEnCours);
    }

    [Fact]
    public void A_click_on_a_tree_walks_the_player_to_it_and_strikes_it_once_in_front()
    {
        // The tree stands three tiles to the right of the player, on the same row.
        var tree = (Resource)Npc(8, 5, type: EntityType.Resource);
        tree.IsHovered = true;

        Frame(true);
        Assert.Equal(tree.Id, _me.RecolteAuClic);
        // After the click frame the player has stepped from x 5 to 6 and is not striking yet.
        Assert.Equal((6, 5), (_me.X, _me.Y));
        Assert.False(_me.IsAttacking);

        _me.StopMoving();
        // Stopping and setting x to 7 puts the player next to the tree at x 8, so the next frame
        // strikes.
        _me.X = 7;
        Frame(false);
        Assert.True(_me.IsAttacking);
        Assert.Equal(tree.Id, _me.TargetId);

        // A walking key gives it up.
        Frame(false, Keys.Up);
        // The key press dropped the harvest that was in progress.
        Assert.False(_me.RecolteDejaEnCours);
    }

    [Fact]
    public void A_click_on_a_vein_one_row_off_walks_beside_it_faces_it_and_strikes()
    {
        // The vein is at (8, 6), one row below the player's row.
        var vein = (Resource)Npc(8, 6, type: EntityType.Resource);
        vein.IsHovered = true;

        Frame(true);
        // Up to five frames, each with the step finished by StopMoving. The loop stops as soon as
        // a strike starts.
        for (var pas = 0; pas < 5 && !_me.IsAttacking; pas++)
        {
            _me.StopMoving();
            Frame(false);
        }

        // The player ends on the tile above the vein, turned Down toward it.
        Assert.Equal((8, 5, Direction.Down), (_me.X, _me.Y, _me.DirectionFacing));
        Assert.True(_me.IsAttacking);
        Assert.Equal(vein.Id, _me.TargetId);
    }

    [Fact]
    public void A_familiar_the_server_says_may_not_be_attacked_is_not_the_attack_keys_target()
    {
        // A neutral NPC that may not be attacked stands on the tile in front of the player.
        PacketHandler.HandlePacket(
            new EntityPacket(Guid.NewGuid(), EntityType.Npc, false, "Karin", "karin", "", 1, _here, 6, 5, Direction.Left, [100, 50], [100, 50], [], Guid.Empty, Guid.Empty, Gender.Male, [], 0)
            {
                Aggression = NpcAggression.Neutral,
                CanBeAttacked = false,
            }
        );

        Frame(false, Keys.E);

        // The target stays empty, so nothing else in reach was picked either.
        Assert.Equal(Guid.Empty, _me.TargetId);
    }

    [Fact]
    public void Under_the_martial_arts_the_attack_key_casts_at_the_fishing_spot_two_steps_ahead()
    {
        using var server = new TestClient();
        // The connected test client captures the packets the client sends.
        server.Connect();
        Globals.InputManager = _input;
        Options.Instance.Combat.Heritage.Actif = true;
        var rod = new ResourceDescriptor(Guid.NewGuid()) { Tool = ResourceDescriptor.ResourceTool.FishingRod };
        ResourceDescriptor.Lookup.Set(rod.Id, rod);
        // The spot uses a fishing-rod descriptor, stands two tiles ahead at (7, 5) and has full
        // health.
        var spot = new Resource(Guid.NewGuid(), rod.Id);
        spot.MoveTo(_here, 7, 5, Direction.Down);
        spot.MaxVital[(int)Vital.Health] = spot.Vital[(int)Vital.Health] = 100;
        Globals.AddEntity(spot);

        Frame(false, Keys.E);

        Assert.True(_me.IsAttacking);
        // Pump runs until an AttackPacket arrives.
        server.Pump(() => server.Received.OfType<AttackPacket>().Any());
        // Exactly one attack was sent, and it names no target.
        Assert.Equal(Guid.Empty, Assert.Single(server.Received.OfType<AttackPacket>()).Target);
    }

    [Fact]
    public void A_harvested_resource_does_not_die_and_is_struck_again_once_grown_back()
    {
        var ore = (Resource)Npc(6, 5, type: EntityType.Resource);
        // With health at 0 of 100, the resource still does not start dying.
        PacketHandler.HandlePacket(new EntityVitalsPacket(ore.Id, [0, 50], [100, 50]));
        ore.Update();
        Assert.False(ore.IsDying);

        // Back at full health, the resource can be targeted by the attack key again.
        PacketHandler.HandlePacket(new EntityVitalsPacket(ore.Id, [100, 50], [100, 50]));
        ore.Update();
        Frame(false, Keys.E);
        Assert.Equal(ore.Id, _me.TargetId);
    }

    [Fact]
    public void A_click_goes_to_the_tree_drawn_under_the_pointer_and_the_action_key_to_the_event_in_front()
    {
        // The event stands on the tile in front of the player.
        var moine = new Event(Guid.NewGuid(), _here) { X = 6, Y = 5 };
        MapInstance.Get(_here)!.AddEvent(moine.Id, moine);
        // The 64x96 texture gives the tree a crown that reaches well above its tile.
        var tree = (Resource)Npc(9, 3, type: EntityType.Resource);
        tree.Texture = new BlankTexture("arbre", 64, 96);
        var view = Graphics.CurrentView;
        // The pointer, at the screen's corner, on the tree's crown: far above the frame-sized box at its foot.
        Graphics.CurrentView = new FloatRect(tree.RenderDestination.X + 32, tree.RenderDestination.Y + 10, 1280, 720);
        // Both entities are updated while the shifted view is in place, so hover is worked out
        // against it. The view is put back right after.
        moine.Update();
        tree.Update();
        Graphics.CurrentView = view;
        Assert.True(tree.IsHovered);

        // The action key goes to the event in front: no strike.
        Frame(false, Keys.E);
        // The action key went to the event, so no attack started.
        Assert.False(_me.IsAttacking);

        // A frame with the button up comes before the click frame, so the button goes from up to
        // down between the two frames.
        Frame(false);
        Frame(true);
        Assert.Equal(tree.Id, _me.RecolteAuClic);
    }

    [Fact]
    public void An_event_the_server_marks_for_the_player_wears_its_quest_mark()
    {
        using var screen = new TestScreen("gui/hud_quete_marques.png");
        PacketHandler.HandlePacket(
            new EntityPacket(Guid.NewGuid(), EntityType.Event, false, "Moine", "moine_m", "", 1, _here, 6, 5, Direction.Down, [], [], [], Guid.Empty, Guid.Empty, Gender.Male, [], 0)
            {
                QuestMarker = 1,
            }
        );

        var view = Graphics.CurrentView;
        // A view from the origin, wide enough to include the event's tile.
        Graphics.CurrentView = new FloatRect(0, 0, 1280, 720);
        QuestMarkers.Draw();
        Graphics.CurrentView = view;
        Assert.Contains("hud_quete_marques.png", screen.Drawn);
    }

    [Fact]
    public void The_turn_key_faces_the_player_the_other_way_and_the_heavy_key_with_the_attack_key_strikes_heavy()
    {
        using var server = new TestClient();
        server.Connect();
        Globals.InputManager = _input;

        // The first R turns the player from Right to Left. Holding R in the next frame does not
        // turn the player back.
        Frame(false, Keys.R);
        Assert.Equal(Direction.Left, _me.DirectionFacing);
        Frame(false, Keys.R);
        Assert.Equal(Direction.Left, _me.DirectionFacing);

        // Control with F sends exactly one attack, marked Heavy, and one direction packet facing
        // Left.
        Frame(false, Keys.ControlKey, Keys.F);
        server.Pump(() => server.Received.OfType<AttackPacket>().Any());
        Assert.True(Assert.Single(server.Received.OfType<AttackPacket>()).Heavy);
        Assert.Equal(Direction.Left, Assert.Single(server.Received.OfType<DirectionPacket>()).Direction);
    }

    [Fact]
    public void The_dash_key_leans_the_body_back_and_the_servers_slide_carries_it_from_where_it_stood()
    {
        var body = new FloatRect(100, 100, 32, 48);

        // Space alone changes the pose DashAnime draws for the body rectangle.
        Frame(false, Keys.Space);
        Assert.NotEqual(body, DashAnime.Pose(_me, body));

        var from = _me.Origin;
        // The slide to (7, 5) is given 200.
        PacketHandler.HandlePacket(new EntityDashPacket(_me.Id, _here, 7, 5, Direction.Right, NatureDeGlissade.Dash, _me.Id, 200));
        _me.Update();
        Assert.Equal((7, 5), (_me.X, _me.Y));
        Assert.NotNull(_me.Dashing);
        // Mid-slide, the drawn origin is still within one tile of where the player stood.
        Assert.InRange(_me.Origin.X, from.X - 1, from.X + Options.Instance.Map.TileWidth);

        // 260 ms outlasts the 200, so the slide is over and the origin has moved two tiles, from x
        // 5 to 7.
        Thread.Sleep(260);
        _me.Update();
        Assert.Null(_me.Dashing);
        Assert.Equal(from.X + 2 * Options.Instance.Map.TileWidth, _me.Origin.X);
    }

    [Fact]
    public void A_frame_in_the_world_keeps_the_characters_map_for_the_character_list_after_a_restart()
    {
        var database = Globals.Database;
        // A unique temp file keeps this database apart from any other.
        var file = Path.Combine(Path.GetTempPath(), $"lieu-{Guid.NewGuid():N}.json");
        Globals.Database = new JsonDatabase(file);
        MapInstance.Get(_here)!.Name = "Village du Sud";
        try
        {
            // The frame's world turn alone: the whole frame would also wake the Discord presence.
            typeof(Main).GetMethod("UpdateWorld", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null);
            // A new JsonDatabase on the same file acts as the restart, so the place must already
            // have been written to disk.
            Globals.Database = new JsonDatabase(file);
            // The preference key is the player's id in N format.
            Assert.Equal("Village du Sud", Globals.Database.LoadPreference($"DernierLieu_{_me.Id:N}"));
            Assert.Equal("Village du Sud", MenuLastPlaces.Get(_me.Id));
        }
        finally
        {
            // The shared database is restored and the temp file deleted, even if an assertion
            // fails.
            Globals.Database = database;
            File.Delete(file);
        }
    }
}
