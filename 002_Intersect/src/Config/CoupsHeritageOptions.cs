/*
 * Holds tuning for six melee moves, each a CoupHeritageOptions built by its own factory. Each
 * factory returns a new object per call, so the property defaults and Borner's null replacements
 * never share an instance. Borner must run after loading so that missing moves are restored and
 * each move bounds its own values.
 */
namespace Intersect.Config;

public class CoupsHeritageOptions
{
    public CoupHeritageOptions Direct { get; set; } = DirectDeDepart();

    public CoupHeritageOptions Crochet { get; set; } = CrochetDeDepart();

    public CoupHeritageOptions CoupDEpaule { get; set; } = CoupDEpauleDeDepart();

    public CoupHeritageOptions Montant { get; set; } = MontantDeDepart();

    public CoupHeritageOptions CoupDePied { get; set; } = CoupDePiedDeDepart();

    public CoupHeritageOptions Fauche { get; set; } = FaucheDeDepart();

    /// <summary>
    /// Level-1 move with the earliest impact, at 60 ms, and a straight 16-pixel recoil with no
    /// sideways component.
    /// </summary>
    private static CoupHeritageOptions DirectDeDepart() => new()
    {
        NiveauRequis = 1,
        DureePourcent = 90,
        PlancherMs = 280,
        ImpactMs = 60,
        TenueMs = 100,
        ArmementTenuMs = 0,
        SansMarcheMs = 0,
        DegatsPourcent = 100,
        KiPourcent = 10,
        ReculPx = 16,
        ReculMs = 140,
        ReculCotePx = 0,
        ReculLourdPx = 5,
        PousseePredite = false,
        ElanPx = 40,
        ElanMs = 60,
        EcartPx = 7 * 4,
        AllongePx = 0,
        ArretMs = 50,
        SecousseDixiemes = 20,
        SecousseMs = 120,

        SonCentiemes = 11,
        Souffle = true,
        SouffleCentiemes = 14,
    };

    /// <summary>
    /// Differs from Direct by a later impact and elan at 110 ms and a shorter 12-pixel recoil. It
    /// is also the only move with a sideways recoil, 9 pixels.
    /// </summary>
    private static CoupHeritageOptions CrochetDeDepart() => new()
    {
        NiveauRequis = 1,
        DureePourcent = 90,
        PlancherMs = 280,
        ImpactMs = 110,
        TenueMs = 100,
        ArmementTenuMs = 0,
        SansMarcheMs = 0,
        DegatsPourcent = 100,
        KiPourcent = 10,
        ReculPx = 12,
        ReculMs = 140,
        ReculCotePx = 9,
        ReculLourdPx = 5,
        PousseePredite = false,
        ElanPx = 40,
        ElanMs = 110,
        EcartPx = 7 * 4,
        AllongePx = 0,
        ArretMs = 50,
        SecousseDixiemes = 20,
        SecousseMs = 120,

        SonCentiemes = -32,
        Souffle = true,
        SouffleCentiemes = 4,
    };

    /// <summary>
    /// Needs level 2. It is the only move with PousseePredite set and Souffle off, and it has the
    /// largest recoil, 40 pixels over 230 ms.
    /// </summary>
    private static CoupHeritageOptions CoupDEpauleDeDepart() => new()
    {
        NiveauRequis = 2,
        DureePourcent = 90,
        PlancherMs = 280,
        ImpactMs = 80,
        TenueMs = 130,
        ArmementTenuMs = 0,
        SansMarcheMs = 150,
        DegatsPourcent = 100,
        KiPourcent = 8,
        ReculPx = 40,
        ReculMs = 230,
        ReculCotePx = 0,
        ReculLourdPx = 15,
        PousseePredite = true,
        ElanPx = 40,
        ElanMs = 80,
        EcartPx = 6 * 4,
        AllongePx = 0,
        ArretMs = 60,
        SecousseDixiemes = 30,
        SecousseMs = 160,

        SonCentiemes = -32,
        Souffle = false,
        SouffleCentiemes = 0,
    };

