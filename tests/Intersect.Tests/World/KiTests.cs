/*
 * Exercises the client's flight, transformation, dodge, beam, master-technique and levitation
 * handling by feeding server packets to PacketHandler and checking the entity state they leave.
 * The constructor builds a two-map world with the local player at (5,5) on the western map; the
 * eastern neighbour forbids flight. Dispose clears the world after each test. Membership in the
 * World collection keeps these global maps and entities from being used by another test at the
 * same time. Several tests wait with Thread.Sleep for timed phases, so their assertions depend on
 * real elapsed time.
 */
using System.Text;
using Intersect.Client.Entities;
using Intersect.Client.Entities.Events;
using Intersect.Configuration;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.Entities;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;
using Intersect.Client.Maps;
using Intersect.Client.MonoGame.File_Management;
using Intersect.Client.Networking;
using Intersect.Client.Spells;
using Intersect.Config;
using Intersect.Enums;
using Intersect.GameObjects;
using Intersect.Network.Packets.Server;
using Xunit;

namespace Intersect.Tests.World;

/// <summary>Le ki, le vol et l'esquive tels que le serveur les dit, sur un joueur posé sur une carte.</summary>
[Collection(WorldCollection.Name)]
public sealed class KiTests : IDisposable
{
    /// <summary>
    /// Map the player starts on, placed in the grid's first column.
    /// </summary>
    private readonly Guid _here = Guid.NewGuid();

    /// <summary>
    /// Right-hand neighbour of _here, loaded with flight forbidden so the edge test has a map that
    /// refuses flyers.
    /// </summary>
    private readonly Guid _east = Guid.NewGuid();

    private readonly Player _me = new(Guid.NewGuid());

    public KiTests()
    {
        // The first index is the column, so this is two maps side by side and one row high;
        // nothing lies north or south of either map.
        var grid = new Guid[2, 1];
        grid[0, 0] = _here;
        grid[1, 0] = _east;
        Globals.SetMapGrid(grid);
        Load(_here);
        // Only the eastern map forbids flight, which the edge test relies on when it looks one
        // tile past the last column.
        Load(_east).VolInterdit = true;
        Globals.Me = _me;
        Globals.AddEntity(_me);
        // Every test starts from this tile and facing unless it moves the player itself.
        _me.MoveTo(_here, 5, 5, Direction.Down);
    }

    /// <summary>
    /// Registers a map with an empty attribute list, so none of its tiles is blocked, and returns
    /// it so the caller can set flags on it.
    /// </summary>
    private static MapInstance Load(Guid id)
    {
        var map = new MapInstance(id) { AttributeData = Encoding.UTF8.GetBytes("[]") };
        MapInstance.Lookup.Set(id, map);

        return map;
    }

    /// <summary>
    /// Clears the global maps, grid and entities so the next test builds its own world.
    /// </summary>
    public void Dispose() => Globals.ClearWorld();

    [Fact]
    public void A_takeoff_lifts_the_body_after_its_crouch_and_a_landing_glides_it_down_onto_the_new_tile()
    {
        // Ground-level drawing origin, kept as the reference for both the lift and the final
        // glide.
        var ground = _me.Origin;
        // Takeoff on the player's own tile (5,5) in ki mode with the cloud event.
        PacketHandler.HandlePacket(new EntityFlightPacket(_me.Id, _here, 5, 5, FlightMode.Ki, FlightEvent.Cloud, 0));

        // The crouch keeps the feet on the ground; then the body rises to the ki's height and is drawn there.
        Assert.False(Flight.IsAirborne(_me));
        // 700 ms is expected to outlast the crouch, after which the body is airborne.
        Thread.Sleep(700);
        Assert.True(Flight.IsAirborne(_me));
        // Y grows downward, so rising by the altitude subtracts it from the ground Y.
        Assert.Equal(ground.Y - Flight.Altitude(_me), _me.Origin.Y);
        Assert.Equal(FlightMode.Ki, _me.FlightMode);

        // Landing two tiles further: the entity stands on the new tile at once, but is drawn from where it was.
        PacketHandler.HandlePacket(new EntityFlightPacket(_me.Id, _here, 7, 5, FlightMode.None, FlightEvent.Land, 0));
        Assert.Equal((7, 5), (_me.X, _me.Y));
        Assert.True(Flight.IsGliding(_me));
        // Just after landing, the drawn X is still within one tile of the old spot instead of
        // already two tiles to the right.
        Assert.InRange(_me.Origin.X, ground.X - 1, ground.X + Options.Instance.Map.TileWidth);

        // 500 ms is expected to finish the glide. The origin then ends exactly two tile widths
        // right of the start, for example ground.X + 64 with 32-pixel tiles.
        Thread.Sleep(500);
        Assert.False(Flight.IsAirborne(_me));
        Assert.False(Flight.IsGliding(_me));
        Assert.Equal((ground.X + 2 * Options.Instance.Map.TileWidth, ground.Y), (_me.Origin.X, _me.Origin.Y));
    }

