/*
 * Renders the visual side of broken objects on a map. It collects the images and cells of objects
 * that have already fallen and checks whether a lamppost has fallen. When an object breaks, it
 * cuts the lost pixels into fragment textures that fly, bounce, fade and are disposed. It also
 * draws the floating target over the current contract's object, adds flames, sparks and their
 * glows to the light layer, and sorts standing decorations into rows so they can be drawn between
 * entities. The Morceaux list is filled by EnMorceaux, advanced by DessinerMorceaux and emptied by
 * OublierMorceaux, which owns the texture disposal. PreparerLesRangees must run before the
 * DessinerDansLaRangee calls of a frame, because it rebuilds the sorted sDebout list and resets
 * the cursor those calls advance. The pixel helpers at the end edit RGBA byte buffers in place.
 */
using Intersect.Client.Core;
using Intersect.Client.Entities;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.Maps;
using Intersect.Client.General;
using Intersect.Config;
using Intersect.Enums;
using Intersect.Framework.Core;
using Intersect.Framework.Core.GameObjects.Casse;
using Intersect.Framework.Core.GameObjects.Maps;
using Intersect.Models;
using Intersect.Network.Packets.Server;

namespace Intersect.Client.Maps;

public static partial class Casse
{
    // ------------------------------------------------------------------
    //  Rendu
    // ------------------------------------------------------------------

    /// <summary>Les cases et les images des objets déjà tombés sur cette carte.</summary>
    internal static (HashSet<(string, int, int)> Cases, List<DessinTombe> Images) DessinsDesTombes(MapInstance carte)
    {
        var cases = new HashSet<(string, int, int)>();
        var images = new List<DessinTombe>();
        var reperee = CarteDe(carte);

        // Without located data for this map, both collections come back empty rather than null.
        if (reperee == null)
        {
            return (cases, images);
        }

        foreach (var (objet, parties) in ObjetsTouches(carte.Id)) // les parties de cette carte seulement
        {
            // Only objects whose render TombePret reports as ready contribute, and they contribute
            // both their cells and their images; other touched objects are left out entirely.
            if (TombePret(reperee, objet, parties, carte.Id, out var rendu) && rendu != null)
            {
                var o = reperee.Objets[objet];
                foreach (var c in o.Cases)
                {
                    cases.Add(c);
                }

                // Object size in pixels; each rendered layer buffer is drawn whole, from source
                // (0,0,l,h) to the object's pixel position on the map, tagged with its layer.
                var l = o.Largeur * Case;
                var h = o.Hauteur * Case;
                foreach (var (couche, pixels) in rendu.Pixels)
                {
                    images.Add(new DessinTombe(pixels, null, l, h, 0, 0, l, h, o.X * Case, o.Y * Case, couche));
                }

                foreach (var decor in rendu.Decors)
                {
                    // Of the rendered decorations, only those using the ImageArbreCalcine image
                    // (compared case-insensitively) are added; a texture that cannot be loaded is
                    // skipped silently.
                    if (string.Equals(decor.Image, ImageArbreCalcine, StringComparison.OrdinalIgnoreCase))
                    {
                        var instance = GameContentManager.Current.GetTexture(TextureType.Image, decor.Image);
                        if (instance != null)
                        {
                            images.Add(new DessinTombe(
                                    null, instance, instance.Width, instance.Height,
                                    (int)decor.Source.X, (int)decor.Source.Y, (int)decor.Source.Width, (int)decor.Source.Height,
                                    (int)Math.Round(decor.X), (int)Math.Round(decor.Y), decor.Couche
                                )
                            );
                        }
                    }
                }
            }
        }

        return (cases, images);
    }

    /// <summary>Vrai si le lampadaire posé sous cette case est tombé.</summary>
    internal static bool LampadaireTombe(MapInstance carte, int x, int y)
    {
        var reperee = CarteDe(carte);

        if (reperee == null)
        {
            return false;
        }

        var touches = ObjetsTouches(carte.Id);
        if (touches.Count == 0)
        {
            return false;
        }

        // Probes four cells below the given one: columns x+1 and x, rows y+1 and y+4. For example,
        // (5,2) probes (6,3), (5,3), (6,6), (5,6).
        foreach (var (cx, cy) in new ReadOnlySpan<(int, int)>([(x + 1, y + 1), (x, y + 1), (x + 1, y + 4), (x, y + 4)]))
        {
            if (reperee.ParCase.TryGetValue((cx, cy), out var ids))
            {
                foreach (var objet in ids)
                {
                    if (reperee.Objets[objet].Genre == CasseGenre.Lampadaire)
                    {
                        // The first lamppost found decides the answer, even when it has not
                        // fallen; it counts as fallen only if one of its touched parts reached
                        // Accompli.
                        return touches.TryGetValue(objet, out var parties) && parties.Any(p => p.Item2.Etat == CasseEtat.Accompli);
                    }
                }
            }
        }

        return false;
    }

