/*
 * Weather and water effects on the client: it keeps a per-map analysis of the map's pixels, whose
 * water mask feeds the rest of the effects. Maps near the player are checked against the viewport,
 * and analyses are started at most one per time step. Finished ones are queued, completed one step
 * per frame, stored by map id and replace the older analysis. Each stored analysis is turned into
 * a per-tile water bitmask sent to the server, and is sent again to every new player instance.
 * Decoded tileset pixels are cached with a last-use stamp, and each map's water layout is logged
 * once as text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Intersect.Client.Core;
using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;
using Intersect.Core;
using Intersect.Framework.Core.GameObjects.Maps;
using Microsoft.Extensions.Logging;

namespace Intersect.Client.Maps;

public static partial class Meteo
{
    /// <summary>
    /// The player object the water bitmasks were last sent for; when Globals.Me becomes a different
    /// reference, every stored analysis is sent again.
    /// </summary>
    private static object? _eauEnvoyeePour;
    private static float[]? _grain;
    private const string PlancheDesMorts = "tileset7.png";
    private const string PlancheDuSerpent = "route_serpent.png";
    private const int NuagesPourUneMer = 64;
    private const int TuilesPourLAuDela = 16;

    private static bool _auDelaEnPanne;
    private const string FichierAuDela = "au_dela.json";
    private static DateTime _dateAuDela;
    private static long _verificationAuDela;
    private static IGameTexture? _texMerProche;
    private static IGameTexture? _texMerLointaine;
    private static IGameTexture? _texVoileAuDela;
    private static IGameTexture? _texRoseAuDela;
    private static IGameTexture? _texAme;
    private static byte[][]? _auDelaPret;
    private static bool _auDelaEnCours;
    private const int VoileL = 256;
    private const int VoileH = 80;
    private const int RoseH = 64;

    private const string PlancheDesChutes = "majeur.png";
    private const int RangeeDeLaLevre = 43;
    private const int RangeeDuRideau = 44;
    private const int RangeeDuPied = 45;
    private const double VitesseDuRideau = 0.058;
    /// <summary>
    /// With these values this is 640, and PleinSon below is 48.
    /// </summary>
    private const float PorteeDuSon = 10f * 64f;
    private const float PleinSon = 0.75f * 64f;
    private const int PlafondDuSon = 62;
    private static bool _chutesEnPanne;
    private static int _imageDesChutes;
    private static BoucleDeChute _sonDesChutes = new();
    private static float _niveauDesChutes;
    private static float _silenceDesChutes;
    private static long _ombresRefaitesNumero;

    private const string Fichier = "meteo.json";
    private static bool _enPanne;
    private static DateTime _dateFichier;
    private static long _verificationFichier;
    private static bool _initialise;
    private static double _t;
    private static Reglages _p = new();
    private static float _secondesAvantSuivant;
    private static float _mouille;
    private static float _enneigement;

    private const string FichierMonde = "carte_monde.json";
    private static DateTime _dateMonde;
    private static long _verificationMonde;
    internal const float VentX = -0.99f, VentY = 0.12f;

    private static IGameTexture? _texNuages, _texBrume, _texBrume2, _texSable, _texRayons, _texVignette, _texHalo;
    private static byte[][]? _voilesPrets;
    private static bool _voilesEnCours;
    private static IGameRenderTexture? _toileBrume;
    private const float BrumeNappes = 0.26f, BrumeFilets = 0.16f, BrumeSurLEau = 0.30f, BrumeVoile = 0.07f, BrumeDegageRayon = 112f, BrumeDegageForce = 0.75f;
    private const int HauteurReflet = 28;

    private static int _nbOndesEau, _nbGerbesEau, _nbGouttesEau;
    private const float DureeSaut = 540f;
    private static MapInstance? _carteEau;
    private static Analyse? _analyseEau;
    private const long ChargeRelachementMs = 900;
    private const int CouchesMax = 8;
    private static long _imageEau;
    private static IGameRenderTexture? _toileReflets;
    private const string PlancheLampadaire = "lampadaire.png";
    private const int LampadaireGlobeX = 33;
    private const int LampadaireGlobeY = 42;
    private const int LampadairePiedY = 150;
    private static Guid? _plancheLampadaire;
    private static bool _plancheLampadaireCherchee;

    private static Etalonnage _etal = new();
    private const float Douceur = 0.8f, PoidsDuTemps = 0.75f;
    private static double _tTeinte;
    internal const int MargeOmbres = 32;
    private const int EchelleOmbres = 1, OmbreDecalageX = 8, OmbreDecalageY = 6;

    private static int _nbGouttes, _nbAnneaux, _nbEclabs, _nbFlocons, _nbPoses, _nbTraces, _nbFeuilles, _nbGrains, _nbMoutons, _nbLucioles;
    private static Tourbillon _tourbillon;
    private static Eclair _eclair;
    private static float _dernierX, _dernierY;
    private static long _pasTrace, _pasGohan;
    private const long CreneauEclairMs = 1500;
    private static double _secousse;
    public const int BlocSable = 4;
    private static int _dernierTonnerre;

    /// <summary>Les cartes à l'écran.</summary>
    internal static List<MapInstance> CartesVisibles()
    {
        // The same shared list is cleared and refilled on each call, so a caller must not keep it
        // across calls.
        _visibles.Clear();

        if (Globals.Me?.MapInstance is not MapInstance courante || Globals.MapGrid == null)
        {
            return _visibles;
        }

        var vue = Graphics.WorldViewport;
        var (largeur, hauteur) = (Options.Instance.Map.MapWidth * Options.Instance.Map.TileWidth, Options.Instance.Map.MapHeight * Options.Instance.Map.TileHeight);
        // Only the 3x3 block of grid cells around the player's map, clamped to the grid edges, is
        // examined.
        var (x0, y0, x1, y1) = (Math.Max(courante.GridX - 1, 0), Math.Max(courante.GridY - 1, 0), Math.Min(courante.GridX + 1, Globals.MapGridWidth - 1), Math.Min(courante.GridY + 1, Globals.MapGridHeight - 1));

        for (var gx = x0; gx <= x1; gx++)
        {
            for (var gy = y0; gy <= y1; gy++)
            {
                if (Globals.MapGrid[gx, gy] == Guid.Empty || !MapInstance.TryGet(Globals.MapGrid[gx, gy], out var carte) || !carte.IsLoaded)
                {
                    continue;
                }

                // Inclusive overlap test between the map's pixel rectangle and the viewport, so a
                // map touching an edge still counts.
                if (carte.X + largeur >= vue.Left && carte.X <= vue.Right && carte.Y + hauteur >= vue.Top && carte.Y <= vue.Bottom)
                {
                    _visibles.Add(carte);
                }
            }
        }

        return _visibles;
    }

    internal static Analyse? AnalyseDe(MapInstance carte)
    {
        // Reference comparison: a new player object, even for the same character, makes all known
        // analyses send their water again.
        if (Globals.Me != null && !ReferenceEquals(_eauEnvoyeePour, Globals.Me))
        {
            _eauEnvoyeePour = Globals.Me;

            foreach (var a in Analyses.Values)
            {
                EnvoyerLEauDesCases(a);
            }
        }

        // Ready analyses are moved onto the list of those waiting for their finishing steps.
        while (AnalysesPretes.TryDequeue(out var piece))
        {
            AFinaliser.Add(piece);
        }

        FinaliserUnPeu();
        PoserLesOmbresRefaites();

        // An analysis only counts if it was made for this exact map instance; a reloaded map is a
        // new object and gets a fresh analysis.
        if (Analyses.TryGetValue(carte.Id, out var connue) && ReferenceEquals(connue.Carte, carte))
        {
            SuivreLaCasse(connue);
            return connue;
        }

        // At most one analysis is launched per value of _t, and none while one for this map is
        // still running.
        if (!AnalysesEnCours.Contains(carte.Id) && _tDuDernierLancement != _t)
        {
            using (ChronoImage.Etape("meteo : lancement d'une analyse"))
            {
                Lancer(carte);
            }

            // The time is stamped only when Lancer really registered the analysis, so a launch
            // that did not start does not use up this step's slot.
            if (AnalysesEnCours.Contains(carte.Id))
            {
                _tDuDernierLancement = _t;
            }
        }

        // An analysis kept for an older instance of the map is not returned; the caller gets null
        // until the new one is stored.
        return ReferenceEquals(connue?.Carte, carte) ? connue : null;
    }

    private static void FinaliserUnPeu()
    {
        // At most one finishing step runs per value of _t, which spreads the work over frames.
        if (AFinaliser.Count == 0 || _tDeLaDerniereTexture == _t)
        {
            return;
        }

        _tDeLaDerniereTexture = _t;

        var analyse = AFinaliser.First();
        // If the map has since been unloaded or replaced, the pending analysis is dropped and its
        // resources freed.
        if (!MapInstance.TryGet(analyse.Carte.Id, out var encore) || !ReferenceEquals(encore, analyse.Carte))
        {
            AFinaliser.RemoveAt(0);
            AnalysesEnCours.Remove(analyse.Carte.Id);
            analyse.Liberer();
            return;
        }

        bool fini;
        using (ChronoImage.Etape("meteo : texture d'analyse"))
        {
            // Returns false while more steps remain; the same analysis then stays at the head of
            // the list for the next frame.
            fini = FinaliserUnPas(analyse);
        }

        if (!fini)
        {
            return;
        }

        AFinaliser.RemoveAt(0);
        AnalysesEnCours.Remove(analyse.Carte.Id);

        // The older analysis for this map id is freed before the new one takes its place.
        if (Analyses.Remove(analyse.Carte.Id, out var courante))
        {
            courante.Liberer();
        }

        Analyses[analyse.Carte.Id] = analyse;
        EnvoyerLEauDesCases(analyse);
    }

    private static void EnvoyerLEauDesCases(Analyse a)
    {
        // Nothing is sent without a player or when the water mask does not match the analysis
        // size.
        if (Globals.Me == null || a.Eau.Length != a.L * a.H)
        {
            return;
        }

        var largeur = Options.Instance.Map.MapWidth;
        var hauteur = Options.Instance.Map.MapHeight;
        var largeurCase = Options.Instance.Map.TileWidth;
        var hauteurCase = Options.Instance.Map.TileHeight;

        // The analysis must cover the whole map in pixels, otherwise sampling would read outside
        // it.
        if (a.L < largeur * largeurCase || a.H < hauteur * hauteurCase)
        {
            return;
        }

        // One bit per tile, rounded up: a 20x15 map needs (300 + 7) / 8 = 38 bytes.
        var bits = new byte[(largeur * hauteur + 7) / 8];

        for (var ty = 0; ty < hauteur; ty++)
        {
            for (var tx = 0; tx < largeur; tx++)
            {
                var eau = 0;
                var total = 0;

                // Only the lower half of each tile, from 4 pixels above its middle, is sampled, on
                // every other row; for a 32-pixel tile that gives rows 12, 14, ..., 30.
                for (var py = ty * hauteurCase + hauteurCase / 2 - 4; py < (ty + 1) * hauteurCase; py += 2)
                {
                    // Columns skip 6 pixels at each side, on every other column; a 32-pixel tile
                    // gives 6, 8, ..., 24, so 10 by 10 = 100 samples.
                    for (var px = tx * largeurCase + 6; px < (tx + 1) * largeurCase - 6; px += 2)
                    {
                        total++;
                        var i = py * a.L + px;
                        // A sample counts as water if the mask byte is non-zero or the optional
                        // waterfall mask marks it.
                        if (a.Eau[i] != 0 || a.EauDeChute is { } chutes && chutes[i])
                        {
                            eau++;
                        }
                    }
                }

                // At least one tenth of the samples must be water: 10 out of 100 in the example
                // above.
                if (eau > 0 && eau * 10 >= total)
                {
                    var i = ty * largeur + tx;
                    // Tile index i sets bit i & 7 of byte i >> 3; tile 13 sets bit 5 of byte 1.
                    bits[i >> 3] |= (byte)(1 << (i & 7));
                }
            }
        }

        Networking.PacketSender.SendEauDesCases(a.Carte.Id, bits);
    }

    /// <summary>Les pixels d'une planche, decodes du PNG de sa source, puis resservis sans relire le disque.</summary>
    private static (byte[] pixels, int largeur, int hauteur)? PixelsDuFichier(IGameTexture texture, long maintenant)
    {
        // The cache is locked because it can be used from more than one thread; a hit refreshes
        // its last-use stamp.
        lock (PixelsPlanches)
        {
            if (PixelsPlanches.TryGetValue(texture, out var accueillie))
            {
                PixelsPlanches[texture] = (accueillie.Item1, accueillie.Item2, accueillie.Item3, maintenant);
                return (accueillie.Item1, accueillie.Item2, accueillie.Item3);
            }
        }

        (byte[] pixels, int largeur, int hauteur)? decode = default;

        // Decoding runs outside the lock, reading the texture's source stream rather than the
        // graphics card.
        try
        {
            using var flux = texture.OuvrirSource();
            if (flux != null)
            {
                decode = PngBrut.Lire(flux);
            }
        }
        catch (Exception erreur)
        {
            ApplicationContext.Context.Value?.Logger.LogWarning(erreur, "Meteo : planche {Planche} illisible sans la carte graphique", texture.Name);
        }

        // A missing stream or a failed read returns null and caches nothing, so the next call
        // tries again.
        if (decode is not (var pixels, var l, var h))
        {
            return default;
        }

        lock (PixelsPlanches)
        {
            PixelsPlanches[texture] = (pixels, l, h, maintenant);
        }

        return decode;
    }

    private static void DireCeQuElleVoit(Analyse a, byte[] eau, int L, int H)
    {
        var carte = a.Carte;
        if (carte is null)
        {
            return;
        }

        lock (DejaDit)
        {
            // HashSet.Add returns false for an id already present, so each map is described only
            // once.
            if (!DejaDit.Add(carte.Id))
            {
                return;
            }
        }

        var largeurCase = Options.Instance.Map.TileWidth;
        var hauteurCase = Options.Instance.Map.TileHeight;
        // Capacity estimate: one line per tile row, each with its tiles plus room for the line
        // break, and 64 spare characters.
        var dessin = new StringBuilder(H / hauteurCase * (L / largeurCase + 2) + 64);

        // Partial tiles at the right or bottom edge are left out, because the loops stop once a
        // full tile no longer fits.
        for (var y = 0; y + hauteurCase <= H; y += hauteurCase)
        {
            dessin.Append('\n');

            for (var x = 0; x + largeurCase <= L; x += largeurCase)
            {
                var somme = 0;

                for (var py = y; py < y + hauteurCase; py++)
                {
                    for (var px = x; px < x + largeurCase; px++)
                    {
                        somme += eau[py * L + px];
                    }
                }

                // Mean of the mask bytes over the tile: above 0.85 is drawn as '~', above 0.15 as
                // 'o', and anything else as '.'.
                var part = (float)somme / (largeurCase * hauteurCase);
                dessin.Append(part > 0.85f ? '~' : part > 0.15f ? 'o' : '.');
            }
        }

        ApplicationContext.Context.Value?.Logger.LogInformation(
            "Analyse de l'eau : {Carte} ({Largeur}x{Hauteur} px){Dessin}", carte.Name, L, H, dessin.ToString());
    }
}
