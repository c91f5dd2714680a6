/*
 * Drives the client-side harvesting effects: the fishing catch's flight, hang and drop into the
 * hand, the drawing of the rod, line, float and catch shadow, and the reaction to each hit on a
 * resource. A local hit plays its gesture at once through SurCoupLocal, while server progress
 * messages go through SurMessage into EnAttente and are handled by TraiterAttente once they age or
 * the resource dies. That handler then calls Geste, Precision or Epuiser, which branch on the
 * profession from Metier. Per-resource state lives in Etats, keyed by resource id, created by
 * EtatDe and reset by SurRepousse. Pecheurs feeds the drawing methods and is pruned by
 * NettoyerPecheurs, and Elans holds the short lunges that PoseElan applies to sprite rectangles.
 */
using System.Diagnostics.CodeAnalysis;

using Intersect.Client.Core;
using Intersect.Client.Entities;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;
using Intersect.Client.Interface.Game.Chat;
using Intersect.Client.Localization;
using Intersect.Client.Maps;
using Intersect.Enums;
using Intersect.Framework.Core;
using Intersect.Framework.Core.GameObjects.Resources;

namespace Intersect.Client.Entities;

public static partial class Recolte
{
    /// <summary>
    /// Moves the caught fish one frame and eases the rope length toward a per-state target; it
    /// returns the point the line's end should reach, or null while the fish hangs, and sets masse
    /// to 5 in that state and 1 otherwise.
    /// </summary>
    private static Point3? MettreAJourPrise(Pecheur pecheur, Point3 bout, long maintenant, float dt, out float masse)
    {
        masse = 1f;
        var corde = pecheur.Corde;
        var poisson = pecheur.Poisson;

        if (poisson == null)
        {
            // With no fish the length eases toward 2 using the factor min(1, dt*10): at dt = 0.05
            // half the gap closes, and from dt = 0.1 it snaps.
            corde.Longueur = Lerp(corde.Longueur, 2f, MathF.Min(1f, dt * 10f));
            return new Point3(bout.X, bout.Y, bout.H - 2f);
        }

        // Falls linearly from 1 at Debat to 0 after 240 ms before Borne is applied; 120 ms after
        // Debat it is 0.5.
        float tirage = Borne(1f - (maintenant - poisson.Debat) / 240f);
        // While tirage is positive the frame cycles 0, 1, 2 every 30 ms; afterwards it follows the
        // slower 0, 1, 0, 2 pattern at 70 ms a step.
        poisson.Image = tirage > 0f
            ? (int)((maintenant / 30) % 3)
            : new[] { 0, 1, 0, 2 }[(int)((maintenant / 70) % 4)];

        switch (poisson.Etat)
        {
            case EtatPrise.Vol:
            {
                // La prise décrit un arc depuis l'eau jusqu'au bout de la ligne.
                float arriveeX = bout.X;
                float arriveeY = bout.Y;
                // The flight ends 11 height units below the line's end.
                float arriveeH = bout.H - 11f;

                // X and Y move linearly; height goes from 0 to arriveeH plus a sine hump scaled by
                // BouillonRx, which is zero at both ends and largest at r = 0.5.
                Point3 Arc(float r) => new(
                    Lerp(poisson.DepartX, arriveeX, r),
                    Lerp(poisson.DepartY, arriveeY, r),
                    Lerp(0f, arriveeH, r) + MathF.Sin(MathF.PI * r) * BouillonRx
                );

                // The flight takes 560 ms, so 280 ms after Ne gives r = 0.5, the top of the hump.
                float r = Borne((maintenant - poisson.Ne) / 560f);
                var h = Arc(r);

                // A sample 0.04 earlier gives the direction of travel; at r = 0 both samples
                // coincide, so dx and dy are 0.
                var precedente = Arc(MathF.Max(0f, r - 0.04f));
                float dx = h.X - precedente.X;
                // The vertical difference uses screen y (Y minus H), so the angle follows the
                // drawn path rather than the ground track.
                float dy = (h.Y - h.H) - (precedente.Y - precedente.H);
                // Moving left mirrors the sprite, and negating dx keeps the angle expressed as for
                // a right-facing sprite.
                poisson.Miroir = dx < 0f;
                poisson.Angle = poisson.Miroir ? MathF.Atan2(dy, -dx) : MathF.Atan2(dy, dx);
                poisson.Cx = h.X;
                poisson.Cy = h.Y - h.H;
                poisson.SolX = h.X;
                poisson.SolY = h.Y;
                poisson.Hauteur = h.H;

                // Drops fall at most once every 60 ms and only during the first 80% of the flight.
                if (maintenant - poisson.DerniereGoutte > 60 && r < 0.8f)
                {
                    poisson.DerniereGoutte = maintenant;
                    AjouterGoutteDEau(pecheur.CoinMapId, h.X, h.Y, h.H, 0f, 0f, -10f, maintenant, 1, CentreDuCoinX(pecheur), CentreDuCoinY(pecheur));
                }

                // Le bout de la corde est la bouche du poisson.
                var bouche = BoucheDuPoisson(poisson.Cx, poisson.Cy, poisson.Angle, poisson.Miroir);
                float deBoucheX = bouche.X;
                float deBoucheY = bouche.Y;
                // The knot sits at the mouth's X and the fish's ground Y, with a height chosen so
                // that h.Y minus it equals the mouth's screen Y.
                var noeud = new Point3(deBoucheX, h.Y, h.Y - deBoucheY);
                // The rope length becomes 99% of the 3D distance from the line's end to the knot,
                // but never less than L minus 2.
                corde.Longueur = MathF.Max(L - 2f, Distance3(bout.X, bout.Y, bout.H, noeud.X, noeud.Y, noeud.H) * 0.99f);
                return noeud;
            }

            case EtatPrise.Pendu:
            {
                var noeud = corde.Bout;
                // The hand is the rope node at index HauteurDuPoing, so the rope needs more nodes
                // than that index.
                var main = corde.Noeuds[HauteurDuPoing];
                // While hanging, the length eases toward 11 at a factor of min(1, dt*6).
                corde.Longueur = Lerp(corde.Longueur, 11f, MathF.Min(1f, dt * 6f));
                // The angle points from the knot to the hand in screen space, plus a wobble of up
                // to 0.55 radians scaled by tirage, which dies out 240 ms after Debat.
                float angleMain = MathF.Atan2(main.Y - main.H - (noeud.Y - noeud.H), main.X - noeud.X)
                    + MathF.Sin(maintenant / 32f) * 0.55f * tirage;
                poisson.Miroir = false;
                poisson.Angle = angleMain;
                // The centre is moved back from the knot by the same unmirrored offset that
                // BoucheDuPoisson adds, so the mouth lands on the knot.
                poisson.Cx = noeud.X - (8.5f * MathF.Cos(angleMain) + 0.5f * MathF.Sin(angleMain));
                poisson.Cy = noeud.Y - noeud.H - (8.5f * MathF.Sin(angleMain) - 0.5f * MathF.Cos(angleMain));
                poisson.SolX = noeud.X;
                poisson.SolY = noeud.Y;
                poisson.Hauteur = noeud.H;
                masse = 5f;
                return null;
            }

            default:
            {
                const float panierMs = 240f;
                // The move into the hand lasts 240 ms and is eased by Lisse; its end point is the
                // hand's screen position, 2 pixels lower in y.
                float t = Borne((maintenant - poisson.Panier) / panierMs);
                float butX = pecheur.Main.X;
                float butY = pecheur.Main.Y - pecheur.Main.H;
                poisson.Cx = Lerp(poisson.DepuisX, butX, Lisse(t));
                poisson.Cy = Lerp(poisson.DepuisY, butY + 2f, Lisse(t));
                // Alpha stays 1 until t = 0.4, then fades over the remaining 60%; at t = 0.7
                // Sortie receives 0.5.
                poisson.Alpha = 1f - Sortie(Borne((t - 0.40f) / 0.60f));
                // Once the 240 ms are over the fish is dropped, so the next call takes the no-fish
                // branch.
                if (t >= 1f)
                {
                    pecheur.Poisson = null;
                }

                corde.Longueur = Lerp(corde.Longueur, L, MathF.Min(1f, dt * 8f));
                // The returned height makes the hand's Y minus it equal the fish's screen y.
                return new Point3(poisson.Cx, pecheur.Main.Y, pecheur.Main.Y - (poisson.Cy));
            }
        }
    }