    /// <summary>Vrai si la partie de l'objet sort de la carte.</summary>
    internal static bool Dehors(CasseObjet o, int partie) => o.Dehors(partie, Options.Instance.Map.MapWidth * Case, Options.Instance.Map.MapHeight * Case);

    /// <summary>Les couches posées en transparence les unes sur les autres (dans l'ordre de l'éditeur), une seule image.</summary>
    private static byte[] Aplatir(Dictionary<string, byte[]> couches, List<string> ordre, int L, int H)
    {
        // The destination starts fully transparent. Layers are applied in their order in ordre,
        // and a layer missing from ordre gets index -1, so it goes underneath. Each layer buffer
        // must hold at least L*H*4 bytes.
        var dst = new byte[L * H * 4];
        foreach (var (_, px) in couches.OrderBy(paire => ordre.IndexOf(paire.Key)))
        {
            for (var i = 0; i < dst.Length; i += 4)
            {
                var a = px[i + 3];

                if (a == 0)
                {
                    continue;
                }

                // Colour is linearly mixed by the source alpha, while alpha keeps the larger
                // value. For example, a=128 gives t≈0.5, so a red of 200 over 0 becomes 100, and
                // the alpha becomes max(old, 128).
                var t = a / 255f;
                dst[i] = (byte)(px[i] * t + dst[i] * (1f - t));
                dst[i + 1] = (byte)(px[i + 1] * t + dst[i + 1] * (1f - t));
                dst[i + 2] = (byte)(px[i + 2] * t + dst[i + 2] * (1f - t));
                dst[i + 3] = Math.Max(dst[i + 3], a);
            }
        }

        return dst;
    }

