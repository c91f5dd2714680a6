/*
 * Turns harvesting into on-screen and audible feedback: hit sounds, flying wood pieces and
 * sawdust, falling leaves, water drops, spreading dust and water ripples, and a progress bar above
 * the local player. The spawn methods append particles to the shared Eclats list, with coordinates
 * relative to their map and a birth time, and DessinerEclats advances, draws and removes them each
 * frame. DessinerSol draws the ground layer and Dessiner the overlay layer, and each keeps its own
 * last-frame time so its dt measures its own interval. The primitives here all draw through Rect,
 * which stretches one lazily fetched white pixel with additive blending, and they also build the
 * rotated pixel matrices for wood pieces and fish.
 */
using Intersect.Client.Core;
using Intersect.Client.Core.Sounds;
using Intersect.Client.Entities;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;
using Intersect.Enums;
using Intersect.Framework.Core;

using MapInstance = Intersect.Client.Maps.MapInstance;

using Color = Intersect.Color;
using Rectangle = Intersect.Client.Framework.GenericClasses.FloatRect;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Intersect.Client.Entities;

/// <summary>
/// Ce qui se voit et s'entend quand un joueur récolte : le bois tombe et se
/// brise, les feuilles se dispersent, l'eau fait ses ronds, et une barre au-dessus
/// du joueur suit la ressource en cours.
/// </summary>
public static partial class Recolte
{
    #region sons

    // Le son d'un coup selon le métier de la ressource ; le dernier coup a le sien.
    private static void JouerSon(Resource ressource, bool fin)
    {
        // Metier values 1 and 3 select the rock and water sounds, and any other value falls back
        // to wood. The fixed rock and water file names apply only to the final hit, while the wood
        // final hit is drawn at random from SonsBoisFin.
        var son = Metier(ressource) switch
        {
            1 when fin => "recolte_roche_fin.wav",
            1 => SonsRoche[Hasard.Next(SonsRoche.Length)],
            3 when fin => "recolte_eau_prise.wav",
            3 => SonsEau[Hasard.Next(SonsEau.Length)],
            _ => fin ? SonsBoisFin[Hasard.Next(SonsBoisFin.Length)] : SonsBois[Hasard.Next(SonsBois.Length)]
        };

        CombatAudio.Play(son, ressource, 0.06f);
    }

    #endregion

    #region le bois

    /// <summary>
    /// Positions are stored minus carte.X/Y so each particle stays attached to its map and is
    /// shifted back to world space when drawn. ix/iy is the impact point, pied is the ground height
    /// used as the landing line, and sens is the throw direction.
    /// </summary>
    private static void LancerCopeaux(Guid mapId, MapInstance carte, float ix, float iy, float pied, int sens, bool fort, long maintenant)
    {
        // A strong hit throws five pieces and a normal hit throws three; the order of shapes is
        // fixed.
        var pieces = fort
            ? new[] { FormeBois.Ecorce, FormeBois.Eclat, FormeBois.Copeau, FormeBois.Ecorce, FormeBois.Eclat }
            : new[] { FormeBois.Ecorce, FormeBois.Eclat, FormeBois.Copeau };

        // A sens of 0 is replaced by a random -1 or 1. Any other value is used unchanged as a
        // multiplier.
        var tomber = sens == 0 ? Hasard.Next(2) == 0 ? -1 : 1 : sens;

        for (var i = 0; i < pieces.Length; i++)
        {
            // Only index 2 (i % 3 == 2) flies against the main direction, in both the three-piece
            // and the five-piece set.
            var dehors = i % 3 == 2 ? -tomber : tomber;
            // Births are staggered by i * HauteurDuPoing so the pieces appear one after another,
            // and DessinerEclats ignores each one until its Ne. The landing line Sol is spread
            // between pied - 4 and pied + 4 in map coordinates.
            Eclats.Add(new Eclat
            {
                Genre = Genre.Bois,
                Forme = pieces[i],
                MapId = mapId,
                X = ix - carte.X + dehors,
                Y = iy - carte.Y + ((float)Hasard.NextDouble() - 0.5f) * 5,
                Vx = dehors * (0.6f + (float)Hasard.NextDouble() * 1.3f),
                Vy = -1.3f - (float)Hasard.NextDouble() * 1.5f,
                Angle = Hasard.Next(16),
                Tour = dehors * (0.3f + (float)Hasard.NextDouble() * 0.4f),
                Sol = pied - carte.Y + 4 - (float)Hasard.NextDouble() * 8,
                Ne = maintenant + i * HauteurDuPoing,
            });
        }

        // The five sawdust specks get no Sol and never land. DessinerEclats removes them once they
        // are older than AvantMorsure, and about 80 % of them go the main way.
        for (var i = 0; i < 5; i++)
        {
            Eclats.Add(new Eclat
            {
                Genre = Genre.Sciure,
                MapId = mapId,
                X = ix - carte.X,
                Y = iy - carte.Y + ((float)Hasard.NextDouble() - 0.5f) * 6,
                Vx = (Hasard.NextDouble() < 0.8 ? tomber : -tomber) * (0.3f + (float)Hasard.NextDouble() * 1.3f),
                Vy = -0.5f - (float)Hasard.NextDouble() * 0.9f,
                Couleur = Hasard.Next(2) == 0 ? PaletteBois[5] : PaletteBois[4],
                Ne = maintenant,
            });
        }

        // Called after every burst so the list never keeps more than 400 entries.
        Limiter();
    }

