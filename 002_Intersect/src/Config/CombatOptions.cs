namespace Intersect.Config;

public class CombatOptions
{
    public HeritageOptions Heritage { get; set; } = new();

    public ClashOptions Clash { get; set; } = new();

    public GardeOptions Garde { get; set; } = new();

    public PassifsOptions Passifs { get; set; } = new();

    /// <summary>The hits of a combo, and the time allowed between two of them.</summary>
    public int ComboHits { get; set; } = 3;

    public int ComboWindow { get; set; } = 1000;

    /// <summary>The time to arm a charged strike, and to charge it fully.</summary>
    public int CoupChargeArmementMs { get; set; } = 200;

    public int CoupChargePleineMs { get; set; } = 1200;

    /// <summary>How long a body thrown to the ground stays there.</summary>
    public int ProjectionAuSolMs { get; set; } = 700;

    /// <summary>The level from which a struck target may be chased.</summary>
    public int PoursuiteNiveau { get; set; } = 10;

    public bool EnableGuard { get; set; } = true;

    /// <summary>The time a broken guard stays down.</summary>
    public int GuardBreakCooldown { get; set; } = 3000;

    public bool EnableVanish { get; set; } = true;

    /// <summary>The time between two vanishes without the token gauge, and the vanish's window.</summary>
    public int VanishCooldown { get; set; } = 2000;

    public int VanishWindow { get; set; } = 250;

    /// <summary>
    /// The most vanish tokens a player holds (0 turns the gauge off), the time one token takes to
    /// come back, the level that gives the first token, and the levels between two more tokens.
    /// </summary>
    public int EsquiveJetons { get; set; } = 3;

    public int EsquiveJetonRechargeMs { get; set; } = 4000;

    public int NiveauDeLEsquive { get; set; } = 5;

    public int NiveauxParJeton { get; set; } = 15;

    /// <summary>
    /// The tokens a player of this level holds: none below <see cref="NiveauDeLEsquive"/>, then
    /// one, and one more every <see cref="NiveauxParJeton"/> levels, up to
    /// <see cref="EsquiveJetons"/>.
    /// </summary>
    public int JetonsDEsquivePourNiveau(int niveau)
    {
        if (EsquiveJetons <= 0 || niveau < NiveauDeLEsquive)
        {
            return 0;
        }

        var plus = NiveauxParJeton > 0 ? (niveau - NiveauDeLEsquive) / NiveauxParJeton : EsquiveJetons;
        return Math.Min(EsquiveJetons, 1 + plus);
    }

    /// <summary>How far behind, and how far ahead, other players are drawn from what was last heard.</summary>
    public int AutresJoueursRetardMs { get; set; } = 100;

    public int AutresJoueursPredictionMs { get; set; } = 50;

    /// <summary>The monster sprites that fight hand to hand, by name.</summary>
    public string[] CombattantsSprites { get; set; } = [];
}
