using Intersect.Client.Framework.Graphics;
using Intersect.Client.Maps;

using Color = Intersect.Color;

namespace Intersect.Client.Entities;

/// <summary>
/// Ce que la récolte garde d'une image à l'autre, ses couleurs et ses petits dessins au pixel.
/// </summary>
public static partial class Recolte
{
    // ------------------------------------------------------------------------------------- ce qui vit

    private static readonly Dictionary<Guid, Etat> Etats = [];
    private static readonly List<Attente> EnAttente = [];
    private static readonly Dictionary<Guid, Elan> Elans = [];
    private static readonly Dictionary<Guid, PoseDeFrappe> PosesDeFrappe = [];
    private static readonly Dictionary<Guid, Bouillon> Bouillons = [];

    private static readonly List<Eclat> Eclats = [];
    private static readonly List<Onde> Ondes = [];
    private static readonly List<Gerbe> Gerbes = [];
    private static readonly List<RondDEau> RondsDEau = [];
    private static readonly List<GoutteDEau> GouttesDEau = [];
    private static readonly List<TraceDeGoutte> Traces = [];

    private static readonly List<EclatDePierre> EclatsDePierre = [];
    private static readonly List<GrainDePierre> GrainsDePierre = [];
    private static readonly List<PoussiereDeRoche> PoussieresDeRoche = [];
    private static readonly List<ButinDeRoche> ButinsDeRoche = [];
    private static readonly List<ChocDeFrappe> ChocsDeFrappe = [];

    private static readonly Dictionary<(IGameTexture Texture, int X, int Y, int Largeur, int Hauteur), Masque> Masques = [];
    private static readonly Dictionary<(string, int, int, int, int), Silhouette> Silhouettes = [];
    private static readonly Dictionary<(IGameTexture, int, int, int, int), ModeleArbre?> ArbresRecolte = [];

    /// <summary>Le remous d'un coin de pêche et les poissons qui y tournent.</summary>
    private sealed class Bouillon
    {
        public float Force;
        public readonly PoissonQuiTourne[] Poissons = new PoissonQuiTourne[3];
        public long ProchaineBulle;
    }

    /// <summary>Un poisson qui tourne sous le remous, sur son anneau.</summary>
    private sealed class PoissonQuiTourne
    {
        public float Angle;
        public float Rayon;
        public float Vitesse;
        public float Phase;
        public float X;
        public float Y;
        public float Cap;
        public bool Place;
    }

    /// <summary>Le centre d'un groupe de pixels.</summary>
    private static (float X, float Y) Barycentre(List<(int X, int Y)> pixels)
    {
        if (pixels.Count == 0)
        {
            return (0f, 0f);
        }

        return ((float)pixels.Average(p => p.X), (float)pixels.Average(p => p.Y));
    }

    // ------------------------------------------------------------------------------------- les temps

    /// <summary>Les instants des quatre morsures d'une salve, depuis son début.</summary>
    private static readonly long[] InstantsDeMorsure = [0, 220, 470, 700];

    /// <summary>Les instants où la prise se débat au bout du fil, depuis le début de la prise.</summary>
    private static readonly long[] PriseDebats = [680, 860, 1080, 1290];

    /// <summary>Le tramage ordonné 4 × 4, seuils de 0 à 15.</summary>
    private static readonly int[] Bayer = [0, 8, 2, 10, 12, 4, 14, 6, 3, 11, 1, 9, 15, 7, 13, 5];

    // ------------------------------------------------------------------------------------- les sons

    private static readonly string[] SonsBois = ["recolte_bois_1.wav", "recolte_bois_2.wav", "recolte_bois_3.wav"];
    private static readonly string[] SonsBoisFin = ["recolte_bois_fin_1.wav", "recolte_bois_fin_2.wav"];
    private static readonly string[] SonsRoche =
        ["recolte_roche_1.wav", "recolte_roche_2.wav", "recolte_roche_3.wav", "recolte_roche_4.wav", "recolte_roche_5.wav"];
    private static readonly string[] SonsEau = ["recolte_eau_1.wav", "recolte_eau_2.wav", "recolte_eau_3.wav"];

    // ------------------------------------------------------------------------------------- les gerbes

    // La hauteur de chaque langue d'eau, de gauche à droite.
    private static readonly float[] GerbeTouche = [4f, 7f, 9f, 7f, 4f];
    private static readonly float[] GerbePlouf = [3f, 5f, 3f];
    private static readonly float[] GerbeColonne = [5f, 9f, 14f, 9f, 5f];
    private static readonly float[] GerbeDuBouillon = [2f, 3f, 2f];

    // ------------------------------------------------------------------------------------- les couleurs

    private static readonly Color EauClaire = Hex(0x9FD8F0);
    private static readonly Color GoutteClaire = Hex(0xC8ECFA);
    private static readonly Color OmbreDeGoutte = Hex(0x1C2A33);
    private static readonly Color CouleurTacheHumide = Hex(0x3A3026);
    private static readonly Color CouleurRond = Hex(0xDDF4FF);
    private static readonly Color CouleurPoussiere = Hex(0xB8A88C);
    private static readonly Color CouleurDuBouillon = Hex(0x8FD3EE);
    private static readonly Color CouleurOmbreDePoisson = Hex(0x0E2A3A);
    private static readonly Color AnneauDuPrecis = Hex(0xFFD54A);
    private static readonly Color[] CouleursGouttes = [Hex(0xDDF4FF), Hex(0x9FD8F0)];
    private static readonly Color[] CouleursFeuilles = [Hex(0x5E9E3A), Hex(0x7DBB45), Hex(0x9CCB5A), Hex(0x4A7F2C)];

    private static readonly Color OmbreEclat = Hex(0x20180F);

