/*
 * Declares the mutable data holders for the harvesting effects and two small physics helpers. The
 * holders cover drops, cracks, strikes and their poses, stone chips and grains, trickles, dust,
 * rock pieces, jumps, catches and loot. Corde is a 17-node Verlet rope in X, Y and height H. Its
 * first node is pinned to an anchor, and its last node is either pinned or free with a weight
 * derived from a mass. Ressort is a damped spring integrated in fixed sub-steps of 1/240. The
 * other classes are plain field bags changed in place by their users.
 */
using System.Runtime.CompilerServices;
using Intersect.Client.Framework.Entities;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.Input;
using Intersect.Client.General;
using Intersect.Client.Maps;

namespace Intersect.Client.Entities;

public static partial class Recolte
{
    private sealed class GoutteDEau
    {
        public Guid MapId;
        public float X;
        public float Y;
        public float H;
        public float Vx;
        public float Vy;
        public float Vh;
        public long Ne;
        public int Taille = 1;
        public bool Claire;

        /// <summary>
        /// NaN marks this as unset. NaN compares false with every value, so any test for it has to
        /// use float.IsNaN.
        /// </summary>
        public float CoinX = float.NaN;

        public float CoinY;
    }

    /// <summary>
    /// A readonly record struct, so instances compare by value and cannot be changed after
    /// creation.
    /// </summary>
    private readonly record struct TraceDeGoutte(Guid MapId, float X, float Y, long Ne, bool Eau);

    private sealed class Faille
    {
        public readonly List<(int X, int Y)> Trait = new();
        public readonly List<(int X, int Y)> Branche = new();
        public long Ne;
        public long Eclair = 110;
    }

    private sealed class FrappeDeRoche
    {
        public long Debut;
        public bool Precis;
        public bool Casse;
        public bool Touche;
        public bool Libere;
        public int Cote;
        public int CoteY;
        public int Ix;
        public int Iy;
        public Guid Frappeur;
        public int Butins;
        public readonly List<(int X, int Y)> Morsures = new();
    }

    private sealed class PoseDeFrappe
    {
        public long Debut;
        public bool Precis;
        public bool Casse;
        public float Elan;
        public int Dx;
        public int Dy;
    }

    private sealed class EclatDePierre
    {
        public Guid MapId;
        public float X;
        public float Y;
        public float H;
        public float Vx;
        public float Vy;
        public float Vh;
        public float Angle;
        public float Tour;
        public int Rebonds;
        public long Ne;
        /// <summary>
        /// The required modifier forces every object initializer to supply this dictionary keyed by
        /// (X, Y) integer pairs.
        /// </summary>
        public required Dictionary<(int X, int Y), Color> Grille;
        public int Rayon;
        public bool Mort;
        public long Repos = -1;
    }

    private sealed class GrainDePierre
    {
        public Guid MapId;
        public float X;
        public float Y;
        public float H;
        public float Vx;
        public float Vy;
        public float Vh;
        public required Color Couleur;
        public long Ne;
        public bool Rebond;
        public long Pose = -1;
    }

    private sealed class Ruissellement
    {
        public int Px;
        public int Py;
        public required Color Couleur;
        public long Ne;
        public long Prochain;
        public bool Mort;
    }

    private sealed class PoussiereDeRoche
    {
        public Guid MapId;
        public float X;
        public float Y;
        public long Ne;
        public bool Sol;
        public int Sens;
        public int SensY;
        public required Color Couleur;
        public int Graine;
        public bool Mort;
        public float Ampleur = 1f;
        public int Nombre = 7;
        public float Largeur = 24f;
    }

    private sealed class MorceauDeRoche
    {
        public float X;
        public float Y;
        public float H;
        public float Vx;
        public float Vy;
        public float Vh;
        public float Angle;
        public float Tour;
        public int Rebonds;
        public bool Repos;
        public float Cx;
        public float Cy;
        public int MinX;
        public int MaxX;
        public int MinY;
        public int MaxY;
        public int Masse;
        public int Largeur;
        /// <summary>
        /// Keyed by a single int, unlike the (X, Y) keys of EclatDePierre.Grille; required in every
        /// initializer.
        /// </summary>
        public required Dictionary<int, Color> Grille;
        public int Rayon;
        public float HRepos;
        public float Alpha = 1f;
    }

    private readonly record struct ChocDeFrappe(Guid MapId, float X, float Y, long Ne, long Duree, bool Fort);