    /// <summary>Les morceaux qui se détachent de l'objet cassé et tombent au sol.</summary>
    private static void EnMorceaux(MapInstance carte, CasseCarte reperee, int objet, float impactX, long maintenant)
    {
        // No fragments without a renderer, or for an index outside the map's object table.
        if (Graphics.Renderer == null || objet < 0 || objet >= reperee.Objets.Length)
        {
            return;
        }

        var o = reperee.Objets[objet];

        var parties = ObjetsTouches(carte.Id).GetValueOrDefault(objet);

        if (parties == null || parties.Count == 0)
        {
            return;
        }

        var L = o.Largeur * Case;
        var H = o.Hauteur * Case;
        var vueMonde = Graphics.WorldViewport;
        var xMonde = carte.X + o.X * Case;
        var yMonde = carte.Y + o.Y * Case;

        // Skips objects whose box lies more than 32 px outside the world viewport, since their
        // fragments would not be seen.
        if (xMonde + L < vueMonde.Left - 32 || xMonde > vueMonde.Right + 32 ||
            yMonde + H < vueMonde.Top - 32 || yMonde > vueMonde.Bottom + 32)
        {
            return;
        }

        var ordre = Options.Instance.Map.Layers.All;
        // Multiplication binds tighter than XOR, so the seed is (hash*397) ^ (objet*7919); it is
        // fixed for a given map and object.
        var graine = reperee.Id.GetHashCode() * 397 ^ objet * 7919;
        var avant = Composer(carte, o);
        Dictionary<string, byte[]>? apres;
        // Composer is called twice to get two separate layer sets. The first is damaged as the
        // Ouvert parts and the second as the Accompli parts, so comparing them shows what the
        // break removed.
        if (avant == null || avant.Count == 0 || (apres = Composer(carte, o)) == null)
        {
            return;
        }

        Abimer(
            o,
            avant,
            Colonnes(parties, CasseEtat.Ouvert),
            couche => RangDe(couche, ordre),
            graine,
            maintenant,
            Reglages.FeuDureeMs,
            [],
            null
        );

        Abimer(
            o,
            apres,
            Colonnes(parties, CasseEtat.Accompli),
            couche => RangDe(couche, ordre),
            graine,
            maintenant,
            Reglages.FeuDureeMs,
            [],
            null
        );

        var corpsAvant = Aplatir(avant, ordre, L, H);
        var corpsApres = Aplatir(apres, ordre, L, H);

        // Les pixels pleins avant et perdus après.
        var pertes = new List<int>();
        // A pixel is lost when it was at least half opaque (alpha ≥ 128) before and is below that
        // after.
        for (var i = 0; i < L * H; i++)
        {
            if (corpsAvant[i * 4 + 3] >= 0x80 && corpsApres[i * 4 + 3] < 0x80)
            {
                pertes.Add(i);
            }
        }

        // Breaks that remove fewer than 60 pixels produce no fragments and no shake.
        if (pertes.Count < 60)
        {
            return;
        }

        // Pour chaque colonne, le premier pixel plein de la moitié basse après la casse : là où les morceaux se posent.
        var derniere = new int[L];
        // Landing row per column: the first half-opaque pixel searched from the middle row
        // downward, or H-4 when the lower half of that column is empty.
        for (var x = 0; x < L; x++)
        {
            derniere[x] = H - 4;
            for (var yy = H / 2; yy < H; yy++)
            {
                if (corpsApres[(yy * L + x) * 4 + 3] >= 0x80)
                {
                    derniere[x] = yy;
                    break;
                }
            }
        }

        // Mixing in the low 31 bits of the time makes each break differ, while the seed still ties
        // the pattern to the object.
        var rng = new Random(graine ^ (int)(maintenant & 0x7FFFFFFF));
        // One fragment per 350 lost pixels, clamped between 12 and RefaitesApresUnCoup. For
        // example, 7000 lost pixels give 20 and 1000 give 12. Math.Clamp throws when its minimum
        // exceeds its maximum, so RefaitesApresUnCoup must be at least 12.
        var nb = Math.Clamp(pertes.Count / 350, 12, RefaitesApresUnCoup);

        var centres = new (int, int)[nb];
        // Centres are random lost pixels and may repeat.
        for (var k = 0; k < nb; k++)
        {
            var i = pertes[rng.Next(pertes.Count)];
            centres[k] = (i % L, i / L);
        }

        var groupes = new List<int>[nb];
        for (var g = 0; g < nb; g++)
        {
            groupes[g] = [];
        }
        {
            // Each lost pixel joins the nearest centre by squared distance. The strict comparison
            // gives ties to the lowest group index, so a repeated centre ends up with an empty
            // group.
            foreach (var i in pertes)
            {
                var fx = i % L;
                var fy = i / L;
                var best = 0;
                var bestD = int.MaxValue;
                for (var g = 0; g < nb; g++)
                {
                    var dx = fx - centres[g].Item1;
                    var dy = fy - centres[g].Item2;
                    var d2 = dx * dx + dy * dy;
                    if (d2 < bestD)
                    {
                        bestD = d2;
                        best = g;
                    }
                }

                groupes[best].Add(i);
            }
        }

        var dessinX = carte.X + o.X * Case;
        var dessinY = carte.Y + o.Y * Case;

        // Le point d'impact, dans l'objet.
        var pied = impactX - o.X * Case;
        for (var g = 0; g < nb; g++)
        {
            var morceaux = groupes[g];

            // Groups under 6 pixels are too small to show and are dropped.
            if (morceaux.Count < 6)
            {
                continue;
            }

            var minX = int.MaxValue;
            var minY = int.MaxValue;
            var maxX = 0;
            var maxY = 0;

            foreach (var i in morceaux)
            {
                minX = Math.Min(minX, i % L);
                maxX = Math.Max(maxX, i % L);
                minY = Math.Min(minY, i / L);
                maxY = Math.Max(maxY, i / L);
            }

            var w = maxX - minX + 1;
            var h = maxY - minY + 1;
            // The fragment image is transparent except for the pixels copied from the pre-break
            // flattened image.
            var imgAvant = new byte[w * h * 4];

            foreach (var i in morceaux)
            {
                var fx = i % L - minX;
                var fy = i / L - minY;
                var b = (fy * w + fx) * 4;
                Array.Copy(
                    corpsAvant,
                    i * 4,
                    imgAvant,
                    b,
                    4
                );
            }

            // The texture name combines map id, object, group and time, so every fragment of every
            // break gets its own name.
            var cassure = Graphics.Renderer.CreateTextureFromPixels($"casse/morceau/{reperee.Id}/{objet}/{g}/{maintenant}", w, h, imgAvant, null);

            if (cassure != null)
            {
                var gx = (minX + maxX) / 2f;
                var gy = (minY + maxY) / 2f;

                // Les morceaux du haut sont projetés vers le centre, les autres s'écartent du point d'impact.
                var bouleDuBois = gy < (H * AtterrissageTemps);
                // Fragments whose centre lies above the H*AtterrissageTemps row move toward the
                // horizontal middle, with up to ±10 of jitter and an upward speed of up to
                // CimeHaut. Lower fragments move away from the impact at 10 to 40 with no vertical
                // speed, and one exactly at the impact column moves 0.
                var vx             = bouleDuBois ? (L/2f - gx) * 0.9f + (float) (rng.NextDouble() - 0.5) * 20f : Math.Sign(gx - pied) * (10f + (float) rng.NextDouble() * 30f);
                var vy             = bouleDuBois ? -(float) rng.NextDouble() * CimeHaut : 0f;

                // The landing column is estimated from the horizontal travel, clamped into the
                // object. The fragment then falls to that column's landing row, but always at
                // least 6 px below its own bottom.
                var fx = Math.Clamp((int) (gx + vx * 0.8f), 0, L - 1);
                var fy = Math.Max(derniere[fx], maxY + 6);

                var dy = Math.Max(1f, fy - maxY);
                // Solves dy = vy·t + Gravite/2·t² for the positive t, giving the flight time in
                // seconds. With vy = 0 this is sqrt(2·dy/Gravite).
                var chute = (-vy + MathF.Sqrt(vy * vy + 2f * Gravite * dy)) / Gravite;

                Morceaux.Add(
                    new Morceau
                    {
                        Texture = cassure,
                        X0 = dessinX + minX,
                        Y0 = dessinY + minY,
                        L = w,
                        H = h,
                        Vx = vx,
                        Vy = vy,
                        Depart = maintenant + rng.Next(0, 220) + (bouleDuBois ? 70 : 0),
                        Chute = chute
                    }
                );
            }
        }

        // L'écran tremble si le joueur est assez près.
        var joueur = Globals.Me;
        // The shake only happens when the local player's position is within 700 px horizontally
        // and 500 px vertically of the object's centre.
        if (joueur != null && MapInstance.Get(joueur.MapId) is { } carteJoueur)
        {
            var jx = carteJoueur.X + joueur.X * Case;
            var jy = carteJoueur.Y + joueur.Y * Case;

            if (MathF.Abs(jx - (dessinX + L / 2f)) < 700f && MathF.Abs(jy - (dessinY + H / 2f)) < 500f)
            {
                CombatFeedback.StartShake(4f, 260L, 0f, 0f);
            }
        }
    }

