using Intersect.Client.Framework.Graphics;
using Intersect.Config;
using Intersect.Framework.Core.GameObjects.Casse;
using Intersect.Network.Packets.Server;

namespace Intersect.Client.Maps;

/// <summary>
/// Ce que la casse retient d'une image à l'autre : l'état de chaque partition touchée que le serveur a
/// signalé, les versions qui invalident les rendus, les effets en cours et les caches de pixels.
/// </summary>
public static partial class Casse
{
    /// <summary>L'état connu d'une partition d'objet : depuis quand, ses points, sa coupe et ses impacts.</summary>
    internal sealed class EtatPartie
    {
        public CasseEtat Etat;

        /// <summary>Le début de l'état en cours, en millisecondes : le repère de son effet.</summary>
        public long Depuis;

        public int Points;

        public int Max;

        /// <summary>Vrai quand la partition a été tranchée ; <see cref="Couche"/> dit le sens de la coupe.</summary>
        public bool Tranche;

        public sbyte Couche;

        /// <summary>Les impacts des coups directs, douze au plus.</summary>
        public readonly List<(float X, float Y, int Graine, CasseCoup Coup)> Coups = [];
    }

    /// <summary>Une gerbe au coup : feuilles, poudre ou éclats de la couleur donnée.</summary>
    private readonly record struct Gerbe(GenreDeGerbe Genre, float X, float Y, double T, int Graine, int R, int G, int B);

    /// <summary>L'éclair blanc d'un choc, qui grandit et s'éteint.</summary>
    private readonly record struct EclairDeChoc(float X, float Y, double T, float Rayon);

    private readonly partial record struct EclatsDeMur
    {
        /// <summary>Des éclats d'un mur qui sautent de (x, y) et retombent sur la ligne du sol.</summary>
        public EclatsDeMur(float x, float y, float sol, int r, int g, int b, int graine, int n, double t, float largeur, Guid carte, int objet)
        {
            (X, Y, Sol, R, G, B, Graine) = (x, y, sol, r, g, b, graine);
            (N, T, Largeur, Carte, Objet) = (n, t, largeur, carte, objet);
        }

        public float X { get; init; }

        public float Y { get; init; }

        public float Sol { get; init; }

        public int R { get; init; }

        public int G { get; init; }

        public int B { get; init; }

        public int Graine { get; init; }
    }

    /// <summary>Un grain qui vole (genre 0 : retombe sur son sol ; 4 : une note de musique qui monte).</summary>
    private sealed class Particule
    {
        public int Genre;

        public float X, Y, Vx, Vy, Sol, Taille;

        public long Ne;

        public int Vie;

        public Color Couleur = Color.White;
    }

    /// <summary>Un morceau de rocher : ses pixels, leur cadre et le décalage où il se pose.</summary>
    private sealed class BlocDeRocher
    {
        public readonly List<int> Pixels = [];

        public int X0 = int.MaxValue, Y0 = int.MaxValue, X1 = -1, Y1 = -1;

        public int Dx, Dy;
    }

    /// <summary>Un morceau de cime qui vole, tourne, rebondit ou brûle, puis se pose.</summary>
    private sealed class MorceauDeCime
    {
        public IGameTexture Vert = null!;

        public IGameTexture? Brule;

        public int L, H;

        public float ReposX, ReposY, ReculX, ReculY;

        public float X, Y, Z, Vx, Vy, Vz, Angle, Tour;

        public long Depart, FinA, FiniA, PoseA;

        /// <summary>Emporté par le ki : il brûle en vol ; <see cref="Retombe"/> est celui qui retombe.</summary>
        public bool Ki, Retombe, Defait, Rebondi;

        public Guid Carte;

        public int Objet, Partie, Graine;
    }

    /// <summary>La cime d'un arbre tranché qui bascule d'un bloc autour de son pivot, avant de se défaire.</summary>
    private sealed class ArbreQuiBascule
    {
        public IGameTexture? Bloc;

        public int L, H, Sens;

        public float X0, Y0, PivotX, PivotY, Sol;

        public long Depart;

        public Guid Carte;

