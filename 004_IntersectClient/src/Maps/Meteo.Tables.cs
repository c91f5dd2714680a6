/*
 * Holds the shared static state of the Meteo weather layer: caches of analyses and texture pixels,
 * the catalogue of weather kinds with case-insensitive keys, tables per climate and per zone,
 * fixed-size particle pools, sound loop slots and sprite-sheet coordinates placed by hand. Four
 * methods run code here, and everything else is read and written elsewhere in the class. Coller
 * paints rectangles cut from RGBA byte arrays into the px buffer of its ref argument. Eau, Jour
 * and EstVitre each test one pixel of that same buffer by its channel values, and EstVitre narrows
 * Eau.
 */
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Entities;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Intersect.Client.Maps;
public static partial class Meteo
{
    /// <summary>
    /// A Dictionary keeps at most one analysis per Guid, so storing again under the same Guid
    /// through the indexer replaces the earlier one.
    /// </summary>
    private static readonly Dictionary<Guid, Analyse> Analyses = new ();
    private static readonly HashSet<Guid> AnalysesEnCours = new ();
    /// <summary>
    /// A ConcurrentQueue rather than a List, so analyses can be enqueued and dequeued from
    /// different threads without an explicit lock. AFinaliser below is a plain List and has no such
    /// guarantee.
    /// </summary>
    private static readonly ConcurrentQueue<Analyse> AnalysesPretes = new ();
    /// <summary>
    /// Same (Pixels, L, H) shape that Coller takes as a source. Read as Coller reads its sources,
    /// at 4 bytes per pixel, a 256×128 entry needs 256·128·4 = 131072 bytes.
    /// </summary>
    private static readonly Dictionary<IGameTexture, (byte[] Pixels, int L, int H, long Depuis)> PixelsPlanches = new ();
    /// <summary>
    /// readonly fixes only the List reference, so its contents can still be cleared and refilled.
    /// </summary>
    private static readonly List<MapInstance> _visibles = new ();
    private static readonly HashSet<Guid> DejaDit = new ();
    private static readonly List<Analyse> AFinaliser = new ();
    private static double _tDeLaDerniereTexture = -1d;
    private static double _tDuDernierLancement = -1d;
    // Cartes qui appartiennent au royaume, à travers les portails (y compris les donjons).
    private static readonly HashSet<Guid> CartesDuRoyaume = new ();
    // Terrains des cartes autour du monde du jeu, prêts à les montrer de l'autre côté d'un portail.
    private static readonly Dictionary<Guid, CarteAuDela> CartesAuDela = new ();
    // Miroirs horizontaux des textures (planches et images cuites), un seul par texture.
    private static readonly Dictionary <ulong, (Intersect.Client.Framework.Graphics.IGameTexture Original, Intersect.Client.Framework.Graphics.IGameTexture Miroir)> SerpentsCuits = new ();
    private static readonly List<CarteAuDela> _voisinesAuDela = new ();
    /// <summary>
    /// Sixteen values of the form (2k+1)/32, using each odd numerator from 1 to 31 exactly once, so
    /// they are spread evenly over (0, 1) with none at either end.
    /// </summary>
    private static readonly float[] TrameAuDela = { 0.03125f, 0.53125f, 0.15625f, 0.65625f, 0.78125f, 0.28125f, 0.90625f, 0.40625f, 0.21875f, 0.71875f, 0.09375f, 0.59375f, 0.96875f, 0.46875f, 0.84375f, 0.34375f };
    /// <summary>
    /// Nine RGB triples in which the fifth and sixth are identical. PaletteLointaine below has
    /// seven.
    /// </summary>
    private static readonly (byte, byte, byte)[] PaletteProche = { (216, 120, 0), (240, 152, 0), (248, 176, 0), (248, 208, 0), (248, 208, 64), (248, 232, 64), (248, 232, 64), (248, 248, 112), (248, 248, 160) };
    private static readonly (byte, byte, byte)[] PaletteLointaine = { (104, 0, 0), (120, 0, 0), (144, 16, 0), (168, 48, 0), (192, 80, 0), (216, 112, 0), (232, 136, 0) };
    /// <summary>
    /// A grid of 18 rows, each exactly 14 characters long, drawn with only '.', 'b' and 'w'. Any
    /// code that reads it by row and column relies on every row keeping that same length.
    /// </summary>
    private static readonly string[] DessinDeLAme = {
        "....bbbbb.....",
        "..bbwwwwwbb...",
        ".bwwwwwwwwwb..",
        ".bwwwwwwwwwb..",
        "bwwwwwwwwwwwb.",
        "bwwwwwwwwwwwb.",
        "bwwwwwwwwwwwb.",
        ".bwwwwwwwwwb..",
        ".bwwwwwwwwwb..",
        "..bbwwwwwwb...",
        "....bbwwwwb...",
        "......bwwwb...",
        ".......bwwb...",
        "........bwwb..",
        ".........bwb..",
        "..........bwb.",
        "...........bb.",
        "............b.",
    };
    private static readonly Dictionary<Guid, ChutesDeCarte> ChutesParCarte = new ();
    /// <summary>
    /// Each queued item carries two analyses and a count. As a ConcurrentQueue it can be filled and
    /// drained from different threads without a lock.
    /// </summary>
    private static readonly ConcurrentQueue<(Analyse AvecPluie, Analyse SansPluie, int NbLampadaires)> OmbresRefaites = new ();
    /// <summary>
    /// Built once from the array and keyed by Cle with OrdinalIgnoreCase, so a lookup of "Pluie" or
    /// "PLUIE" finds the "pluie" entry. ToDictionary throws on a key repeated in any letter case,
    /// which would fail the static initialisation of the whole class. Each entry passes eleven
    /// numbers to R, and "calme" passes all zeros.
    /// </summary>
    private static readonly Dictionary<string, Temps> TousLesTemps = new Temps[]
    {
        new ("soleil","Grand soleil",             R(0.20f,0f,0f,0f,0f,0f,0.15f,0.12f,0f,0f,0f)),
        new ("nuageux","Nuageux",                  R(0.60f,0f,0f,0f,0f,0f,0.35f,0f,0f,0f,0f)),
        new ("venteux","Grand vent",              R(0.40f,0f,0f,0f,0f,0f,0.85f,0f,0f,0f,0f)),
        new ("ventfroid","Vent glacial",            R(0.45f,0f,0f,0f,0f,0f,0.90f,0f,0f,0f,1f)),
        new ("pluie","Pluie",                     R(0.92f,0.65f,0f,0f,0f,0f,0.35f,0f,0f,0f,0f)),
        new ("orage","Orage",                     R(1f,1f,1f,0f,0f,0f,0.95f,0f,0f,0f,0f)),
        new ("brumemer","Brume de mer",            R(0.40f,0f,0f,0.90f,1f,0f,0.06f,0f,0f,0f,0f)),
        new ("canicule","Canicule",                R(0f,0f,0f,0f,0f,0f,0.10f,1f,0f,0f,0f)),
        new ("ventsable","Vent de sable",           R(0.10f,0f,0f,0f,0f,0.40f,0.60f,0f,0f,0f,0f)),
        new ("tempete","Tempête de sable",         R(0.25f,0f,0f,0f,0f,1f,1f,0f,0f,0f,0f)),
        new ("averse","Averse",                    R(0.80f,0.50f,0f,0f,0f,0f,0.30f,0f,0f,0f,0f)),
        new ("eclaircie","Éclaircie",              R(0.28f,0f,0f,0f,0f,0f,0.15f,0f,1f,0f,0f)),
        new ("couvert","Couvert",                  R(0.66f,0f,0f,0f,0f,0f,0.33f,0f,0f,0f,0f)),
        new ("pluiefine","Pluie fine",             R(0.85f,0.38f,0f,0f,0f,0f,0.18f,0f,0f,0f,0f)),
        new ("brouillard","Brouillard",            R(0.50f,0f,0f,1f,0f,0f,0.05f,0f,0f,0f,0f)),
        new ("froid","Ciel froid",                 R(0.18f,0f,0f,0f,0f,0f,0.20f,0f,0f,0f,1f)),
        new ("nuageuxfroid","Nuageux et froid",    R(0.65f,0f,0f,0f,0f,0f,0.30f,0f,0f,0f,1f)),
        new ("neige","Neige",                      R(0.85f,0f,0f,0f,0f,0f,0.22f,0f,0f,0.70f,1f)),
        new ("blizzard","Tempête de neige",        R(1f,0f,0f,0.5f,0f,0f,1f,0f,0f,1f,1f)),
        new ("givre","Brouillard givrant",         R(0.50f,0f,0f,0.90f,0f,0f,0.05f,0f,0f,0f,1f)),
        new ("calme","Aucune",                     R(0f,0f,0f,0f,0f,0f,0f,0f,0f,0f,0f))
    }.ToDictionary(t => t.Cle, t => t, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Six weights that add up to 30+22+11+18+8+11 = 100, the same count as the entries in each
    /// ParClimat list.
    /// </summary>
    private static readonly int[] PoidsCiel = { 30, 22, 11, 18, 8, 11 };
    /// <summary>
    /// Every climate lists exactly six keys, all present in TousLesTemps. Desert repeats
    /// "ventsable" and "soleil", and Interieur is "calme" six times, so a pick by position can land
    /// on the same key from several slots.
    /// </summary>
    private static readonly Dictionary<Climat, string[]> ParClimat = new () {
        [Climat.Dehors] = new[] { "soleil","nuageux","venteux","pluie","orage","brouillard" },
        [Climat.Desert] = new[] { "canicule","soleil","ventsable","ventsable","tempete","soleil" },
        [Climat.Interieur] = new[] { "calme","calme","calme","calme","calme","calme" },
    };
    /// <summary>
    /// One entry per GenreZone; the number and flags are per zone, and only Ile has the sea.
    /// </summary>
    private static readonly Dictionary<GenreZone, Zone> Zones = new ()
    {
        [GenreZone.Tempere] = new (GenreZone.Tempere, 14,true,true,false),
        [GenreZone.Ile] = new (GenreZone.Ile, 14,true,true,true),
        [GenreZone.Desert] = new (GenreZone.Desert, 0,false,true,false),
        [GenreZone.Foret] = new (GenreZone.Foret, 24,true,true,false),
        [GenreZone.Montagne] = new (GenreZone.Montagne, 4,false,true,false),
        [GenreZone.Interieur] = new (GenreZone.Interieur, 8,true,true,false),
    };
    private static bool _actif = true;
    private static float _minutesParMeteo = 8f;
    private static float _secondesTransition = 75f;
    private static readonly Dictionary<Guid, GenreZone> ZonesCartes = new ();
    private static readonly Dictionary<Guid, List<Vitre>> VitresCartes = new ();
    /// <summary>
    /// Starts as Interieur, which has an entry in Zones, so Zones[_zone] finds an entry before any
    /// other zone is set.
    /// </summary>
    private static GenreZone _zone = GenreZone.Interieur;
    private static string _nomTemps = "";
    private static string _nomSuivant = "";
    private static readonly Dictionary<Guid, string> PaysDesCartes = new ();
    /// <summary>
    /// Compares its string keys with OrdinalIgnoreCase, like TousLesTemps, so keys that differ only
    /// in letter case share one entry.
    /// </summary>
    private static readonly Dictionary<string, GenreZone> GenreDesPays = new (StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Starts as "calme", a key present in TousLesTemps, so indexing that table with it works from
    /// the start.
    /// </summary>
    private static string _cleTemps = "calme";
    private static readonly DateTime OrigineDuJeu = new (2000, 1, 1);
    // La teinte dont on passe à chaque dessin de la texture d'une carte — un seul objet pour
    // tout le monde, pour ne pas en recréer un par tuile chaque seconde
    private static readonly Color Teinte = new Color(255, 255, 255, 255);
    private static readonly FloatRect UnPixel = new FloatRect(0, 0, 1, 1);
    private static readonly List<(MapInstance Carte, Analyse A)> _analysesVisibles = new ();
    // Anneaux autour d'un point dans l'ordre de la distance
    private static readonly (sbyte Dx, sbyte Dy)[][] Couronne =
    {
        new[] {((sbyte)0,(sbyte)0)},
        new[] {((sbyte)-1,(sbyte)-1),((sbyte)1,(sbyte)-1),((sbyte)0,(sbyte)0)},
        new[] {((sbyte)-2,(sbyte)-1),((sbyte)2,(sbyte)-2),((sbyte)-1,(sbyte)-2),((sbyte)1,(sbyte)0)},
        new[] {((sbyte)-3,(sbyte)-2),((sbyte)3,(sbyte)-3),((sbyte)0,(sbyte)-3)},
    };
    // Forme d'une feuille d'arbre posée sur le sol
    private static readonly (sbyte Dx, sbyte Dy)[][] PosesFeuille =
    {
        new[] {((sbyte)0,(sbyte)0),((sbyte)1,(sbyte)0),((sbyte)1,(sbyte)1)},
        new[] {((sbyte)0,(sbyte)1),((sbyte)1,(sbyte)0),((sbyte)1,(sbyte)1)},
        new[] {((sbyte)0,(sbyte)0),((sbyte)1,(sbyte)1),((sbyte)2,(sbyte)1)},
    };
    // Les anneaux qui forment les cercles dans l'eau
    private static readonly OndeEau[] OndesEau = new OndeEau[200];
    // Les gerbes — les rangées de gouttelettes qui montent et retombent quand il pleut sur l'eau
    private static readonly GerbeEau[] GerbesEau = new GerbeEau[40];
    // Les gouttelettes qui volent un peu et retombent sur l'eau
    private static readonly GoutteEau[] GouttesEau = new GoutteEau[500];
    private static readonly Dictionary<Guid, Banc> Bancs = new ();
    /// <summary>
    /// Five (Depart, Dure) pairs. Depart runs from -7 to 8, and the largest Dure, 1, sits at Depart
    /// 0, falling off to 0.45 and 0.40 at the two ends.
    /// </summary>
    private static readonly (float Depart, float Dure)[] LanguesDeGerbe = { (-7f, 0.45f), (-3f, 0.80f), (0f, 1f), (4f, 0.75f), (8f, 0.40f) };
    // La silhouette de la grosseur le long de la montée
    private static readonly float[] MonteeDeGerbe = { 0.4f, 0.85f, 1f, 0.9f, 0.6f, 0.35f, 0.15f };
    // Les couches dans l'ordre où elles se dessinent (la plus lumineuse se superpose aux deux
    // autres dessous) — couleur, puis les réglages de chacune
    private static readonly (int, int, int, float, int, int)[] CouchesDeGerbe = { (120, 190, 240, 0.9f, 3, 1), (215, 240, 255, 0.95f, 2, -2), (255, 255, 255, 1f, 1, -5) };
    /// <summary>
    /// ReferenceEqualityComparer keys entries by object identity, so two distinct keys that are
    /// equal through Equals still get separate entries. Any override of Equals or GetHashCode on
    /// the key type is ignored here, and the same holds for Personnages and RayonsEau.
    /// </summary>
    private static readonly Dictionary<object, DepartKi> DepartsKi = new (ReferenceEqualityComparer.Instance);
    private static readonly Dictionary<Guid, ChargeEau> ChargesEau = new ();
    private static readonly List<object> _departsOublies = new ();
    private static readonly List<Guid> _chargesFinies = new ();
    private static readonly Dictionary<Entity, Personnage> Personnages = new (ReferenceEqualityComparer.Instance);
    private static readonly List<Entity> _personnagesPartis = new ();
    private static readonly Dictionary<object, RayonEau> RayonsEau = new (ReferenceEqualityComparer.Instance);
    private static readonly List<object> _rayonsOublies = new ();
    private static readonly List<TraceEau> TracesEau = new ();
    private static readonly List<VapeurEau> VapeursEau = new ();
    /// <summary>
    /// -1 stays until a value is stored. _dehors starts at RGB (255, 228, 176) with an A of 1.
    /// </summary>
    private static long _dehorsCalculeA = -1;
    private static (int R, int G, int B, float A) _dehors = (255, 228, 176, 1f);
    // Les lampadaires de chaque carte connue
    private static readonly Dictionary<Guid, (MapInstance Instance, List<(int X, int Y)> Liste)> LampadairesParCarte = new ();
    // L'état de chacun en ce moment, allumé ou non et depuis quand
    private static readonly Dictionary<(Guid Carte, int X, int Y), (bool En, long Depuis, long Change)> EtatsDesLampadaires = new ();
    // Les couleurs du ciel du Dehors, heure par heure
    private static readonly (float H, float R, float G, float B, float Re, float Ge, float Be, (float Chaud, float Froid, float Bois))[] Cles =
    {
        (0,   70,  86, 146,   0,   0,   0,   (0f, 0.36f, 1f)),
        (4,   72,  88, 150,   0,   0,   0,   (0f, 0.34f, 1f)),
        (5,  118, 108, 160,  60,  30,  90,   (0.06f, 0.25f, 0.75f)),
        (6,  236, 164, 150, 255, 150, 120,   (0.08f, 0.06f, 0.3f)),
        (7,  255, 214, 186, 255, 190, 140,   (0.05f, 0f, 0f)),
        (8.2f,255, 244, 230,  0, 0, 0,   (0f, 0f, 0f)),
        (12, 255, 255, 255,   0,   0,   0,   (0f, 0f, 0f)),
        (16.8f,255, 247, 232,  0, 0, 0,   (0f, 0f, 0f)),
        (18, 255, 222, 176, 255, 180, 90,    (0.04f, 0f, 0f)),
        (19, 255, 170, 106, 255, 140, 60,    (0.09f, 0f, 0.15f)),
        (20.2f,192, 122, 138, 200,  90, 110,   (0.06f, 0.08f, 0.55f)),
        (21.2f,102,  96, 158,  60,  40, 110,   (0.04f, 0.22f, 0.9f)),
        (22, 70,  86, 146,   0,   0,   0,   (0f, 0.36f, 1f)),
        (24, 70,  86, 146,   0,   0,   0,   (0f, 0.36f, 1f))
    };
    private static float _teinteR = 1f;
    private static float _teinteG = 1f;
    private static float _teinteB = 1f;
    /// <summary>
    /// File names are compared with OrdinalIgnoreCase, so "Sols.PNG" matches "sols.png". There is
    /// no path handling, so a name with a folder in front, such as "x/sols.png", does not match.
    /// </summary>
    private static readonly HashSet<string> PlanchesDeTerrain = new (StringComparer.OrdinalIgnoreCase)
    { "plateaux.png", "plateaux-vides.png", "sols.png", "ombres.png", "herbes.png", "ville.png" };
    /// <summary>
    /// Arrays never grow, so each pool's length is the most slots it offers: 2200 here, 1100 for
    /// Anneaux and Eclabs, 2600 for Flocons, 48 for Lucioles.
    /// </summary>
    private static readonly Goutte[] Gouttes = new Goutte[2200];
    // Anneaux lancés par les gouttes qui touchent l'eau
    private static readonly Anneau[] Anneaux = new Anneau[1100];
    private static readonly Eclab[] Eclabs = new Eclab[1100];
    private static readonly Flocon[] Flocons = new Flocon[2600];
    private static readonly Pose[] Poses = new Pose[900];
    private static readonly Pose[] Traces = new Pose[160];
    // Les feuilles d'arbre qui tombent
    private static readonly Feuille[] Feuilles = new Feuille[90];
    private static readonly Grain[] Grains = new Grain[900];
    private static readonly Mouton[] Moutons = new Mouton[160];
    private static readonly Luciole[] Lucioles = new Luciole[48];
    /// <summary>
    /// Unlike most fields here it is not readonly, so the Random instance itself can be replaced.
    /// </summary>
    private static Random Hasard = new ();
    /// <summary>
    /// long.MinValue is the smallest value a long can hold, so any other long compares as greater
    /// than it.
    /// </summary>
    private static long _creneauEclair = long.MinValue;
    private static readonly (int R, int G, int B)[][] CouleursFeuilles =
    {
        new[] { (62,128,58), (96,158,70), (140,170,80) },
        new[] { (70,140,50), (118,168,58), (160,128,52) },
    };
    /// <summary>
    /// Five loop names. Boucles, Niveaux and Silences have the same length, so one index can
    /// address all four arrays alike; for example, index 2 pairs with "meteo_mer".
    /// </summary>
    private static readonly string[] NomsBoucles = { "meteo_pluie","meteo_vent","meteo_mer","meteo_sable","meteo_grillons" };
    private static readonly Boucle[] Boucles = new Boucle[5];
    private static readonly float[] Niveaux = new float[5];
    private static readonly float[] Silences = new float[5];
    private static readonly List<(double Quand, float Force)> Tonnerres = new ();
    /// <summary>
    /// Four positions, all on "batiments.png". Sheets are named by bare file name, as in
    /// PlanchesDeTerrain.
    /// </summary>
    private static readonly (string Planche, int X, int Y)[] ChemineesConnues =
    {
        ("batiments.png", 290, 3307), ("batiments.png", 516, 3277), ("batiments.png", 96, 3512),
        ("batiments.png", 375, 3529),
    };
    /// <summary>
    /// Each entry gives a sheet, a top-left X,Y, a size Le×Ha, then Bas, Cote and a Dessous pair.
    /// The last entry is 9×9 with Bas, Cote and Dessous all zero.
    /// </summary>
    private static readonly (string Planche, int X, int Y, int Le, int Ha, int Bas, int Cote, (int X, int Y) Dessous)[] FenetresConnues =
    {
        ("batiments.png", 99,3405, 21,18, 9,3, (8,2)), ("batiments.png", 246,3405,20,18, 9,2, (8,2)),
        ("batiments.png", 457,3345, 13,16, 5,3, (7,3)), ("batiments.png", 470,3399,28,27, 12,5, (11,5)),
        ("batiments.png", 76,3625, 25,24, 11,3, (10,4)), ("batiments.png", 136,3632, 22,22, 9,4, (9,3)),
        ("batiments.png", 363,3630, 24,24, 10,4, (10,4)), ("batiments.png", 478,3649, 9,9, 0,0, (0,0)),
    };
    /// <summary>
    /// A single 40×38 rectangle at (421, 3639) on the same sheet as the windows above.
    /// </summary>
    private static readonly (string Planche, int X, int Y, int Le, int Ha)[] PasDesFenetres =
    {
        ("batiments.png", 421,3639, 40,38),
    };
    /// <summary>
    /// For each item in lot, copies the le×ha rectangle at (x, y) of a source of width l and height
    /// h into a.px at (dx, dy). Both buffers are read as row-major with 4 bytes per pixel, and the
    /// target has width a.L and height a.H. Pixels outside either image are skipped one by one
    /// rather than by narrowing the loops, and later items paint over earlier ones.
    /// </summary>
    private static void Coller(IEnumerable<(byte[] Pixels, int L, int H, int X, int Y, int Le, int Ha, (int X, int Y) Sens)> lot, ref fl a)
    {
        foreach (var (px, l, h, x, y, le, ha, (dx, dy)) in lot)
        {
            // Each row is tested against both images, so a rectangle partly off an edge still
            // pastes its visible part. For example, dy = -2 skips j = 0 and 1 and starts writing
            // at row 0 of a.
            for (var j = 0; j < ha; j++)
            {
                var aj = dy + j; var bj = y + j;
                if (aj < 0 || aj >= a.H || bj < 0 || bj >= h) continue;
                for (var i = 0; i < le; i++)
                {
                    var ai = dx + i; var bi = x + i;
                    if (ai < 0 || ai >= a.L || bi < 0 || bi >= l) continue;
                    // Byte offset of the source pixel. A pixel whose fourth byte is 0 leaves the
                    // target untouched.
                    var s = (bj * l + bi) * 4; if (px[s + 3] == 0) continue;
                    var d = (aj * a.L + ai) * 4;
                    // Opaque source pixels are copied whole. Other pixels blend each colour
                    // channel by t = alpha/255 and keep the larger alpha. For example, alpha 128
                    // gives t ≈ 0.502, so source red 200 over target red 100 gives 200·0.502 +
                    // 100·0.498 ≈ 150.2, which the byte cast truncates to 150, and the target
                    // alpha becomes max(old, 128).
                    if (px[s + 3] == 255) { Array.Copy(px, s, a.px, d, 4); a.px[d + 3] = 255; }
                    else { var t = px[s + 3] / 255f; a.px[d] = (byte)(px[s] * t + a.px[d] * (1 - t)); a.px[d + 1] = (byte)(px[s + 1] * t + a.px[d + 1] * (1 - t)); a.px[d + 2] = (byte)(px[s + 2] * t + a.px[d + 2] * (1 - t)); a.px[d + 3] = Math.Max(a.px[d + 3], px[s + 3]); }
                }
            }
        }
    }
    // Est-ce un bleu — assez bleu pour être de l'eau
    private static bool Eau(int i, ref fl a) => a.px[i * 4 + 2] > 140 && a.px[i * 4 + 2] > a.px[i * 4] + 25 && a.px[i * 4 + 2] >= a.px[i * 4 + 1] - 10;
    /// <summary>
    /// True only when red is above 205, green above 215 and blue above 225, as for (220, 230, 240).
    /// The fourth byte is never read.
    /// </summary>
    private static bool Jour(int i, ref fl a) => a.px[i * 4] > 205 && a.px[i * 4 + 1] > 215 && a.px[i * 4 + 2] > 225;
    /// <summary>
    /// Passes only pixels that Eau accepts, then also needs blue at least 60 above red and green no
    /// more than 5 below red. (100, 120, 170) passes: Eau holds since 170 &gt; 140, 170 &gt; 125
    /// and 170 ≥ 110, then 70 ≥ 60 and 125 ≥ 100. (130, 150, 180) passes Eau but fails here on 180
    /// − 130 = 50.
    /// </summary>
    private static bool EstVitre(int i, ref fl a) => Eau(i, ref a) && a.px[i * 4 + 2] - a.px[i * 4] >= 60 && a.px[i * 4 + 1] + 5 >= a.px[i * 4];
}