    /// <summary>
    ///     Bouche du poisson à partir de son centre, selon son angle et son sens.
    /// </summary>
    private static (float X, float Y) BoucheDuPoisson(float x, float y, float angle, bool miroir)
    {
        float cos = MathF.Cos(angle);
        float sin = MathF.Sin(angle);
        // Mirroring flips only the horizontal offset, and the centre is rounded before the offset;
        // at angle 0, unmirrored, the mouth is (x + 8.5, y - 0.5).
        int s = miroir ? -1 : 1;
        return (
            Arrondi(x) + s * (8.5f * cos + 0.5f * sin),
            Arrondi(y) + 8.5f * sin - 0.5f * cos
        );
    }

    /// <summary>
    /// Draws the rod, and also the line and float when the line is ready; nothing is drawn at zero
    /// alpha.
    /// </summary>
    private static void DessinerAttirail(Pecheur pecheur, float ox, float oy)
    {
        float alpha = pecheur.Alpha;
        if (alpha <= 0f)
        {
            return;
        }

        var noeuds = pecheur.Corde.Noeuds;
        // The line and float need a ready rope and a float state other than 0.
        bool ligneVisible = pecheur.CordePrete && pecheur.Flotteur != 0;

        // La ligne passe sous la canne, pour que la poignée ne soit pas traversée.
        if (ligneVisible)
        {
            DessinerLigne(noeuds, ox, oy, alpha);
        }

        DessinerBambou(pecheur, ox, oy, alpha);

        if (!ligneVisible)
        {
            return;
        }

        switch (pecheur.Flotteur)
        {
            case EtatFlotteur.Main:
            case EtatFlotteur.Ramene:
            {
                // In the Main and Ramene states the float hangs from node 16, 3 pixels lower, so
                // the rope needs at least 17 nodes; Atan2 takes the horizontal difference first,
                // which measures the tilt from the vertical toward the hand node.
                var bout = noeuds[16];
                var main = noeuds[HauteurDuPoing];
                DessinerFlotteur(ox + bout.X, oy + bout.Y - bout.H + 3, MathF.Atan2(main.X - bout.X, bout.Y - bout.H - (main.Y - main.H)), alpha);
                break;
            }
            case EtatFlotteur.Vol:
            {
                DessinerFlotteur(ox + pecheur.Fx, oy + pecheur.Fy - pecheur.Fh, pecheur.Fangle, alpha);
                break;
            }
            case EtatFlotteur.SurLigne:
            {
                // On the line, the float sits on node 12 and tilts toward node 11.
                var nid = noeuds[12];
                var plus = noeuds[11];
                DessinerFlotteur(ox + nid.X, oy + nid.Y - nid.H, MathF.Atan2(plus.X - nid.X, nid.Y - nid.H - (plus.Y - plus.H)), alpha);
                break;
            }
            case EtatFlotteur.Eau:
            {
                break; // le flotteur au repos se dessine au sol
            }
        }
    }