    #endregion

    #region le décor des autres ressources

    /// <summary>
    /// Spawns nombre leaves. One in three drifts against sens, births are 10 ms apart, and a third
    /// of them are 2 px wide.
    /// </summary>
    private static void LancerFeuilles(Guid mapId, MapInstance carte, float ix, float iy, float pied, int sens, int nombre, long maintenant)
    {
        for (var i = 0; i < nombre; i++)
        {
            var dehors = Hasard.Next(3) == 0 ? -sens : sens;
            // With sens 0 both branches give 0, so a random side is picked here instead.
            if (dehors == 0)
            {
                dehors = Hasard.Next(2) == 0 ? -1 : 1;
            }

            Eclats.Add(new Eclat
            {
                Genre = Genre.Feuille,
                MapId = mapId,
                X = ix - carte.X + ((float)Hasard.NextDouble() - 0.5f) * 10,
                Y = iy - carte.Y - (float)Hasard.NextDouble() * 10,
                Vx = dehors * (0.2f + (float)Hasard.NextDouble() * 0.9f),
                Vy = -0.6f - (float)Hasard.NextDouble() * 1.0f,
                Sol = pied - carte.Y + 3 - (float)Hasard.NextDouble() * 8,
                Couleur = CouleursFeuilles[Hasard.Next(CouleursFeuilles.Length)],
                Taille = Hasard.Next(3) == 0 ? 2 : 1,
                Ne = maintenant + i * 10,
            });
        }

        Limiter();
    }

    /// <summary>
    /// Eclats is only appended to, so the front holds the oldest entries. With 405 entries, the
    /// first 5 are removed.
    /// </summary>
    private static void Limiter()
    {
        if (Eclats.Count > 400)
        {
            Eclats.RemoveRange(0, Eclats.Count - 400);
        }
    }

    #endregion

    #region dessin

    /// <summary>
    /// k is elapsed time in 16.7 ms frame units, so every per-frame speed, gravity and drag below
    /// scales with the real frame time. The loop runs backwards so RemoveAt(i) never skips the next
    /// entry.
    /// </summary>
    private static void DessinerEclats(float k, long maintenant)
    {
        for (var i = Eclats.Count - 1; i >= 0; i--)
        {
            var e = Eclats[i];

            // Not born yet: the particle is kept but neither moved nor drawn.
            if (maintenant < e.Ne)
            {
                continue;
            }

            var age = maintenant - e.Ne;
            // Lifetimes: sawdust lasts AvantMorsure ms, drops 900 ms, and wood and leaves last
            // 1300 ms after they come to rest (Repos >= 0). Until they rest, only the 5000 ms cap
            // below removes them.
            var finie = e.Genre switch
            {
                Genre.Sciure => age > AvantMorsure,
                Genre.Goutte => age > 900,
                Genre.Bois or Genre.Feuille => e.Repos >= 0 && maintenant - e.Repos > 1300,
                _ => age > 1500,
            };

            // The 5000 ms cap applies to every kind. A particle whose map is no longer available
            // is dropped too.
            if (finie || age > 5000 || !MapInstance.TryGet(e.MapId, out var carte))
            {
                Eclats.RemoveAt(i);
                continue;
            }

            if (e.Genre == Genre.Sciure)
            {
                e.X += e.Vx * k;
                e.Y += e.Vy * k;
                e.Vy += 0.10f * k;
                // Drag is applied as 0.93^k, so it stays the same per unit of time whatever the
                // frame rate. Alpha falls linearly over 480 ms, for example to half at 240 ms;
                // Fondu clamps it, so older sawdust stays invisible until it is removed.
                e.Vx *= MathF.Pow(0.93f, k);
                Point(carte.X + e.X, carte.Y + e.Y, Fondu(e.Couleur, 1f - age / 480f));
                continue;
            }

            if (e.Genre == Genre.Goutte)
            {
                e.X += e.Vx * k;
                e.Y += e.Vy * k;
                e.Vy += 0.16f * k;
                // A drop vanishes as soon as it falls through its Sol line; it does not bounce.
                if (e.Y >= e.Sol && e.Vy > 0)
                {
                    Eclats.RemoveAt(i);
                    continue;
                }
                Rect(MathF.Floor(carte.X + e.X), MathF.Floor(carte.Y + e.Y), e.Taille, e.Taille, e.Couleur);
                continue;
            }

            // Repos < 0 means still airborne. Leaves fall with a third of the wood gravity and
            // their speed is capped below.
            if (e.Repos < 0)
            {
                var grav = e.Genre == Genre.Feuille ? 0.05f : 0.16f;
                e.X += e.Vx * k;
                e.Y += e.Vy * k;
                e.Vy += grav * k;
                e.Angle += e.Tour * k;
                if (e.Genre == Genre.Feuille)
                {
                    e.Vy = MathF.Min(e.Vy, 0.7f); // plane, jamais trop vite
                    // Side-to-side sway with a period of about 754 ms (2π·120). Using Sol as the
                    // phase keeps leaves from swaying in step.
                    e.X += MathF.Sin(age / 120f + e.Sol) * 0.25f * k;
                }

                // On landing the piece is pinned to Sol. Wood arriving faster than 1.2 bounces
                // once at 32 % of its speed (Vy 2.0 becomes -0.64) and loses 60 % of its sideways
                // speed. Leaves and slow pieces settle at once.
                if (e.Y >= e.Sol && e.Vy > 0)
                {
                    e.Y = e.Sol;
                    if (e.Rebonds == 0 && e.Vy > 1.2f && e.Genre != Genre.Feuille)
                    {
                        e.Vy = -e.Vy * 0.32f;
                        e.Vx *= 0.4f;
                        e.Tour *= 0.5f;
                        e.Rebonds = 1;
                    }
                    else
                    {
                        e.Repos = maintenant;
                        // Snapping to a multiple of 8 and adding 0 or 1 gives rotation frames 0,
                        // 1, 8 or 9 out of 16. A resting piece therefore lies flat or flipped (0°
                        // or 180°), sometimes tilted by one 22.5° step.
                        e.Angle = MathF.Round(e.Angle / 8f) * 8f + Hasard.Next(2);
                    }
                }
            }

            // Fully opaque while moving. After resting, (1300 - t) / 400 clamped keeps it opaque
            // for 900 ms and then fades it to 0 at 1300 ms; at t = 1100 ms it is 0.5.
            var fondu = e.Repos < 0 ? 1f : Borne((1300 - (maintenant - e.Repos)) / 400f);
            var wx = carte.X + e.X;
            var wy = carte.Y + e.Y;
            // Height above the landing line. The shadow's alpha, 0.3 at ground level, drops to 0
            // at 36 px up.
            var haut = MathF.Max(0, e.Sol - e.Y);

            if (e.Genre == Genre.Bois)
            {
                Rect(MathF.Round(wx) - 2, MathF.Round(carte.Y + e.Sol) + 3, 5, 1, Fondu(OmbreEclat, fondu * 0.3f * (1 - MathF.Min(1, haut / 36f))));
                // The double modulo maps negative angles into 0..15, for example -3 becomes 13.
                // The image is picked by form, then rotation frame, the layout FabriquerCopeaux
                // builds.
                var matrice = ImagesBois[(int)e.Forme][((int)MathF.Round(e.Angle) % 16 + 16) % 16];
                DessinerMatrice(matrice, PaletteBois, wx, wy, fondu * 0.88f);
                continue;
            }

            if (e.Genre == Genre.Feuille)
            {
                // A leaf is a Taille×1 strip, plus one pixel above and to the right when Taille is
                // 2.
                Rect(MathF.Round(wx), MathF.Round(wy), e.Taille, 1, Fondu(e.Couleur, fondu));
                if (e.Taille > 1)
                {
                    Point(wx + 1, wy - 1, Fondu(e.Couleur, fondu * 0.8f));
                }
            }
        }
    }

