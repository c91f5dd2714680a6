using Intersect.Enums;

namespace Intersect.Client.Entities;

public static partial class Recolte
{
    /// <summary>
    /// La séance de pêche de chaque pêcheur, par l'identifiant de son entité.
    /// </summary>
    private static readonly Dictionary<Guid, Pecheur> Pecheurs = [];

    /// <summary>
    /// Le hasard des effets ; les roches le remplacent un instant par un générateur à graine fixe.
    /// </summary>
    private static Random Hasard = new();

    /// <summary>
    /// Une séance de pêche : le coin visé, la canne, le fil, le bouchon et la prise, du lancer au
    /// rangement de la canne.
    /// </summary>
    private sealed class Pecheur
    {
        public Guid Coin;
        public Guid CoinMapId;
        public int CoinX;
        public int CoinY;

        // Where the angler stood and faced when the cast began; moving or turning reels in.
        public Guid MapId;
        public int TuileX;
        public int TuileY;
        public Direction Direction;

        public PhaseDePeche Phase;
        public long Debut;
        public long DernierGeste;
        public long Precedent;
        public long DernierPas;
        public bool Termine;

        // Timestamps far in the past mean "never", as in Etat.
        public long Ferrer = long.MinValue / 4;
        public bool FerrerPrecis;
        public bool FerrerEnAttente;
        public bool FerrerEnAttentePrecis;
        public bool LancerPrecis;
        public bool PriseEnAttente;

        // Below zero, no bite is scheduled.
        public long MordDepuis = -1;
        public int MorsuresFaites;
        public long DernierTwitch = long.MinValue / 4;

        public long DureeRamener;
        public float AngleAuRamener;
        public Point3 RameneDepuis;
        public float LongueurAuRamener;

        // The float starts in the hand and leaves it at the cast.
        public EtatFlotteur Flotteur = EtatFlotteur.Main;
        public float Fx;
        public float Fy;
        public float Fh;
        public float Fvx;
        public float Fvy;
        public float Fvh;
        public float Fangle;
        public float Ftour;
        public long Pose = long.MinValue / 4;

        // The float's dip into the water.
        public readonly Ressort Creux = new(90f, 6f);

        public readonly Corde Corde = new();
        public bool CordePrete;

        public PoissonPris? Poisson;

        // The rod, as the last simulated frame left it.
        public Point3 Main;
        public Point3 Bout;
        public float PhiPrec = float.NaN;
        public float OmegaPrec;
        public readonly Ressort Flexion = new(300f, 14f);
        public float CanneMainX;
        public float CanneMainY;
        public float CanneControleX;
        public float CanneControleY;
        public float CanneBoutX;
        public float CanneBoutY;
        public bool Derriere;
        public float Alpha;
    }

    /// <summary>
    /// Le poisson sorti de l'eau : il vole au bout du fil, y pend en se débattant, puis file au panier.
    /// </summary>
    private sealed class PoissonPris
    {
        public EtatPrise Etat;
        public long Ne;
        public float DepartX;
        public float DepartY;

        // Its centre on screen, relative to the map, and the point on the ground under it.
        public float Cx;
        public float Cy;
        public float SolX;
        public float SolY;
        public float Hauteur;
        public float Angle;
        public bool Miroir;
        public int Image;
        public float Alpha = 1f;

        public long Debat = long.MinValue / 4;
        public long DerniereGoutte = long.MinValue / 4;
        public long Panier;
        public float DepuisX;
        public float DepuisY;
    }

    /// <summary>
    /// Les bords opaques d'une image du personnage, en pixels de l'image.
    /// </summary>
    private readonly record struct Silhouette(int Gauche, int Droite, int Haut, int Bas);
}