    /// <summary>
    ///     Dessine la ligne nœud par nœud, plus claire là où elle repose sur l'eau, avec un reflet sous elle.
    /// </summary>
    private static void DessinerLigne(Noeud[] noeuds, float ox, float oy, float alpha)
    {
        // Pixels already drawn are skipped, so a pixel shared by two segments is drawn once and
        // the every-third-pixel reflection counts only distinct pixels.
        var dessines = new HashSet<(int, int)>();
        int compte = 0;
        var reflet = Fondu(Color.White, alpha * 0.25f);
        for (int i = 0; i < noeuds.Length - 1; i++)
        {
            var depuis = noeuds[i];
            var vers = noeuds[i + 1];
            // A segment is on the water only when both its ends are below 0.6 height; such
            // segments use a different colour at 0.9 alpha instead of 0.7.
            bool surLEau = depuis.H < 0.6f && vers.H < 0.6f;
            var couleur = Fondu(surLEau ? LigneSurLEau : LigneEnLAir, alpha * (surLEau ? 0.9f : 0.7f));
            foreach (var (x, y) in Segment(
                         (int)Arrondi(ox + depuis.X),
                         (int)Arrondi(oy + depuis.Y - depuis.H),
                         (int)Arrondi(ox + vers.X),
                         (int)Arrondi(oy + vers.Y - vers.H)
                     ))
            {
                if (!dessines.Add((x, y)))
                {
                    continue;
                }

                Rect(x, y, 1, 1, couleur);
                // The reflection is placed one pixel lower on every third new pixel, counted
                // across the whole line and not per segment.
                if (surLEau && compte % 3 == 0)
                {
                    Rect(x, y + 1, 1, 1, reflet);
                }

                compte++;
            }
        }
    }

    /// <summary>
    ///     Dessine la canne en bambou le long d'une courbe, de la main jusqu'au scion, avec son flanc et ses nœuds.
    /// </summary>
    private static void DessinerBambou(Pecheur pecheur, float ox, float oy, float alpha)
    {
        float mainX = ox + pecheur.CanneMainX;
        float mainY = oy + pecheur.CanneMainY;
        float controleX = ox + pecheur.CanneControleX;
        float controleY = oy + pecheur.CanneControleY;
        float boutX = ox + pecheur.CanneBoutX;
        float boutY = oy + pecheur.CanneBoutY;

        var vus = new HashSet<(int, int)>();
        var points = new List<(int X, int Y, float Longueur, int Nx, int Ny)>(40);
        // Samples 73 points of a quadratic Bézier curve from the hand through the control point to
        // the tip, keeping one entry per distinct pixel.
        for (int i = 0; i <= 72; i++)
        {
            float t = i / 72f;
            float u = 1f - t;
            int x = (int)Arrondi(u * u * mainX + 2f * u * t * controleX + t * t * boutX);
            int y = (int)Arrondi(u * u * mainY + 2f * u * t * controleY + t * t * boutY);
            if (!vus.Add((x, y)))
            {
                continue;
            }

            // These are the curve's derivative; the normal is the tangent rotated a quarter turn.
            float tx = 2f * u * (controleX - mainX) + 2f * t * (boutX - controleX);
            float ty = 2f * u * (controleY - mainY) + 2f * t * (boutY - controleY);
            // The 0.001 floor avoids division by zero where the tangent vanishes.
            float norme = MathF.Max(0.001f, MathF.Sqrt(tx * tx + ty * ty));
            float nx = -ty / norme;
            float ny = tx / norme;
            // The normal is flipped so that ny is never below -0.2 and, where the rod is nearly
            // horizontal, nx is not negative; this keeps the flank on one side along the whole
            // rod.
            if (ny < -0.2f || (MathF.Abs(ny) <= 0.2f && nx < 0f))
            {
                nx = -nx;
                ny = -ny;
            }

            // The distance along the rod is t times LongueurCanne, measured in curve parameter
            // rather than arc length.
            points.Add((x, y, t * LongueurCanne, (int)Arrondi(nx), (int)Arrondi(ny)));
        }

        // Le flanc, d'un côté de la canne.
        foreach (var point in points)
        {
            // The flank covers only 3 to 23 units along the rod, in the light colour below 11 and
            // in the half-alpha shadow colour beyond.
            if (point.Longueur < 3f || point.Longueur > 23f)
            {
                continue;
            }

            bool clair = point.Longueur < 11f;
            Rect(point.X + point.Nx, point.Y + point.Ny, 1, 1, Fondu(clair ? BambouFlanc : BambouOmbre, alpha * (clair ? 1f : 0.5f)));
        }

        foreach (var point in points)
        {
            // The first matching band wins: grip, dark grip, tip, then joints within 0.8 of set
            // distances, and the plain shaft colour otherwise.
            var couleur = point.Longueur < 1.5f ? BambouPoignee
                : point.Longueur < 5f ? BambouPoigneeSombre
                : point.Longueur > 20f ? BambouScion
                : MathF.Abs(point.Longueur - 9f) < 0.8f || MathF.Abs(point.Longueur - 15f) < 0.8f || MathF.Abs(point.Longueur - 21f) < 0.8f ? BambouNoeud
                : BambouFut;
            Rect(point.X, point.Y, 1, 1, Fondu(couleur, alpha));
        }
    }

    private static void DessinerFlotteur(float x, float y, float angle, float alpha)
    {
        DessinerMatriceTournee(LignesDuFlotteur, 2.5f, 3.5f, CouleurDuFlotteur, Color.White, x, y, angle, false, alpha);
    }