    #endregion

    #region l'eau du jour

    /// <summary>Les ondes qui s'élargissent : la poussière (remplie) ou les ronds
    /// dans l'eau (tracés), selon <paramref name="poussiere"/>.</summary>
    private static void DessinerOndes(bool poussiere, long maintenant)
    {
        // Expired waves are removed whatever kind was requested. Only the requested kind is drawn,
        // so DessinerSol's call (false) puts water ripples on the ground layer and Dessiner's call
        // (true) puts dust on the overlay. A negative age means the wave has not started yet.
        for (var i = Ondes.Count - 1; i >= 0; i--)
        {
            var o = Ondes[i];
            var age = maintenant - o.Ne;

            if (age > o.Duree)
            {
                Ondes.RemoveAt(i);
            }
            else if (o.Poussiere == poussiere && age >= 0 && MapInstance.TryGet(o.MapId, out var carte))
            {
                // p runs from 0 at birth to 1 at Duree.
                var p = (float)age / o.Duree;
                if (o.Poussiere)
                {
                    // Ampleur above 1 selects the large dust cloud. At p = 0.5 that gives rx 28,
                    // ry 7.5 and alpha 0.25, against rx 17, ry 4 and alpha 0.15 for the small one.
                    var large = o.Ampleur > 1;
                    var rx = large ? 18 + 20 * p : 12 + 10 * p;
                    var ry = large ? 5   + 5  * p : 3  + 2  * p;
                    RemplirEllipse(carte.X + o.X, carte.Y + o.Y, rx, ry, Fondu(CouleurPoussiere, (large ? 0.5f : 0.3f) * (1 - p)));
                }
                else
                {
                    // Ripple radii and the start size both scale with Ampleur, and alpha fades
                    // from 0.6 to 0 over the wave's life.
                    TracerEllipse(carte.X + o.X, carte.Y + o.Y, (4 + BouillonRy * p) * o.Ampleur, (1.5f + 4.5f * p) * o.Ampleur, Fondu(CouleurRond, 0.6f * (1 - p)));
                }
            }
        }
    }