    [Fact]
    public void A_flyer_is_held_before_a_map_where_flight_is_forbidden_or_missing()
    {
        // Zero-based index of the right-most column of a map.
        var lastColumn = Options.Instance.Map.MapWidth - 1;
        _me.MoveTo(_here, lastColumn, 5, Direction.Right);

        // A tile on the same map does not block.
        Assert.False(Flight.BlocksFlight(_me, new Point(lastColumn - 1, 5)));
        // One past the last column falls on the eastern map, which forbids flight.
        Assert.True(Flight.BlocksFlight(_me, new Point(lastColumn + 1, 5)));
        // Row -1 has no map above it in a one-row grid, so a missing map also blocks.
        Assert.True(Flight.BlocksFlight(_me, new Point(lastColumn, -1)));
    }

    [Fact]
    public void A_transformation_status_draws_the_body_in_its_form_until_the_statuses_drop_it()
    {
        _me.Sprite = "guerrier_m.png";
        // One transformation status carrying the form's sprite, with its full duration still left.
        PacketHandler.HandlePacket(new EntityStatusesPacket(_me.Id, [new StatusPacket { Type = SpellEffect.Transform, TransformSprite = "guerrier_m_kaioken.png", TotalDuration = 5000, TimeRemaining = 5000 }]));

        Assert.Equal("guerrier_m_kaioken.png", _me.TransformedSprite);
        Assert.True(Assert.IsType<Status>(Assert.Single(_me.Status)).IsActive);

        // An empty status list is expected to drop both the form and the status itself.
        PacketHandler.HandlePacket(new EntityStatusesPacket(_me.Id, []));
        Assert.Null(_me.TransformedSprite);
        Assert.Empty(_me.Status);
    }

    [Fact]
    public void A_dodge_flickers_its_window_then_lands_the_body_on_its_tile_with_its_slide_dropped()
    {
        // Dodge cast from (5,5) toward (7,5), facing right.
        PacketHandler.HandlePacket(new VanishPacket(_me.Id, VanishEvent.Cast, Guid.Empty, 5, 5, 7, 5, (byte)Direction.Right, 400, 1500));

        // The body blinks while the window is open: half its alpha every other slice.
        var alphas = new HashSet<byte>();
        // Samples the flicker for at most 300 ms, every 5 ms, until two different alphas have been
        // seen.
        var until = Timing.Global.Milliseconds + 300;
        while (alphas.Count < 2 && Timing.Global.Milliseconds < until)
        {
            alphas.Add(Vanish.Flicker(_me, 200));
            Thread.Sleep(5);
        }

        // With a base alpha of 200, the blink alternates between half (100) and full (200).
        Assert.Equal(new byte[] { 100, 200 }, alphas.Order());

        // A dash is queued on purpose, so the evade can be seen clearing both the active dash and
        // the queue.
        _me.AddDash(new Dash { StartOffset = (-32, 0), EndOffset = (0, 0), StartedAt = Timing.Global.Milliseconds, EndsAt = Timing.Global.Milliseconds + 300 });
        PacketHandler.HandlePacket(new VanishPacket(_me.Id, VanishEvent.Evaded, Guid.Empty, 5, 5, 7, 5, (byte)Direction.Right, 0, 0));

        Assert.Equal((7, 5, Direction.Right), (_me.X, _me.Y, _me.DirectionFacing));
        Assert.Null(_me.Dashing);
        Assert.Empty(_me.DashQueue);
        // Once the dodge has landed, the flicker gives back the full alpha it was passed.
        Assert.Equal(200, Vanish.Flicker(_me, 200));
    }