    /// <summary>
    ///     Le flotteur posé sur l'eau : seule la partie au-dessus de la surface se dessine, avec son reflet et l'écume.
    /// </summary>
    private static void DessinerFlotteurDansLEau(float x, float y, float enfoncement, long maintenant, float alpha)
    {
        float px = Arrondi(x);
        float surface = Arrondi(y);
        float creux = Arrondi(enfoncement);
        for (int ligne = 0; ligne < LignesDuFlotteur.Length; ligne++)
        {
            // Row y is the surface plus (row - 4) plus the rounded depth, and rows at or below the
            // surface are skipped; at depth 0 rows 0 to 3 show, and at depth 2 only rows 0 and 1.
            float ry = surface + (ligne - 4) + creux;
            if (ry >= surface)
            {
                continue;
            }

            string motif = LignesDuFlotteur[ligne];
            for (int colonne = 0; colonne < motif.Length; colonne++)
            {
                char pixel = motif[colonne];
                // A '.' marks a transparent cell.
                if (pixel == '.')
                {
                    continue;
                }

                var couleur = CouleurDuFlotteur(pixel);
                Rect(px + colonne - 2f, ry, 1, 1, Fondu(couleur, alpha));
                // Cells other than 'k' get a reflection mirrored about the surface at 0.2 alpha,
                // shifted sideways by a rounded sine of amplitude 0.6, so the shift is -1, 0 or 1.
                if (pixel != 'k')
                {
                    float ondulation = Arrondi(MathF.Sin(maintenant / 180f + ligne) * 0.6f);
                    Rect(px + colonne - 2f + ondulation, surface + (surface - ry), 1, 1, Fondu(couleur, alpha * 0.2f));
                }
            }
        }

        // Foam is drawn only while the rounded depth is under 5.
        if (creux < 5f)
        {
            var ecume = Fondu(EcumeDuFlotteur, alpha * 0.6f);
            Rect(px - 3f, surface, 2, 1, ecume);
            Rect(px + 2f, surface, 2, 1, ecume);
            Rect(px - 1f, surface, 3, 1, Fondu(EcumeDuFlotteur, alpha * 0.3f));
        }
    }

    /// <summary>
    ///     Dessine au sol le flotteur au repos et l'ombre des prises en l'air.
    /// </summary>
    private static void DessinerPecheAuSol(long maintenant)
    {
        foreach (var pecheur in Pecheurs.Values)
        {
            // Finished or fully faded fishers are skipped, as are those whose map instance is not
            // loaded.
            if (pecheur.Termine || pecheur.Alpha <= 0f)
            {
                continue;
            }

            if (!MapInstance.TryGet(pecheur.CoinMapId, out var carte))
            {
                continue;
            }

            if (pecheur.Flotteur == EtatFlotteur.Eau)
            {
                // The depth passed in is Creux.X.
                DessinerFlotteurDansLEau(carte.X + pecheur.Fx, carte.Y + pecheur.Fy, pecheur.Creux.X, maintenant, pecheur.Alpha);
            }

            // L'ombre d'une prise en l'air pâlit à mesure qu'elle monte.
            var poisson = pecheur.Poisson;
            // A fish in the Panier state, or one at height 1 or less, casts no shadow.
            if (poisson != null && poisson.Etat != EtatPrise.Panier && poisson.Hauteur > 1f)
            {
                // The shadow alpha is 0.26 at the ground and falls to 0 at height 60; at height 30
                // it is 0.13, and at 56 it is about 0.017, which the 0.02 threshold drops.
                float alpha = 0.26f * Borne(1f - poisson.Hauteur / 60f);
                if (alpha > 0.02f)
                {
                    var couleur = Fondu(OmbreDeLaPrise, alpha);
                    float cx = Arrondi(carte.X + poisson.SolX);
                    float cy = Arrondi(carte.Y + poisson.SolY);
                    // Three rows of widths 5, 7 and 5 form a small oval centred on the fish's
                    // ground point.
                    Rect(cx - 2, cy - 1, 5, 1, couleur);
                    Rect(cx - 3, cy, 7, 1, couleur);
                    Rect(cx - 2, cy + 1, 5, 1, couleur);
                }
            }
        }
    }

    /// <summary>
    /// Draws every unfinished fisher's fish at its map-relative position, using its angle,
    /// mirroring, frame and alpha.
    /// </summary>
    private static void DessinerPoissonsPris()
    {
        foreach (var pecheur in Pecheurs.Values)
        {
            if (pecheur.Termine)
            {
                continue;
            }

            var poisson = pecheur.Poisson;
            if (poisson == null || !MapInstance.TryGet(pecheur.CoinMapId, out var carte))
            {
                continue;
            }

            DessinerPoissonImage(carte.X + poisson.Cx, carte.Y + poisson.Cy, poisson.Angle, poisson.Miroir, poisson.Image, poisson.Alpha);
        }
    }

    private static void NettoyerPecheurs(long maintenant)
    {
        if (Pecheurs.Count == 0)
        {
            return;
        }

        // ToArray takes a snapshot so entries can be removed during the loop; a fisher goes when
        // it is finished, when its entity is no longer in Globals.Entities, or when DernierPas is
        // more than 10 000 ms old.
        foreach (var (id, pecheur) in Pecheurs.ToArray())
        {
            if (pecheur.Termine || !Globals.Entities.ContainsKey(id) || maintenant - pecheur.DernierPas > 10000)
            {
                Pecheurs.Remove(id);
            }
        }
    }

    private static int TailleCase => Options.Instance.Map.TileWidth;
    private static int HauteurCase => Options.Instance.Map.TileHeight;

    // --------------------------------------------------------------------------------------------------- le sens du geste