        public int Objet, Partie, Graine;

        /// <summary>Les morceaux de la cime, relâchés à leur place tournée quand la bascule finit.</summary>
        public readonly List<(IGameTexture Texture, int L, int H, float X, float Y)> Cellules = [];
    }

    /// <summary>Un tas de feuilles calcinées posé au sol, relatif à sa carte.</summary>
    private sealed class TasDeFeuilles
    {
        public Guid Carte;

        public float X, Y;

        public long Ne;

        public int Objet, Partie;
    }

    /// <summary>Aucune partition touchée.</summary>
    internal static readonly List<(int Partie, EtatPartie Etat)> AucunePartie = [];

    private static readonly object Verrou = new();

    private static readonly Random Hasard = new();

    private static string _genereServeur = string.Empty;

    private static long _dessusRefaitA = -1;

    /// <summary>Les états de chaque carte, par (objet, partition) ; seules les partitions non intactes y sont.</summary>
    private static readonly Dictionary<Guid, Dictionary<(int Objet, int Partie), EtatPartie>> Etats = [];

    private static readonly Dictionary<Guid, int> Versions = [];

    private static readonly Dictionary<(Guid Carte, int Objet), int> VersionsObjets = [];

    /// <summary>Les partitions touchées de chaque carte, regroupées par objet, pour une version de la carte.</summary>
    private static readonly Dictionary<Guid, (int Version, Dictionary<int, List<(int Partie, EtatPartie Etat)>> Touches)> Touches = [];

    private static readonly Dictionary<Guid, long> DernieresVues = [];

    /// <summary>Les résultats de coups qui attendent leur heure.</summary>
    private static readonly List<(long Quand, CasseCoupPacket Paquet)> Differes = [];

    private static readonly Dictionary<Guid, List<SillonVu>> SillonsVus = [];

    private static readonly Dictionary<(Guid Carte, int Objet), Rendu> Rendus = [];

    private static readonly Dictionary<(Guid Carte, int Objet), bool> Ronds = [];

    private static readonly Dictionary<(Guid Carte, int Objet), Foret?> Forets = [];

    private static readonly Dictionary<Guid, (int Version, long Tranche, List<Zone> Zones, bool Completes)> ZonesGardees = [];

    private static readonly Dictionary<Guid, (long Image, int Version, int Voisins)> VoisinagesVus = [];

    private static readonly Dictionary<Guid, (long Image, int Signature)> SignaturesDesTombes = [];

    private static readonly Dictionary<(Guid Carte, int Objet), (float Ouest, float Est, float Nord, float Sud)> Contours = [];

    private static readonly Dictionary<(string Planche, int X, int Y), byte[]> Tuiles = [];

    private static readonly Dictionary<string, PlancheLue> PlanchesLues = [];

    private static readonly Dictionary<string, Braises?> BraisesDes = [];

    private static readonly Dictionary<string, byte[]> ArbresDesMotifs = [];

    private static readonly Dictionary<(Guid Carte, int Objet, int Partie), Barre> Barres = [];

    /// <summary>
    /// Les motifs de forêt connus. Aucun fichier ne les décrit encore : sans motif, un arbre de forêt
    /// se casse comme un arbre seul.
    /// </summary>
    private static readonly MotifDeForet[] Motifs = [];

    private static readonly List<Gerbe> Gerbes = [];

    private static readonly List<EclairDeChoc> EclairsDesChocs = [];

    private static readonly List<EclatsDeMur> EclatsDesMurs = [];

    private static readonly List<Particule> Particules = [];

    private static readonly List<Morceau> Morceaux = [];

    private static readonly List<MorceauDeCime> Cimes = [];

    private static readonly List<ArbreQuiBascule> Bascules = [];

    private static readonly List<TasDeFeuilles> TasPoses = [];

    private static readonly List<DecorRange> sDebout = [];

    private static readonly List<FlammeAuMonde> FlammesDesCoups = [];

    private static readonly List<FlammeAuMonde> FlammesVues = [];

    private static readonly List<Fumee> FumeesDesCoups = [];

    private static readonly List<Fumee> FumeesVues = [];