    /// <summary>Les morceaux en vol, posés puis effacés.</summary>
    private static void DessinerMorceaux(long maintenant)
    {
        // Walks backwards so RemoveAt does not skip the next fragment.
        for (var i = Morceaux.Count - 1; i >= 0; i--)
        {
            var m = Morceaux[i];

            if (m.Texture == null)
            {
                Morceaux.RemoveAt(i);
                continue;
            }

            // Elapsed seconds since the fragment's start. Before that, it is drawn still at its
            // origin, fully opaque.
            var t = (maintenant - m.Depart) / 1000f;
            var x = m.X0;
            var y = m.Y0;
            var alpha = 1f;

            if (t > 0f)
            {
                // Flight time is capped at Chute, so after landing the position freezes at the
                // landing point.
                var vol = MathF.Min(t, m.Chute);
                x = m.X0 + m.Vx * vol;
                y = m.Y0 + m.Vy * vol + Gravite / 2f * vol * vol;

                if (t > m.Chute)
                {
                    // Un petit rebond, puis le morceau s'efface.
                    var posé = (t - m.Chute) * 1000f;
                    // For 160 ms after landing the fragment lifts up to 4 px along a half sine. It
                    // then fades linearly over 420 ms, so it is removed about 580 ms after
                    // landing.
                    if (posé < 160f)
                    {
                        y -= 4f * MathF.Sin(MathF.PI * posé / 160f);
                    }
                    else
                    {
                        alpha = 1f - (posé - 160f) / 420f;
                    }
                }
            }

            if (alpha <= 0f)
            {
                // Once faded out, the fragment's texture is disposed here, and it is dropped from
                // the list.
                m.Texture.Dispose();
                Morceaux.RemoveAt(i);
            }
            else
            {
                Graphics.DrawGameTexture(
                    m.Texture,
                    new FloatRect(0f, 0f, m.L, m.H),
                    new FloatRect(MathF.Round(x), MathF.Round(y), m.L, m.H),
                    Teinte(Color.White, alpha),
                    null,
                    GameBlendModes.None,
                    null,
                    0f,
                    false
                );
            }
        }
    }