    public static int Metier(Resource ressource)
    {
        // A missing descriptor or any tool other than the three listed maps to the herbalist
        // profession.
        return ressource.Descriptor?.Tool switch
        {
            ResourceDescriptor.ResourceTool.Axe => Professions.BucheronId,
            ResourceDescriptor.ResourceTool.Pickaxe => Professions.MineurId,
            ResourceDescriptor.ResourceTool.FishingRod => Professions.PecheurId,
            _ => Professions.HerboristeId,
        };
    }

    private static Etat EtatDe(Resource ressource)
    {
        // State is created on first access and kept in Etats under the resource id.
        if (!Etats.TryGetValue(ressource.Id, out var etat))
        {
            etat = new Etat();
            Etats[ressource.Id] = etat;
        }

        return etat;
    }

    /// <summary>
    ///     Dit si le joueur n'a pas le niveau de métier requis pour cette ressource. Avec <c>avertir</c>, il en est
    ///     prévenu dans la discussion, au plus une fois par seconde.
    /// </summary>
    public static bool NiveauTropBas(Resource ressource, Entity joueur, bool avertir)
    {
        // Only a Player with a descriptor whose required level is above 1 can be under-levelled.
        if (joueur is not Player joueur2 ||
            ressource.Descriptor is not { } ressource2 ||
            ressource2.ProfessionLevel <= 1)
        {
            return false;
        }

        var metier = Professions.Of(ressource2);
        // A negative profession index means no profession applies.
        if (metier < 0 || joueur2.ProfessionLevel(metier) >= ressource2.ProfessionLevel)
        {
            return false;
        }

        long maintenant = Timing.Global.Milliseconds;
        // The throttle uses one static timestamp for all resources, so at most one warning is
        // posted per 1000 ms in total.
        if (avertir && maintenant - _dernierAvertissementDeNiveau > 1000)
        {
            _dernierAvertissementDeNiveau = maintenant;
            ChatboxMsg.AddMessage(new ChatboxMsg(
                Strings.Professions.LevelRequired.ToString(Professions.Name(metier), ressource2.ProfessionLevel),
                CustomColors.Alerts.Declined,
                ChatMessageType.Skill
            ));
        }

        return true;
    }

    /// <summary>
    ///     Le joueur frappe : le geste est joué tout de suite, sans attendre le décompte du serveur.
    /// </summary>
    public static void SurCoupLocal(Resource ressource, Entity joueur)
    {
        // Dead resources and hits the player lacks the level for play nothing.
        if (ressource.IsDead || NiveauTropBas(ressource, joueur, false))
        {
            return;
        }

        var maintenant = Timing.Global.Milliseconds;
        var etat = EtatDe(ressource);
        // This stamp lets TraiterAttente skip replaying the gesture within PredictionMs, and lets
        // TrouverRecolteur favour the local player.
        etat.Predit = maintenant;
        _ressourceDuJoueur = ressource.Id;

        // Si l'on sait déjà que ce coup épuisera la ressource, le son viendra avec sa fin.
        bool dernierCoup = etat.DerniereProgression > 0L && ressource.Vital[(int)Vital.Health] <= etat.DerniereProgression;
        Geste(ressource, etat, joueur, precis: false, jouerSon: !dernierCoup, maintenant);
    }

    /// <summary>
    ///     Un message du serveur de la forme <c>-N</c> donne la progression d'un coup ; tout autre message marque le coup
    ///     comme précis.
    /// </summary>
    public static bool SurMessage(Resource ressource, string message)
    {
        // "-12" queues a progression of 12; after the first digit every digit is kept, so "-3x4"
        // gives 34.
        if (message != null && message.Length >= 2 && message[0] == '-' && char.IsDigit(message[1]))
        {
            var chiffres = new string(message.Skip(1).Where(char.IsDigit).ToArray());
            // A failed parse, including an overflow, leaves the out value at 0.
            long.TryParse(chiffres, out var progression);
            EnAttente.Add(new Attente(ressource.Id, progression, Timing.Global.Milliseconds));

            return true;
        }

        // Any other message, including null, stamps the resource as precise, and the method
        // returns false.
        EtatDe(ressource).Precis = Timing.Global.Milliseconds;

        return false;
    }

    /// <summary>
    ///     Le serveur retire le nœud de la carte ; le serveur a le dernier mot.
    /// </summary>
    public static void SurEpuisement(Resource ressource)
    {
        // Resources with no recorded state are ignored.
        if (!Etats.TryGetValue(ressource.Id, out var etat))
        {
            return;
        }

        long maintenant = Timing.Global.Milliseconds;
        // The end plays only if it has not played yet (Fin below 0) and a gesture happened within
        // the last 1500 ms.
        if (etat.Fin < 0 && maintenant - etat.Geste < 1500)
        {
            Epuiser(ressource, etat, TrouverRecolteur(ressource), maintenant);
        }
    }

    public static void SurRepousse(Resource ressource)
    {
        // Returns the resource to a fresh state; Fin = -1 is the marker the other methods read as
        // "not ended yet".
        var etat = EtatDe(ressource);
        etat.Repousse = Timing.Global.Milliseconds;
        etat.Fin = -1L;
        etat.Prise = null;
        etat.Gestes = 0;
        etat.Barre = 0f;
        etat.Banc?.Repeupler();
        etat.Failles.Clear();
        etat.Impacts.Clear();
        etat.Ruisseaux.Clear();
        etat.Usure = null;
        etat.Frappe = null;
        etat.Morceaux = null;
        etat.Brise = -1L;
        etat.CederDepuis = -1L;
    }

    // --------------------------------------------------------------------------------------------------- les ressources, pour ne pas frapper dans le vide