    /// <summary>La barre au-dessus de la tête du joueur : l'avancée de la récolte
    /// en cours, le gain attendu, et une lueur à la fin du geste.</summary>
    private static void DessinerBarre(float dt, long maintenant)
    {
        // Nothing is drawn unless a resource is tracked, the local player exists and the resource
        // has a state in Etats.
        if (_ressourceDuJoueur == Guid.Empty || Globals.Me is not { } moi ||
            !Etats.TryGetValue(_ressourceDuJoueur, out var etat))
        {
            return;
        }

        // The tracked entity is gone or is not a Resource, so tracking stops for good.
        if (!Globals.Entities.TryGetValue(_ressourceDuJoueur, out var ressourceC) || ressourceC is not Resource ressource)
        {
            _ressourceDuJoueur = Guid.Empty;

            return;
        }

        var fondu = 1f;

        // Fin >= 0 means the harvest finished. After PredictionMs tracking stops. Before that the
        // bar stays opaque for RamenerViteMs and then fades linearly over AvantMorsure - 230 ms; a
        // negative result is clamped by Fondu.
        if (etat.Fin >= 0)
        {
            var depuis = maintenant - etat.Fin;

            if (depuis > PredictionMs)
            {
                _ressourceDuJoueur = Guid.Empty;

                return;
            }

            fondu = depuis < RamenerViteMs ? 1f : 1f - (float)(depuis - RamenerViteMs) / (AvantMorsure - 230);
        }
        else if (maintenant - Math.Max(etat.Geste, etat.Predit) > BarreVisibleMs)
        {
            return;
        }

        var max = ressource.MaxVital[(int)Vital.Health];

        // The target is the share of health already removed, for example 30 of 120 left gives
        // 0.75. It is full when the harvest finished, the resource is dead, or it has no max
        // health, which also avoids dividing by zero.
        var cible = etat.Fin >= 0 || ressource.IsDead || max <= 0
            ? 1f
            : Borne(1 - ressource.Vital[(int)Vital.Health] / (float)max);

        // Eases toward the target by dt/80 of the gap, about 21 % at 16.7 ms. The factor is capped
        // at 1 so a long frame never overshoots.
        etat.Barre += (cible - etat.Barre) * MathF.Min(1f, dt / 80f);

        var rect = moi.BodyWorldPos;
        // The 40 px bar is centred over the player's body and sits 12 px above its top.
        var x = MathF.Round(rect.X + rect.Width / 2f - 20f);
        var y = MathF.Round(rect.Y - 12f);

        Rect(x - 1, y - 1, 42, 8, Fondu(BarreContour, fondu));
        Rect(x, y, 40, 6, Fondu(BarreFond, fondu));

        var part = MathF.Round(40 * Borne(etat.Barre));
        var plein = MathF.Round(40 * cible);
        var prediction = maintenant - Math.Max(etat.Geste, etat.Predit);

        // The gap between the eased fill and the target is shown as pending gain only for 500 ms
        // after the last gesture or prediction, and white for the first 90 ms.
        if (plein > part && prediction < 500)
        {
            Rect(x + part, y, plein - part, 6, Fondu(prediction < 90 ? Color.White : BarreGain, fondu));
        }

        Rect(x, y, part, 6, Fondu(BarrePleine, fondu));
        Rect(x, y, part, 2, Fondu(BarreReflet, fondu));

        // The 1 px edge marker only appears on a partly filled bar.
        if (part > 0 && part < 40)
        {
            Rect(x + part - 1, y, 1, 6, Fondu(BarreBord, fondu));
        }

        // 120 ms de lueur fugace à la fin du geste.
        var depuisFin = maintenant - etat.Fin;

        if (etat.Fin >= 0 && depuisFin < 120)
        {
            Rect(x - 1, y - 1, 42, 8, Fondu(Color.White, fondu * (1 - depuisFin / 120f)));
        }
    }

    #endregion

    /// <summary>
    /// Without a renderer pixel nothing is drawn, and the lookup is retried on the next call. The
    /// calls below run in drawing order, so later effects sit on top.
    /// </summary>
    public static void DessinerSol()
    {
        _pixel ??= Graphics.Renderer?.WhitePixel;

        if (_pixel is null)
        {
            return;
        }

        var maintenant = Timing.Global.Milliseconds;
        // The first frame assumes 16.7 ms. Later frames are clamped to 0–50 ms, so a 200 ms stall
        // moves effects by only 50 ms.
        var dt = _derniereImageSol == 0 ? 16.7f : Math.Clamp(maintenant - _derniereImageSol, 0, 50);
        _derniereImageSol = maintenant;

        MettreAJourGouttes(dt / 1000f, maintenant);

        DessinerOmbresDePoissons(maintenant, dt);

        DessinerOndes(poussiere: false, maintenant);
        DessinerSurfaceDeLEau(maintenant);
        DessinerPecheAuSol(maintenant);
        DessinerPoussieresDeRoche(true, maintenant);
    }

    /// <summary>
    /// Same pixel and dt handling as DessinerSol, with a separate timer. Pending work and the
    /// mining update run before any drawing. Particles get dt in frame units, the bar gets
    /// milliseconds.
    /// </summary>
    public static void Dessiner()
    {
        _pixel ??= Graphics.Renderer?.WhitePixel;

        if (_pixel is null)
        {
            return;
        }

        var maintenant = Timing.Global.Milliseconds;
        var dt = _derniereImage == 0 ? 16.7f : Math.Clamp(maintenant - _derniereImage, 0, 50);
        _derniereImage = maintenant;

        TraiterAttente(maintenant);
        MettreAJourMinage(maintenant, dt / 1000f);

        DessinerOndes(poussiere: true, maintenant);
        DessinerMinage(maintenant);

        DessinerGerbes(maintenant);
        DessinerGouttesEnLAir(maintenant);
        DessinerPoissonsPris();
        DessinerSautsEtPrises(maintenant);

        DessinerEclats(dt / 16.7f, maintenant);
        DessinerBarre(dt, maintenant);
        NettoyerPecheurs(maintenant);

        // Pas d'événement de sortie de vue : l'état des ressources quittées par un
        // déplacement resterait.
        if (maintenant > _prochainMenage)
        {
            // Snapshotting the keys with ToArray lets Etats be changed while they are scanned;
            // removing during a direct enumeration of Keys would throw.
            _prochainMenage = maintenant + 5000;
            foreach (var id in Etats.Keys.Where(id => !Globals.Entities.ContainsKey(id)).ToArray())
            {
                Etats.Remove(id);
            }
        }
    }