    /// <summary>La croix qui flotte au-dessus de l'objet à casser du contrat en cours.</summary>
    private static void DessinerCible(IGameTexture pixel, long maintenant)
    {
        var contrat = Globals.RibbonContract;

        // Only contracts of kind Casse with a non-negative object index get a marker.
        if (contrat == null || contrat.Kind != RibbonContractKind.Casse || contrat.Objet < 0)
        {
            return;
        }

        if (MapInstance.Get(contrat.TargetMapId) is not { } carte)
        {
            return;
        }

        var reperee = CarteDe(carte);

        if (reperee == null || contrat.Objet >= reperee.Objets.Length)
        {
            return;
        }

        var parties = ObjetsTouches(carte.Id).GetValueOrDefault(contrat.Objet);
        // The marker disappears as soon as any part of the target object reaches Accompli.
        if (parties != null && parties.Any(p => p.Item2.Etat == CasseEtat.Accompli))
        {
            return;
        }

        var o = reperee.Objets[contrat.Objet];
        // The marker is centred horizontally on the object and sits 18 px above its top. It bobs
        // by ±4 px with a period of 2π·260 ms, about 1.63 s.
        var cx = MathF.Round(carte.X + (o.X + o.Largeur / 2f) * Case);
        var cy = MathF.Round(carte.Y + o.Y * Case - 18 + MathF.Sin(maintenant / 260f) * 4f);

        void Croix(float ox, float oy, Color couleur)
        {
            // Two diagonals of fifteen 3×3 squares each, i from -7 to 7, drawn with additive
            // blending.
            for (var i = -7; i <= 7; i++)
            {
                Graphics.DrawGameTexture(
                    pixel,
                    new FloatRect(0f, 0f, 1f, 1f),
                    new FloatRect(cx + ox + i - 1f, cy + oy + i - 1f, 3f, 3f),
                    couleur,
                    null,
                    GameBlendModes.Add,
                    null,
                    0f,
                    false
                );
                Graphics.DrawGameTexture(
                    pixel,
                    new FloatRect(0f, 0f, 1f, 1f),
                    new FloatRect(cx + ox + i - 1f, cy + oy - i - 1f, 3f, 3f),
                    couleur,
                    null,
                    GameBlendModes.Add,
                    null,
                    0f,
                    false
                );
            }

            // La pointe sous la croix.
            for (var j = 0; j < 5; j++)
            {
                // A downward triangle starting 11 px below the centre, with rows 9, 7, 5, 3 and 1
                // px wide.
                Graphics.DrawGameTexture(
                    pixel,
                    new FloatRect(0f, 0f, 1f, 1f),
                    new FloatRect(cx + ox - (4 - j), cy + oy + 11f + j, (4 - j) * 2 + 1, 1f),
                    couleur,
                    null,
                    GameBlendModes.Add,
                    null,
                    0f,
                    false
                );
            }
        }

        var rouge = new Color(255, 236, 52, 44);
        var ombre = new Color(200, 20, 6, 4);
        // The shadow is drawn first, offset by one pixel, so the main cross lands on top of it.
        Croix(1f, 1f, ombre);
        Croix(0f, 0f, rouge);
    }

    private static void OublierMorceaux()
    {
        // Disposes every fragment texture before clearing, because the list is the only holder of
        // these textures.
        foreach (var m in Morceaux)
        {
            m.Texture?.Dispose();
        }

        Morceaux.Clear();
    }