    /// <summary>
    ///     Dit si une ressource se trouve sur la case devant l'entité.
    /// </summary>
    public static bool FaitFaceARessource(Entity entite)
    {
        // The target is the tile one step in the facing direction; any other direction value
        // returns false.
        int cx = entite.X;
        int cy = entite.Y;
        switch (entite.DirectionFacing)
        {
            case Direction.Up:
                cy--;
                break;
            case Direction.Down:
                cy++;
                break;
            case Direction.Left:
                cx--;
                break;
            case Direction.Right:
                cx++;
                break;
            default:
                return false;
        }

        foreach (var e in Globals.Entities.Values)
        {
            // Any live resource entity on that exact tile of the same map counts.
            if (e is Resource r && !r.IsDead && r.MapId == entite.MapId && r.X == cx && r.Y == cy)
            {
                return true;
            }
        }

        // La ressource de pêche n'est pas une entité : le coin de pêche devant soi compte aussi, sauf s'il y a de quoi attaquer.
        return CoinDePecheDevant(entite) != null && !AttaquableDevant(entite);
    }

    private static void TraiterAttente(long maintenant)
    {
        // After each RemoveAt the index is decremented so the element that moved into place is not
        // skipped.
        for (int i = 0; i < EnAttente.Count; i++)
        {
            var attente = EnAttente[i];
            if (!Globals.Entities.TryGetValue(attente.RessourceId, out var entite) || entite is not Resource ressource)
            {
                EnAttente.RemoveAt(i--);

                continue;
            }

            // An entry is handled once it has waited AttenteMs or its resource has died; entries
            // whose entity is missing or not a Resource are dropped unhandled.
            if (ressource.IsDead || maintenant - attente.Recu >= AttenteMs)
            {
                EnAttente.RemoveAt(i--);
                var etat = EtatDe(ressource);
                etat.DerniereProgression = attente.Valeur;
                bool fouettement = Metier(ressource) == Professions.PecheurId;
                // A precise mark within 400 ms of now applies to this hit.
                bool precis = maintenant - etat.Precis < 400L; // le serveur a marqué le coup comme précis
                var recolteur = TrouverRecolteur(ressource);

                // Le coup du joueur a déjà eu son geste, joué sur place : on n'en rejoue pas un second.
                bool predit = recolteur != null &&
                              ReferenceEquals(recolteur, Globals.Me) &&
                              maintenant - etat.Predit < PredictionMs;

                if (!predit)
                {
                    Geste(ressource, etat, recolteur, precis, jouerSon: !ressource.IsDead, maintenant);
                }
                else
                {
                    if (precis)
                    {
                        Precision(ressource, etat, recolteur, maintenant);
                    }

                    // In the predicted case the sound plays only if none has played since the
                    // prediction, and never for fishing or mining.
                    if (!ressource.IsDead && etat.Son < etat.Predit && !fouettement && Metier(ressource) != Professions.MineurId)
                    {
                        JouerSon(ressource, false);
                        etat.Son = maintenant;
                    }
                }

                // Epuiser sets Fin, so a resource's end plays at most once here.
                if (ressource.IsDead && etat.Fin < 0L)
                {
                    Epuiser(ressource, etat, recolteur, maintenant);
                }

                // Le prochain coup achèvera la ressource : on prépare sa fin.
                if (!ressource.IsDead && attente.Valeur > 0L && ressource.Vital[(int)Vital.Health] <= attente.Valeur)
                {
                    if (fouettement)
                    {
                        ArmerMorsure(ressource, recolteur, maintenant);
                    }
                    else if (Metier(ressource) == Professions.MineurId)
                    {
                        ArmerCeder(ressource, etat, maintenant);
                    }
                }
            }
        }
    }

    /// <summary>
    ///     Le serveur ne dit pas qui a frappé : on retient le joueur à portée dont l'attaque est la plus récente.
    /// </summary>
    private static Entity? TrouverRecolteur(Resource ressource)
    {
        long maintenant = Timing.Global.Milliseconds;

        // Un coup prédit depuis peu donne la priorité au joueur.
        bool predit = Etats.TryGetValue(ressource.Id, out var etatFlux) && maintenant - etatFlux.Predit < PriseRanger;

        Entity? candidat = null;
        long meilleur = long.MinValue;
        bool pecheur = ressource.Descriptor?.Tool == ResourceDescriptor.ResourceTool.FishingRod;
        foreach (var e in Globals.Entities.Values)
        {
            if (e is not Player p || p.MapId != ressource.MapId)
            {
                continue;
            }

            // La ligne se lance dans un cône devant le pêcheur ; les autres outils frappent une case voisine.
            bool devant = pecheur
                ? DansLeConeDeLancer(p.DirectionFacing, ressource.X - p.X, ressource.Y - p.Y)
                : Math.Abs(p.X - ressource.X) <= 1 && Math.Abs(p.Y - ressource.Y) <= 1;
            if (!devant)
            {
                continue;
            }

            long temps = p.AttackTimer;
            if (ReferenceEquals(p, Globals.Me) && predit)
            {
                // The bonus ranks the local player first unless another player's AttackTimer is
                // more than 100 000 ahead.
                temps += 100000L;
            }

            if (temps > meilleur)
            {
                meilleur = temps;
                candidat = p;
            }
        }

        // Null when no player on the map is in position.
        return candidat;
    }

    // --------------------------------------------------------------------------------------------------- les trois éléments