    #region dessin bas niveau

    /// <summary>
    /// Unpacks 0xRRGGBB into channels with the alpha first, for example 0x102030 gives R 16, G 32,
    /// B 48 and alpha 255.
    /// </summary>
    private static Color Hex(int rgb, int alpha = 255) => new(
        alpha,
        (rgb >> 16) & 0xFF,
        (rgb >> 8) & 0xFF,
        rgb & 0xFF);

    /// <summary>
    /// Only alpha is scaled, with the factor clamped to 0..1; alpha 200 at 0.5 becomes 100.
    /// </summary>
    private static Color Fondu(Color couleur, float part) => new(
        (int)(couleur.A * Math.Clamp(part, 0, 1)),
        couleur.R,
        couleur.G,
        couleur.B);

    private static float Borne(float valeur) => Math.Clamp(valeur, 0, 1);

    /// <summary>Un rectangle plein de la couleur donnée.</summary>
    private static void Rect(float x, float y, float largeur, float hauteur, Color couleur)
    {
        // Fully transparent or empty rectangles are skipped. Drawing uses additive blending, so
        // overlapping draws brighten each other.
        if (_pixel is null || couleur.A == 0 || largeur <= 0 || hauteur <= 0)
        {
            return;
        }

        Graphics.DrawGameTexture(_pixel, new Rectangle(0, 0, 1, 1), new Rectangle(x, y, largeur, hauteur), couleur, null, GameBlendModes.Add);
    }

    /// <summary>Un seul pixel, coordonnées continues.</summary>
    private static void Point(float x, float y, Color couleur) => Rect(MathF.Floor(x), MathF.Floor(y), 1, 1, couleur);

    /// <summary>Un tirage pseudo-aléatoire reproductible à partir d'une graine.</summary>
    private static Func<float> Alea(int graine)
    {
        // Each closure carries its own state, so the same seed always yields the same sequence of
        // values from 0 to 1. The unchecked arithmetic lets the state wrap around instead of
        // throwing.
        var etat = graine;
        return () =>
        {
            etat = unchecked(etat + 0x6d2b79f5);
            var t = (uint)etat;
            t = unchecked((t ^ (t >> 15)) * (1 | t));
            t = unchecked(t + ((t ^ (t >> 7)) * (61 | t)) ^ t);
            return (float)((t ^ (t >> 14)) & 0xffffffff) / 4294967295f;
        };
    }

    /// <summary>Remplissage d'un polygone par balayage horizontal.</summary>
    private static void RemplirPolygone(IReadOnlyList<(float X, float Y)> points, Color couleur)
    {
        // Fewer than three points make no area. Each row is sampled at its pixel centre (y + 0.5),
        // and sorted crossings are filled in pairs, which is the even-odd rule.
        if (points.Count < 3)
        {
            return;
        }

        var basY = points.Min(p => p.Y);
        var hautY = points.Max(p => p.Y);
        var croisements = new List<float>(8);

        for (var y = (int)MathF.Floor(basY); y <= (int)MathF.Ceiling(hautY); y++)
        {
            var ligne = y + 0.5f;
            croisements.Clear();

            for (var i = 0; i < points.Count; i++)
            {
                var a = points[i];
                var b = points[(i + 1) % points.Count];
                // The half-open test counts a vertex lying on the scanline once and skips
                // horizontal edges, so b.Y - a.Y is never zero below. For the square (0,0)-(4,4),
                // row 1 crosses at x 0 and 4 and fills 4 px.
                if ((a.Y <= ligne && b.Y > ligne) || (b.Y <= ligne && a.Y > ligne))
                {
                    croisements.Add(a.X + ((ligne - a.Y) / (b.Y - a.Y)) * (b.X - a.X));
                }
            }

            croisements.Sort();

            for (var i = 0; i + 1 < croisements.Count; i += 2)
            {
                var debut = (int)MathF.Round(croisements[i]);
                var fin = (int)MathF.Round(croisements[i + 1]);
                Rect(debut, y, fin - debut, 1, couleur);
            }
        }
    }

    /// <summary>Les tronçons d'une ligne balayée (même parité que <c>RemplirPolygone</c>),
    /// pour ne remplir que l'intérieur.</summary>
    private static IEnumerable<(int Debut, int Fin)> Etendues(IReadOnlyList<(float X, float Y)> points, int y)
    {
        // Gives the same crossings and pairing as RemplirPolygone for a single row, as lazily
        // produced spans instead of drawn ones.
        var ligne = y + 0.5f;
        var croisements = new List<float>(8);

        for (var i = 0; i < points.Count; i++)
        {
            var a = points[i];
            var b = points[(i + 1) % points.Count];
            if ((a.Y <= ligne && b.Y > ligne) || (b.Y <= ligne && a.Y > ligne))
            {
                croisements.Add(a.X + ((ligne - a.Y) / (b.Y - a.Y)) * (b.X - a.X));
            }
        }

        croisements.Sort();

        for (var i = 0; i + 1 < croisements.Count; i += 2)
        {
            yield return ((int)MathF.Round(croisements[i]), (int)MathF.Round(croisements[i + 1]));
        }
    }