    private static readonly List<Etincelles> EtincellesDesCoups = [];

    private static readonly List<Etincelles> EtincellesVues = [];

    private static readonly List<(float X, float Y, double Depuis, float Rayon)> FlashsVus = [];

    private static readonly List<Poussiere> PoussieresVues = [];

    /// <summary>Les germes qui partagent une cime en morceaux, dans le cadre de l'arbre (au-dessus de la coupe du tronc).</summary>
    private static readonly (int, int)[] GermesDeCime =
    [
        (30, 20), (48, 12), (66, 20), (20, 40), (48, 34), (76, 40), (32, 56), (62, 56),
    ];

    /// <summary>
    /// Les couches d'une flamme, de la plus froide à la plus chaude : l'échelle de la hauteur et de la
    /// largeur, la teinte, puis l'alpha au pied et à la pointe.
    /// </summary>
    private static readonly (float, float, float, float, float, float, float)[] CouchesDuFeu =
    [
        (1.00f, 1.00f, 196, 36, 8, 210, 40),
        (0.82f, 0.70f, 250, 112, 18, 230, 60),
        (0.62f, 0.46f, 255, 190, 52, 240, 80),
        (0.40f, 0.24f, 255, 244, 176, 255, 110),
    ];

    /// <summary>La lumière que jette une flamme.</summary>
    private static readonly Color CouleurDuFeu = new(255, 255, 156, 64);

    private static readonly (byte R, byte G, byte B)[] RampeCharbon = [(16, 14, 12), (30, 26, 22), (46, 40, 34), (66, 58, 50), (90, 80, 70)];

    private static readonly (byte R, byte G, byte B)[] RampeCendre = [(64, 62, 60), (96, 92, 88), (132, 128, 122), (168, 164, 158), (200, 196, 190)];

    private static readonly (byte R, byte G, byte B)[] RampeTerre = [(66, 48, 32), (88, 64, 42), (112, 84, 56), (136, 106, 74), (158, 126, 90)];

    private static readonly (byte R, byte G, byte B)[] RampePaille = [(140, 116, 62), (172, 146, 80), (200, 174, 104), (224, 202, 132), (240, 222, 160)];

    private static readonly (byte R, byte G, byte B)[] RampeAutomne = [(112, 52, 18), (156, 80, 26), (196, 116, 36), (222, 156, 52), (236, 190, 84)];

    private static readonly (byte R, byte G, byte B)[] RampeSec = [(100, 92, 46), (128, 116, 58), (156, 140, 72), (182, 164, 90), (204, 186, 112)];

    /// <summary>Les partitions touchées de l'objet, toutes vues dans l'état donné.</summary>
    private static List<(int Partie, EtatPartie Etat)> Colonnes(List<(int Partie, EtatPartie Etat)> parties, CasseEtat etat) =>
        parties.Select(p => (p.Partie, new EtatPartie
        {
            Etat = etat,
            Depuis = p.Etat.Depuis,
            Points = p.Etat.Points,
            Max = p.Etat.Max,
            Tranche = p.Etat.Tranche,
            Couche = p.Etat.Couche,
        })).ToList();

    /// <summary>Le rang d'une couche dans l'ordre de dessin.</summary>
    private static int RangDe(string couche, List<string> ordre) => ordre.IndexOf(couche);

    /// <summary>La pièce du motif qui contient la tuile (planche, colonne, rangée), nulle sinon.</summary>
    private static PieceDeForet? PieceDe(MotifDeForet motif, (string Planche, int X, int Y) tuile)
    {
        if (!string.Equals(Path.GetFileName(tuile.Planche), Path.GetFileName(motif.Planche), StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return motif.Pieces.FirstOrDefault(p => tuile.X >= p.TX && tuile.X < p.TX + p.L && tuile.Y >= p.TY && tuile.Y < p.TY + p.H);
    }

    /// <summary>La pièce du motif qui ne porte qu'un arbre.</summary>
    private static PieceDeForet? PieceSeule(MotifDeForet motif) => motif.Pieces.FirstOrDefault(p => p.Arbres.Length == 1);
}