    /// <summary>
    ///     Joue le geste d'un coup sur la ressource, selon le métier.
    /// </summary>
    private static void Geste(Resource ressource, Etat etat, Entity? recolteur, bool precis, bool jouerSon, long maintenant)
    {
        // Without a loaded map nothing happens, not even the counters below.
        if (!MapInstance.TryGet(ressource.MapId, out var carte))
        {
            return;
        }

        etat.Geste = maintenant;
        etat.Gestes++;
        etat.Secousse = maintenant;

        // L'image est gardée à part : la ressource disparaît dès l'épuisement, mais son souvenir se dessine encore.
        if (!ressource.IsDead && ressource.Texture != null)
        {
            etat.Texture = ressource.Texture;
            etat.Source = ressource.RenderSource;
            etat.Destination = ressource.RenderDestination;
            etat.Abaissee = ressource.EstAbaissee;
        }

        if (ReferenceEquals(recolteur, Globals.Me))
        {
            _ressourceDuJoueur = ressource.Id;
        }

        int metier = Metier(ressource);
        var (ix, iy, sens) = PointDImpact(ressource, recolteur, metier);
        // The bottom edge of the resource's tile in world pixels.
        var pose = carte.Y + (ressource.Y + 1) * HauteurCase;

        bool caseVidee = false;

        switch (metier)
        {
            case Professions.BucheronId:
                LancerCopeaux(ressource.MapId, carte, ix, iy, pose, sens, precis, maintenant);
                etat.Frisson = Vent.Temps;
                // The sway goes opposite to the harvester's side, or in a random direction when
                // the harvester is centred.
                etat.SensFrisson = sens != 0 ? -sens : (Hasard.Next(2) == 0 ? -1 : 1);
                etat.ForceFrisson = precis ? 1.35f : 1f;
                break;

            case Professions.HerboristeId:
                LancerFeuilles(ressource.MapId, carte, ix, iy, pose, sens, precis ? 10 : 6, maintenant);
                break;

            case Professions.MineurId:
                FrapperRocher(ressource, etat, recolteur, precis, maintenant);
                // Mining counts as fully handled here: the sound is only stamped and no lunge is
                // played.
                caseVidee = true;
                break;

            case Professions.PecheurId:
                // Fishing splashes only when GesteDePeche did not handle the hit.
                caseVidee = GesteDePeche(ressource, recolteur, precis, maintenant);
                if (!caseVidee)
                {
                    Eclabousser(ressource.MapId, carte, ix, iy, maintenant, etat.Gestes, precis ? 1.2f : 1f);
                }

                break;
        }

        // A handled hit records the sound time without playing anything and does not lunge the
        // harvester.
        if (caseVidee)
        {
            etat.Son = maintenant;
        }
        else
        {
            if (jouerSon)
            {
                JouerSon(ressource, false);
                etat.Son = maintenant;
            }

            if (recolteur != null)
            {
                Elancer(recolteur, ressource, carte, ix, iy, sens, metier, maintenant);
            }
        }
    }

    /// <summary>
    ///     Ajoute l'effet d'un coup précis à un geste déjà joué.
    /// </summary>
    private static void Precision(Resource ressource, Etat etat, Entity? recolteur, long maintenant)
    {
        if (!MapInstance.TryGet(ressource.MapId, out var carte))
        {
            return;
        }

        int metier = Metier(ressource);
        var (ix, iy, sens) = PointDImpact(ressource, recolteur, metier);
        var pose = carte.Y + (ressource.Y + 1) * HauteurCase;

        switch (metier)
        {
            // Professions without a precise effect return without doing anything.
            default:
                return;
            case Professions.BucheronId:
                LancerCopeaux(ressource.MapId, carte, ix, iy, pose, sens, true, maintenant);
                etat.ForceFrisson = 1.35f;
                break;
            case Professions.HerboristeId:
                LancerFeuilles(ressource.MapId, carte, ix, iy, pose, sens, 5, maintenant);
                break;
            case Professions.MineurId:
                PrecisSurRocher(ressource, etat, recolteur, maintenant);
                break;
            case Professions.PecheurId:
                if (!PrecisDePeche(ressource, recolteur, maintenant))
                {
                    // The +7 offset gives this splash a different value from the one Geste passes
                    // for the same hit.
                    Eclabousser(ressource.MapId, carte, ix, iy, maintenant, etat.Gestes + 7, 0.8f);
                }

                break;
        }
    }

    /// <summary>
    ///     Joue la fin de la ressource, une fois épuisée.
    /// </summary>
    private static void Epuiser(Resource ressource, Etat etat, Entity? recolteur, long maintenant)
    {
        if (!MapInstance.TryGet(ressource.MapId, out var carte))
        {
            return;
        }

        // Setting Fin stops SurEpuisement and TraiterAttente from playing the end again.
        etat.Fin = maintenant;
        etat.Barre = 1f;

        int metier = Metier(ressource);
        var (ix, iy, sens) = PointDImpact(ressource, recolteur, metier);
        var pose = carte.Y + (ressource.Y + 1) * HauteurCase;

        switch (metier)
        {
            case Professions.BucheronId:
                LancerCopeaux(ressource.MapId, carte, ix, iy, pose, sens, true, maintenant);
                // A second burst of chips follows AttenteMs later, 6 pixels higher and toward the
                // opposite side.
                LancerCopeaux(ressource.MapId, carte, ix, iy - 6, pose, -sens, false, maintenant + AttenteMs);
                break;

            case Professions.HerboristeId:
                LancerFeuilles(ressource.MapId, carte, ix, iy, pose, sens, 16, maintenant);
                break;

            case Professions.MineurId:
                // Mining returns before the shared end sound, so that sound is left to
                // BriserRocher.
                BriserRocher(ressource, etat, recolteur, maintenant);
                etat.Son = maintenant;

                return;

            case Professions.PecheurId:
                // When PriseDePeche handles the catch, the splash, the Prise and the shared sound
                // are skipped.
                if (PriseDePeche(ressource, recolteur, maintenant))
                {
                    etat.Son = maintenant;
                    return;
                }

                Eclabousser(ressource.MapId, carte, ix, iy, maintenant, etat.Gestes + 13, 1.35f);
                // The Prise starts 60 ms later, holds the harvester's id or Guid.Empty, and stores
                // the impact point relative to the map.
                etat.Prise = new Prise(maintenant + 60, recolteur?.Id ?? Guid.Empty, ix - carte.X, iy - carte.Y);
                etat.Banc?.Disparaitre(); // les ombres du banc s'enfuient
                break;
        }

        JouerSon(ressource, true);
        etat.Son = maintenant;
    }