    /// <summary>Le point est-il dans le polygone (règle pair-impair).</summary>
    private static bool DansPolygone(IReadOnlyList<(float X, float Y)> points, float x, float y)
    {
        var dedans = false;
        // Casts a ray to the right and flips the result at each edge crossed. j trails i, so every
        // edge, the closing one included, is tested exactly once.
        for (int i = 0, j = points.Count - 1; i < points.Count; j = i++)
        {
            var a = points[i];
            var b = points[j];
            if ((a.Y > y) != (b.Y > y) && x < (b.X - a.X) * (y - a.Y) / (b.Y - a.Y) + a.X)
            {
                dedans = !dedans;
            }
        }

        return dedans;
    }

    /// <summary>Remplissage d'une ellipse, une bande par ligne.</summary>
    private static void RemplirEllipse(float cx, float cy, float rx, float ry, Color couleur)
    {
        if (rx <= 0 || ry <= 0)
        {
            return;
        }

        // Each row is sampled at its centre, and the half-width comes from the ellipse equation.
        // With rx 10 and dy 0.6, half is 10·0.8 = 8, so the row spans 16 px.
        for (var y = (int)MathF.Floor(cy - ry); y <= (int)MathF.Ceiling(cy + ry); y++)
        {
            var dy = (y + 0.5f - cy) / ry;
            if (dy * dy > 1f)
            {
                continue;
            }

            var half = rx * MathF.Sqrt(1f - dy * dy);
            var x0 = (int)MathF.Round(cx - half);
            var x1 = (int)MathF.Round(cx + half);
            Rect(x0, y, x1 - x0, 1, couleur);
        }
    }

    /// <summary>Le tracé d'une ellipse (le contour de l'onde, pas son remplissage),
    /// chaque pixel une seule fois.</summary>
    private static void TracerEllipse(float cx, float cy, float rx, float ry, Color couleur)
    {
        // Uses about 1.5 samples per pixel of the approximate perimeter π(rx+ry), and at least 12;
        // rx 4, ry 1.5 gives 25 samples. The set keeps a pixel from being drawn twice, which
        // additive blending would show as a brighter dot.
        var pose = new HashSet<(int, int)>();
        var pas = Math.Max(12, (int)(MathF.PI * (rx + ry) * 1.5f));

        for (var i = 0; i < pas; i++)
        {
            var angle = i / (float)pas * (MathF.PI * 2);
            var x = (int)MathF.Floor(cx + MathF.Cos(angle) * rx);
            var y = (int)MathF.Floor(cy + MathF.Sin(angle) * ry);
            if (pose.Add((x, y)))
            {
                Rect(x, y, 1, 1, couleur);
            }
        }
    }

    /// <summary>Les pixels d'un segment, dans l'ordre du tracé.</summary>
    private static IEnumerable<(int X, int Y)> Segment(int x0, int y0, int x1, int y1)
    {
        // Integer error-stepping line walk that includes both endpoints. (0,0) to (3,1) yields
        // (0,0), (1,0), (2,1), (3,1).
        var dx = Math.Abs(x1 - x0);
        var sx = x0 < x1 ? 1 : -1;
        var dy = -Math.Abs(y1 - y0);
        var sy = y0 < y1 ? 1 : -1;
        var err = dx + dy;

        while (true)
        {
            yield return (x0, y0);
            if (x0 == x1 && y0 == y1)
            {
                yield break;
            }

            var e2 = 2 * err;
            if (e2 >= dy)
            {
                err += dy;
                x0 += sx;
            }

            if (e2 <= dx)
            {
                err += dx;
                y0 += sy;
            }
        }
    }

    #endregion

    /// <summary>L'indice de couleur du morceau de bois de la forme donnée au point
    /// (<paramref name="u"/>, <paramref name="v"/>), 0 en dehors.</summary>
    private static byte FormeDuBois(FormeBois forme, float u, float v)
    {
        // u runs along the piece and v across it. The result is a 1-based palette index, with 0
        // for empty. No branch returns 1, which leaves index 1 for the outline FabriquerCopeaux
        // adds.
        switch (forme)
        {
            case FormeBois.Copeau:
                {
                    // A 7 × 2.6 strip with 1.2 cut off the left end for v > 0 and off the right
                    // end for v < 0. It is then shaded in three bands across its width.
                    if (MathF.Abs(v) > 1.3f || u < -3.5f + (v > 0 ? 1.2f : 0) || u > 3.5f - (v < 0 ? 1.2f : 0))
                    {
                        return 0;
                    }

                    var profond = (v + 1.3f) / 2.6f;
                    if (profond < 0.34f)
                    {
                        return MathF.Abs(u + 0.5f) < 1.4f ? (byte)7 : (byte)6;
                    }

                    if (profond < 0.67f)
                    {
                        // Adding 20 keeps the floored value positive within the piece, so the
                        // three-column stripe pattern repeats evenly.
                        return MathF.Floor(u + 20) % 3 == 0 ? (byte)6 : (byte)5;
                    }

                    return (byte)3;
                }

            case FormeBois.Eclat:
                {
                    // A wedge along u from -2.5 to 2.5. Its upper edge drops from 1.4 to -0.56
                    // while the lower edge stays at -1.4, so the piece thins toward +u.
                    var profond = (u + 2.5f) / 5f;
                    if (profond is < 0 or > 1)
                    {
                        return 0;
                    }

                    var bas = -1.4f;
                    var haut = 1.4f - 1.96f * profond;
                    if (v < bas || v > haut)
                    {
                        return 0;
                    }

                    // The 0.5 floor keeps the division stable where the wedge is thinnest.
                    var epaisseur = (v - bas) / Math.Max(0.5f, haut - bas);
                    if (epaisseur >= 0.45f)
                    {
                        return 5;
                    }

                    return profond < 0.5f ? (byte)7 : (byte)6;
                }

            default:
                {
                    // Everything else is a curved band around a parabola. It is kept within 1.25
                    // of the curve and narrowed to 0.55 beyond |u| 1.8, up to |u| 2.8.
                    var surface = v + 0.9f * (u * u) / (2.8f * 2.8f) - 0.45f;
                    var abs = MathF.Abs(u);
                    if (abs > 2.8f || MathF.Abs(surface) > 1.25f || (abs > 1.8f && MathF.Abs(surface) > 0.55f))
                    {
                        return 0;
                    }

                    var shade = (surface + 1.25f) / 2.5f;
                    if (shade < 0.3f)
                    {
                        return 4;
                    }

                    return MathF.Floor(u + 20) % 2 != 0 ? (byte)2 : (byte)3;
                }
        }
    }