    private sealed class Saut
    {
        public required float X0;
        public required float Y0;
        public required float X1;
        public required long Ne;
        public required int Sens;
        public long Goutte;
    }

    private readonly record struct Point3(float X, float Y, float H);

    /// <summary>
    /// Ne, Pecheur, X0 and Y0 are fixed at construction; only Goutte can change later.
    /// </summary>
    private sealed class Prise
    {
        public Prise(long ne, Guid pecheur, float x0, float y0)
        {
            Ne = ne;
            Pecheur = pecheur;
            X0 = x0;
            Y0 = y0;
        }

        public long Ne { get; }

        public Guid Pecheur { get; }
        public float X0 { get; }
        public float Y0 { get; }

        public long Goutte { get; set; }
    }

    /// <summary>
    /// Stores a current position (X, Y, H) and the previous one (Px, Py, Ph). Corde.Pas treats
    /// their difference as the node's velocity.
    /// </summary>
    private sealed class Noeud
    {
        public float X;
        public float Y;
        public float H;
        public float Px;
        public float Py;
        public float Ph;
    }

    private sealed class Corde
    {
        /// <summary>
        /// 16 segments need 17 nodes, indexed 0 to Segments.
        /// </summary>
        public const int Segments = 16;

        public readonly Noeud[] Noeuds;
        /// <summary>
        /// The total rest length; each segment may reach Longueur / Segments, which is 0.375 by
        /// default.
        /// </summary>
        public float Longueur = 6f;

        public Corde()
        {
            Noeuds = new Noeud[Segments + 1];
            for (var i = 0; i <= Segments; i++)
                Noeuds[i] = new Noeud();
        }

        public Noeud Bout => Noeuds[Segments];

        /// <summary>
        /// Lays the nodes evenly on the straight line from debut to fin, so node 8 lands on the
        /// midpoint. Setting the previous position equal to the current one gives every node zero
        /// velocity.
        /// </summary>
        public void Placer(Point3 debut, Point3 fin)
        {
            for (var i = 0; i <= Segments; i++)
            {
                var t = i / (float)Segments;
                var n = Noeuds[i];
                n.X = n.Px = Lerp(debut.X, fin.X, t);
                n.Y = n.Py = Lerp(debut.Y, fin.Y, t);
                n.H = n.Ph = Lerp(debut.H, fin.H, t);
            }
        }

        /// <summary>
        /// Shifts both current and previous positions, so the move adds no velocity. H is left
        /// unchanged.
        /// </summary>
        public void Deplacer(float dx, float dy)
        {
            foreach (var n in Noeuds)
            {
                n.X += dx;
                n.Px += dx;
                n.Y += dy;
                n.Py += dy;
            }
        }