    [Fact]
    public void The_dodge_gauge_counts_the_tokens_the_server_gave_and_those_that_came_due_since()
    {
        _me.Level = 50;
        // With no server data yet, the gauge is expected to report every token as available.
        Assert.True(Vanish.Jetons(Timing.Global.Milliseconds, out var jetons, out var maximum, out _));
        Assert.Equal(maximum, jetons);

        var recharge = Options.Instance.Combat.EsquiveJetonRechargeMs;
        // The server reports an empty gauge, with the next token due in 100 ms.
        PacketHandler.HandlePacket(new VanishPacket(_me.Id, VanishEvent.Jetons, Guid.Empty, 5, 5, 5, 5, 0, 0, 0) { Jetons = 0, JetonProchainMs = 100 });
        var now = Timing.Global.Milliseconds;
        Vanish.Jetons(now, out jetons, out _, out var part);
        Assert.Equal(0, jetons);
        // Only 100 ms are left before the first token, so the recharge fraction is close to full.
        Assert.InRange(part, 0.9f, 1f);

        // At now + 100 the first token is due. Another half recharge later, one token is counted
        // and the next one is about half charged.
        Vanish.Jetons(now + 100 + recharge / 2, out jetons, out _, out part);
        Assert.Equal(1, jetons);
        Assert.InRange(part, 0.4f, 0.6f);
    }

    [Fact]
    public void A_beam_the_server_shows_makes_its_player_beam_from_in_front_of_the_body_until_it_is_declined()
    {
        // Firing phase for the local player, on the current map.
        PacketHandler.HandlePacket(new EntityBeamPacket(_me.Id, EntityType.Player, _here, BeamPhase.Firing, 0f, 1, Guid.Empty, 8f));

        Assert.True(_me.IsBeaming);
        Assert.True(KiBeam.IsActive(_me));
        // The shot's origin is expected to lie right of the body's centre.
        Assert.True(KiBeam.OrigineDuTir(_me) is var (x, _) && x > _me.Center.X);

        // Declining keeps the Declined phase readable but stops the player beaming, and leaves no
        // shot origin.
        PacketHandler.HandlePacket(new EntityBeamPacket(_me.Id, EntityType.Player, _here, BeamPhase.Declined, 0f, 1, Guid.Empty, 8f));
        Assert.Equal(BeamPhase.Declined, KiBeam.PhaseOf(_me));
        Assert.False(_me.IsBeaming);
        Assert.Null(KiBeam.OrigineDuTir(_me));
    }

    [Fact]
    public void A_fired_beam_is_drawn_with_the_pixel_of_the_ki_and_a_charging_one_is_not()
    {
        // TestScreen records the names of the textures drawn, so the two beam phases can be
        // compared.
        using var screen = new Intersect.Tests.Interface.TestScreen();
        PacketHandler.HandlePacket(new EntityBeamPacket(_me.Id, EntityType.Player, _here, BeamPhase.Charging, 0f, 0, Guid.Empty, 0f));
        Echanges.DrawFront();
        Assert.Empty(screen.Drawn);

        PacketHandler.HandlePacket(new EntityBeamPacket(_me.Id, EntityType.Player, _here, BeamPhase.Firing, 0f, 1, Guid.Empty, 8f));
        Echanges.DrawFront();
        Assert.Contains("pixel", screen.Drawn);
    }