    /// <summary>
    /// Returns [form][16 rotations] matrices, 22.5° apart. The form index is cast straight to
    /// FormeBois, so longueurs follows the enum's order. Length 7 gives demi 6 and a 13×13 matrix;
    /// 5 and 6 both give 11×11.
    /// </summary>
    private static byte[][][,] FabriquerCopeaux()
    {
        var longueurs = new[] { 7f, 5f, 6f };
        var toutes = new byte[3][][,];
        const byte vide = 0;
        const byte bord = 1;

        for (var genre = 0; genre < 3; genre++)
        {
            var demi = (int)MathF.Ceiling(longueurs[genre] / 2f) + 2;
            var cote = demi * 2 + 1;
            toutes[genre] = new byte[16][,];

            for (var i = 0; i < 16; i++)
            {
                var angle = i / 16f * MathF.PI * 2;
                var cos = MathF.Cos(angle);
                var sin = MathF.Sin(angle);
                var m = new byte[cote, cote];

                for (var x = 0; x < cote; x++)
                {
                    for (var y = 0; y < cote; y++)
                    {
                        // Each cell is turned back into the piece's own (u, v) frame, so every
                        // rotation samples the same shape without gaps.
                        var u = (x - demi) * cos + (y - demi) * sin;
                        var v = -(x - demi) * sin + (y - demi) * cos;
                        m[x, y] = FormeDuBois((FormeBois)genre, u, v);
                    }
                }

                // Un bord sombre autour du morceau, là où une case vide touche l'intérieur.
                var bords = new List<(int, int)>();
                for (var x = 0; x < cote; x++)
                {
                    for (var y = 0; y < cote; y++)
                    {
                        // An empty cell becomes outline only when one of its four neighbours holds
                        // a real colour (above 1). Cells outside the matrix count as empty.
                        if (m[x, y] != vide || ((x <= 0 || m[x - 1, y] <= bord)
                                               && (x >= cote - 1 || m[x + 1, y] <= bord)
                                               && (y <= 0 || m[x, y - 1] <= bord)
                                               && (y >= cote - 1 || m[x, y + 1] <= bord)))
                        {
                            continue;
                        }

                        bords.Add((x, y));
                    }
                }

                foreach (var (x, y) in bords)
                {
                    m[x, y] = bord;
                }

                toutes[genre][i] = m;
            }
        }

        return toutes;
    }

    /// <summary>La matrice centrée sur (<paramref name="centreX"/>, <paramref name="centreY"/>),
    /// avec l'opacité <paramref name="alpha"/>.</summary>
    private static void DessinerMatrice(byte[,] matrice, Color[] palette, float centreX, float centreY, float alpha)
    {
        // The top-left corner is rounded so the matrix is centred on the point. Cell value n uses
        // palette[n - 1], and the fade is skipped when alpha is 1 or more.
        var largeur = matrice.GetLength(0);
        var hauteur = matrice.GetLength(1);
        var x0 = MathF.Round(centreX - largeur / 2f);
        var y0 = MathF.Round(centreY - hauteur / 2f);

        for (var x = 0; x < largeur; x++)
        {
            for (var y = 0; y < hauteur; y++)
            {
                var n = matrice[x, y];
                if (n == 0)
                {
                    continue;
                }

                Rect(x0 + x, y0 + y, 1, 1, alpha >= 1 ? palette[n - 1] : Fondu(palette[n - 1], alpha));
            }
        }
    }