        /// <summary>
        /// Runs one Verlet step: it integrates the nodes with friction and gravity, then runs 14
        /// passes that pull apart any segment longer than its rest length. When bout is null the
        /// end is free; its share of each correction is 1 / mass, with mass floored at 0.01, so
        /// mass 2 gives a weight of 0.5. Otherwise the end is pinned to bout.
        /// </summary>
        public void Pas(float dt, Point3 ancre, Point3? bout, float masse)
        {
            var libre = !bout.HasValue;
            // Gravity is applied as a position change per step. For dt = 1/60 this is about 0.211
            // of height per step.
            var gravite = 760f * dt * dt;
            var poidsBout = libre ? 1f / MathF.Max(0.01f, masse) : 0f;

            // Copying the anchor's position into its previous slot keeps it from carrying any
            // velocity.
            var premier = Noeuds[0];
            premier.Px = premier.X;
            premier.Py = premier.Y;
            premier.Ph = premier.H;

            if (!libre)
            {
                Bout.Px = Bout.X;
                Bout.Py = Bout.Y;
                Bout.Ph = Bout.H;
            }

            for (var i = 1; i <= Segments; i++)
            {
                if (i == Segments && !libre)
                    continue;

                var n = Noeuds[i];
                // Nodes at or under 0.05 height keep only 80% of their ground velocity, against
                // 97.8% in the air. Vertical velocity always keeps 97.8%.
                var frottement = n.H <= 0.05f ? 0.8f : 0.978f;
                var vx = (n.X - n.Px) * frottement;
                var vy = (n.Y - n.Py) * frottement;
                var vh = (n.H - n.Ph) * 0.978f;
                n.Px = n.X;
                n.Py = n.Y;
                n.Ph = n.H;
                n.X += vx;
                n.Y += vy;
                n.H += vh - gravite;
            }

            Epingler(ancre, bout);

            var troncon = Longueur / Segments;
            for (var iteration = 0; iteration < 14; iteration++)
            {
                for (var i = 0; i < Segments; i++)
                {
                    var a = Noeuds[i];
                    var b = Noeuds[i + 1];
                    var dx = b.X - a.X;
                    var dy = b.Y - a.Y;
                    var dh = b.H - a.H;
                    var d = MathF.Sqrt(dx * dx + dy * dy + dh * dh);
                    // Only stretched segments are corrected, so the rope can go slack but is
                    // pulled back whenever it is longer than its rest length.
                    if (d <= troncon || d < 1e-6f)
                        continue;

                    // Node 0 has weight 0, so corrections never move the anchor. For a free end of
                    // mass 2, node b takes 0.5 / 1.5 = 1/3 of the correction and node a takes the
                    // other 2/3.
                    var poidsA = i == 0 ? 0f : 1f;
                    var poidsB = i + 1 == Segments ? poidsBout : 1f;
                    var somme = poidsA + poidsB;
                    if (somme <= 0f)
                        continue;

                    var k = (d - troncon) / d;
                    a.X += dx * k * poidsA / somme;
                    a.Y += dy * k * poidsA / somme;
                    a.H += dh * k * poidsA / somme;
                    b.X -= dx * k * poidsB / somme;
                    b.Y -= dy * k * poidsB / somme;
                    b.H -= dh * k * poidsB / somme;
                }

                // The pins are applied again after each pass, because the corrections may have
                // moved the pinned nodes.
                Epingler(ancre, bout);

                for (var i = 1; i <= Segments; i++)
                {
                    // Keeps nodes 1 to 16 from going below height 0; node 0 follows the anchor's
                    // height.
                    if (Noeuds[i].H < 0f)
                        Noeuds[i].H = 0f;
                }
            }
        }

        private void Epingler(Point3 ancre, Point3? bout)
        {
            var premier = Noeuds[0];
            premier.X = ancre.X;
            premier.Y = ancre.Y;
            premier.H = ancre.H;

            if (bout is { } fin)
            {
                Bout.X = fin.X;
                Bout.Y = fin.Y;
                Bout.H = fin.H;
            }
        }

        /// <summary>
        /// Lowering the end's previous position raises its implied velocity by (dx, dy, dh) on the
        /// next Pas. A pinned end loses this, because Pas overwrites its previous position.
        /// </summary>
        public void Impulsion(float dx, float dy, float dh)
        {
            Bout.Px -= dx;
            Bout.Py -= dy;
            Bout.Ph -= dh;
        }

        /// <summary>
        /// Returns the straight distance from anchor to end divided by Longueur, with Longueur
        /// floored at 1. For a length of 6 and ends 9 apart, the result is 1.5.
        /// </summary>
        public float Tension()
        {
            var premier = Noeuds[0];
            return Distance3(premier.X, premier.Y, premier.H, Bout.X, Bout.Y, Bout.H) / MathF.Max(1f, Longueur);
        }
    }

    /// <summary>
    /// A damped spring that pulls X toward a target and integrates with semi-implicit Euler.
    /// Velocity is updated first, and the new velocity then moves X.
    /// </summary>
    private sealed class Ressort
    {
        private const float PasInterne = 1f / 240f;

        private readonly float _raideur;
        private readonly float _amortissement;
        public float X;
        public float V;

        public Ressort(float raideur, float amortissement)
        {
            _raideur = raideur;
            _amortissement = amortissement;
        }

        public void Pas(float dt, float cible, float force = 0f)
        {
            // Splits dt into steps of at most 1/240, so dt = 1/60 gives 4 sub-steps and any
            // remainder makes a shorter final step. A dt of 1e-6 or less does nothing.
            for (var reste = dt; reste > 1e-6f; reste -= PasInterne)
            {
                var h = MathF.Min(reste, PasInterne);
                V += (-_raideur * (X - cible) - _amortissement * V + force) * h;
                X += V * h;
            }
        }
    }

    private sealed class ButinDeRoche
    {
        public Guid MapId;
        public float X;
        public float Y;
        public long Ne;
        public required string[] Lignes;
        /// <summary>
        /// Maps characters to colours; it is supplied together with the required Lignes.
        /// </summary>
        public required Func<char, Color> Palette;
        public Guid Joueur;
        public bool Cristal;
        public bool Sonne;
        public bool Mort;
    }
}
