/*
 * Builds, caches and paints the client images of breakable map objects. RenduDe keeps one cached
 * Rendu per map id and object index, and checks it at most once per displayed frame. It folds the
 * fire progress, the map zones over the object and the map's furrows into a fire step and a
 * signature, and it rebuilds only when the version, fire step or signature has changed and the
 * per-frame rebuild budget allows. A rebuild runs Composer, which copies the object's tiles into
 * one RGBA buffer per layer, then Fabriquer, which lets Abimer paint damage into those buffers in
 * place and turns them into textures. Abimer sends plants and decor to Vegetal, columns to Metal
 * and everything else to Mineral. The Bruit and Hache helpers are seeded, so the same state
 * repaints the same marks. The shared state is the Rendus dictionary, the _image frame marker, the
 * _refaitesCetteImage budget counter and the _fabriquees counter that keeps texture names unique.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Intersect.Client.Core;
using Intersect.Client.Entities;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Config;
using Intersect.Core;
using Intersect.Enums;
using Intersect.Framework.Core.GameObjects.Casse;
using Intersect.Framework.Core.GameObjects.Maps;
using Intersect.Framework.Core.Timing;
using Microsoft.Extensions.Logging;

namespace Intersect.Client.Maps;

/// <summary>
/// Casse des decors, côté joueur. Un objet cassable se compose de ses tuiles (chaque
/// couche separement) ; il est ecorche, brule ou tranche. Les images sont fabriquees
/// une fois par objet et gardees tant que rien ne change.
/// </summary>
public static partial class Casse
{
    /// <summary>
    /// The first call for a key creates an empty Rendu, which is stored before any check. Later
    /// calls in the same frame return it straight away. A rebuild happens only when the cached
    /// version, fire step or signature differs from the current ones.
    /// </summary>
    private static Casse.Rendu RenduDe(MapInstance carte, CasseCarte reperee, int objet)
    {
        // Both the map id and the object index form the key, so the same object index on two maps
        // gets two separate renders.
        var cle = (carte.Id, objet);
        if (!Casse.Rendus.TryGetValue(cle, out var rendu))
        {
            Casse.Rendus[cle] = rendu = new Casse.Rendu();
        }

        // Deja vu pendant cette image : rien a refaire.
        if (rendu.Image == Casse._image)
        {
            return rendu;
        }

        // The frame mark is set before any early return below. A render skipped by the budget, or
        // left unbuilt because its tiles are not loaded, is therefore looked at again on the next
        // frame, not again in this one.
        rendu.Image = Casse._image;

        var o = reperee.Objets[objet];
        var version = Casse.VersionObjet(carte.Id, objet);
        // AucunePartie stands in when the object has no touched parts, so the loops below never
        // see null.
        var parties = Casse.ObjetsTouches(carte.Id).GetValueOrDefault(objet) ?? Casse.AucunePartie;
        var maintenant = Global.Milliseconds;

        // Ce qui brule, et depuis combien de temps : la couche monte a mesure que le feu prend.
        var pasDuFeu = 0;
        foreach (var (_, etat) in parties)
        {
            if (etat.Etat == CasseEtat.EnFeu)
            {
                // The step is 0 when nothing burns and runs from 1 to 5 while burning. For
                // example, with FeuDureeMs = 10000 and 4000 ms elapsed: 4000 * 5 / 10000 = 2, plus
                // 1 gives 3. The Max(1000, ...) keeps the divisor at one second or more, so a zero
                // duration cannot divide by zero. The 5L makes the product long arithmetic.
                pasDuFeu = System.Math.Max(pasDuFeu, 1 + (int) System.Math.Clamp(
                    (maintenant - etat.Depuis) * 5L / System.Math.Max(1000, Reglages.FeuDureeMs), 0, 4));
            }
        }

        // Les zones de la carte qui touchent l'objet, et ce qu'elles changent a l'image.
        List<Casse.Zone>? dessous = null;
        // The zone hashes are added together, so the order in which Zones returns the zones does
        // not change the signature.
        var signature = 0;
        if (o.Genre is CasseGenre.Tree or CasseGenre.Decor)
        {
            // These are the object's pixel bounds: tile coordinates and sizes multiplied by
            // Casse.Case, with x1 and y1 taken past the last tile.
            var x0 = o.X * Casse.Case;
            var y0 = o.Y * Casse.Case;
            var x1 = (o.X + o.Largeur) * Casse.Case;
            var y1 = (o.Y + o.Hauteur) * Casse.Case;
            foreach (var zone in Casse.Zones(carte, reperee, maintenant))
            {
                if (!Casse.Touche(zone, x0, y0, x1, y1))
                {
                    continue;
                }

                dessous ??= [];
                dessous.Add(zone);
                // A burning zone gives 1 + clamp(T * 5, 0, 4), cast down; T = 0.5 gives 1 + 2 = 3.
                // Any other state gives 6. A zone that stops burning therefore changes its hash
                // even when its centre stays put.
                var pas = zone.Etat == CasseEtat.EnFeu ? 1 + (int) System.Math.Clamp(zone.T * 5f, 0f, 4f) : 6;
                if (zone.Etat == CasseEtat.EnFeu)
                {
                    // A zone's fire step can raise the object's own fire step, so nearby fire
                    // forces a rebuild even when none of the object's parts burns.
                    pasDuFeu = System.Math.Max(pasDuFeu, pas);
                }

                signature += System.HashCode.Combine(zone.Cx, zone.Cy, pas);
            }
        }

        // Quand les sillons changent, l'image se refait.
        List<Casse.SillonVu>? sillons = (o.Genre is CasseGenre.Tree or CasseGenre.Decor)
            ? Casse.SillonsDe(carte.Id) : null;
        if (sillons is { Count: > 0 })
        {
            // The furrow count and each furrow's start point, cast to int, are folded in order
            // with a factor of 31. A change that touches only other fields of a furrow does not
            // change the signature.
            signature = signature * 31 + sillons.Count;
            foreach (var s in sillons)
            {
                signature = signature * 31 + System.HashCode.Combine((int) s.X1, (int) s.Y1);
            }
        }

        // The cache is valid only if it was built and all four keys match.
        if (rendu.Faite && rendu.Version == version && rendu.PasDuFeu == pasDuFeu && rendu.Signature == signature)
        {
            return rendu;
        }

        // Pas plus d'images refaites par image affichee que le budget ne le permet.
        if (rendu.Faite && Casse._refaitesCetteImage >= Casse.BudgetDeLImage)
        {
            // Only renders already built are held back by the budget, and they keep showing their
            // older image. A render never built is always made, whatever the budget, so an object
            // is not delayed on its first appearance.
            return rendu;
        }

        {
            // Composer returns null while any tile is still not in memory. Faite stays unchanged,
            // so the render is tried again on a later frame.
            var couches = Casse.Composer(carte, o);
            if (couches == null)
            {
                return rendu;
            }

            // Only a successful composition counts against this frame's budget.
            Casse._refaitesCetteImage++;

            // The keys are recorded before Fabriquer runs. If Fabriquer throws, the render still
            // counts as done for this state and is not retried each frame until the version, fire
            // step or signature changes.
            rendu.Liberer();
            rendu.Faite = true;
            rendu.Version = version;
            rendu.PasDuFeu = pasDuFeu;
            rendu.Signature = signature;
            try
            {
                // A forest, when ForetGardee returns one, receives this frame's furrow list, or an
                // empty list, before fabrication reads it.
                var foret = Casse.ForetGardee(carte, objet, o);
                if (foret != null)
                {
                    foret.Sillons = sillons ?? [];
                }

                Casse.Fabriquer(reperee, objet, couches, parties,
                    dessous ?? [], rendu, maintenant, foret);
            }
            catch (Exception ex)
            {
                // The exception is only logged, and the render is returned as far as Fabriquer
                // got.
                ApplicationContext.Context.Value?.Logger.LogWarning(
                    ex, "Casse des decors : image d'un objet ratee");
            }

            return rendu;
        }
    }

    /// <summary>
    /// Colle les tuiles d'un objet dans des images transparentes, une par couche :
    /// l'origine est le coin en haut a gauche de l'objet. Retourne nul tant qu'une
    /// tuile n'est pas en memoire.
    /// </summary>
    private static Dictionary<string, byte[]>? Composer(MapInstance carte, CasseObjet o)
    {
        // Each layer buffer is RGBA, four bytes per pixel, and spans the whole object in row-major
        // order.
        var largeur = o.Largeur * Casse.Case;
        var hauteur = o.Hauteur * Casse.Case;
        var couches = new Dictionary<string, byte[]>();
        var complet = true;

        // Each entry of Cases names a layer and a tile position on the map grid, in tiles.
        foreach (var (couche, x, y) in o.Cases)
        {
            // Layers missing from the map, and positions outside that layer's grid, are skipped
            // silently.
            if (!carte.Layers.TryGetValue(couche, out var grille) ||
                x < 0 || y < 0 || x >= grille.GetLength(0) || y >= grille.GetLength(1))
            {
                continue;
            }

            var tuile = grille[x, y];
            // A tile with no tileset texture is empty and adds nothing.
            if (tuile.TilesetTexture is not IGameTexture source)
            {
                continue;
            }

            // When TuileDe returns false the tile is not ready, and the whole composition ends up
            // null. Later tiles are still visited but are not copied, because complet is now
            // false.
            if (!Casse.TuileDe(source, tuile.X, tuile.Y, out var px))
            {
                complet = false;
                continue;
            }

            // A null pixel array with a true result means there is nothing to copy for that tile.
            if (px == null || !complet)
            {
                continue;
            }

            if (!couches.TryGetValue(couche, out var image))
            {
                couches[couche] = image = new byte[largeur * hauteur * 4];
            }

            // These are the pixel offsets of the tile inside the object. A tile two columns right
            // of the object's origin gives dx = 2 * Case.
            var dx = (x - o.X) * Casse.Case;
            var dy = (y - o.Y) * Casse.Case;
            // Both loops stop at the object's right and bottom edges, so a tile reaching past the
            // declared size is clipped there.
            for (var j = 0; j < Casse.Case && dy + j < hauteur; j++)
            {
                for (var i = 0; i < Casse.Case && dx + i < largeur; i++)
                {
                    // The source is read as a Case × Case RGBA tile in row-major order.
                    var a = (j * Casse.Case + i) * 4;
                    // Fully transparent source pixels are skipped, so a tile copied earlier into
                    // the same layer shows through. Any other alpha overwrites the pixel with no
                    // blending.
                    if (px[a + 3] == 0)
                    {
                        continue;
                    }

                    var b = ((dy + j) * largeur + dx + i) * 4;
                    image[b] = px[a];
                    image[b + 1] = px[a + 1];
                    image[b + 2] = px[a + 2];
                    image[b + 3] = px[a + 3];
                }
            }
        }

        return complet ? couches : null;
    }

    private static void Fabriquer(
        CasseCarte reperee,
        int objet,
        Dictionary<string, byte[]> couches,
        List<(int Partie, Casse.EtatPartie Etat)> parties,
        List<Casse.Zone> zones,
        Casse.Rendu rendu,
        long maintenant,
        Casse.Foret? foret = null
    )
    {
        // With no layers nothing is made, and the render stays built but empty.
        if (couches.Count == 0)
        {
            return;
        }

        var o = reperee.Objets[objet];
        // Layer names are ranked by their position in the configured order. An unknown name has
        // IndexOf = -1 and sorts first.
        var ordre = Options.Instance.Map.Layers.All;
        // The multiplications bind tighter than ^, so the seed is (hash of map id * 397) ^ (objet
        // * 7919). It stays stable for the same map and object.
        var graine = reperee.Id.GetHashCode() * 397 ^ objet * 7919;
        var largeur = o.Largeur * Casse.Case;
        var hauteur = o.Hauteur * Casse.Case;

        // La colonne se brise par le sommet.
        if (o.Genre == CasseGenre.Colonne)
        {
            // The column tops are measured before Abimer paints anything, so they describe the
            // undamaged column. CoucheHaute is the last layer in the configured order.
            rendu.Hauts = Casse.HautsDesColonnes(couches, largeur, hauteur);
            rendu.CoucheHaute = couches.Keys.OrderBy(c => ordre.IndexOf(c)).Last();

            // The crack texture is made only when a part burns or is broken and FentesDuCouvercle
            // returns a result. Otherwise Fentes keeps the value left by Liberer.
            if (parties.Any(p => p.Etat.Etat is CasseEtat.EnFeu or CasseEtat.Rompue) &&
                Casse.FentesDuCouvercle(couches, largeur, hauteur, rendu.Hauts) is { } fentes)
            {
                // Incrementing _fabriquees inside the name keeps every texture name unique across
                // rebuilds. With no renderer, Fentes becomes null.
                rendu.Fentes = Core.Graphics.Renderer?.CreateTextureFromPixels(
                    $"casse/{reperee.Id}/{objet}/fentes/{++_fabriquees}", largeur, hauteur, fentes);
            }
        }

        // Abimer writes the damage straight into the layer buffers, so this call must come before
        // the textures are created below.
        rendu.Decors.AddRange(Casse.Abimer(o, couches, parties, c => ordre.IndexOf(c), graine, maintenant, Reglages.FeuDureeMs, zones, foret));

        // The pixel arrays are kept only when some part is broken. Pixels stores the same buffer
        // that the texture was made from.
        var surveiller = parties.Any(p => p.Etat.Etat == CasseEtat.Rompue);
        foreach (var (couche, pixels) in couches)
        {
            // A layer whose texture cannot be created, or any layer when there is no renderer,
            // gets no entry in Couches.
            if (Core.Graphics.Renderer?.CreateTextureFromPixels($"casse/{reperee.Id}/{objet}/{couche}/{++_fabriquees}", largeur, hauteur, pixels) is { } source)
            {
                rendu.Couches[couche] = source;
                if (surveiller)
                {
                    rendu.Pixels[couche] = pixels;
                }
            }
        }
    }

    #region Ce qu'une partie casse, deja peint

    /// <summary>
    /// Peint ce qu'un objet casse devient a partir des couches qui le composent, et
    /// rend les decors a poser autour.
    /// </summary>
    internal static List<Casse.Decor> Abimer(
        CasseObjet o,
        Dictionary<string, byte[]> couches,
        List<(int Partie, Casse.EtatPartie Etat)> parties,
        Func<string, int> rangDeCouche,
        int graine,
        long maintenant,
        int feuDureeMs,
        IReadOnlyList<Casse.Zone> zones,
        Casse.Foret? foret = null
    )
    {
        var decors = new List<Casse.Decor>();
        if (couches.Count == 0)
        {
            return decors;
        }

        var largeur = o.Largeur * Casse.Case;
        var hauteur = o.Hauteur * Casse.Case;
        var ox = o.X * Casse.Case;
        var oy = o.Y * Casse.Case;
        // The lowest and highest ranked layers hold the decors that Vegetal adds. With a single
        // layer, both are that layer.
        var basse = couches.Keys.OrderBy(rangDeCouche).First();
        var haute = couches.Keys.OrderBy(rangDeCouche).Last();

        if (o.Genre is CasseGenre.SmallZone or CasseGenre.Tree or CasseGenre.Decor)
        {
            // Vegetal both paints the buffers and fills decors.
            Vegetal(o, couches, parties, decors, basse, haute, largeur, hauteur, ox, oy, graine, maintenant, feuDureeMs, zones, foret);

            // Un tronc arrache au feu n'est plus un debris du vegetal : il suit son chemin.
            decors.RemoveAll(d => d.Partie >= 0 && Casse.Dehors(o, d.Partie));
        }
        else if (o.Genre == CasseGenre.Colonne)
        {
            // Columns go to Metal, and every other kind goes to Mineral.
            Casse.Metal(couches, parties, largeur, hauteur, ox, oy, graine, maintenant, feuDureeMs);
        }
        else
        {
            Casse.Mineral(o, couches, parties, basse, largeur, hauteur, ox, oy, graine);
        }

        return decors;
    }

    /// <summary>
    /// The weights sum to 1, so the result stays between 0 and 255.
    /// </summary>
    private static float Luma(byte[] px, int i)
    {
        return px[i] * 0.30f + px[i + 1] * 0.55f + px[i + 2] * 0.15f;
    }

    /// <summary>
    /// A pixel is green when its green channel exceeds both red and blue by more than 8. (100, 120,
    /// 100) passes; (100, 108, 100) does not.
    /// </summary>
    private static bool Vert(byte[] px, int i)
    {
        return px[i + 1] > px[i] + 8 && px[i + 1] > px[i + 2] + 8;
    }
    
    /// <summary>Un bruit doux et reproductible, de 0 a 1, a partir d'une graine.</summary>
    private static float Bruit(int x, int y, int graine, float taille = 7f)
    {
        // One octave is value noise: the random values at the four corners of the cell holding the
        // point are blended with smoothed weights.
        float Octave(int n, int o, int p, float q)
        {
            var r = n / q;
            var s = o / q;
            // Floor, not a cast, keeps negative coordinates in the right cell, so -0.5 falls in
            // cell -1.
            var i = (int) MathF.Floor(r);
            var j = (int) MathF.Floor(s);
            var fx = r - i;
            var fy = s - j;
            // The smoothstep curve 3t² - 2t³ flattens the blend at cell edges, so neighbouring
            // cells join without creases.
            fx = fx * fx * (3 - 2 * fx);
            fy = fy * fy * (3 - 2 * fy);

            float Alea(int xi, int yj)
            {
                // The arithmetic is unchecked and wraps, and the same corner and seed always give
                // the same value.
                var bruit = (uint) (unchecked((int) ((uint) xi * 73856093) ^ (int) ((uint) yj * 19349663) ^ p * 83492791));
                bruit ^= bruit >> 13;
                bruit *= 1540483477;
                bruit ^= bruit >> 15;
                // The low 16 bits are scaled to the range 0 to 1.
                return (bruit & 0xffff) / 65535f;
            }

            var h0 = Alea(i, j) + (Alea(i + 1, j) - Alea(i, j)) * fx;
            var h1 = Alea(i, j + 1) + (Alea(i + 1, j + 1) - Alea(i, j + 1)) * fx;
            return h0 + (h1 - h0) * fy;
        }

        // The weights 0.65 and 0.35 sum to 1, so the result stays in 0 to 1. The second octave
        // uses a shifted seed and cells 2.5 times smaller; with taille = 7 the cells are 2.8 wide.
        return Octave(x, y, graine, taille) * 0.65f + Octave(x, y, graine + 17, taille / 2.5f) * 0.35f;
    }

    /// <summary>Un hachage reproductible de trois entiers.</summary>
    private static uint Hache(int a, int b, int c)
    {
        // The three arguments are not interchangeable: callers get a second independent value by
        // swapping them, as with Hache(j, i, ...).
        var h = unchecked((uint) (a * 73856093 ^ b * 19349663 ^ c * 83492791));
        h ^= h >> 13;
        h *= 0x5bd1e995u;
        h ^= h >> 15;
        return h;
    }

    /// <summary>Noircit un pixel vers la couleur du charbon, d'autant plus que t approche de 1.</summary>
    private static void Charbon(byte[] px, int i, float t)
    {
        // The target is a dark tint that follows the pixel's brightness, and t blends toward it
        // linearly. A luma of 200 gives the target (80, 62, 55). t = 0 leaves the pixel as it is,
        // and t = 1 replaces it. Callers keep t within 0 to 1.
        var luma = Luma(px, i);
        var r = luma * 0.34f + 12;
        var v = luma * 0.27f + 8;
        var b = luma * 0.24f + 7;
        px[i] = (byte) (px[i] + (r - px[i]) * t);
        px[i + 1] = (byte) (px[i + 1] + (v - px[i + 1]) * t);
        px[i + 2] = (byte) (px[i + 2] + (b - px[i + 2]) * t);
    }

    /// <summary>
    /// Le vegetal et ses parties : les zones de la carte le noircissent ou l'effacent,
    /// chaque partie touchee est ecorchee, brulee ou tranchee.
    /// </summary>
    private static void Vegetal(
        CasseObjet o,
        Dictionary<string, byte[]> couches,
        List<(int Partie, Casse.EtatPartie Etat)> parties,
        List<Casse.Decor> decors,
        string basse,
        string haute,
        int largeur,
        int hauteur,
        int ox,
        int oy,
        int graine,
        long maintenant,
        int feuDureeMs,
        IReadOnlyList<Casse.Zone> zones,
        Casse.Foret? foret
    )
    {
        // Le profil de la cime : il decide quels pixels de la frondaison appartiennent
        // a une zone.
        const float Rx = Casse.CimeRx, Ry = Casse.CimeRy, Haut = Casse.CimeHaut;

        // A point belongs to the crown when it lies inside a noisy ellipse around (ki, on), whose
        // edge moves by up to ±0.25 of the radius. It also belongs when it lies within 7 pixels of
        // the centre column, from below the centre down to Haut + 3, which is the trunk strip.
        bool DansLaCime(float ki, float on, int graineZone, int x, int y)
        {
            var dx = (x - ki) / Rx;
            var dy = (y - on) / Ry;
            if (MathF.Sqrt(dx * dx + dy * dy) < 1f + ((Bruit(x, y, graineZone, 6f) - 0.5f) * 0.5f))
            {
                return true;
            }

            return MathF.Abs(x - ki) < 7f && y > on && y <= on + Haut + 3f;
        }

        // The crown profile is used for decor, for any object under a forest, and for objects that
        // Rond accepts.
        var rond = o.Genre == CasseGenre.Decor || foret != null || Rond(o, couches, largeur);

        // La premiere et la derniere rangee opaques de l'objet.
        var hautDuTronc = hauteur;
        // Only pixels with alpha of 128 or more count. An object with none keeps hautDuTronc =
        // hauteur and frondeMax = -1.
        var frondeMax = -1;
        foreach (var px in couches.Values)
        {
            for (var i = 0; i < px.Length; i += 4)
            {
                if (px[i + 3] < 128)
                {
                    continue;
                }

                var rangee = i / 4 / largeur;
                hautDuTronc = System.Math.Min(hautDuTronc, rangee);
                frondeMax = System.Math.Max(frondeMax, rangee);
            }
        }

        // Chaque pixel est compare a toutes les zones : une zone rompue l'efface, sinon
        // la plus avancee le noircit.
        if (rond && zones.Count > 0)
        {
            // The forest takes the zone states before any pixel reads its masks.
            foret?.Etats(zones);

            foreach (var (couche, px) in couches)
            {
                // A layer missing from the forest's masks gets null here, and its pixels go
                // through the zone test below.
                var motif = foret?.DuMotif.GetValueOrDefault(couche);
                var seul = foret?.DuSeul.GetValueOrDefault(couche);

                for (var j = 0; j < hauteur; j++)
                {
                    for (var i = 0; i < largeur; i++)
                    {
                        var o0 = (j * largeur + i) * 4;
                        if (px[o0 + 3] == 0)
                        {
                            continue;
                        }

                        // Zones are in map pixel coordinates, so each pixel is moved from object
                        // space into map space before it is compared.
                        var vero = ox + i;
                        var verj = oy + j;

                        // Un pixel d'un sillon doit sa marque a la foret, pas aux zones.
                        if (motif != null && motif[j * largeur + i])
                        {
                            // Un pixel seul, dans la marge d'un arbre tombe, s'efface.
                            if (seul != null && seul[j * largeur + i] && foret!.MargeDUnTombe(vero, verj))
                            {
                                px[o0 + 3] = 0;
                            }
                            else
                            {
                                foret!.Appliquer(px, o0, vero, verj);
                            }

                            continue;
                        }

                        var tranche = false;
                        var avance = -1f;
                        var graineAvance = 0;
                        foreach (var zone in zones)
                        {
                            // The cheap box test, 59.8 pixels to either side, 62.4 above and Haut
                            // + 4 below the zone centre, rules out most zones before the noisy
                            // crown test.
                            if (MathF.Abs(vero - zone.Cx) > 59.8f || verj < zone.Cy - 62.4f ||
                                verj > zone.Cy + Haut + 4f || !DansLaCime(zone.Cx, zone.Cy, zone.Graine, vero, verj))
                            {
                                continue;
                            }

                            // A single broken zone covering the pixel wins over any fire, and the
                            // search stops there.
                            if (zone.Etat == CasseEtat.Rompue)
                            {
                                tranche = true;
                                break;
                            }

                            if (zone.T > avance)
                            {
                                avance = zone.T;
                                graineAvance = zone.Graine;
                            }
                        }

                        if (tranche)
                        {
                            px[o0 + 3] = 0;
                            continue;
                        }

                        // A pixel that no zone covers keeps its colour.
                        if (avance < 0f)
                        {
                            continue;
                        }

                        // Charring runs at avance * 1.4 + 0.15 and is capped at 1. avance = 0.3
                        // gives 0.57, and from about 0.61 the pixel is fully charred.
                        Charbon(px, o0, System.Math.Min(1f, avance * 1.4f + 0.15f));

                        // Holes start past 0.5: at avance = 1, pixels whose noise is below 0.55
                        // vanish. The survivors may become embers with a chance of (2 + avance *
                        // 5) percent, truncated, so avance = 0.5 gives 4 percent.
                        if (avance > 0.5f && Bruit(vero, verj, graineAvance, 7f) < (avance - 0.5f) * 1.1f)
                        {
                            px[o0 + 3] = 0;
                        }
                        else if (Hache(vero, verj, graineAvance) % 100 < (uint) (2f + avance * 5f))
                        {
                            px[o0] = 255;
                            px[o0 + 1] = (byte) (110 + Hache(verj, vero, graineAvance) % 60);
                            px[o0 + 2] = 30;
                        }
                    }
                }
            }
        }

        foreach (var (partie, etat) in parties)
        {
            // Part indices outside the object's part list are ignored.
            if (partie < 0 || partie >= o.Parties.Length)
            {
                continue;
            }

            var px0 = o.Parties[partie].Item1 - ox;
            var py0 = o.Parties[partie].Item2 - oy;
            // Each part gets its own seed, so two burning parts of one object do not make matching
            // holes.
            var ay = graine + partie * 131;
            // The crown seed comes from the part's map position alone, so the same tree keeps the
            // same crown outline whatever the object seed.
            var graineCime = (int) Hache(o.Parties[partie].Item1, o.Parties[partie].Item2, 5);

            // Ce qui touche la frondaison : seulement si on est dedans, un coup porte
            // sur le tronc laisse la cime intacte.
            bool DansLaZone(int x, int y)
            {
                // Non-round objects accept every pixel. Round ones test a crown centred Haut
                // pixels above the part's point.
                return !rond || DansLaCime(ox + px0, oy + py0 - Haut, graineCime, ox + x, oy + y);
            }

            switch (etat.Etat)
            {
                case CasseEtat.Gratte:

                    // Chaque coup ecorche le bois, puis fait tomber des feuilles autour de lui.
                    foreach (var (fx, fy, fgraine, fcoup) in etat.Coups)
                    {
                        // Axe hits scrape every layer first. A heavy hit stops there, while a
                        // light hit, like any other kind of hit, goes on to shed leaves.
                        if (fcoup is CasseCoup.LightAxeHit or CasseCoup.HeavyAxeHit)
                        {
                            foreach (var fpx in couches.Values)
                            {
                                Casse.Ecorcher(fpx, largeur, hauteur, (int) fx - ox, (int) fy - oy, fgraine, fcoup == CasseCoup.LightAxeHit);
                            }

                            if (fcoup == CasseCoup.HeavyAxeHit)
                            {
                                continue;
                            }
                        }

                        var fcx = (int) fx - ox;
                        // Leaves fall from a point raised 30 pixels for round objects and 12
                        // otherwise, inside a 24 × 24 window clipped to the image.
                        var fcy = (int) fy - oy - (rond ? 30 : 12);
                        foreach (var fpx in couches.Values)
                        {
                            for (int j = System.Math.Max(0, fcy - 12); j < System.Math.Min(hauteur, fcy + 12); j++)
                            {
                                for (int i = System.Math.Max(0, fcx - 12); i < System.Math.Min(largeur, fcx + 12); i++)
                                {
                                    var o0 = (j * largeur + i) * 4;
                                    if (fpx[o0 + 3] == 0 || !Vert(fpx, o0) || !DansLaZone(i, j))
                                    {
                                        continue;
                                    }

                                    var ddx = i - fcx;
                                    var ddy = j - fcy;
                                    // Only green pixels inside the crown are removed, within a
                                    // noisy squared radius of 60 to 140, about 7.7 to 11.8 pixels.
                                    // The second noise test under 0.55 leaves gaps in the patch.
                                    if (ddx * ddx + ddy * ddy < 60f + (Bruit(i, j, fgraine, 4f) * 80f)
                                        && Bruit(i, j, fgraine + 1, 3f) < 0.55f)
                                    {
                                        fpx[o0 + 3] = 0;
                                    }
                                }
                            }
                        }
                    }

                    break;
                // Only non-round objects burn through their part here. Round ones are burned by
                // the zones above.
                case CasseEtat.EnFeu when !rond:
                    {
                        // Tout l'objet noircit a mesure que le feu avance, puis se troue.
                        var pasEnFeu = System.Math.Clamp(
                            (float) (maintenant - etat.Depuis) / System.Math.Max(1000, feuDureeMs), 0f, 1f);
                        foreach (var px in couches.Values)
                        {
                            for (var j = 0; j < hauteur; j++)
                            {
                                for (var i = 0; i < largeur; i++)
                                {
                                    var o0 = (j * largeur + i) * 4;
                                    if (px[o0 + 3] == 0)
                                    {
                                        continue;
                                    }

                                    Charbon(px, o0, System.Math.Min(1f, pasEnFeu * 1.4f + 0.15f));

                                    // This noise runs on object-local coordinates with the part
                                    // seed, unlike the zone branch, which uses map coordinates.
                                    if (pasEnFeu > 0.5f && Bruit(i, j, ay, 7) < (pasEnFeu - 0.5f) * 1.1f)
                                    {
                                        px[o0 + 3] = 0;
                                    }
                                    else if (Hache(i, j, ay) % 100 < (uint) (2f + pasEnFeu * 5f))
                                    {
                                        px[o0] = 255;
                                        px[o0 + 1] = (byte) (110 + Hache(j, i, partie) % 60);
                                        px[o0 + 2] = 30;
                                    }
                                }
                            }
                        }

                        break;
                    }
                case CasseEtat.Rompue:
                    {
                        // La foret peut deplacer le pied de l'arbre : il est alors pose au sol.
                        var pied = (ox + px0, oy + py0);
                        var enfouir = false;
                        if (foret?.PiedDe(pied.Item1, pied.Item2) is { } trouve)
                        {
                            pied = trouve;
                            enfouir = true;
                        }

                        // Tranche : l'objet disparait et laisse sa souche.
                        if (etat.Tranche)
                        {
                            // A cut erases every pixel of non-round objects and of SmallZone.
                            // Other round objects keep their pixels here.
                            if (!rond || o.Genre == CasseGenre.SmallZone)
                            {
                                foreach (var px in couches.Values)
                                {
                                    for (var j = 3; j < px.Length; j += 4)
                                    {
                                        px[j] = 0;
                                    }
                                }
                            }

                            // Under a forest that did not move the foot, no stump is added.
                            if (o.Genre != CasseGenre.SmallZone)
                            {
                                if (enfouir)
                                {
                                    PoserLePied(decors, basse, !SousLesCorps(haute), pied.Item1, pied.Item2, etat.Couche);
                                }
                                else if (foret == null)
                                {
                                    // The stump is 80 pixels wide and centred on the foot. It
                                    // stands upright when SousLesCorps(haute) is false.
                                    AjouterDecor(decors, "casse_souche.png", basse,
                                        pied.Item1 - 40, pied.Item2 - 22,
                                        0f, 0f, 80f, HautDeSouche, partie, !SousLesCorps(haute), pied.Item2);
                                }
                            }
                        }
                        else if (o.Genre == CasseGenre.SmallZone)
                        {
                            // A broken SmallZone that was not cut is erased, and burnt leaves are
                            // laid flat at its foot.
                            foreach (var px in couches.Values)
                            {
                                for (var j = 3; j < px.Length; j += 4)
                                {
                                    px[j] = 0;
                                }
                            }

                            AjouterDecor(decors, ImageFeuillesCalcinees, basse,
                                pied.Item1 - 32, pied.Item2 - HautDeSouche, 0f, 0f, 64f, 32f, partie, false, 0f, true);
                        }
                        else if (rond)
                        {
                            // Un feu dans une foret sans tranche : l'arbre calcine et la
                            // terre brulee sous la frondaison, sans couper une seule tuile.
                            AjouterDecor(decors, ImageTerreBrulee, basse,
                                pied.Item1 - LueursMax, pied.Item2 - 46, 0f, 0f, 96f, 56f, partie, false, 0f, true);
                            AjouterDecor(decors, ImageFeuillesCalcinees, basse,
                                pied.Item1 - 32, pied.Item2 - 20, 0f, 0f, 64f, 32f, partie, false, 0f, true);

                            // About one foot in eight, chosen by its position, gets fallen burnt
                            // trunks. The others get a standing burnt tree.
                            if (Hache(pied.Item1, pied.Item2, 8) % 8 == 0)
                            {
                                AjouterDecor(decors, ImageTroncsCalcines, basse,
                                    pied.Item1 - LueursMax, pied.Item2 - 46,
                                    0f, 0f, 96f, 64f, partie, !SousLesCorps(haute), pied.Item2);
                            }
                            else
                            {
                                // The burnt tree is split into two decors: rows 0 to 61 go on the
                                // high layer from pied.Y - 92, and rows 62 to 95 go on the low
                                // layer from pied.Y - 92 + 96 - 34 = pied.Y - 30, exactly where
                                // the top half ends.
                                AjouterDecor(decors, ImageArbreCalcine, haute,
                                    pied.Item1 - 46, pied.Item2 - 92,
                                    0f, 0f, 92f, 62f, partie);
                                AjouterDecor(decors, ImageArbreCalcine, basse,
                                    pied.Item1 - 46, pied.Item2 - 92 + 96 - 34,
                                    0f, 62f, 92f, 34f, partie);
                            }
                        }
                        else
                        {
                            // Tout noircit ; le haut de l'objet se troue, et quelques braises restent.
                            foreach (var px in couches.Values)
                            {
                                for (var j = 0; j < hauteur; j++)
                                {
                                    for (var i = 0; i < largeur; i++)
                                    {
                                        var o0 = (j * largeur + i) * 4;
                                        if (px[o0 + 3] == 0)
                                        {
                                            continue;
                                        }

                                        Charbon(px, o0, 1f);
                                        // Depth is 0 on the top opaque row and 1 on the bottom
                                        // one. With one opaque row or none it stays 1, and no
                                        // holes are cut.
                                        var profondeur = frondeMax > hautDuTronc
                                            ? (float) (j - hautDuTronc) / (frondeMax - hautDuTronc)
                                            : 1f;

                                        // Holes appear only in the upper half, and grow rarer with
                                        // depth: the noise threshold is 0.62 at the top and 0.12
                                        // at mid height. About 2 percent of the survivors become
                                        // embers.
                                        if (profondeur < 0.5f && Bruit(i, j, ay, 5f) < 0.62f - profondeur)
                                        {
                                            px[o0 + 3] = 0;
                                        }
                                        else if (Hache(i, j, ay) % 100 < 2)
                                        {
                                            px[o0] = 230;
                                            px[o0 + 1] = 90;
                                            px[o0 + 2] = 20;
                                        }
                                    }
                                }
                            }
                        }

                        break;
                    }
            }
        }
    }

    /// <summary>
    /// A Decor's Source is the rectangle (sx, sy, sl, sh) within its image. The default partie of
    /// -1 means the decor belongs to no part, and Abimer never removes it.
    /// </summary>
    private static void AjouterDecor(
        List<Casse.Decor> decors,
        string image,
        string couche,
        float x,
        float y,
        float sx,
        float sy,
        float sl,
        float sh,
        int partie = -1,
        bool debout = false,
        float piedY = 0f,
        bool auSol = false)
    {
        decors.Add(
            new Casse.Decor
            {
                Image = image,
                Couche = couche,
                Source = new FloatRect(sx, sy, sl, sh),
                X = x,
                Y = y,
                Partie = partie,
                Debout = debout,
                PiedY = piedY,
                AuSol = auSol
            }
        );
    }

    /// <summary>
    /// Metal : les coups cabossent ou laissent de la suie ; le feu charbonne l'objet
    /// en partant du haut.
    /// </summary>
    private static void Metal(
        Dictionary<string, byte[]> couches,
        List<(int Partie, Casse.EtatPartie Etat)> parties,
        int largeur,
        int hauteur,
        int ox,
        int oy,
        int graine,
        long maintenant,
        int feuDureeMs
    )
    {
        // Only the first entry of parts is read. Any further parts leave no mark on a column.
        var p = parties.Count > 0 ? parties[0].Etat : null;
        if (p == null)
        {
            return;
        }

        // Axe hits dent the metal; every other kind of hit leaves soot, and either mark goes on
        // every layer.
        foreach (var (x, y, g, coup) in p.Coups)
        {
            foreach (var px in couches.Values)
            {
                if (coup is CasseCoup.LightAxeHit or CasseCoup.HeavyAxeHit)
                {
                    Casse.Cabosser(px, largeur, hauteur, (int) x - ox, (int) y - oy, g, coup == CasseCoup.LightAxeHit);
                }
                else
                {
                    Casse.Suie(px, largeur, hauteur, (int) x - ox, (int) y - oy, g);
                }
            }
        }

        // A broken column counts as fully burnt. States other than burning or broken add no
        // charring.
        var calcine = p.Etat switch
        {
            CasseEtat.EnFeu => System.Math.Clamp((float) (maintenant - p.Depuis) / System.Math.Max(1000, feuDureeMs), 0f, 1f),
            CasseEtat.Rompue => 1f,
            _ => 0f,
        };
        if (calcine <= 0f)
        {
            // Rien n'a encore de feu dedans : l'image correspond.
        }
        else
        {
            // These are the first and last opaque rows over all layers. With no opaque pixel the
            // loop below finds nothing to paint.
            var haut = hauteur;
            var bas = 0;
            foreach (var px in couches.Values)
            {
                for (var j = 0; j < hauteur; j++)
                {
                    for (var i = 0; i < largeur; i++)
                    {
                        if (px[(j * largeur + i) * 4 + 3] <= 0)
                        {
                            continue;
                        }

                        haut = System.Math.Min(haut, j);
                        bas = System.Math.Max(bas, j);
                    }
                }
            }

            // At least 1, so a one-row object does not divide by zero.
            var haute = System.Math.Max(1, bas - haut);
            var vif = p.Etat == CasseEtat.Rompue;
            foreach (var px in couches.Values)
            {
                for (var j = 0; j < hauteur; j++)
                {
                    // h2 runs from 0 on the top opaque row to 1 on the bottom one.
                    var h2 = System.Math.Clamp((float) (j - haut) / haute, 0f, 1f);
                    for (var i = 0; i < largeur; i++)
                    {
                        var o = (j * largeur + i) * 4;
                        if (px[o + 3] == 0)
                        {
                            continue;
                        }

                        var bruit = Casse.Bruit(i, j, graine, 6);
                        // The top chars first. At calcine = 0.5 with noise 0.5, the top row gets
                        // (0.675) * 2.2 clamped to 1, times 0.86, which is 0.86, while the bottom
                        // row gets 0 and is skipped. At calcine = 1 the bottom row gets about
                        // 0.85.
                        var marque = System.Math.Clamp((calcine * 1.35f - (h2 * 0.9f) + ((bruit - 0.5f) * 0.45f)) * 2.2f, 0f, 1f) * 0.86f;
                        if (vif)
                        {
                            // A broken column is at least 0.74 to 0.92 charred everywhere,
                            // whatever the height.
                            marque = System.MathF.Max(marque, 0.74f + 0.18f * bruit);
                        }

                        if (marque <= 0f)
                        {
                            continue;
                        }

                        Casse.Charbon(px, o, marque);
                    }
                }
            }
        }
    }

    /// <summary>
    /// La premiere rangee opaque de chaque colonne de pixels, toutes couches
    /// confondues ; -1 pour une colonne vide.
    /// </summary>
    internal static int[] HautsDesColonnes(Dictionary<string, byte[]> couches, int largeur, int hauteur)
    {
        // Each layer stops at its first opaque pixel in a column, and the smallest row over all
        // layers is kept. If layer A starts at row 5 and layer B at row 3, the column gets 3.
        var hauts = new int[largeur];
        Array.Fill(hauts, -1);
        foreach (var px in couches.Values)
        {
            for (var i = 0; i < largeur; i++)
            {
                for (var j = 0; j < hauteur; j++)
                {
                    if (px[(j * largeur + i) * 4 + 3] <= 0)
                    {
                        continue;
                    }

                    if (hauts[i] < 0 || j < hauts[i])
                    {
                        hauts[i] = j;
                    }

                    break;
                }
            }
        }

        return hauts;
    }
    #endregion Ce qu'une partie casse, deja peint
}