    /// <summary>Les flammes et les étincelles dessinées dans la couche de lumière.</summary>
    internal static void DessinerDansLaLumiere()
    {
        // Nothing to add when there are no visible flames or sparks.
        if (FlammesVues.Count == 0 && EtincellesVues.Count == 0)
        {
            return;
        }

        var t = Secondes(Timing.Global.Milliseconds);
        // Frame counter that advances every 70 ms, shared by all flames; each flame offsets it by
        // its phase.
        var image = (long)Math.Floor(t * 1000d / 70d);

        foreach (var flamme in FlammesVues)
        {
            if (FlammeVue(flamme, t, image) is { } vue)
            {
                Graphics.AddLightTexture(
                    vue.Texture,
                    new FloatRect(0f, 0f, vue.Cible.Width, vue.Cible.Height),
                    vue.Cible,
                    new Color((int)(255f * vue.Vie), 255, 255, 255)
                );
            }
        }

        // Sparks are drawn only when the renderer provides a white pixel texture.
        if (Graphics.Renderer?.WhitePixel is { } pixel)
        {
            DessinerEtincelles(pixel, t, true);
        }
    }

    /// <summary>Les lueurs des flammes visibles, des plus grandes aux plus petites, dans la limite de <see cref="LueursMax"/>.</summary>
    internal static void AjouterLueurs(List<KiLight.Light> lumieres)
    {
        if (FlammesVues.Count == 0)
        {
            return;
        }

        var t = Secondes(Timing.Global.Milliseconds);
        var vue = Graphics.WorldViewport;
        var nb = 0;

        // Sizes go from largest to smallest, so when LueursMax is reached it is the smaller glows
        // that are left out.
        foreach (var taille in new[] { Flamme.XL, Flamme.L, Flamme.M, Flamme.G, Flamme.S })
        {
            var (rayon, intensite) = taille switch
            {
                Flamme.XL => (86f, 1f),
                Flamme.L => (62f, 0.8f),
                Flamme.M => (DemiTranchee, 0.42f),
                Flamme.G => (30f, 0.34f),
                _ => (24f, 0.28f),
            };

            foreach (var f in FlammesVues)
            {
                // Skips flames of another size, flames outside their lifetime, and flames farther
                // than their glow radius outside the viewport.
                if (f.Taille != taille || t < f.T0 || t >= f.T1 ||
                    f.X < vue.Left - rayon || f.X > vue.Right + rayon ||
                    f.Y < vue.Top - rayon || f.Y > vue.Bottom + rayon)
                {
                    continue;
                }

                // Counts only glows that passed the filter, so at most LueursMax are added.
                if (nb++ >= LueursMax)
                {
                    return;
                }

                // Flicker factor made of two sines. It stays between 0.72 and 1.00, and the phase
                // keeps flames out of step.
                var souffle = 0.86f + 0.09f * MathF.Sin((float)(t * 9d + f.Phase * 1.7)) + 0.05f * MathF.Sin((float)(t * 23d + f.Phase));
                lumieres.Add(
                    new KiLight.Light(
                        f.X,
                        f.Y - BandeDe(taille).H * 0.35f,
                        rayon * souffle,
                        intensite * Vie(f.T0, f.T1, t),
                        CouleurDuFeu
                    )
                );
            }
        }
    }

    /// <summary>L'image d'une flamme à l'instant donné, plus petite quand elle naît ou s'éteint.</summary>
    private static (IGameTexture Texture, FloatRect Cible, float Vie)? FlammeVue(FlammeAuMonde f, double T, long image)
    {
        // No image outside the flame's lifetime [T0, T1).
        if (T < f.T0 || T >= f.T1)
        {
            return null;
        }

        var taille = f.Taille;
        var reste = f.T1 - T;
        var age = T - f.T0;

        // Size G never shrinks. Other sizes drop two steps during the first 0.12 s or the last 0.6
        // s, and one step during the first 0.3 s or the last 1.6 s. For example, with 1.0 s left,
        // one step.
        if (taille != Flamme.G)
        {
            if (reste < 0.6 || age < 0.12)
            {
                taille = Moindre(Moindre(taille));
            }
            else if (reste < 1.6 || age < 0.3)
            {
                taille = Moindre(taille);
            }
        }

        var bande = BandeDe(taille);
        // Cycles through eight frames, offset by the flame's phase so that neighbouring flames do
        // not flicker in step.
        var texture = bande.Images[(int)((image + f.Phase) % 8L)];

        if (texture == null)
        {
            return null;
        }

        // The image is centred on f.X, with f.Y placed bande.Pied pixels below its top; the life
        // value is clamped to [0, 1].
        return (
            texture,
            new FloatRect(MathF.Round(f.X - bande.L / 2f), MathF.Round(f.Y - bande.Pied), bande.L, bande.H),
            Math.Clamp(Vie(f.T0, f.T1, T), 0f, 1f)
        );
    }