    /// <summary>
    /// Needs level 6, the highest requirement. It alone sets ArmementTenuMs (100) and AllongePx
    /// (20), and all four of its recoil values are 0.
    /// </summary>
    private static CoupHeritageOptions MontantDeDepart() => new()
    {
        NiveauRequis = 6,
        DureePourcent = 106,
        PlancherMs = 280,
        ImpactMs = 150,
        TenueMs = 130,
        ArmementTenuMs = 100,
        SansMarcheMs = 150,
        DegatsPourcent = 100,
        KiPourcent = 8,
        ReculPx = 0,
        ReculMs = 0,
        ReculCotePx = 0,
        ReculLourdPx = 0,
        PousseePredite = false,
        ElanPx = 40,
        ElanMs = 150,
        EcartPx = 6 * 4,
        AllongePx = 20,
        ArretMs = 70,
        SecousseDixiemes = 30,
        SecousseMs = 170,

        SonCentiemes = 26,
        Souffle = true,
        SouffleCentiemes = 58,
    };

    /// <summary>
    /// Heaviest move: 150% damage, 12% ki, the only floor above 280 ms (360), and the largest heavy
    /// recoil and shake (24 px, 40 tenths).
    /// </summary>
    private static CoupHeritageOptions CoupDePiedDeDepart() => new()
    {
        NiveauRequis = 1,
        DureePourcent = 120,
        PlancherMs = 360,
        ImpactMs = 100,
        TenueMs = 130,
        ArmementTenuMs = 0,
        SansMarcheMs = 0,
        DegatsPourcent = 150,
        KiPourcent = 12,
        ReculPx = 0,
        ReculMs = 0,
        ReculCotePx = 0,
        ReculLourdPx = 24,
        PousseePredite = false,
        ElanPx = 40,
        ElanMs = 100,
        EcartPx = 30,
        AllongePx = 0,
        ArretMs = 90,
        SecousseDixiemes = 40,
        SecousseMs = 200,

        SonCentiemes = -15,
        Souffle = true,
        SouffleCentiemes = -32,
    };

    /// <summary>
    /// Needs level 4 and deals 90% damage. It is the only move with ElanPx, ElanMs and EcartPx all
    /// at 0.
    /// </summary>
    private static CoupHeritageOptions FaucheDeDepart() => new()
    {
        NiveauRequis = 4,
        DureePourcent = 110,
        PlancherMs = 280,
        ImpactMs = 90,
        TenueMs = 140,
        ArmementTenuMs = 0,
        SansMarcheMs = 150,
        DegatsPourcent = 90,
        KiPourcent = 8,
        ReculPx = 24,
        ReculMs = 200,
        ReculCotePx = 0,
        ReculLourdPx = 8,
        PousseePredite = false,
        ElanPx = 0,
        ElanMs = 0,
        EcartPx = 0,
        AllongePx = 0,
        ArretMs = 60,
        SecousseDixiemes = 30,
        SecousseMs = 170,

        SonCentiemes = 20,
        Souffle = true,
        SouffleCentiemes = 38,
    };

    /// <summary>
    /// Restores any move that the loaded JSON nulled with its factory default, then has each move
    /// clamp itself. This order matters because calling Borner on a null move would throw.
    /// </summary>
    internal void Borner()
    {
        Direct ??= DirectDeDepart();
        Crochet ??= CrochetDeDepart();
        CoupDEpaule ??= CoupDEpauleDeDepart();
        Montant ??= MontantDeDepart();
        CoupDePied ??= CoupDePiedDeDepart();
        Fauche ??= FaucheDeDepart();

        Direct.Borner();
        Crochet.Borner();
        CoupDEpaule.Borner();
        Montant.Borner();
        CoupDePied.Borner();
        Fauche.Borner();
    }
}
