/*
 * Draws the client-side look of resource harvesting and tracks fishing for each player. Fishing
 * spots are resources whose tool is Peche. Each one gets a swirling water patch (a "bouillon")
 * with fish shadows, bubbles and splashes, all clipped to the map's water mask. Each player's cast
 * lives in a Pecheur record in Pecheurs, keyed by entity id. The gesture handlers GesteDePeche,
 * PrecisDePeche and PriseDePeche either open a new cast through NouveauLancer or update the live
 * one. While the float is still in hand or in flight, they defer the hook or the catch through
 * flags. Shared static state includes Bouillons, pruned at most every 5 s, the Silhouettes cache,
 * cleared once it grows past 256 entries, and the Gerbes, Ondes and Eclats effect lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Intersect.Client.Core;
using Intersect.Client.Entities.Events;
using Intersect.Client.Framework.Entities;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;
using Intersect.Client.Maps;
using Intersect.Enums;
using Intersect.Framework.Core;
using Intersect.Framework.Core.GameObjects.Resources;
using Intersect.Utilities;

namespace Intersect.Client.Entities
{
    public static partial class Recolte
    {
        /// <summary>
        /// Half-axes in pixels of the bouillon ellipse around a spot centre, used both for drawing
        /// and for the hit test in SurLeBouillon.
        /// </summary>
        internal const float BouillonRx = 30f;
        internal const float BouillonRy = 13f;
        /// <summary>
        /// Scale applied when the map has no water mask, so the patch shrinks to 15 by 6.5 pixels.
        /// Without a mask there is nothing to stop it spilling onto land.
        /// </summary>
        private const float BouillonSansMasque = 0.5f;

        /// <summary>
        /// Timestamp in milliseconds before which Bouillons is not swept again. DessinerBouillon
        /// moves it 5000 ms ahead on each sweep.
        /// </summary>
        private static long _prochainMenageDesBouillons;

        /// <summary>
        /// Squared tile distance: an offset of (3,1) gives 9+1 = 10 and is in range, while (3,2)
        /// gives 13 and is not.
        /// </summary>
        public const int PorteeDeLancerAuCarre = 10;
        private const float LongueurCanne = 26f;
        private const float GraviteDuLancer = 420f;

        /// <summary>
        /// Durations in milliseconds for the cast, bite, catch and reel-in phases. The shown code
        /// reads BouchonPose, AvantMorsure and PlongeeBouchon for bites and hooks, and
        /// RamenerLigneMs and RamenerViteMs for reel-in length.
        /// </summary>
        private const long SortirCanne = 110;
        private const long ArmerCanne = 260;
        private const long TenirCanne = 340;
        private const long FouetCanne = 460;
        private const long LacherBouchon = 440;
        private const long SuiviCanne = 820;
        private const long BouchonPose = 900;
        private const long TirerCanne = 70;
        private const long PlongeeBouchon = 55;
        private const long RemonteeBouchon = 270;
        private const long RetourCanne = 430;
        private const long AvantMorsure = 480;
        private const long SalveDeMorsures = 1400;
        private const long DureeMorsure = 150;
        private const long PriseSortie = 70;
        private const long PriseArc = 560;
        private const long PriseAuSac = 1560;
        private const long PriseRanger = 1800;
        private const long PriseFin = 2150;
        private const long SansGesteMs = 4000;
        private const long RamenerLigneMs = 320;
        private const long RamenerViteMs = 200;
        private const long RangerCanneMs = 350;

        /// <summary>
        /// Tool indices compared against Descriptor.Tool; a resource with Tool == Peche (3) is
        /// treated as a fishing spot everywhere in this class.
        /// </summary>
        public const int Bucheronnage = 0;
        public const int Minage = 1;
        public const int Cueillette = 2;
        public const int Peche = 3;

        private const int HauteurDuPoing = 15;
        private const long AttenteMs = 40;
        private const long PredictionMs = 450;
        private const long BarreVisibleMs = 2500;
        private const long RepousseMs = 900;

        private static Guid _ressourceDuJoueur;
        private static long _derniereImage;
        private static long _derniereImageSol;
        private static long _prochainMenage;

        private static long _dernierAvertissementDeNiveau;

        private static IGameTexture _pixel;

        private const byte K = 1, E = 2, C = 3, R = 4, M = 5, L = 6, W = 7;

        /// <summary>
        /// Timings for the struck-resource effects; EboulisFondu is also used as the fade time of
        /// rings, and ButinApres as the duration of the bubble wave.
        /// </summary>
        private const double FrissonDuree = 0.55;
        private const double FrissonFrequence = 2.2;
        private const long AnticipationDuCoup = 110;
        private const long ContactDuCoup = 130;
        private const long EboulisApres = 780;
        private const long EboulisFondu = 380;
        private const long MorceauxFonduDebut = 850;
        private const long MorceauxFonduDuree = 320;
        private const long ButinApres = 420;
        private const float GraviteDesDebris = 420f;

        private static long _dernierTic;

        /// <summary>
        /// Returns the world-pixel centre of the resource's tile, or false with x and y left at 0
        /// when its map is not loaded. For example, with a 32-pixel tile width, tile X = 2 gives
        /// 2*32+16 = 80 plus the map's X.
        /// </summary>
        internal static bool CentreDuCoin(Resource ressource, out float x, out float y)
        {
            x = 0;
            y = 0;
            if (!MapInstance.TryGet(ressource.MapId, out var carte))
            {
                return false;
            }

            x = carte.X + ressource.X * TailleCase + TailleCase / 2f;
            y = carte.Y + ressource.Y * HauteurCase + HauteurCase / 2f;
            return true;
        }

        /// <summary>
        /// Visits every resource whose tool is fishing, dead ones included, and lets each run its
        /// own hover check.
        /// </summary>
        internal static void SurvolerLesCoinsDePeche()
        {
            foreach (var entite in Globals.Entities.Values)
            {
                if (entite is not Resource ressource || ressource.Descriptor?.Tool != Peche)
                {
                    continue;
                }

                ressource.SurvolerLeCoinDePeche();
            }
        }

        /// <summary>
        /// Le point est-il dans l'ellipse du bouillon, et sur l'eau quand la carte a un masque d'eau ?
        /// </summary>
        internal static bool SurLeBouillon(Resource ressource, float x, float y)
        {
            // Both the spot centre and the map instance are needed: the centre for the ellipse,
            // the map for its water mask.
            if (!CentreDuCoin(ressource, out var cx, out var cy) || !MapInstance.TryGet(ressource.MapId, out var carte))
            {
                return false;
            }

            var masque = Meteo.EauDeLaCarte(carte, out _);
            // The same scale as in DessinerBouillon, so the clickable area matches what is drawn.
            var echelle = masque == null ? BouillonSansMasque : 1f;
            var dx = (x - cx) / (BouillonRx * echelle);
            // The ellipse centre is 1 pixel below the tile centre, matching yBouillon in
            // DessinerBouillon. Example: with no mask, a point 10 pixels right of centre gives dx
            // = 10/15, and 0.44 is at most 1, so it is inside.
            var dy = (y - cy - 1f) / (BouillonRy * echelle);
            // With a mask, the point must also be water; without one, the ellipse test alone
            // decides.
            return dx * dx + dy * dy <= 1f && (masque == null || Meteo.EstDeLEau(x, y));
        }

        /// <summary>
        /// Draws one spot's bouillon and returns its current strength between 0 and 1, or 0 once it
        /// has faded out. It also advances the fish shadows and spawns bubble effects.
        /// </summary>
        private static float DessinerBouillon(
            Resource ressource,
            MapInstance carte,
            float cx,
            float cy,
            bool onYPeche,
            long maintenant,
            float dt
        )
        {
            // Les poissons de bouillon sont des objets monde, pas un état de l'UI. On élague ceux
            // dont le nœud a quitté la carte, uniquement quand il y en a à élaguer — pas à chaque
            // image, c'est le lot de toutes les cartes visibles.
            if (maintenant > _prochainMenageDesBouillons)
            {
                // Entries whose resource no longer exists in Globals.Entities are dropped. ToArray
                // takes a snapshot first, because removing while enumerating the keys would throw.
                _prochainMenageDesBouillons = maintenant + 5000;
                foreach (var id in Bouillons.Keys.Where(id => !Globals.Entities.ContainsKey(id)).ToArray())
                {
                    Bouillons.Remove(id);
                }
            }

            if (!Bouillons.TryGetValue(ressource.Id, out var bouillon))
            {
                // Created lazily on first draw: a live spot starts at full strength, a dead one at
                // 0 so it stays hidden.
                bouillon = new Bouillon { Force = ressource.IsDead ? 0f : 1f };
                for (var i = 0; i < bouillon.Poissons.Length; i++)
                {
                    // Fish are spread evenly around the circle, with ±0.3 rad of jitter. Rings are
                    // 7 to 19 pixels and speeds are 1.7 to 2.6 radians per second. Phase starts at
                    // the index so the tails do not beat in step.
                    bouillon.Poissons[i] = new PoissonQuiTourne
                    {
                        Angle = i / (float)bouillon.Poissons.Length * 2f * MathF.PI + ((float)Hasard.NextDouble() - 0.5f) * 0.6f,
                        Rayon = 7f + (float)Hasard.NextDouble() * 12f,
                        Vitesse = 1.7f + (float)Hasard.NextDouble() * 0.9f,
                        Phase = i,
                    };
                }

                Bouillons[ressource.Id] = bouillon;
            }

            var dtEnSecondes = dt / 1000f;
            // The target is 0 when the spot is dead, 0.35 while someone is fishing it, and 1
            // otherwise.
            var cible = ressource.IsDead ? 0f : onYPeche ? 0.35f : 1f;
            // Exponential easing at 2.6 per second, capped at 1 so a long frame snaps straight to
            // the target. Example: at 16 ms the factor is 0.0416, so going from 1 toward 0.35
            // drops about 0.027 in one frame.
            bouillon.Force += (cible - bouillon.Force) * MathF.Min(1f, dtEnSecondes * 2.6f);
            var force = bouillon.Force;
            // Below 1 % nothing is drawn and no fish move, so a dead spot costs only this easing
            // step.
            if (force <= 0.01f)
            {
                return 0f;
            }

            // Le masque d'eau de TOUTE la carte, ce poisson compris : c'est ce qui l'empêche de
            // se dessiner sur la terre ferme.
            var masque = Meteo.EauDeLaCarte(carte, out var masqueLargeur);
            var echelle = masque == null ? BouillonSansMasque : 1f;
            // The per-tile phase offset (X*7 + Y*13) keeps neighbouring spots from breathing in
            // step. The amplitude is 1.5 pixels, scaled like the ellipse.
            var vague = MathF.Sin(maintenant / 700f + ressource.X * 7 + ressource.Y * 13) * 1.5f * echelle;
            var yBouillon = cy + 1f;

            // Masque des couches : le bouillon ne se verse QUE sur l'eau.
            RemplirEllipseDansLEau(carte, masque, masqueLargeur, cx, yBouillon, BouillonRx * echelle + vague, BouillonRy * echelle + vague * 0.4f, Fondu(CouleurDuBouillon, 0.12f * force));
            // Three nested fills of about 12 % alpha each; overlaps stack, so the centre reads
            // darker than the rim.
            RemplirEllipseDansLEau(carte, masque, masqueLargeur, cx, yBouillon, 22f * echelle + vague, 9.5f * echelle + vague * 0.4f, Fondu(CouleurDuBouillon, 0.12f * force));
            RemplirEllipseDansLEau(carte, masque, masqueLargeur, cx, yBouillon, BouillonRy * echelle, 5.5f * echelle, Fondu(CouleurDuBouillon, 0.11f * force));

            // Liseré du coin au survol : le halo passe en couleur de liseré.
            if (ressource.IsHovered || ressource.CibleDeRecolteAuClic)
            {
                var liseré = ressource.CouleurDuLisere;
                // The outline sits 1 pixel outside the outer fill and takes the highlight's RGB
                // with a fixed alpha of 220.
                TracerEllipseDansLEau(carte, masque, masqueLargeur, cx, yBouillon, BouillonRx * echelle + 1f, BouillonRy * echelle + 1f, new Color(220, liseré.R, liseré.G, liseré.B));
            }

            // Les poissons de bouillon sont des silhouettes sombres sous la surface : ils n'ont de
            // sens que sur plein bouillon.
            var joieDesPoissons = Borne((force - 0.35f) / 0.65f);

            // Trois poissons sous la surface, chacun à son rythme, sur des anneaux différents.
            for (var i = 0; i < bouillon.Poissons.Length; i++)
            {
                var poisson = bouillon.Poissons[i];
                poisson.Angle += poisson.Vitesse * dtEnSecondes;

                // La trajectoire avance à petits pas continus, et le corps ne change de cap que
                // par un virage continu ci-dessous.
                var rayon = poisson.Rayon
                    * echelle
                    * (1f + 0.18f * MathF.Sin(maintenant / 770f + i * 1.7f))
                    * (1f + (1f - force) * 1.5f);
                var fx = cx + MathF.Cos(poisson.Angle) * rayon;
                // The vertical factor 0.42 flattens the circular orbit to roughly the 30 by 13
                // proportions of the ellipse.
                var fy = yBouillon + MathF.Sin(poisson.Angle) * rayon * 0.42f;

                var emballe = 0f;
                // On the first frame there is no previous position to measure from, so the heading
                // is set tangent to the orbit (angle + 90°).
                if (!poisson.Place)
                {
                    poisson.Place = true;
                    poisson.Cap = poisson.Angle + MathF.PI * 0.5f;
                }
                else if (dtEnSecondes > 0f)
                {
                    // Speed in pixels per second from last frame's position. The heading turns
                    // only above 2 px/s, blended by dt/0.12, so it catches up in about 120 ms
                    // without snapping.
                    var dx = (fx - poisson.X) / dtEnSecondes;
                    var dy = (fy - poisson.Y) / dtEnSecondes;
                    emballe = MathF.Sqrt(dx * dx + dy * dy);
                    if (emballe > 2f)
                    {
                        poisson.Cap += EcartAngle(poisson.Cap, MathF.Atan2(dy, dx)) * MathF.Min(1f, dtEnSecondes / 0.12f);
                    }
                }

                poisson.X = fx;
                poisson.Y = fy;
                // The tail cycle runs at 3 steps per second plus up to 7.2 more from speed, capped
                // at 60 px/s.
                poisson.Phase += dtEnSecondes * (3f + MathF.Min(emballe, 60f) * 0.12f);

                // Skipped when too faint or when the fish's pixel is not water, so shadows never
                // show on land.
                var force_ = 0.55f * joieDesPoissons;
                if (force_ <= 0.01f
                    || !EauSous(carte, masque, masqueLargeur, (int)MathF.Floor(fx), (int)MathF.Floor(fy)))
                {
                    continue;
                }

                // The & 3 keeps the phase's lowest two bits, cycling frames 0, 1, 0, 2 for a
                // back-and-forth tail.
                var pasDeNage = new[] { 0, 1, 0, 2 }[(int)MathF.Floor(poisson.Phase) & 3];
                DessinerMatriceTournee(
                    OmbresDePoisson[pasDeNage],
                    6.5f,
                    2.5f,
                    null,
                    CouleurOmbreDePoisson,
                    carte.X + fx,
                    carte.Y + fy,
                    poisson.Cap,
                    false,
                    force_
                );
            }

            // Bubbles appear only on a live, unfished, mostly full patch, every 160 to 319 ms,
            // since Next(160) yields 0 to 159.
            if (!ressource.IsDead && !onYPeche && force > 0.6f && maintenant >= bouillon.ProchaineBulle)
            {
                bouillon.ProchaineBulle = maintenant + 160 + Hasard.Next(160);
                var angle = (float)Hasard.NextDouble() * 2f * MathF.PI;
                // The square root of a uniform value spreads the points evenly over the ellipse's
                // area instead of bunching them at the centre.
                var distance = MathF.Sqrt((float)Hasard.NextDouble());
                var x = cx + MathF.Cos(angle) * 15f * echelle * distance;
                var y = yBouillon + MathF.Sin(angle) * 6f * echelle * distance;
                // Effects are spawned only when the chosen pixel is water.
                if (EauSous(carte, masque, masqueLargeur, (int)MathF.Floor(x), (int)MathF.Floor(y)))
                {
                    Gerbes.Add(new Gerbe(ressource.MapId, x, y, maintenant, Hasard.Next(), 0.7f, GerbeDuBouillon));
                    Ondes.Add(new Onde(ressource.MapId, x, y, maintenant, ButinApres, false, 0.55f));
                    for (var i = 0; i < 2; i++)
                    {
                        Eclats.Add(new Eclat
                        {
                            Genre = Genre.Goutte,
                            MapId = ressource.MapId,
                            X = x,
                            Y = y - 2,
                            Vx = ((float)Hasard.NextDouble() - 0.5f) * 1.2f,
                            Vy = -1.3f - (float)Hasard.NextDouble() * 0.6f,
                            Sol = y + (float)Hasard.NextDouble(),
                            Couleur = CouleursGouttes[Hasard.Next(2)],
                            Taille = 1,
                            Ne = maintenant + 30,
                        });
                    }

                    // Only one gerbe is added per bubble, so dropping the oldest keeps the list at
                    // 40.
                    if (Gerbes.Count > 40)
                    {
                        Gerbes.RemoveAt(0);
                    }
                }
            }

            return force;
        }

        /// <summary>
        /// Le masque d'eau a la grille de la carte : il suffit d'un indice pour savoir si une case
        /// est de l'eau. <b>Hors du masque, on retombe sur la vraie tuile</b> — les masques
        /// s'arrêtent au bord et un poisson peut nager juste au-delà.
        /// </summary>
        private static bool EauSous(MapInstance carte, byte[] masque, int largeur, int px, int py)
        {
            // With no mask, every point counts as water, which is why callers shrink the patch
            // with BouillonSansMasque.
            if (masque == null || largeur <= 0)
            {
                return true;
            }

            // The mask's height is derived as Length / largeur. Outside the mask, the real tile is
            // tested at the pixel's centre in world coordinates.
            var hauteur = masque.Length / largeur;
            if (px < 0 || py < 0 || px >= largeur || py >= hauteur)
            {
                return Meteo.EstDeLEau(carte.X + px + 0.5f, carte.Y + py + 0.5f);
            }

            // Row-major indexing; any non-zero byte means water.
            return masque[py * largeur + px] != 0;
        }

        /// <summary>
        /// Remplit une ellipse ligne par ligne, en sautant les cases qui ne sont pas de l'eau.
        /// Un point est testé au centre de la case.
        /// </summary>
        private static void RemplirEllipseDansLEau(
            MapInstance carte,
            byte[] masque,
            int largeur,
            float cx,
            float cy,
            float rx,
            float ry,
            Color couleur
        )
        {
            // Degenerate radii or a fully transparent colour draw nothing.
            if (rx <= 0 || ry <= 0 || couleur.A == 0)
            {
                return;
            }

            // Each row is tested at its centre (ligne + 0.5); rows whose centre falls outside the
            // ellipse are skipped.
            for (var ligne = (int)MathF.Floor(cy - ry); ligne <= (int)MathF.Ceiling(cy + ry); ligne++)
            {
                var dy = (ligne + 0.5f - cy) / ry;
                if (dy * dy > 1f)
                {
                    continue;
                }

                // Half-width of the chord at this row, from x²/rx² + y²/ry² = 1. Rounding the ends
                // makes the span right-exclusive.
                var demi = rx * MathF.Sqrt(1f - dy * dy);
                var gauche = (int)MathF.Round(cx - demi);
                var droite = (int)MathF.Round(cx + demi);

                for (var x = gauche; x < droite; x++)
                {
                    if (!EauSous(carte, masque, largeur, x, ligne))
                    {
                        continue;
                    }

                    // Une seule étagère par suite de cases d'eau : la couleur est uniforme.
                    var debut = x;
                    // Consumes the whole run of water cells. The loop's own x++ then skips the
                    // cell that ended it, which is either land or droite.
                    while (x < droite && EauSous(carte, masque, largeur, x, ligne))
                    {
                        x++;
                    }

                    // One rectangle per water run instead of one per pixel.
                    Rect(carte.X + debut, carte.Y + ligne, x - debut, 1, couleur);
                }
            }
        }

        /// <summary>
        /// Le pourtour d'une ellipse, point par point : le liseré suit la forme sans remplir son
        /// intérieur. Mêmes cases d'eau que <see cref="RemplirEllipseDansLEau"/>.
        /// </summary>
        private static void TracerEllipseDansLEau(
            MapInstance carte,
            byte[] masque,
            int largeur,
            float cx,
            float cy,
            float rx,
            float ry,
            Color couleur
        )
        {
            // Une case peut tomber plusieurs fois (angles proches sur une petite ellipse) : on ne la
            // redessine pas.
            var dejaFaites = new HashSet<(int, int)>();
            // Samples about 1.5 times the approximate circumference π(rx+ry), with at least 12
            // points. Example: rx 31, ry 14 gives 212 samples.
            var points = Math.Max(12, (int)(MathF.PI * (rx + ry) * 1.5f));
            for (var i = 0; i < points; i++)
            {
                var a = (float)i / points * 2f * MathF.PI;
                var x = (int)MathF.Floor(cx + MathF.Cos(a) * rx);
                var y = (int)MathF.Floor(cy + MathF.Sin(a) * ry);
                // HashSet.Add returns false for a cell already seen, so each pixel is drawn at
                // most once.
                if (!dejaFaites.Add((x, y)) || !EauSous(carte, masque, largeur, x, y))
                {
                    continue;
                }

                Rect(carte.X + x, carte.Y + y, 1, 1, couleur);
            }
        }

        private static Color CouleurDuFlotteur(char lettre)
        {
            // Maps the letter codes of the float pattern to colours; any other letter is white.
            return lettre switch
            {
                'a' => FlotteurAntenne,
                'k' => FlotteurContour,
                'R' => FlotteurReflet,
                'r' => FlotteurRouge,
                'w' => FlotteurVentre,
                _ => Color.White,
            };
        }

        /// <summary>
        /// Le coin de pêche le plus proche dans le cône de lancer devant le joueur, sur sa carte.
        /// </summary>
        public static Resource CoinDePecheDevant(Entity joueur)
        {
            // Keeps the spot with the smallest squared distance; on a tie, the first one met in
            // Globals.Entities wins.
            Resource meilleur = null;
            var plusProche = int.MaxValue;
            foreach (var entite in Globals.Entities.Values)
            {
                if (entite is not Resource ressource || ressource.IsDead)
                {
                    continue;
                }

                if (ressource.Descriptor?.Tool != Peche || ressource.MapId != joueur.MapId)
                {
                    continue;
                }

                var dx = ressource.X - joueur.X;
                var dy = ressource.Y - joueur.Y;
                if (!DansLeConeDeLancer(joueur.DirectionFacing, dx, dy))
                {
                    continue;
                }

                var distance = dx * dx + dy * dy;
                if (distance < plusProche)
                {
                    plusProche = distance;
                    meilleur = ressource;
                }
            }

            return meilleur;
        }

        private static bool DansLeConeDeLancer(Direction direction, int dx, int dy)
        {
            // The player's own tile (distance 0) and anything past squared range 10 are rejected
            // before the direction test.
            var distance = dx * dx + dy * dy;
            if (distance == 0 || distance > PorteeDeLancerAuCarre)
            {
                return false;
            }

            // Cardinal directions use a 90° cone around the axis; diagonals accept the whole
            // quadrant, axes included. Example: facing Right, (3,1) passes, but (1,2) fails
            // because |dy| > dx.
            return direction switch
            {
                Direction.Right => dx >= 1 && Math.Abs(dy) <= dx,
                Direction.Left => dx <= -1 && Math.Abs(dy) <= -dx,
                Direction.Down => dy >= 1 && Math.Abs(dx) <= dy,
                Direction.Up => dy <= -1 && Math.Abs(dx) <= -dy,
                Direction.UpLeft => dx <= 0 && dy <= 0,
                Direction.UpRight => dx >= 0 && dy <= 0,
                Direction.DownLeft => dx <= 0 && dy >= 0,
                Direction.DownRight => dx >= 0 && dy >= 0,
                _ => false,
            };
        }

        /// <summary>
        /// Une cible attaquable sur la case devant soi (hors coins de pêche) : on ne pêche pas par
        /// réflexe sur ce qu'on voudrait frapper.
        /// </summary>
        private static bool AttaquableDevant(Entity entite)
        {
            var x = entite.X;
            var y = entite.Y;
            // Moves the probe one tile along the facing direction, so diagonals reach the corner
            // tile.
            switch (entite.DirectionFacing)
            {
                case Direction.Up:
                    y -= 1;
                    break;
                case Direction.Down:
                    y += 1;
                    break;
                case Direction.Left:
                    x -= 1;
                    break;
                case Direction.Right:
                    x += 1;
                    break;
                case Direction.UpLeft:
                    x -= 1;
                    y -= 1;
                    break;
                case Direction.UpRight:
                    x += 1;
                    y -= 1;
                    break;
                case Direction.DownLeft:
                    x -= 1;
                    y += 1;
                    break;
                case Direction.DownRight:
                    x += 1;
                    y += 1;
                    break;
            }

            foreach (var entiteDevant in Globals.Entities.Values)
            {
                // Skips the entity itself, other maps, other tiles, anything that cannot be
                // attacked, and anything already dying.
                if (ReferenceEquals(entiteDevant, entite)
                    || entiteDevant.MapId != entite.MapId
                    || entiteDevant.X != x
                    || entiteDevant.Y != y
                    || !entiteDevant.CanBeAttacked
                    || entiteDevant.IsDying)
                {
                    continue;
                }

                if (entiteDevant is Resource ressourceDevant)
                {
                    // A fishing spot in front does not count, so casting at an adjacent spot is
                    // not blocked.
                    if (ressourceDevant.Descriptor?.Tool == Peche)
                    {
                        continue;
                    }
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// L'image à montrer quand le joueur pêche, sinon <c>null</c> : l'attaque normale garde
        /// ses images. Un pêcheur en cours termine d'abord son geste (voir <see cref="ImageDuPecheur"/>).
        /// </summary>
        public static int? PoseDePeche(Entity entite)
        {
            // Non-players and walking players keep their normal frames.
            if (entite is not Player || entite.IsMoving)
            {
                return null;
            }

            // A cast already under way shows its own frame even after the attack key is released,
            // until the record reports Termine.
            if (Pecheurs.TryGetValue(entite.Id, out var pecheur) && !pecheur.Termine)
            {
                return ImageDuPecheur(pecheur, Timing.Global.Milliseconds);
            }

            // A new fishing pose needs an attack in progress, a spot in the cone, and nothing
            // attackable on the next tile. Otherwise the attack keeps its usual animation.
            if (!entite.IsAttacking || CoinDePecheDevant(entite) == null || AttaquableDevant(entite))
            {
                return null;
            }

            // Frame 0 is the starting pose before any Pecheur record exists.
            return 0;
        }

        /// <summary>
        /// Shifts the sprite rectangle back along the facing for the rod's recoil and upward for
        /// the joy hop. The Pecheurs.Count check avoids a lookup when nobody is fishing.
        /// </summary>
        private static FloatRect DecalageDePeche(Entity entite, FloatRect rectangle)
        {
            if (Pecheurs.Count == 0
                || !Pecheurs.TryGetValue(entite.Id, out var pecheur)
                || pecheur.Termine
                || entite.IsMoving)
            {
                return rectangle;
            }

            var maintenant = Timing.Global.Milliseconds;
            var avant = Arrondi(Recul(pecheur, maintenant));
            var joie = SautDeJoie(pecheur, maintenant);
            // When both offsets round to zero, the rectangle is returned untouched.
            if (avant == 0 && joie == 0)
            {
                return rectangle;
            }

            var orientation = OrientationDe(DirectionDuSprite(pecheur.Direction));

            return new FloatRect(
                rectangle.X - orientation.AvantX * avant,
                rectangle.Y - orientation.AvantY * avant - joie,
                rectangle.Width,
                rectangle.Height
            );
        }

        // Haut / bas / gauche / droite, pas les diagonales : l'image d'attaque n'en a que
        // quatre.
        private static Direction DirectionDuSprite(Direction direction)
        {
            // Diagonals fold onto Left or Right; Up stays Up, and Down or any other value becomes
            // Down.
            return direction switch
            {
                Direction.Left or Direction.DownLeft or Direction.UpLeft => Direction.Left,
                Direction.Right or Direction.DownRight or Direction.UpRight => Direction.Right,
                Direction.Up => Direction.Up,
                _ => Direction.Down,
            };
        }

        private static Orientation OrientationDe(Direction direction)
        {
            // The first two values are the unit step along the facing, which DecalageDePeche
            // multiplies by the recoil.
            return direction switch
            {
                Direction.Left => new Orientation(-1, 0, 0f),
                Direction.Right => new Orientation(1, 0, 0f),
                Direction.Up => new Orientation(0, -1, 3f),
                _ => new Orientation(0, 1, 2f),
            };
        }

        /// <summary>
        /// Finds the opaque bounding box (alpha ≥ 128) of one sprite frame, cached by texture name
        /// and source rectangle. The proportional fallback box for a 32×48 frame is x 8 to 24, y 16
        /// to 47.
        /// </summary>
        private static Silhouette SilhouetteDe(IGameTexture texture, FloatRect source)
        {
            var largeur = (int)source.Width;
            var hauteur = (int)source.Height;
            var fallback = new Silhouette(
                (int)(largeur * 0.28f),
                (int)MathF.Ceiling(largeur * 0.75f),
                (int)(hauteur * 0.35f),
                (int)MathF.Ceiling(hauteur * 0.96f)
            );
            if (texture == null || largeur <= 0 || hauteur <= 0)
            {
                return fallback;
            }

            // A null texture name becomes an empty string so the tuple key stays usable.
            var cle = (texture.Name ?? string.Empty, (int)source.X, (int)source.Y, largeur, hauteur);
            if (Silhouettes.TryGetValue(cle, out var existante))
            {
                return existante;
            }

            var masque = MasqueDe(texture, source);
            if (masque == null)
            {
                return fallback;
            }

            var gauche = masque.Largeur;
            var droite = 0;
            var haut = masque.Hauteur;
            var bas = 0;
            for (var y = 0; y < masque.Hauteur; y++)
            {
                for (var x = 0; x < masque.Largeur; x++)
                {
                    if (masque.Alpha(x, y) < 128)
                    {
                        continue;
                    }

                    gauche = Math.Min(gauche, x);
                    droite = Math.Max(droite, x + 1);
                    haut = Math.Min(haut, y);
                    bas = Math.Max(bas, y + 1);
                }
            }

            // If no pixel is opaque, gauche stays at the width and droite at 0, so the test fails
            // and the fallback is used.
            var silhouette = droite > gauche && bas > haut
                ? new Silhouette(gauche, droite, haut, bas)
                : fallback;

            // The cache is emptied entirely rather than evicted entry by entry, bounding it at 257
            // entries.
            if (Silhouettes.Count > 256)
            {
                Silhouettes.Clear();
            }

            Silhouettes[cle] = silhouette;

            return silhouette;
        }

        /// <summary>
        /// Hand point inside the frame: 30 % of the height up from the bottom. Left or Right moves
        /// 10 % of the width off centre; Up and Down use the right edge minus 2. Example: box x 8
        /// to 24, y 16 to 47, facing Right gives (17, 38).
        /// </summary>
        private static (float X, float Y) MainDansLImage(Silhouette silhouette, Direction direction)
        {
            var largeur = silhouette.Droite - silhouette.Gauche;
            var hauteur = silhouette.Bas - silhouette.Haut;
            var cx = (silhouette.Gauche + silhouette.Droite) / 2f;
            var y = silhouette.Bas - MathF.Round(hauteur * 0.30f);
            var x = direction switch
            {
                Direction.Left => MathF.Floor(cx - largeur * 0.10f),
                Direction.Right => MathF.Floor(cx + largeur * 0.10f),
                _ => silhouette.Droite - 2f,
            };

            return (x, y);
        }

        private static Pecheur NouveauLancer(Entity entite, Resource coin, long maintenant)
        {
            // Copies the spot's position and the player's tile and facing at cast time, so later
            // drawing does not depend on either entity still being present.
            var pecheur = new Pecheur
            {
                Coin = coin.Id,
                CoinMapId = coin.MapId,
                CoinX = coin.X,
                CoinY = coin.Y,
                MapId = entite.MapId,
                TuileX = entite.X,
                TuileY = entite.Y,
                Direction = entite.DirectionFacing,
                Phase = PhaseDePeche.Lancer,
                Debut = maintenant,
                DernierGeste = maintenant,
                Precedent = maintenant - 1,
                DernierPas = maintenant,
            };
            // Replaces any previous record for this player, finished or not.
            Pecheurs[entite.Id] = pecheur;

            return pecheur;
        }

        /// <summary>
        /// Returns false for non-players. If the player has no live cast on this spot in the Lancer
        /// phase, a new cast starts and carries the precision flag. Otherwise the gesture counts as
        /// a hook.
        /// </summary>
        private static bool GesteDePeche(Resource coin, Entity pecheurEntite, bool precis, long maintenant)
        {
            if (pecheurEntite is not Player)
            {
                return false;
            }

            if (!Pecheurs.TryGetValue(pecheurEntite.Id, out var pecheur)
                || pecheur.Termine
                || pecheur.Coin != coin.Id
                || pecheur.Phase != PhaseDePeche.Lancer)
            {
                NouveauLancer(pecheurEntite, coin, maintenant).LancerPrecis = precis;
                return true;
            }

            pecheur.DernierGeste = maintenant;
            // -1 cancels any scheduled bite; ArmerMorsure arms one only while MordDepuis is
            // negative.
            pecheur.MordDepuis = -1;
            // While the float is still in hand or in the air, the hook is deferred until it lands
            // rather than applied now.
            if (pecheur.Flotteur is EtatFlotteur.Main or EtatFlotteur.Vol)
            {
                pecheur.FerrerEnAttente = true;
                // OR keeps a precise flag once set, so a later imprecise gesture cannot clear it
                // before the float lands.
                pecheur.FerrerEnAttentePrecis |= precis;
            }
            else
            {
                pecheur.Ferrer = maintenant;
                pecheur.FerrerPrecis = precis;
            }

            return true;
        }

        private static bool PrecisDePeche(Resource coin, Entity pecheurEntite, long maintenant)
        {
            // Only a live cast on this same spot can be made precise; in any other phase the call
            // simply succeeds.
            if (pecheurEntite == null || !Pecheurs.TryGetValue(pecheurEntite.Id, out var pecheur) || pecheur.Termine || pecheur.Coin != coin.Id)
            {
                return false;
            }

            if (pecheur.Phase != PhaseDePeche.Lancer)
            {
                return true;
            }

            // Before the float lands, precision goes to the pending hook if there is one,
            // otherwise to the cast itself.
            if (pecheur.Flotteur is EtatFlotteur.Main or EtatFlotteur.Vol)
            {
                if (pecheur.FerrerEnAttente)
                {
                    pecheur.FerrerEnAttentePrecis = true;
                }
                else
                {
                    pecheur.LancerPrecis = true;
                }

                return true;
            }

            // A hook made less than 400 ms ago can still be upgraded once. The gold ring, splash
            // and drops play only when at least PlongeeBouchon (55 ms) has passed since the hook.
            if (maintenant - pecheur.Ferrer < 400 && !pecheur.FerrerPrecis)
            {
                pecheur.FerrerPrecis = true;
                if (maintenant - pecheur.Ferrer >= PlongeeBouchon)
                {
                    AnneauDore(pecheur, maintenant);
                    AjouterGerbe(pecheur.CoinMapId, pecheur.Fx, pecheur.Fy, maintenant, GerbeTouche, 0.9f);
                    ProjeterGouttes(pecheur.CoinMapId, pecheur.Fx, pecheur.Fy, maintenant, 3, 1.1f, CentreDuCoinX(pecheur), CentreDuCoinY(pecheur));
                }
            }

            return true;
        }

        private static bool PriseDePeche(Resource coin, Entity pecheurEntite, long maintenant)
        {
            if (pecheurEntite is not Player)
            {
                return false;
            }

            // Same test as GesteDePeche: with no matching live cast, a new cast starts with the
            // catch already pending.
            if (!Pecheurs.TryGetValue(pecheurEntite.Id, out var pecheur)
                || pecheur.Termine
                || pecheur.Coin != coin.Id
                || pecheur.Phase != PhaseDePeche.Lancer)
            {
                NouveauLancer(pecheurEntite, coin, maintenant).PriseEnAttente = true;
                return true;
            }

            pecheur.DernierGeste = maintenant;
            pecheur.MordDepuis = -1;
            // A catch while the float is in hand or in flight is deferred; otherwise the Prise
            // phase starts now.
            if (pecheur.Flotteur is EtatFlotteur.Main or EtatFlotteur.Vol)
            {
                pecheur.PriseEnAttente = true;
            }
            else
            {
                CommencerPrise(pecheur, maintenant);
            }

            return true;
        }

        /// <summary>
        /// Au bout d'un instant sur un bouchon calmé après un lancer : le poisson mord, en une
        /// salve.
        /// </summary>
        private static void ArmerMorsure(Resource coin, Entity pecheurEntite, long maintenant)
        {
            // Does nothing without a live Lancer-phase cast on this spot, or when a bite is
            // already scheduled.
            if (pecheurEntite == null || !Pecheurs.TryGetValue(pecheurEntite.Id, out var pecheur) || pecheur.Termine || pecheur.Coin != coin.Id || pecheur.Phase != PhaseDePeche.Lancer || pecheur.MordDepuis >= 0)
            {
                return;
            }

            // The bite comes 480 ms after the later of the last hook and the float settling, and
            // at least 1 ms from now. Example: Debut 1000 with no hook gives 1900 + 480 = 2380; if
            // it is already 3000, it becomes 3001.
            var annonce = Math.Max(pecheur.Ferrer, pecheur.Debut + BouchonPose);
            pecheur.MordDepuis = Math.Max(maintenant + 1, annonce + AvantMorsure);
            pecheur.MorsuresFaites = 0;
        }

        private static void CommencerPrise(Pecheur pecheur, long debut)
        {
            // Debut becomes the catch's start time, and every pending hook, catch or bite is
            // cleared so none fires during the catch.
            pecheur.Phase = PhaseDePeche.Prise;
            pecheur.Debut = debut;
            pecheur.MordDepuis = -1;
            pecheur.FerrerEnAttente = false;
            pecheur.PriseEnAttente = false;
        }

        /// <summary>
        /// On ramène ce qui est en main : d'où en est la canne, où pendait la corde. Le bouchon
        /// remontera par le même chemin, à l'envers.
        /// </summary>
        private static void CommencerRamener(Pecheur pecheur, long maintenant, bool rapide)
        {
            // Repeated calls do not restart a reel-in already under way.
            if (pecheur.Phase == PhaseDePeche.Ramener)
            {
                return;
            }

            // The rod angle is read while the record still holds the previous phase and start
            // time.
            pecheur.AngleAuRamener = AngleCanne(pecheur, maintenant);
            pecheur.Phase = PhaseDePeche.Ramener;
            pecheur.Debut = maintenant;
            pecheur.DureeRamener = rapide ? RamenerViteMs : RamenerLigneMs;
            pecheur.MordDepuis = -1;
            pecheur.Poisson = null;
            // A float still in the air, or a line not yet built, is stowed at once with zero
            // duration, so there is no path to retrace.
            if (pecheur.Flotteur == EtatFlotteur.Vol || !pecheur.CordePrete)
            {
                pecheur.Flotteur = EtatFlotteur.Range;
                pecheur.DureeRamener = 0;
                return;
            }

            if (pecheur.Flotteur == EtatFlotteur.Eau)
            {
                // A ring where the float leaves the water.
                AjouterRond(pecheur.CoinMapId, pecheur.Fx, pecheur.Fy + 1f, maintenant, 7f, EboulisFondu, 0.6f);
            }

            // The line's end point and length are saved so the float can come back along the same
            // path in reverse.
            var bout = pecheur.Corde.Bout;
            pecheur.RameneDepuis = new Point3(bout.X, bout.Y, bout.H);
            pecheur.LongueurAuRamener = pecheur.Corde.Longueur;
            pecheur.Flotteur = EtatFlotteur.Ramene;
        }

        private static Pecheur PecheurDuCoin(Guid coin)
        {
            // Returns the first unfinished record on the spot, in dictionary order, or null.
            foreach (var pecheur in Pecheurs.Values)
            {
                if (!pecheur.Termine && pecheur.Coin == coin)
                {
                    return pecheur;
                }
            }

            return null;
        }

        /// <summary>
        /// Tile centres in map-local pixels, without the map offset.
        /// </summary>
        private static float CentreDuCoinX(Pecheur pecheur) => pecheur.CoinX * TailleCase + TailleCase / 2f;

        private static float CentreDuCoinY(Pecheur pecheur) => pecheur.CoinY * HauteurCase + HauteurCase / 2f;

        /// <summary>
        /// Le point où va le bouchon : le centre du coin, un peu ramené vers le pêcheur.
        /// </summary>
        private static (float X, float Y) CibleDuBouchon(Pecheur pecheur)
        {
            // The float lands 5 pixels toward the fisher horizontally and 3 vertically, plus 1
            // down. Example: with the spot to the fisher's right, Sign is 1, so x is the centre
            // minus 5.
            return (
                CentreDuCoinX(pecheur) - Math.Sign(pecheur.CoinX - pecheur.TuileX) * 5,
                CentreDuCoinY(pecheur) - Math.Sign(pecheur.CoinY - pecheur.TuileY) * 3 + 1f
            );
        }

        /// <summary>
        /// Le poisson grignote : le bouchon s'enfonce un peu et laisse un rond. Pas pendant qu'on
        /// le remonte ni juste après qu'il s'est posé.
        /// </summary>
        private static void Grignoter(Guid coin)
        {
            var pecheur = PecheurDuCoin(coin);
            var maintenant = Timing.Global.Milliseconds;
            // A nibble needs a float resting in water during Lancer, at least 500 ms since the
            // later of the hook and the landing, and 520 ms since the last twitch.
            if (pecheur == null || pecheur.Phase != PhaseDePeche.Lancer || pecheur.Flotteur != EtatFlotteur.Eau || maintenant - Math.Max(pecheur.Ferrer, pecheur.Pose) < 500 || maintenant - pecheur.DernierTwitch < 520)
            {
                return;
            }

            pecheur.DernierTwitch = maintenant;
            // The 70 is added to the float's dip value, and a small ring marks the spot.
            pecheur.Creux.V += 70f;
            AjouterRond(pecheur.CoinMapId, pecheur.Fx, pecheur.Fy + 1, maintenant, 6f, EboulisFondu, 0.55f);
        }

        private static void SonDePeche(string fichier, Entity source)
        {
            // Without a source entity, no sound is played.
            if (source != null)
            {
                Intersect.Client.Core.Sounds.CombatAudio.Play(fichier, source, 0.06f);
            }
        }
    }
}
