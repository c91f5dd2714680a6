/*
 * Loads settings into the shared Options.Instance and checks the heritage combat rules that read
 * them. Out-of-range server values are brought into range, a strike request packs into one byte,
 * and combos step through their strikes. Vanish tokens, beam tiers and guard sounds follow their
 * options. The first test reloads the default options in finally so later tests see them.
 */
using Intersect.Config;
using Intersect.Framework.Core.Entities;
using Intersect.Network.Packets.Server;

using Xunit;

namespace Intersect.Tests.Core;

/// <summary>Tests that load settings into the shared <see cref="Options.Instance"/>.</summary>
[CollectionDefinition(nameof(Options))]
public class OptionsCollection;

[Collection(nameof(Options))]
public class OptionsTests
{
    [Fact]
    public void ServerSettingsAreBoundedAndMissingSectionsTakeTheirDefaults()
    {
        try
        {
            Options.LoadFromServer("""
                {"Combat":{"ComboHits":3,"Heritage":{"Actif":true,"PousseeAttenteMs":0,"MontantBondPx":90,"Coups":null,
                "Decor":{"PartGlobalePourcent":50,"PartRocher":80,"PartSol":-5}}}}
                """);

            var heritage = Options.Instance.Combat.Heritage;
            Assert.True(Options.IsLoaded);
            // 0 ms is raised to 100, 90 px is lowered to 16, a null strike table takes its
            // defaults and the negative ground share becomes 0.
            Assert.Equal(100, heritage.PousseeAttenteMs);
            Assert.Equal(16, heritage.MontantBondPx);
            Assert.Equal(6, heritage.Coups.Montant.NiveauRequis);
            Assert.Equal(0, heritage.Decor.PartSol);
            Assert.True(HeritageRegles.Actif);
            // Stopping damage takes the global 50 % of 100, which is 50, then the rock's 80 % of
            // that, which is 40; a ground share of 0 gives nothing.
            Assert.Equal(40, HeritageRegles.DegatsDArret(100, MatiereDArret.Rocher));
            Assert.Equal(0, HeritageRegles.DegatsDArret(100, MatiereDArret.Sol));
        }
        finally
        {
            Options.LoadFromServer(Options.ToJson(new Options()));
        }
    }

    [Fact]
    public void HeritageStrikesPackTheirRequestAndFollowTheCombo()
    {
        // The byte carries the strike together with its advance: 37 comes back as 36, so the
        // advance is kept at a coarser step.
        var octet = HeritageRegles.Octet(CoupHeritage.Montant, 37);
        Assert.Equal(36, HeritageRegles.Avance(octet));
        // Montant needs level 6, the default required level checked above; a Direct request is
        // refused even at level 50.
        Assert.Equal(CoupHeritage.Montant, HeritageRegles.Demande(octet, 6));
        Assert.Equal(CoupHeritage.Aucun, HeritageRegles.Demande(octet, 5));
        Assert.Equal(CoupHeritage.Aucun, HeritageRegles.Demande(HeritageRegles.Octet(CoupHeritage.Direct, 0), 50));

        // With no strike asked for, hits 1, 2 and 3 of a 3-hit combo play Direct, Crochet and
        // CoupDePied. A strike that is asked for plays as asked, and hit 5 counts as hit 2 of the
        // combo.
        Assert.Equal(((byte)1, CoupHeritage.Direct), HeritageRegles.Suite(1, CoupHeritage.Aucun, 3));
        Assert.Equal(((byte)2, CoupHeritage.Crochet), HeritageRegles.Suite(2, CoupHeritage.Aucun, 3));
        Assert.Equal(((byte)3, CoupHeritage.CoupDePied), HeritageRegles.Suite(3, CoupHeritage.Aucun, 3));
        Assert.Equal(((byte)2, CoupHeritage.CoupDEpaule), HeritageRegles.Suite(5, CoupHeritage.CoupDEpaule, 3));

        // Direct: 90 % of 400 is 360; the kick never goes under its 360 ms floor.
        Assert.Equal(360, HeritageRegles.Duree(CoupHeritage.Direct, 400));
        Assert.Equal(360, HeritageRegles.Duree(CoupHeritage.CoupDePied, 200));
        // Crochet lands at 110 ms: 50 ms of ping and 30 ms of lead leave 30 ms to wait.
        Assert.Equal(30, HeritageRegles.AttenteDImpact(CoupHeritage.Crochet, 50, 30));
        Assert.Equal(0, HeritageRegles.AttenteDImpact(CoupHeritage.Crochet, 500, 500));
    }

    [Fact]
    public void VanishTokensComeWithLevelsAndTheBeamTiersWithCharge()
    {
        var combat = new CombatOptions { EsquiveJetons = 3, NiveauDeLEsquive = 5, NiveauxParJeton = 10 };
        // Tokens start at level 5 with one more every 10 levels: level 4 gives 0, 5 gives 1, 15
        // gives 2, and 99 is held at the maximum of 3. A maximum of 0 gives none.
        Assert.Equal(0, combat.JetonsDEsquivePourNiveau(4));
        Assert.Equal(1, combat.JetonsDEsquivePourNiveau(5));
        Assert.Equal(2, combat.JetonsDEsquivePourNiveau(15));
        Assert.Equal(3, combat.JetonsDEsquivePourNiveau(99));
        Assert.Equal(0, new CombatOptions { EsquiveJetons = 0 }.JetonsDEsquivePourNiveau(99));

        var beam = Options.Instance.Beam;
        Assert.Equal(0, beam.LevelFor(100));
        Assert.Equal(1, beam.LevelFor(1000));
        Assert.Equal(2, beam.LevelFor(5000));
    }

    [Fact]
    public void GuardEventsSoundByTheirKind()
    {
        var garde = new GardeOptions();
        // Son returns the file, the volume as a 0..1 fraction and a flag. A beam hit takes the
        // beam sound, a heavy hit the hit sound and a rebuff the broken-guard sound, while a
        // release plays at volume 0.
        Assert.Equal((garde.SonRayon, garde.VolumeRayon / 100f, true), GardeRefaite.Son(garde, GuardEvent.Coup, GenreDeCoupGarde.Rayon));
        Assert.Equal(garde.SonCoup, GardeRefaite.Son(garde, GuardEvent.Coup, GenreDeCoupGarde.Lourd).Fichier);
        Assert.Equal(garde.SonBrisee, GardeRefaite.Son(garde, GuardEvent.Rebuffade, GenreDeCoupGarde.Leger).Fichier);
        Assert.Equal(0f, GardeRefaite.Son(garde, GuardEvent.Released, GenreDeCoupGarde.Leger).Volume);
        // Axe keeps only the larger component, as its sign: (10, -4) gives (1, 0) and (2, -9)
        // gives (0, -1).
        Assert.Equal((1, 0), GardeRefaite.Axe(10f, -4f));
        Assert.Equal((0, -1), GardeRefaite.Axe(2f, -9f));
    }
}
