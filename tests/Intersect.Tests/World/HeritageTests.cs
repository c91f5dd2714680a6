using Intersect.Client.Entities;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;
using Intersect.Enums;
using Intersect.Framework.Core;
using Intersect.Framework.Core.Entities;
using Xunit;

namespace Intersect.Tests.World;

/// <summary>The martial arts' own rules: the move the keys ask for, a move's frames, where its numbers stand, what it leaves.</summary>
[Collection(WorldCollection.Name)]
public sealed class HeritageTests : IDisposable
{
    private const long Jamais = long.MinValue;

    public void Dispose()
    {
        Heritage.Sol.Oublier();
        Heritage.Sol.Fabrique = null;
        Heritage.Rayon.Oublier();
        Globals.ClearWorld();
    }

    /// <summary>The four keys Up, Down, Left, Right, with one of them pressed at <paramref name="a"/>.</summary>
    private static long[] Appui(int touche, long a, int autre = -1, long autreA = Jamais)
    {
        var presses = new[] { Jamais, Jamais, Jamais, Jamais };
        presses[touche] = a;
        if (autre >= 0)
        {
            presses[autre] = autreA;
        }

        return presses;
    }

    private static CoupHeritage Demande(long[] presses, int niveau = 10) =>
        Heritage.Choix.Demande(presses, new bool[4], 1000, 1000, Jamais, false, 40f, 0f, niveau).coup;

    [Fact]
    public void The_key_tapped_with_the_strike_picks_the_move_toward_away_or_round_the_foe()
    {
        // The foe stands to the right; the strike key goes at 1000 and the direction just before.
        Assert.Equal(CoupHeritage.CoupDEpaule, Demande(Appui(3, 900)));
        Assert.Equal(CoupHeritage.Montant, Demande(Appui(2, 900)));
        Assert.Equal(CoupHeritage.FaucheHoraire, Demande(Appui(0, 900)));
        Assert.Equal(CoupHeritage.FaucheAntihoraire, Demande(Appui(1, 900)));

        // The uppercut wants level 6; a key tapped too long before the strike asks nothing.
        Assert.Equal(CoupHeritage.Aucun, Demande(Appui(2, 900), niveau: 5));
        Assert.Equal(CoupHeritage.Aucun, Demande(Appui(3, 1000 - Options.Instance.Combat.Heritage.DirectionTapeeMs - 1)));

        // A key toward the foe wins over a sideways one, even pressed earlier.
        Assert.Equal(CoupHeritage.CoupDEpaule, Demande(Appui(3, 900, 0, 950)));
    }

    [Fact]
    public void A_shout_said_down_right_and_a_shockwave_facing_an_upper_diagonal_lead_to_their_own_side()
    {
        Assert.Equal(Direction.DownRight, Heritage.Kiai.SensDuFront(Direction.DownRight, Direction.Up));
        Assert.Equal((1f, 0f), Heritage.Onde.AxeDe(Direction.UpRight));
        Assert.Equal((-1f, 0f), Heritage.Onde.AxeDe(Direction.UpLeft));
    }

    [Fact]
    public void Each_strike_the_server_sends_is_drawn_posed_weighed_and_heard_as_its_own_kind()
    {
        // The server's byte carries the seven strikes, 1 to 7: each part of the client knows them under its own names.
        string[] bandes = ["direct", "crochet", "souffle", "langues", "pied", "fauche", "fauche"];
        for (byte octet = 1; octet <= 7; octet++)
        {
            var coup = (CoupHeritage)octet;
            var pied = coup == CoupHeritage.CoupDePied;
            Assert.True(Heritage.Coups.DessinDe(coup, out var dessin));
            Assert.Equal(bandes[octet - 1], dessin.Bande);
            Assert.NotNull(Heritage.Image(coup, 200, 300, 0, Heritage.ImagesDUnePlanche));
            Assert.Equal(pied ? CombatFeedback.Poids.Final : CombatFeedback.Poids.Coup, CombatFeedback.PoidsDuCoup(coup));
            Assert.Equal(pied ? "strongcoup.wav" : "coup.wav", Heritage.Son.FichierDuCoup(coup));
        }

        // A name that is none of the seven stands apart: only the forward strike weighs as a critical one.
        Assert.Equal(CombatFeedback.Poids.Critique, CombatFeedback.PoidsDuCoup(CoupHeritage.Avant));
    }