    /// <summary>Une image du poisson (19 colonnes, 11 rangées), la queue décalée de
    /// <paramref name="decalage"/>.</summary>
    private static byte[,] FabriquerPoisson(int decalage)
    {
        // Indexed [column, row]. The tail (columns 0–4) is moved vertically by decalage and
        // clipped to the 11 rows; the body (columns 5–17) is fixed. Each tuple is (column, from
        // row, to row), and columns 0 and 1 get two runs each.
        var m = new byte[19, 11];

        var queue = new (int X, int De, int A)[]
        {
            (4, 4, 6), (3, 3, 7), (2, 2, 8), (1, 1, 4), (1, 6, 9), (0, 1, 2), (0, 8, 9)
        };

        foreach (var (x, de, a) in queue)
        {
            var debut = de + decalage;
            var fin = a + decalage;
            for (var y = debut; y <= fin; y++)
            {
                if (y >= 0 && y < 11)
                {
                    // Run ends and column 0 are outline (1). Column 2 within one row of the
                    // shifted centre row gets 3, the rest of the tail 2.
                    m[x, y] = y == debut || y == fin || x == 0
                        ? (byte)1
                        : x == 2 && Math.Abs(y - (5 + decalage)) <= 1 ? (byte)3 : (byte)2;
                }
            }
        }

        var corps = new Dictionary<int, (int De, int A)>
        {
            [5] = (4, 6),
            [6] = (3, 7),
            [7] = (3, 7),
            [8] = (2, 8),
            [9] = (2, 8),
            [10] = (2, 8),
            [11] = (2, 8),
            [12] = (2, 8),
            [13] = (3, 7),
            [14] = (3, 7),
            [15] = (3, 7),
            [16] = (4, 6),
            [17] = (4, 6),
        };

        foreach (var (x, (de, a)) in corps)
        {
            for (var y = de; y <= a; y++)
            {
                // Shading goes down each column in bands: with rows 2–8, row 4 (t 0.33) gives 4,
                // row 5 gives 5, row 6 gives 6 and row 7 gives 7.
                var t = (float)(y - de) / (a - de);
                m[x, y] = y == de || y == a
                    ? (byte)1
                    : t < 0.34f ? (byte)4 : t < 0.56f ? (byte)5 : t < 0.78f ? (byte)6 : (byte)7;
            }
        }

        // Fixed single pixels, drawn after the body so they overwrite it.
        m[17, 4] = 1;
        m[17, 5] = 1;
        m[17, 6] = 1;
        m[15, 4] = 8;
        m[16, 4] = 1;
        m[14, 5] = 1;

        // Outline and colour pixels above (rows 1–2) and below (rows 9–10) the body, unaffected by
        // the tail shift.
        foreach (var (x, y) in new[] { (8, 1), (9, 1), (10, 1), (11, 1), (12, 1), (7, 2) })
        {
            m[x, y] = 1;
        }

        m[9, 2] = 2;
        m[10, 2] = 3;
        m[11, 2] = 2;
        m[9, 9] = 1;
        m[10, 9] = 2;
        m[11, 9] = 1;
        m[10, 10] = 1;

        return m;
    }

    /// <summary>Un poisson qui nage, l'image choisie selon le temps.</summary>
    private static void DessinerPoisson(float x, float y, float angle, bool gauche, long maintenant, float alpha = 1f)
    {
        // A new frame every 70 ms in the cycle 0, 1, 0, 2, so a full cycle takes 280 ms.
        var numero = new[] { 0, 1, 0, 2 }[(int)(maintenant / 70 % 4)]; // 0 1 0 2 : les nageoires battent

        DessinerPoissonImage(x, y, angle, gauche, numero, alpha);
    }

    /// <summary>Le dessin du poisson à l'image choisie, tourné de <paramref name="angle"/>.</summary>
    private static void DessinerPoissonImage(float x, float y, float angle, bool gauche, int numero, float alpha = 1f)
    {
        // Works backwards: every pixel of a 25×25 box around the point is rotated into image space
        // and sampled, so a rotated fish has no holes. The box's half-size of 12 covers the
        // image's half-diagonal of about 11. gauche mirrors the sample horizontally before the
        // rotation.
        var m = ImagesPoisson[Math.Clamp(numero, 0, ImagesPoisson.Length - 1)];
        var cos = MathF.Cos(angle);
        var sin = MathF.Sin(angle);

        for (var i = -12; i <= 12; i++)
        {
            for (var j = -12; j <= 12; j++)
            {
                var px = j + 0.5f;
                var py = i + 0.5f;
                if (gauche)
                {
                    px = -px;
                }

                var u = cos * px + sin * py;
                var v = -sin * px + cos * py;
                // The +10 and +6 offsets put the centre of the 19×11 image at the drawing point.
                var xx = (int)MathF.Floor(u + 10); // 19 colonnes
                var yy = (int)MathF.Floor(v + 6); // 11 rangées

                if (xx >= 0 && yy >= 0 && xx < 19 && yy < 11 && m[xx, yy] != 0)
                {
                    Rect(Arrondi(x) + j, Arrondi(y) + i, 1, 1, Fondu(PalettePoisson[m[xx, yy] - 1], alpha));
                }
            }
        }
    }

    /// <summary>Un rond dans l'eau ; au-delà de soixante, les plus anciens s'effacent.</summary>
    private static void AjouterRond(Guid mapId, float x, float y, long ne, float rayon = 13f, long duree = 620, float alpha = 0.7f, Color couleur = null, bool epais = false)
    {
        // A null colour becomes white, and each ripple gets its own random number from 0 to
        // 999999. Because ripples are added one at a time, removing the front entry keeps the list
        // at 60 or fewer.
        RondsDEau.Add(new RondDEau(mapId, x, y, ne, rayon, duree, couleur ?? Color.White, alpha, Hasard.Next(1000000), epais));
        if (RondsDEau.Count > 60)
        {
            RondsDEau.RemoveAt(0);
        }
    }
}