    // Le bois, de 1 à 7 : le bord, l'écorce claire puis sombre, son ombre, puis le bois du plus sombre au plus clair.
    private static readonly Color[] PaletteBois =
        [Hex(0x3B2614), Hex(0x7A5532), Hex(0x5E3F22), Hex(0x4A311B), Hex(0xC99A5E), Hex(0xDDB377), Hex(0xF0D29A)];

    // Le poisson, de 1 à 8 : le contour, la queue, son milieu, le dos au ventre, l'œil.
    private static readonly Color[] PalettePoisson =
    [
        Hex(0x1E2C3A), Hex(0x5A86A8), Hex(0x86B3D1), Hex(0x4F7FA6), Hex(0x79A9CB), Hex(0xA9CDE2), Hex(0xE2EEF4),
        Hex(0x101010),
    ];

    private static readonly Color BarreContour = Hex(0x101418);
    private static readonly Color BarreFond = Hex(0x2A3138);
    private static readonly Color BarreGain = Hex(0xB7E48A);
    private static readonly Color BarrePleine = Hex(0x6CC24A);
    private static readonly Color BarreReflet = Hex(0xA8E68A);
    private static readonly Color BarreBord = Hex(0xE8FFD8);

    private static readonly Color LigneEnLAir = Hex(0xE8E8E0);
    private static readonly Color LigneSurLEau = Hex(0xF4FAFF);

    private static readonly Color BambouPoignee = Hex(0x4A2E1A);
    private static readonly Color BambouPoigneeSombre = Hex(0x6B4428);
    private static readonly Color BambouFut = Hex(0xC8A45E);
    private static readonly Color BambouNoeud = Hex(0x8E6E34);
    private static readonly Color BambouScion = Hex(0xE0C98E);
    private static readonly Color BambouFlanc = Hex(0xE9D39A);
    private static readonly Color BambouOmbre = Hex(0x6E5428);

    private static readonly Color FlotteurAntenne = Hex(0xF2F2F2);
    private static readonly Color FlotteurContour = Hex(0x2A1010);
    private static readonly Color FlotteurReflet = Hex(0xFF9C8C);
    private static readonly Color FlotteurRouge = Hex(0xD8302A);
    private static readonly Color FlotteurVentre = Hex(0xF4F0E6);
    private static readonly Color EcumeDuFlotteur = Hex(0xE8F6FF);
    private static readonly Color OmbreDeLaPrise = Hex(0x102030);

    private static readonly Color TonDePoussiere = Hex(0xC9B99C);
    private static readonly Color LumiereDeFaille = Hex(0xFFE3A0);
    private static readonly Color OmbreDeDebris = Hex(0x1A1612);
    private static readonly Color ContourDeButin = Hex(0x1B1814);
    private static readonly Color ChocBlanc = Hex(0xFFFFFF);
    private static readonly Color ChocChaud = Hex(0xFFC870);

    // ------------------------------------------------------------------------------------- les dessins

    private static readonly byte[][][,] ImagesBois = FabriquerCopeaux();

    // Le poisson au repos, la queue relevée, la queue baissée.
    private static readonly byte[][,] ImagesPoisson = [FabriquerPoisson(0), FabriquerPoisson(-1), FabriquerPoisson(1)];

    /// <summary>
    /// Le bouchon, la pointe en haut : l'antenne, le rouge hors de l'eau, le ventre blanc dessous. La rangée 4
    /// est la ligne de flottaison.
    /// </summary>
    private static readonly string[] LignesDuFlotteur =
    [
        "..a..",
        "..a..",
        ".kRk.",
        "krrrk",
        "kwwwk",
        ".kwk.",
        "..k..",
        "..k..",
    ];

    // L'ombre d'un poisson tourné vers la droite : au repos, la queue levée, la queue baissée.
    private static readonly string[][] OmbresDePoisson =
    [
        [
            ".....xxxxx...",
            "x..xxxxxxxxx.",
            "xxxxxxxxxxxxx",
            "x..xxxxxxxxx.",
            ".....xxxxx...",
        ],
        [
            "xx...xxxxx...",
            ".xxxxxxxxxxx.",
            "..xxxxxxxxxxx",
            "...xxxxxxxxx.",
            ".....xxxxx...",
        ],
        [
            ".....xxxxx...",
            "...xxxxxxxxx.",
            "..xxxxxxxxxxx",
            ".xxxxxxxxxxx.",
            "xx...xxxxx...",
        ],
    ];

    // Les butins des roches, lettres de PaletteDeButin.
    private static readonly string[] LignesPierre =
    [
        "..kkk..",
        ".kLLBk.",
        "kLLBBMk",
        "kLBBMDk",
        "kBBMMDk",
        ".kMDDk.",
        "..kkk..",
    ];

    private static readonly string[] LignesCuivre =
    [
        "..kkk..",
        ".kLOBk.",
        "kLoBBMk",
        "kBBOoDk",
        "kOBMMDk",
        ".kMDok.",
        "..kkk..",
    ];

    private static readonly string[] LignesCristal =
    [
        "...k...",
        "..kWk..",
        ".kWLBk.",
        ".kLBMk.",
        ".kBMDk.",
        "..kDk..",
        "...k...",
    ];

    /// <summary>Le petit rond d'une goutte tombée dans l'eau, en quatre temps de 50 ms.</summary>
    private static readonly (int X, int Y)[][] MicroRond =
    [
        [(0, 0)],
        [(-1, 0), (1, 0)],
        [(-2, 0), (2, 0), (-1, -1), (1, -1), (-1, 1), (1, 1)],
        [(-3, 0), (3, 0), (-2, -1), (-1, -1), (0, -1), (1, -1), (2, -1), (-2, 1), (-1, 1), (0, 1), (1, 1), (2, 1)],
    ];
}
