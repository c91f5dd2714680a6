using System.Diagnostics;
using Intersect.Client.General;
using Intersect.Client.Maps;
using Intersect.Framework.Core;

namespace Intersect.Client.Entities;

/// <summary>
/// Numéro 323 — Le passage des cartes revient au déplacement dessiné.
/// Le joueur local l'utilise déjà; les autres tuiles, les monstres, les
/// transitions et les corrections serveur attendent une frontière sûre.
/// </summary>
internal static class DeplacementLibre
{
    /// <summary>Tampon horloge client/serveur — délai d'affichage des
    /// joueurs distants absorbant le jitter du réseau.</summary>
    public const int RetardAffichageMs = 100;

    /// <summary>Un instantané tous les 50 ms ; la marge couvre le réveil imparfait du timer.</summary>
    public const int IntervalleEnvoiMs = 50;

    /// <summary>Au-delà de cette distance entre deux instantanés, c'est un saut, pas une course.</summary>
    private const float PredictionSautPx = 96;

    /// <summary>Un saut qui prend 200 ms est déjà une téléportation ou une reprise de session.</summary>
    private const double PredictionEcartMaxMs = 200;

    private static double _ecartServeur;

    private static bool _ecartConnu;

    private static HashSet<Guid> _cartes = [];
    private static HashSet<Guid> _cartesMonstres = [];

    /// <summary>Le serveur envoie cette liste à l'entrée dans une carte, puis
    /// à leurs changements. Le client ne devine jamais une carte voisine absente.</summary>
    public static void RecevoirCartes(Guid[] cartes, Guid[] cartesMonstres)
    {
        var lues = new HashSet<Guid>();
        // A null array is read as empty, so that kind of movement is switched off on every map.
        foreach (var carte in cartes ?? [])
        {
            lues.Add(carte);
        }

        // The sets are replaced, not merged, so a map missing from the new list stops being free.
        _cartes = lues;
        var monstres = new HashSet<Guid>();
        foreach (var carte in cartesMonstres ?? [])
        {
            monstres.Add(carte);
        }

        _cartesMonstres = monstres;
    }

    /// <summary>N°359 — le serveur ne publie jamais ses monstres : l'horloge maîtresse.</summary>
    public static bool MonstresLibres(Guid mapId)
    {
        // Guid.Empty is never free, even if it is present in the list.
        return mapId != Guid.Empty && _cartesMonstres.Contains(mapId);
    }

    public static bool EstLibre(Guid mapId) => mapId != Guid.Empty && _cartes.Contains(mapId);

    /// <summary>Temps écoulé depuis le lancement du client (ms).</summary>
    public static long MaintenantLocal => Montre.ElapsedMilliseconds;

    /// <summary>Même horloge, en millisecondes décimales : la fenêtre de prédiction d'un
    /// saut sous-milliseconde ne tient pas dans des millisecondes entières.</summary>
    public static double MaintenantPrecis => Montre.Elapsed.TotalMilliseconds;

    /// <summary>Temps serveur estimé, dans la même échelle que les horodatages
    /// d'instantanés (<see cref="Packets.EntityPositionPacket.Timestamp"/>).</summary>
    public static double TempsServeur => MaintenantPrecis + _ecartServeur;

    /// <summary>Écart lissé (temps serveur − temps local, ms) —
    /// rattrapage de 20 % par paquet quand l'écart grandit, de 2 % quand il
    /// diminue ; au-delà de 400 ms d'écart, il est repris tel quel.</summary>
    public static void NoterTempsServeur(long tempsServeur)
    {
        // Offset in ms between server time and local uptime; only the smoothed value is used by
        // TempsServeur.
        var ecart = tempsServeur - (double)MaintenantLocal;
        // The first packet, or a jump of more than 400 ms, sets the offset directly instead of
        // smoothing it.
        if (!_ecartConnu || Math.Abs(ecart - _ecartServeur) > 400)
        {
            _ecartServeur = ecart;
            _ecartConnu = true;

            return;
        }

        // Catches up quickly when the server seems ahead, and slowly when packets arrive late, so
        // a short delay only shifts the offset a little.
        var ratio = ecart > _ecartServeur ? 0.2 : 0.02;
        _ecartServeur += (ecart - _ecartServeur) * ratio;
    }

    /// <summary>Taille d'une carte, en pixels.</summary>
    public static int LargeurCarte => Options.Instance.Map.MapWidth * Options.Instance.Map.TileWidth;
    public static int HauteurCarte => Options.Instance.Map.MapHeight * Options.Instance.Map.TileHeight;

    /// <summary>Carte de la grille exacte sous un point du monde.</summary>
    public static Guid CarteAuPoint(float mondeX, float mondeY, out int grilleX, out int grilleY)
    {
        // Floor keeps negative coordinates on negative cells, which then fail the bounds check and
        // give Guid.Empty.
        grilleX = (int)MathF.Floor(mondeX / LargeurCarte);
        grilleY = (int)MathF.Floor(mondeY / HauteurCarte);
        return Globals.MapGrid is { } grille && grilleX >= 0 && grilleY >= 0 && grilleX < Globals.MapGridWidth && grilleY < Globals.MapGridHeight && grilleX < grille.GetLength(0) && grilleY < grille.GetLength(1)
            ? grille[grilleX, grilleY]
            : Guid.Empty;
    }

    /// <summary>
    ///     Position prolongée au-delà du dernier instantané, dans le sens des deux
    ///     derniers instantanés, d'au plus <paramref name="predictionMs"/>.
    ///     Un écart trop long, nul ou un saut trop grand rend le dernier point tel quel.
    /// </summary>
    internal static (float X, float Y) Predire(float avantX, float avantY, double avantT, float apresX, float apresY, double apresT, double rendu, int predictionMs)
    {
        var ecart = apresT - avantT;
        var distX = apresX - avantX;
        var distY = apresY - avantY;
        // Extrapolates at the last velocity for at most predictionMs; e.g. 10 px over 50 ms, 30 ms
        // past the last point, adds 6 px. If the gap is 0 or over 200 ms, the move is over 96 px,
        // or render time is not past the last point, the last point is returned.
        return ecart <= 0 || ecart > PredictionEcartMaxMs || predictionMs <= 0 || rendu <= apresT || distX * distX + distY * distY > PredictionSautPx * PredictionSautPx ? (apresX, apresY) : ((float X, float Y))(apresX + distX * (float)(Math.Min(rendu - apresT, predictionMs) / ecart), apresY + distY * (float)(Math.Min(rendu - apresT, predictionMs) / ecart));
    }

    /// <summary>Horloge locale du client.</summary>
    private static readonly Stopwatch Montre = Stopwatch.StartNew();

    /// <summary>
    ///     Retard d'affichage d'une entité — pour les joueurs,
    ///     Options.Combat.AutresJoueursRetardMs borné à 100 ms ; 100 ms pour le reste.
    /// </summary>
    public static int RetardDe(Entity? entite)
    {
        // Players use the option clamped to 0–100 ms; all other entities always use 100 ms.
        return entite is Player
            ? Math.Clamp(Options.Instance.Combat.AutresJoueursRetardMs, 0, RetardAffichageMs)
            : RetardAffichageMs;
    }

    /// <summary>
    ///     Part de prédiction au-delà du dernier instantané pour un joueur — zéro
    ///     pour le reste.
    /// </summary>
    public static int PredictionDe(Entity? entite)
    {
        // Player prediction is clamped to 0–150 ms; other entities get 0, which turns Predire off.
        return entite is Player ? Math.Clamp(Options.Instance.Combat.AutresJoueursPredictionMs, 0, 150) : 0;
    }
}