    [Fact]
    public void Casting_a_held_master_technique_starts_its_charge_at_once_and_an_instant_one_does_not()
    {
        var maitres = Options.Instance.Maitres;
        // Slot 0 holds the instant technique and slot 1 the held one.
        _me.Spells = [new Spell { Id = maitres.EblouissementSortId }, new Spell { Id = maitres.KienzanSortId }];

        _me.TryUseSpell(0);
        Assert.Equal(TechniqueDeMaitre.Aucune, Maitres.ChargeDe(_me));

        _me.TryUseSpell(1);
        Assert.Equal(TechniqueDeMaitre.Kienzan, Maitres.ChargeDe(_me));
        Assert.True(Maitres.IsActive(_me));

        // Cancels the charge started above before the test ends.
        Maitres.AnnulerLocal(_me);
    }

    [Fact]
    public void An_ultra_form_taken_builds_its_aura_and_dropping_it_ends_the_show()
    {
        // The form's sounds are looked up in an empty resources folder: none plays.
        var dossier = Directory.CreateTempSubdirectory();
        // Saved so the finally block can put the resources folder back.
        var ressources = ClientConfiguration.ResourcesDirectory;
        try
        {
            ClientConfiguration.ResourcesDirectory = dossier.FullName;
            Globals.ContentManager = new MonoContentManager(null);

            _me.Sprite = "goku.png";
            _me.Update();
            // With the player's own sprite, the aura strength is expected at full (1).
            Assert.Equal(1f, Transformation.FormAuraStrength(_me, Timing.Global.Milliseconds));

            _me.TransformedSprite = "goku_ui.png";
            _me.Update();
            // Right after the form is taken, the strength is expected at no more than half.
            Assert.InRange(Transformation.FormAuraStrength(_me, Timing.Global.Milliseconds), 0f, 0.5f);

            _me.TransformedSprite = null;
            _me.Update();
            // Dropping the form returns the strength to 1.
            Assert.Equal(1f, Transformation.FormAuraStrength(_me, Timing.Global.Milliseconds));
        }
        finally
        {
            ClientConfiguration.ResourcesDirectory = ressources;
            Globals.ContentManager = null;
            dossier.Delete(true);
        }
    }

    [Fact]
    public void A_floating_event_hovers_above_its_shadow_and_lands_while_a_dialogue_with_it_is_open()
    {
        // Impassable event on the starting map, given a floating texture below.
        var evenement = new Event(Guid.NewGuid(), _here) { Passable = false };
        evenement.AnimatedTextures[SpriteAnimations.Floating] = new BlankTexture("flotte.png", 64, 192);
        evenement.Update();

        var source = new FloatRect(0, 0, 32, 48);
        // The 48-pixel source is trimmed to 43 for the body, with a 5-pixel strip left for the
        // shadow (43 + 5 = 48).
        Assert.True(Levitation.Couper(evenement, ref source, out var ombre, out var hauteur));
        Assert.Equal((43f, 5f), (source.Height, ombre.Height));
        Assert.True(hauteur >= Levitation.Ombre);

        // A dialogue open with this event is what makes it land.
        Globals.EventDialogs.Add(new EventDialog { EventId = evenement.Id });
        try
        {
            evenement.Update();
            // Waits the wake-up delay plus 50 ms so the landing has finished before the next
            // update.
            Thread.Sleep(Levitation.EveilMs + 50);
            evenement.Update();
            source = new FloatRect(0, 0, 32, 48);
            // Once landed, nothing is cut and the source keeps its full 48-pixel height.
            Assert.False(Levitation.Couper(evenement, ref source, out _, out _));
            Assert.Equal(48f, source.Height);
        }
        finally
        {
            Globals.EventDialogs.Clear();
        }
    }

    [Fact]
    public void The_form_taken_keeps_the_own_sprite_only_for_kaioken_on_the_own_effigy()
    {
        // No form keeps the own sprite. A kaioken form named after the own sprite also keeps it;
        // another character's kaioken, or any other own form, replaces it.
        Assert.Equal("goku.png", Transformation.TextureNameFor("goku.png", null));
        Assert.Equal("goku.png", Transformation.TextureNameFor("goku.png", "goku_kaioken.png"));
        Assert.Equal("vegeta_kaioken.png", Transformation.TextureNameFor("goku.png", "vegeta_kaioken.png"));
        Assert.Equal("goku_ssj.png", Transformation.TextureNameFor("goku.png", "goku_ssj.png"));
    }
}