    [Fact]
    public void A_direct_shows_its_wind_up_strike_follow_through_and_return_frames()
    {
        // Direct: impact at 60 ms, held 100 ms; over 300 ms it returns at 160 and turns back at 230.
        var images = new[] { 30, 100, 200, 260 }
            .Select(ecoule => Heritage.Image(CoupHeritage.Direct, ecoule, 300, 0, Heritage.ImagesDUnePlanche))
            .ToArray();

        Assert.Equal((Heritage.PoseDuCoup.PlancheDeFrappe, Heritage.PiedGenou, false), images[0]);
        Assert.Equal((Heritage.PoseDuCoup.PlancheDeFrappe, Heritage.PiedFrappe, true), images[1]);
        Assert.Equal((Heritage.PoseDuCoup.PlancheDeFrappe, Heritage.CrochetFrappe, true), images[2]);
        Assert.Equal((Heritage.PoseDuCoup.PlancheDeFrappe, Heritage.ImageDeRetour, true), images[3]);

        // Only four-frame sheets are laid out for the moves.
        Assert.Null(Heritage.Image(CoupHeritage.Direct, 100, 300, 0, 6));
        Assert.Null(Heritage.Image(CoupHeritage.Aucun, 100, 300, 0, Heritage.ImagesDUnePlanche));
    }

    [Fact]
    public void A_number_steps_aside_out_of_the_inks_already_drawn_on_its_side()
    {
        var mesure = new Heritage.Chiffres.Mesure(20f, 0f, 10f);
        ReadOnlySpan<FloatRect> vues = [new FloatRect(95, 90, 20, 10)];

        // Its ink spans 90..110 over the drawn 95..115: it goes 2 px past the right edge, or the left one.
        Assert.Equal(127f, Heritage.Chiffres.Ecarte(100f, 100f, mesure, 1f, 1, vues));
        Assert.Equal(83f, Heritage.Chiffres.Ecarte(100f, 100f, mesure, 1f, -1, vues));
        Assert.Equal(200f, Heritage.Chiffres.Ecarte(200f, 100f, mesure, 1f, 1, vues));
    }

    [Fact]
    public void A_furrow_is_painted_once_drawn_while_it_lives_and_freed_at_its_end()
    {
        var toiles = new List<Toile>();
        Heritage.Sol.Fabrique = (nom, largeur, hauteur, rgba) =>
        {
            var toile = new Toile(largeur, hauteur);
            toiles.Add(toile);
            return toile;
        };

        Heritage.Sol.Sillon(100f, 100f, 30f, 0f, 100, 1000, false, 5000);
        Heritage.Sol.Talons(10f, 10f, 0f, 0f, 0, 0, 5000);
        Assert.Equal(1, Heritage.Sol.Nombre);

        Heritage.Sol.Dessiner(5050);
        Heritage.Sol.Dessiner(5500);
        var toile = Assert.Single(toiles);
        // The 30 px furrow, its lips and margin on both sides, in the cracks' square canvas.
        Assert.True(toile.Width > 30 + 2 * Heritage.Sol.MargePx);
        Assert.Equal(toile.Width, toile.Height);
        Assert.False(toile.Liberee);

        Heritage.Sol.Dessiner(6000);
        Assert.Equal(0, Heritage.Sol.Nombre);
        Assert.True(toile.Liberee);

        // Full until the last 30 % of its life, then fading to nothing.
        Assert.Equal(255, Heritage.Sol.Opacite(600, 1000));
        Assert.Equal(0, Heritage.Sol.Opacite(1000, 1000));
    }

    [Fact]
    public void A_body_the_beam_pushes_into_rock_stays_nailed_for_the_beamer_only_after_the_stop()
    {
        var me = new Player(Guid.NewGuid());
        Globals.Me = me;
        var rocher = Guid.NewGuid();
        var sol = Guid.NewGuid();
        var maintenant = Timing.Global.Milliseconds;

        Heritage.Rayon.NoterLaGlissade(rocher, MatiereDArret.Rocher, maintenant - 10, maintenant);
        Heritage.Rayon.NoterLaGlissade(sol, MatiereDArret.Sol, maintenant - 10, maintenant);
        Assert.Equal(1, Heritage.Rayon.Nombre);
        Assert.False(Heritage.Rayon.CloueParMoi(rocher));

        me.IsBeaming = true;
        Assert.True(Heritage.Rayon.CloueParMoi(rocher));
        Assert.False(Heritage.Rayon.CloueParMoi(sol));

        Heritage.Rayon.NoterLaGlissade(rocher, MatiereDArret.Rocher, maintenant + 500, maintenant);
        Assert.False(Heritage.Rayon.CloueParMoi(rocher));
    }

    private sealed class Toile(int width, int height) : BlankTexture("toile", width, height)
    {
        public bool Liberee { get; private set; }

        public override void Dispose() => Liberee = true;
    }
}