    /// <summary>
    ///     Point d'impact d'un coup, et le côté d'où vient le récolteur.
    /// </summary>
    private static (float X, float Y, int Sens) PointDImpact(Resource ressource, Entity? recolteur, int metier)
    {
        if (!MapInstance.TryGet(ressource.MapId, out var carte))
        {
            // Without a loaded map the impact is (0, 0) with no side.
            return (0f, 0f, 0);
        }

        // Horizontal centre of the resource's tile, and its bottom edge as the vertical reference.
        float ressourceX = carte.X + ressource.X * TailleCase + TailleCase / 2f;
        var ressourceY = carte.Y + (ressource.Y + 1) * HauteurCase; // le pied de la case

        int enX = 0;
        int enY = 0;
        if (recolteur != null && recolteur.Id != Guid.Empty)
        {
            var rect = recolteur.WorldPos;
            float x = rect.Width > 0 ? rect.X + rect.Width / 2f : ressourceX;
            // The side is -1 when the harvester's centre is more than 6 pixels left of the
            // resource, 1 when more than 6 pixels right, and 0 otherwise; a zero-width rectangle
            // falls back to the resource's x and so gives 0.
            enX = x < ressourceX - 6 ? -1 : x > ressourceX + 6 ? 1 : 0;

            if (MapInstance.TryGet(recolteur.MapId, out var dCarte))
            {
                var y = dCarte.Y + (recolteur.Y + 1) * HauteurCase;
                // The vertical side uses the bottom edges of both tiles with a 4-pixel dead zone.
                enY = y < ressourceY - 4 ? -1 : y > ressourceY + 4 ? 1 : 0;
            }
        }

        if (metier == Professions.PecheurId)
        {
            // Fishing hits mid-tile, 8 pixels toward the harvester's side and 7 toward its row,
            // plus 2; with 32-pixel tiles and a harvester on the left at the same row, x moves 8
            // left and y sits 14 above the foot.
            return (
                ressourceX + enX * 8,
                ressourceY - (HauteurCase / 2f) + enY * 7 + 2f,
                enX
            );
        }

        // Other tools hit HauteurDuPoing pixels above the foot, at the centre when the harvester
        // is centred.
        var y0 = ressourceY - HauteurDuPoing;
        if (enX == 0)
        {
            return (ressourceX, y0, 0);
        }

        var bord = BordOpaque(ressource, y0, enX);
        // The side point is the opaque edge from BordOpaque, or 8 pixels from the centre when it
        // finds none.
        return (bord ?? ressourceX + enX * 8, y0, enX);
    }

    /// <summary>
    ///     Un court élan du récolteur au moment du coup.
    /// </summary>
    private static void Elancer(Entity recolteur, Resource ressource, MapInstance carte, float ix, float iy, int sens, int metier, long maintenant)
    {
        float dx = 0f;
        float dy = 0f;
        float distance;
        // Fishing pushes the harvester 3 pixels toward the resource, one unit per axis by sign.
        if (metier == Professions.PecheurId)
        {
            distance = 3f;
            dx = Math.Sign(ressource.X - recolteur.X);
            dy = Math.Sign(ressource.Y - recolteur.Y);
        }
        else if (sens != 0)
        {
            var rect = recolteur.WorldPos;
            // With a side, the lunge goes toward the resource over the gap between the impact
            // point and dejaAvance, minus 1 and clamped to 0 to 10 pixels.
            float dejaAvance = rect.X + rect.Width / 2f - sens * (L + 7);
            dx = -sens;
            distance = Math.Clamp(MathF.Abs(ix - dejaAvance) - 1f, 0f, 10f);
        }
        else
        {
            dy = Math.Sign(ressource.Y - recolteur.Y);
            distance = 3f;
        }

        // A zero distance or no direction leaves any earlier lunge in place.
        if (distance <= 0f)
        {
            return;
        }

        if (dx == 0f && dy == 0f)
        {
            return; // même case : rien à prolonger
        }

        // Each harvester holds one lunge, and a new one replaces the old.
        Elans[recolteur.Id] = new Elan(maintenant, dx, dy, distance);
    }

    public static FloatRect PoseElan(Entity entite, FloatRect rectangle)
    {
        // The fishing and hit offsets apply even when there is no lunge.
        rectangle = DecalageDePeche(entite, rectangle);
        rectangle = DecalageDeFrappe(entite, rectangle);
        if (Elans.Count == 0 || !Elans.TryGetValue(entite.Id, out var elan))
        {
            return rectangle;
        }

        long age = Timing.Global.Milliseconds - elan.Ne;
        // Lunges older than 280 ms, or with a future start time, are removed.
        if (age >= 280L || age < 0L)
        {
            Elans.Remove(entite.Id);

            return rectangle;
        }

        // Each 70 ms step picks a factor: 0, then half, then full, then half; with distance 10, dx
        // of -1 and age 150 ms, the rectangle moves 10 pixels left.
        float[] courbe = [0f, 0.50f, 1f, 0.50f];
        float facteur = courbe[Math.Min(courbe.Length - 1, (int)(age / 70L))];

        return new FloatRect(
            rectangle.X + MathF.Round(elan.Dx * elan.Distance * facteur),
            rectangle.Y + MathF.Round(elan.Dy * elan.Distance * facteur),
            rectangle.Width,
            rectangle.Height
        );
    }
}
