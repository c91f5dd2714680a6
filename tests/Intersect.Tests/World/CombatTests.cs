/*
 * Feeds guard, action-message, dash and exchange packets through PacketHandler, and calls Update
 * directly, to check the local player's and a monster's guard timers, the guard gauge drawing, the
 * combat timer, the one-time start of dying and the thrown state. The constructor sets Me and adds
 * both entities to Globals so packets naming their ids reach them. Dispose clears the world.
 * Time-based values are checked against a window from a clock reading taken before the packet to
 * the clock after it.
 */
using System.Text;
using Intersect.Client.Entities;
using Intersect.Client.General;
using Intersect.Client.Maps;
using Intersect.Client.Networking;
using Intersect.Enums;
using Intersect.Framework.Core;
using Intersect.Network.Packets.Server;
using Intersect.Tests.Interface;
using Xunit;

namespace Intersect.Tests.World;

/// <summary>The fight as the server tells it: the guard's outcomes and gauge, and a body falling.</summary>
[Collection(WorldCollection.Name)]
public sealed class CombatTests : IDisposable
{
    private readonly Player _me = new(Guid.NewGuid());

    private readonly Entity _monstre = new(Guid.NewGuid(), EntityType.GlobalEntity);

    public CombatTests()
    {
        Globals.Me = _me;
        Globals.AddEntity(_me);
        Globals.AddEntity(_monstre);
    }

    public void Dispose() => Globals.ClearWorld();

    [Fact]
    public void A_broken_guard_drops_and_stuns_and_a_perfect_one_stuns_the_attacker()
    {
        // Blocking is switched on first so the test can see the break turn it off.
        _me.IsBlocking = true;
        var avant = Timing.Global.Milliseconds;

        // The 750 in the packet comes back as the player's stun: GuardStunnedUntil must fall
        // between avant+750 and now+750.
        PacketHandler.HandlePacket(new GuardPacket(_me.Id, true, 0, GuardEvent.Break, _monstre.Id, 750));

        Assert.False(_me.IsBlocking);
        Assert.InRange(_me.GuardStunnedUntil, avant + 750, Timing.Global.Milliseconds + 750);
        // The guard stays locked for at least GuardBreakCooldown after the break.
        Assert.True(_me.GuardLockedUntil >= avant + Options.Instance.Combat.GuardBreakCooldown);
        // A break does not stun the attacker.
        Assert.Equal(0, _monstre.GuardStunnedUntil);

        // The 80 here becomes the player's gauge. On a perfect guard the 400 ms stun goes to the
        // attacker instead.
        PacketHandler.HandlePacket(new GuardPacket(_me.Id, true, 80, GuardEvent.Perfect, _monstre.Id, 400));

        Assert.True(_me.IsBlocking);
        Assert.Equal(80, _me.GuardPercent);
        Assert.True(_monstre.GuardStunnedUntil >= avant + 400);
    }

    [Fact]
    public void The_guard_gauge_shows_only_once_the_guard_is_dented()
    {
        // TestScreen records the names of the textures drawn, so the test can tell whether the
        // gauge was drawn.
        using var screen = new TestScreen("misc/castbackground.png", "misc/castbar.png");

        CombatFeedback.Draw();
        Assert.DoesNotContain("castbackground.png", screen.Drawn);

        // Once a blocked hit leaves the guard at 60, the gauge bar is drawn.
        PacketHandler.HandlePacket(new GuardPacket(_me.Id, false, 60, GuardEvent.Blocked, _monstre.Id, 500));
        CombatFeedback.Draw();
        Assert.Contains("castbar.png", screen.Drawn);
    }

    [Fact]
    public void A_hit_taken_under_the_martial_arts_counts_the_player_in_combat_for_their_span()
    {
        // Options.Instance is shared, so the finally block switches this option back off even if
        // an assertion fails.
        Options.Instance.Combat.Heritage.Actif = true;
        try
        {
            var avant = Timing.Global.Milliseconds;
            // The "-12" message from the monster onto the player is the hit being taken.
            PacketHandler.HandlePacket(new ActionMsgPacket(_me.Id, _monstre.Id, "-12"));

            var enCombat = Options.Instance.Combat.Heritage.EnCombatMs;
            Assert.InRange(_me.CombatTimer, avant + enCombat, Timing.Global.Milliseconds + enCombat);
        }
        finally
        {
            Options.Instance.Combat.Heritage.Actif = false;
        }
    }

    [Fact]
    public void A_body_whose_life_falls_to_zero_starts_dying_once()
    {
        // Index of health in the vital arrays.
        var vie = (int)Vital.Health;
        _monstre.MaxVital[vie] = 100;
        _monstre.Vital[vie] = 40;
        // At 40 of 100 health, Update does not start dying.
        _monstre.Update();
        Assert.False(_monstre.IsDying);

        _monstre.Vital[vie] = 0;
        _monstre.Update();
        var mort = _monstre.DyingAt;

        Assert.True(_monstre.IsDying);
        Assert.True(mort > 0);

        _monstre.Update();
        // A further Update with health still at 0 keeps the first DyingAt, so dying starts only
        // once.
        Assert.Equal(mort, _monstre.DyingAt);
    }

    [Fact]
    public void A_body_thrown_again_after_getting_up_is_seen_flying_again()
    {
        var ici = Guid.NewGuid();
        // A map with an empty attribute array is registered so the monster can be placed and slide
        // on it.
        MapInstance.Lookup.Set(ici, new MapInstance(ici) { AttributeData = Encoding.UTF8.GetBytes("[]") });
        _monstre.MoveTo(ici, 5, 5, Direction.Left);

        // The last value, 60, bounds this slide in time. The 80 ms sleep below outlasts it, so the
        // next Update sees the body landed.
        PacketHandler.HandlePacket(new EntityDashPacket(_monstre.Id, ici, 7, 5, Direction.Left, NatureDeGlissade.Projection, _me.Id, 60));
        _monstre.Update();
        Assert.True(Echanges.EstProjetee(_monstre));

        // Landed and stunned on the ground, it gets up, and is thrown again at once.
        Thread.Sleep(80);
        _monstre.Update();
        Assert.False(Echanges.EstProjetee(_monstre));
        // The Recovery exchange gets the body up before it is thrown a second time.
        PacketHandler.HandlePacket(new EchangePacket(EchangeEvent.Recovery, _monstre.Id));
        PacketHandler.HandlePacket(new EntityDashPacket(_monstre.Id, ici, 9, 5, Direction.Left, NatureDeGlissade.Projection, _me.Id, 400));
        _monstre.Update();
        Assert.True(Echanges.EstProjetee(_monstre));
    }
}