    /// <summary>Range les décors debout des cartes autour du joueur par rangée, et dessine tout de suite les décors au sol.</summary>
    public static void PreparerLesRangees(int derniereRangee, int grilleX, int grilleY)
    {
        // State is reset before any early return, so when no map is available the row calls that
        // follow draw nothing.
        sDebout.Clear();
        sProchainDebout = 0;
        sDerniereRangee = derniereRangee;

        if (Globals.MapGrid == null || Globals.Me?.MapInstance is not { } joueur)
        {
            return;
        }

        var tuileHaute = Options.Instance.Map.TileHeight;
        var mapHeight = Options.Instance.Map.MapHeight;

        // Visits the 3×3 block of grid maps around (grilleX, grilleY), clamped to the grid's
        // bounds.
        for (var pas = Math.Max(grilleX - 1, 0); pas <= Math.Min(grilleX + 1, Globals.MapGridWidth - 1); pas++)
        {
            for (var autre = Math.Max(grilleY - 1, 0); autre <= Math.Min(grilleY + 1, Globals.MapGridHeight - 1); autre++)
            {
                if (MapInstance.Get(Globals.MapGrid[pas, autre]) is not { } carte)
                {
                    continue;
                }

                if (carte.CasseObjets.Count == 0)
                {
                    continue;
                }

                var reperee = CarteDe(carte);

                if (reperee == null)
                {
                    continue;
                }

                foreach (var objet in carte.CasseObjets)
                {
                    if (objet < 0 || objet >= reperee.Objets.Length)
                    {
                        continue;
                    }

                    var o = reperee.Objets[objet];

                    foreach (var decor in RenduDe(carte, reperee, objet).Decors)
                    {
                        if (decor.Debout)
                        {
                            var pied = carte.Y + decor.PiedY;
                            // Tile rows from the top of the player's map to the decoration's foot,
                            // shifted by two map heights so maps above stay non-negative, then
                            // clamped to [0, derniereRangee]. For example, with 32 px tiles and
                            // maps 20 tiles high, a foot 65 px below the map top gives
                            // floor(64/32)+40 = 42.
                            var lignes = (int) MathF.Floor((pied - joueur.Y - 1) / tuileHaute) + mapHeight * 2;
                            sDebout.Add(new DecorRange(carte, objet, o, decor, pied, Math.Clamp(lignes, 0, derniereRangee), sDebout.Count));
                        }
                        else if (decor.AuSol && !SousLesCorps(decor.Couche))
                        {
                            // Ground decorations not on an under-bodies layer are drawn
                            // immediately, rather than queued.
                            DessinerDecor(carte, objet, o, decor);
                        }
                    }
                }
            }
        }

        // Par pied, puis dans l'ordre d'ajout.
        if (sDebout.Count > 1)
        {
            // The insertion index breaks ties on the foot position, which keeps equal feet in a
            // fixed order. The row is derived monotonically from the foot, so this list is also
            // ordered by row.
            sDebout.Sort((a, b) => a.Sol == b.Sol ? a.Ordre.CompareTo(b.Ordre) : a.Sol.CompareTo(b.Sol));
        }
    }

    /// <summary>Les décors du bord nord d'une rangée (passée à <see cref="PreparerLesRangees"/>) tirés, dans l'ordre du plan, juste avant les joueurs, monstres et PNJ des cases de cette rangée — puis le reste (<see cref="PreparerLesRangees"/>).</summary>
    public static void DessinerDansLaRangee(int rangee, float piedsSuivants)
    {
        while (sProchainDebout < sDebout.Count)
        {
            var decor = sDebout[sProchainDebout];

            // Stops at the first decoration of a later row, or of this row whose foot is not above
            // piedsSuivants. The last row called with float.MaxValue drains everything that
            // remains.
            if (decor.Rangee > rangee || decor.Rangee == rangee && decor.Sol >= piedsSuivants &&
                (rangee != sDerniereRangee || piedsSuivants != float.MaxValue))
            {
                return;
            }

            sProchainDebout++;
            DessinerDecor(decor.Carte, decor.Objet, decor.O, decor.Decor);
        }
    }

    // ------------------------------------------------------------------
    //  Pixels
    // ------------------------------------------------------------------

    private static bool Peint(byte[] px, int L, int H, int x, int y, bool sansFeuilles = false)
    {
        // Coordinates outside the buffer count as unpainted, which lets callers probe around edges
        // without checks.
        if (x < 0 || y < 0 || x >= L || y >= H)
        {
            return false;
        }

        var i = (y * L + x) * 4;
        // A pixel counts as painted when its alpha is non-zero; with sansFeuilles, pixels that
        // Vert accepts are excluded as well.
        return px[i + 3] > 0 && (!sansFeuilles || !Vert(px, i));
    }

    private static void Poser(byte[] px, int L, int x, int y, int r, int g, int b)
    {
        // Writes RGB clamped to 0 to 255 and leaves alpha untouched.
        var i = (y * L + x) * 4;
        px[i] = (byte) Math.Clamp(r, 0, 255);
        px[i + 1] = (byte) Math.Clamp(g, 0, 255);
        px[i + 2] = (byte) Math.Clamp(b, 0, 255);
    }

    private static void Teinter(byte[] px, int L, int x, int y, float f, int plus = 0)
    {
        // Scales the pixel's RGB by f, then adds plus, with Poser clamping the result.
        var i = (y * L + x) * 4;
        Poser(
            px,
            L,
            x,
            y,
            (int) (px[i] * f) + plus,
            (int) (px[i + 1] * f) + plus,
            (int) (px[i + 2] * f) + plus
        );
    }

    /// <summary>La marque d'un coup sur l'écorce : une petite entaille claire, ou sur le corps une zone assombrie et des éclats.</summary>
    private static void Ecorcher(byte[] px, int L, int H, int cx, int cy, int graine, bool corps)
    {
#pragma warning disable CA5394 // forme déterministe
        // Seeded from graine, so the same hit always leaves the same mark.
        var rng = new Random(graine);
#pragma warning restore CA5394
        if (!corps)
        {
            // Off the trunk: a 3×2 light notch whose top-middle pixel is then made dark. Leaf
            // pixels are never touched.
            for (var y = cy; y < cy + 2; y++)
            {
                for (var x = cx - 1; x <= cx + 1; x++)
                {
                    if (Peint(px, L, H, x, y, true))
                    {
                        Poser(px, L, x, y, 214, 182, 134);
                    }
                }
            }

            if (Peint(px, L, H, cx, cy, true))
            {
                Poser(px, L, cx, cy, 58, 36, 20);
            }
        }
        else
        {
            // On the trunk: pixels inside an ellipse around the hit, with a vertical half-axis of
            // 8 and a horizontal spread set by PiedProche, are darkened to 82% wherever the noise
            // is under 0.7.
            for (var y = cy - 7; y <= cy + 8; y++)
            {
                for (var x = cx - 4; x <= cx + 4; x++)
                {
                    var e = ((x - cx) * (float) (x - cx)) / PiedProche + ((y - cy) * (float) (y - cy)) / 64f;

                    if (e < 1f && Peint(px, L, H, x, y, true) && Bruit(x, y, graine, 3f) < 0.7f)
                    {
                        Teinter(px, L, x, y, 0.82f);
                    }
                }
            }

            // Three splinters, spaced 2 px apart horizontally and 5 px vertically. Each runs 7 to
            // 9 pixels down while drifting 0.42 px right per row, pairing a light pixel with a
            // dark one to its right.
            for (var t = 0; t < 3; t++)
            {
                var x = cx - 3 + t * 2 + (float) rng.NextDouble();
                var y = cy - 8 + t * 5 + rng.Next(2);

                for (var n = 7 + rng.Next(3); n > 0; n--)
                {
                    var px_ = (int) MathF.Round(x);
                    var py_ = (int) MathF.Round(y);

                    if (Peint(px, L, H, px_, py_, true))
                    {
                        Poser(px, L, px_, py_, 0xE8, 0xCC, 0x9C);

                        if (Peint(px, L, H, px_ + 1, py_, true))
                        {
                            Poser(px, L, px_ + 1, py_, 54, 34, 18);
                        }
                    }

                    x += 0.42f;
                    y++;
                }
            }
        }
    }
}
