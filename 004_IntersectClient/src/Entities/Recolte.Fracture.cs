/*
 * Breaks harvested rocks into pieces, animates and draws those pieces, and draws rocks that are
 * damaged but not yet broken. Fracturer scans the rock's pixel mask, picks fragment seeds, turns
 * most fault pixels into grains and gives every other stone pixel to a seed, then stores the
 * resulting MorceauDeRoche list in etat.Morceaux and stamps etat.Brise. AvancerMorceau moves each
 * piece every frame until it rests, and DessinerRocherBrise uses etat.Brise as the start of its
 * fade and piece drawing. DessinerRocher first calls ReconstruireLesFissures, so a rock already
 * damaged when it appears has faults to draw. All methods share the static Hasard random source
 * and the particle lists.
 */
#pragma warning disable S112, SA1005, SA1010, SA1025, SA1028, SA1117, SA1122
using System;
using System.Collections.Generic;
using System.Linq;
using Intersect.Client.Core;
using Intersect.Client.General;
using Intersect.Client.Maps;
using Intersect.Framework.Core.Timing;

namespace Intersect.Client.Entities;

/// <summary>
/// Fragmentation procédurale des ressources récoltables : les rochers ne s'effacent pas, ils se brisent.
/// La pierre est analysée pixel par pixel ; les impacts, failles et fractures reposent sur cette
/// connaissance, ce qui les colle à la vraie forme du rocher.
/// </summary>
public static partial class Recolte
{
    /// <summary>
    /// ox and oy place mask pixels in map space, and instant becomes etat.Brise on every path out
    /// of the method. Seeds come from the impacts first and then from random stone pixels, so at
    /// least one seed exists whenever the mask has stone.
    /// </summary>
    private static void Fracturer(
        Resource ressource,
        Etat etat,
        FrappeDeRoche frappe,
        Masque masque,
        float ox,
        float oy,
        long instant)
    {
        var largeur = masque.Largeur;
        var pierres = new List<(float X, float Y)>();

        // Un morceau par trait de l'impact : la pierre se fend là où elle a été frappée.
        foreach (var (fx, fy) in etat.Impacts)
        {
            // Each impact seed is moved 4 pixels against frappe.Cote: with Cote 1, an impact at x
            // 20 seeds at x 16, and with Cote 0 it stays put.
            var point = ((float)(fx - (frappe.Cote * 4)), (float)fy);
            // Seeds are kept at least 6 pixels apart, so two impacts 4 pixels apart produce a
            // single seed.
            if (!pierres.Any(q => MathF.Sqrt(((q.X - point.Item1) * (q.X - point.Item1)) + ((q.Y - point.Item2) * (q.Y - point.Item2))) < 6))
            {
                pierres.Add(point);
            }
        }

        // Only pixels that EstPierre accepts for this state take part; these are the candidates
        // for seeds, grains and pieces.
        var depuis = new List<(int X, int Y)>();
        for (var py = 0; py < masque.Hauteur; py++)
        {
            for (var px = 0; px < largeur; px++)
            {
                if (EstPierre(masque, etat, px, py))
                {
                    depuis.Add((px, py));
                }
            }
        }

        // With no stone left, the rock is marked broken at once and etat.Morceaux keeps whatever
        // it held before.
        if (depuis.Count == 0)
        {
            etat.Brise = instant;
            return;
        }

        // Random stone pixels, spaced at least 8 pixels apart, fill the seeds up to five within 80
        // tries, so fewer than five can remain. When there are no impacts, the first try always
        // succeeds because the list is empty, and this guarantees the index 0 used below exists.
        for (var tentative = 0; tentative < 80 && pierres.Count < 5; tentative++)
        {
            var (px, py) = depuis[Hasard.Next(depuis.Count)];
            if (!pierres.Any(q => MathF.Sqrt(((q.X - px) * (q.X - px)) + ((q.Y - py) * (q.Y - py))) < 8))
            {
                pierres.Add((px, py));
            }
        }

        // Trunk and branch pixels of every fault are merged into one lookup set.
        var failles = new HashSet<(int, int)>(etat.Failles.SelectMany(f => f.Trait.Concat(f.Branche)));
        // Each list has the same index as its seed in pierres.
        var taillees = pierres.Select(_ => new List<(int X, int Y)>()).ToList();

        // Les pixels des failles partent souvent en grains ; les autres rejoignent le germe le plus
        // proche, selon dx² + 1,3 · dy² : des morceaux plutôt plats.
        var (tA, tB, _) = TonsDeLaPierre(masque);
        // Heights are measured from the row given by BasDeLaPierre: a pixel on that row starts at
        // H 0, and one 10 rows above it starts at H 10.
        var pasPourHauteur = BasDeLaPierre(masque);
        var solR = oy + pasPourHauteur + 1;
        // retombe is the opposite sign of frappe.Cote, and 0 when the strike had no side.
        var retombe = frappe.Cote != 0 ? -frappe.Cote : 0;

        foreach (var (px, py) in depuis)
        {
            // About three fault pixels in four become loose grains that leave the piece; the rest
            // fall through and join a seed like any other pixel.
            if (failles.Contains((px, py)) && Hasard.NextDouble() < 0.75)
            {
                GrainsDePierre.Add(new GrainDePierre
                {
                    MapId = ressource.MapId,
                    X = ox + px,
                    Y = solR + ((float)Hasard.NextDouble() * 4),
                    H = pasPourHauteur - py,
                    Vx = ((px - frappe.Ix) * 3) + (((float)Hasard.NextDouble() - 0.3f) * BouillonRx * (retombe == 0 ? 1 : retombe)),
                    Vy = ((float)Hasard.NextDouble() - 0.5f) * 36,
                    Vh = 50 + ((float)Hasard.NextDouble() * 100),
                    Couleur = masque.Couleur(px, py),
                    Ne = instant,
                });

                continue;
            }

            // Nearest-seed search: with seeds A at (4,0) and B at (0,4), pixel (0,0) scores 16
            // against A and 20.8 against B, so it goes to A. Because the comparison is strict,
            // ties keep the lower index.
            var meilleur = 0;
            float meilleurScore = float.MaxValue;
            for (var i = 0; i < pierres.Count; i++)
            {
                var score = ((pierres[i].X - px) * (pierres[i].X - px)) + ((pierres[i].Y - py) * (pierres[i].Y - py) * 1.3f);
                if (score < meilleurScore)
                {
                    meilleurScore = score;
                    meilleur = i;
                }
            }

            taillees[meilleur].Add((px, py));
        }

        // Empty groups are dropped. Groups of 16 pixels or more become pieces, and each smaller
        // group is merged into the big group whose barycentre is closest.
        var groupes = taillees.Where(p => p.Count > 0).ToList();
        var tailles = groupes.Where(p => p.Count >= 16).ToList();
        foreach (var solo in groupes.Where(p => p.Count < 16))
        {
            // When no group reaches 16 pixels, the first small group becomes the target, and the
            // following small groups merge into it or into earlier targets.
            if (tailles.Count == 0)
            {
                tailles.Add(solo);
                continue;
            }

            // Barycentres are recomputed for every merge, because targets grow as small groups are
            // added to them.
            var (cx, cy) = Barycentre(solo);
            tailles.OrderBy(g =>
            {
                var (gx, gy) = Barycentre(g);
                return ((gx - cx) * (gx - cx)) + ((gy - cy) * (gy - cy));
            }).First().AddRange(solo);
        }

        // The list is replaced, so a second fracture does not keep the earlier pieces.
        etat.Morceaux = [];
        foreach (var tranche in tailles)
        {
            var (cx, cy) = Barycentre(tranche);
            var minX = tranche.Min(p => p.X);
            var maxX = tranche.Max(p => p.X);
            var minY = tranche.Min(p => p.Y);
            var maxY = tranche.Max(p => p.Y);
            var masse = tranche.Count;

            // Pieces fly away from the impact point frappe.Ix, frappe.Iy. The 0.001 floor prevents
            // a division by zero when the barycentre sits exactly on that point.
            var sx = cx - frappe.Ix;
            var sy = cy - frappe.Iy;
            var distance = MathF.Max(0.001f, MathF.Sqrt((sx * sx) + (sy * sy)));
            // Launch speed is 16 to 34 divided by sqrt(masse / 70): a 70-pixel piece keeps it,
            // while a 280-pixel piece gets half.
            var elan = (16 + ((float)Hasard.NextDouble() * 18)) / MathF.Sqrt(masse / 70f);

            // Vh runs from 18 for a barycentre on row 0 up to 64 for one on the last row. Grille
            // keys are py * largeur + px, which DessinerMorceau reads back. Rayon reaches the
            // farthest bounding-box corner plus one: with cx 5 in 0..8 and cy 3 in 0..4, sqrt(25 +
            // 9) rounds up to 6, giving 7. HRepos is half the piece's height, never below 1.5.
            etat.Morceaux.Add(new MorceauDeRoche
            {
                X = ox + cx,
                Y = solR - 1 + ((float)Hasard.NextDouble() * 3),
                H = pasPourHauteur - cy,
                Vx = (sx / distance * elan) + (retombe * 6),
                Vy = ((sy / distance * elan * 0.3f) + (((float)Hasard.NextDouble() - 0.5f) * 10)) - (frappe.Cote == 0 ? frappe.CoteY * 5 : 0),
                Vh = 18 + ((1 - (cy / masque.Hauteur)) * 46),
                Tour = MathF.Sign(sx == 0 ? 1 : sx) * (1.2f + ((float)Hasard.NextDouble() * 2.6f)) / MathF.Sqrt(masse / 70f),
                Cx = cx,
                Cy = cy,
                MinX = minX,
                MaxX = maxX,
                MinY = minY,
                MaxY = maxY,
                Masse = masse,
                Largeur = largeur,
                Grille = tranche.ToDictionary(p => (p.Y * largeur) + p.X, p => masque.Couleur(p.X, p.Y)),
                Rayon = (int)MathF.Ceiling(MathF.Sqrt(MathF.Pow(MathF.Max(maxX - cx, cx - minX), 2) + MathF.Pow(MathF.Max(maxY - cy, cy - minY), 2))) + 1,
                HRepos = MathF.Max(1.5f, (maxY - minY) / 2f),
            });
        }

        // Stamped last; DessinerRocherBrise measures every delay from this value.
        etat.Brise = instant;
    }

    /// <summary>
    /// Integrates a piece over dt seconds: gravity of 525 on Vh, then position, height and angle.
    /// Once the piece is at rest, or when dt is not positive, nothing changes.
    /// </summary>
    private static void AvancerMorceau(MorceauDeRoche morceau, Resource ressource, float dt)
    {
        if (morceau.Repos || dt <= 0)
        {
            return;
        }

        morceau.Vh -= 525 * dt;
        morceau.X += morceau.Vx * dt;
        morceau.Y += morceau.Vy * dt;
        morceau.H += morceau.Vh * dt;
        morceau.Angle += morceau.Tour * dt;
        // HRepos acts as the ground for this piece, so its lowest point does not sink below the
        // floor.
        if (morceau.H <= morceau.HRepos)
        {
            morceau.H = morceau.HRepos;
            // A piece hitting the ground faster than 40 bounces, at most twice. Vh flips to 22
            // percent, so -200 becomes 44, and sideways speed and spin are cut.
            if (morceau.Vh < -40 && morceau.Rebonds < 2)
            {
                morceau.Vh = -morceau.Vh * 0.22f;
                morceau.Vx *= 0.55f;
                morceau.Vy *= 0.55f;
                morceau.Tour *= 0.45f;

                // The post-increment makes this true only on the first bounce, so sound and dust
                // play once per piece. Pieces with more than 70 pixels use the heavy sound.
                if (morceau.Rebonds++ == 0)
                {
                    SonDeRoche(morceau.Masse > 70 ? "recolte_roche_morceau_gros.wav" : "recolte_roche_morceau_petit.wav", ressource);
                    var maintenant = Global.Milliseconds;
                    PoussieresDeRoche.Add(new PoussiereDeRoche
                    {
                        MapId = ressource.MapId,
                        X = morceau.X,
                        Y = morceau.Y + 1,
                        Sol = true,
                        Sens = -MathF.Sign(morceau.Vx == 0 ? 1 : morceau.Vx),
                        Couleur = TonDePoussiere,
                        Graine = (int)(morceau.X * 7),
                        Ne = maintenant,
                        Ampleur = 0.45f,
                        Nombre = 3,
                        Largeur = 8f,
                    });
                }

                // A bounce frame skips the ground friction below.
                return;
            }

            // Friction exp(-7·dt) does not depend on frame rate: one 0.1 s step gives about 0.50,
            // the same as two 0.05 s steps.
            morceau.Vh = 0;
            var friction = MathF.Exp(-dt * 7);
            morceau.Vx *= friction;
            morceau.Vy *= friction;
            morceau.Tour *= friction;
            // A piece slower than 2 with spin under 0.2 is frozen for good by Repos.
            if (MathF.Sqrt((morceau.Vx * morceau.Vx) + (morceau.Vy * morceau.Vy)) < 2 && MathF.Abs(morceau.Tour) < 0.2f)
            {
                morceau.Repos = true;
            }
        }
    }

    /// <summary>
    /// Builds the colour lookup for loot pixel-art lines. Unknown letters fall back to the medium
    /// tone, and the optional eclat and veine default to the light and medium tones.
    /// </summary>
    private static System.Func<char, Color> PaletteDeButin(
        Color clair,
        Color moyen,
        Color sombre,
        Color? eclat = null,
        Color? veine = null) => lettre => lettre switch
        {
            'k' => ContourDeButin,
            'L' or 'W' => clair,
            'B' or 'M' => moyen,
            'D' => sombre,
            'O' => eclat ?? clair,
            'o' => veine ?? moyen,
            _ => moyen,
        };

    /// <summary>
    /// Objet dont le joueur local vient de casser un rocher : il s'élève au-dessus de la roche puis
    /// disparaît. Il reste réservé à la personne qui a porté le coup.
    /// </summary>
    public static void SurButin(Guid itemId)
    {
        // Adds at most one loot item per call: the first entry of Etats, in enumeration order,
        // that passes every test gets it, and the method returns.
        var moi = Globals.Me;
        if (moi is null || !Intersect.Framework.Core.GameObjects.Items.ItemDescriptor.TryGet(itemId, out var descripteur))
        {
            return;
        }

        var maintenant = Global.Milliseconds;
        foreach (var (entiteId, ressEtat) in Etats)
        {
            // An entry passes only if its strike broke the rock and the local player struck it.
            // The break must still be within BarreVisibleMs, and the entity must be a Resource
            // whose map is loaded.
            if (ressEtat.Frappe is not { Casse: true, Frappeur: var frappeur } fracture ||
                frappeur != moi.Id ||
                maintenant - fracture.Debut > BarreVisibleMs ||
                !Globals.Entities.TryGetValue(entiteId, out var entiteRocher) ||
                entiteRocher is not Resource res ||
                !MapInstance.TryGet(res.MapId, out var carte))
            {
                continue;
            }

            var destination = DestinationDeLaRoche(res, ressEtat);
            // The time at which the rock actually splits, from the strike start, the contact delay
            // and the stop delay for a precise break.
            var debutFracture = fracture.Debut + ContactDuCoup + ArretDuCoup(fracture.Precis, true);

            // Un butin de plus naît pendant l'animation : il attend que le précédent ait fini la sienne.
            var decalageDuJoueur = fracture.Butins++;
            // The lowercased icon name is matched by substring in this order, so a name containing
            // several keys takes the first branch.
            var icone = (descripteur.Icon ?? string.Empty).ToLowerInvariant();
            string[] lignes;
            System.Func<char, Color> palette;
            var cristal = false;
            if (icone.Contains("cristal"))
            {
                lignes = LignesCristal;
                palette = PaletteDeButin(Hex(0xE8F8FF, 255), Hex(0x44A7EA, 255), Hex(0x2167B9, 255));
                cristal = true;
            }
            else if (icone.Contains("cuivre"))
            {
                lignes = LignesCuivre;
                palette = PaletteDeButin(Hex(0xD8D2C6, 255), Hex(0x8F8B83, 255), Hex(0x5F5C57, 255), Hex(0xF6A85E, 255), Hex(0xC2652A, 255));
            }
            else if (icone.Contains("pierre"))
            {
                lignes = LignesPierre;
                palette = PaletteDeButin(Hex(0xC4C1B9, 255), Hex(0x8C8A85, 255), Hex(0x5F5C57, 255));
            }
            else
            {
                // TonsDeLIcone returns the darkest tone first despite its element names. Passing
                // the tuple reversed therefore gives PaletteDeButin its light tone from the 85th
                // percentile.
                var (pClair, pMoyen, pSombre) = TonsDeLIcone(descripteur.Icon);
                lignes = LignesPierre;
                palette = PaletteDeButin(pSombre, pMoyen, pClair);
            }

            // Coordinates are relative to the map: centred horizontally on the rock and 80 percent
            // down its destination rectangle.
            ButinsDeRoche.Add(new ButinDeRoche
            {
                MapId = res.MapId,
                X = destination.X - carte.X + (destination.Width / 2) + (decalageDuJoueur * 3),
                Y = (destination.Y - carte.Y) + (destination.Height * 0.8f),
                // L'objet ne monte qu'une fois la roche fendue.
                Ne = Math.Max(maintenant, debutFracture + ButinApres + (decalageDuJoueur * 180)),
                Lignes = lignes,
                Palette = palette,
                Joueur = moi.Id,
                Cristal = cristal,
            });

            return;
        }
    }

    /// <summary>
    /// Tire trois tons, du plus sombre au plus clair, des pixels opaques de l'icône de l'objet. Sans icône
    /// lisible, ce sont les tons de la pierre.
    /// </summary>
    private static (Color clair, Color moyen, Color sombre) TonsDeLIcone(string? icone)
    {
        // The default tuple is ordered darkest first, matching what the percentile lookup below
        // returns.
        var passeDefaut = (Hex(0x5F5C57, 255), Hex(0x8C8A85, 255), Hex(0xC4C1B9, 255));
        // A missing icon name, an empty texture or a missing mask all fall back to the default
        // tones.
        if (string.IsNullOrEmpty(icone) ||
            Globals.ContentManager?.GetTexture(Framework.Content.TextureType.Item, icone) is not { Width: > 0, Height: > 0 } texture ||
            MasqueDe(texture, new Framework.GenericClasses.FloatRect(0, 0, texture.Width, texture.Height)) is not { } masque)
        {
            return passeDefaut;
        }

        // La gamme va du sombre au clair : les tons visibles de l'icône jouent le rôle du creux, du ventre et de l'arête.
        var tons = new List<Color>();
        for (var ty = 0; ty < masque.Hauteur; ty++)
        {
            for (var tx = 0; tx < masque.Largeur; tx++)
            {
                var ton = masque.Couleur(tx, ty);
                // Only mostly opaque pixels whose R + G + B exceeds 120 count, which keeps
                // outlines and near-black pixels out of the range.
                if (masque.Alpha(tx, ty) >= 200 && ton.R + ton.G + ton.B > 120)
                {
                    tons.Add(ton);
                }
            }
        }

        if (tons.Count == 0)
        {
            return passeDefaut;
        }

        tons.Sort((a, b) => (a.R + a.G + a.B).CompareTo(b.R + b.G + b.B));
        // Percentile picks are clamped to the last index: with 20 tones they land on indices 3, 10
        // and 17.
        Color Ton(float f) => tons[Math.Min(tons.Count - 1, (int)(tons.Count * f))];
        return (Ton(0.15f), Ton(0.5f), Ton(0.85f));
    }

    /// <summary>
    /// Recrée les fissures d'un rocher déjà entamé quand il apparaît : une par sixième de vitalité perdue,
    /// tirées d'une graine propre à la ressource pour qu'elles restent les mêmes d'une fois à l'autre.
    /// </summary>
    private static void ReconstruireLesFissures(Resource ressource, Etat etat, Framework.Graphics.IGameTexture texture, Framework.GenericClasses.FloatRect source)
    {
        // The flag is set before the remaining checks, so the rebuild runs at most once per Etat,
        // even when the mask turns out to be missing.
        var pvMax = ressource.MaxVital[0];
        if (etat.FissuresReconstruites || pvMax <= 0)
        {
            return;
        }

        etat.FissuresReconstruites = true;

        var pvCourants = ressource.Vital[0];
        var manque = pvMax - pvCourants;

        // Un rocher déjà visible garde ses fissures : ce sont les coups passés hors champ qui manquent.
        if (etat.Failles.Count > 0 ||
            manque <= 0 ||
            ressource.IsDead ||
            MasqueDe(texture, source) is not { } masque)
        {
            return;
        }

        // Number of faults to rebuild: with 40 out of 100 vitality, 0.6 × 6 = 3.6 rounds to 4. Any
        // loss gives at least one.
        var attendues = Math.Clamp((int)MathF.Round((1 - (pvCourants / (float)pvMax)) * 6), 1, 6);
        var hasardExistant = Hasard;
        for (var k = 0; k < attendues; k++)
        {
            // Each fault uses its own generator seeded from the resource Id and k, so the same
            // resource rebuilds the same faults. Sides alternate -1, 1.
            Hasard = new Random(ressource.Id.GetHashCode() * 31 + k);
            var (fx, fy) = PointDImpactSurLaPierre(masque, etat, k % 2 == 0 ? -1 : 1, 0);
            // A creation time far in the past makes the fault's age huge, so it draws with no
            // flash.
            AjouterFaille(masque, etat, fx, fy, long.MinValue / 4);
        }

        // The shared generator is restored, so later random draws are not tied to the seeds above.
        Hasard = hasardExistant;
    }

    /// <summary>
    /// Dessine le rocher entamé : la texture, privée de ses pixels usés, puis ses failles et ses
    /// ruissellements. Renvoie <c>false</c> quand il n'y a rien de particulier à dessiner.
    /// </summary>
    private static bool DessinerRocher(
        Resource ressource,
        Etat etat,
        Framework.Graphics.IGameTexture texture,
        Framework.GenericClasses.FloatRect source,
        Framework.GenericClasses.FloatRect destination,
        float alpha,
        long maintenant)
    {
        // The rock drops 1 pixel during the 90 ms after etat.Affaisse, which is why a recent
        // Affaisse alone is reason enough to draw.
        ReconstruireLesFissures(ressource, etat, texture, source);
        if (etat.Usure == null && etat.Failles.Count == 0 && maintenant - etat.Affaisse >= 90 && etat.Ruisseaux.Count == 0)
        {
            return false;
        }

        if (MasqueDe(texture, source) is not { } masque)
        {
            return false;
        }

        var affaisse = (maintenant - etat.Affaisse < 90 ? 1 : 0);
        var x0 = destination.X;
        var y0 = destination.Y + affaisse;
        var couleurRocher = alpha >= 1 ? Color.White : Fondu(Color.White, alpha);

        if (etat.Usure == null)
        {
            Intersect.Client.Core.Graphics.DrawGameTexture(texture, source, new Framework.GenericClasses.FloatRect(x0, y0, destination.Width, destination.Height), couleurRocher);
        }
        else
        {
            // Seuls les pixels non usés sont dessinés, par plages horizontales.
            for (var py = 0; py < masque.Hauteur; py++)
            {
                var debut = -1;
                for (var px = 0; px <= masque.Largeur; px++)
                {
                    // Usure is a row-major flag per mask pixel, true where the stone is worn.
                    // Letting px reach Largeur closes any run that touches the right edge. In a
                    // 6-wide row with px 3 worn, this draws spans 0..2 and 4..5.
                    bool rocher = px < masque.Largeur && !etat.Usure[(py * masque.Largeur) + px];
                    if (rocher && debut < 0)
                    {
                        debut = px;
                    }
                    else if (!rocher && debut >= 0)
                    {
                        Intersect.Client.Core.Graphics.DrawGameTexture(
                            texture,
                            new Framework.GenericClasses.FloatRect(source.X + debut, source.Y + py, px - debut, 1),
                            new Framework.GenericClasses.FloatRect(x0 + debut, y0 + py, px - debut, 1),
                            couleurRocher);

                        debut = -1;
                    }
                }
            }
        }

        // Faults and rivulets are drawn only at full opacity, not while the rock fades.
        if (alpha >= 1)
        {
            DessinerFailles(etat, masque, x0, y0, maintenant);
            foreach (var ruisseau in etat.Ruisseaux)
            {
                if (!ruisseau.Mort && maintenant >= ruisseau.Ne)
                {
                    Rect(x0 + ruisseau.Px, y0 + ruisseau.Py, 1, 1, ruisseau.Couleur);
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Trace les failles visibles du rocher : un halo sombre autour du trait tant que l'éclair est vif,
    /// un liseré clair dessous quand il retombe, et une lèvre sur les failles recouvertes par une plus récente.
    /// </summary>
    private static void DessinerFailles(Etat etat, Masque masque, float x0, float y0, long maintenant)
    {
        if (etat.Failles.Count == 0)
        {
            return;
        }

        // Each fault keeps only the pixels currently visible that are still stone. The union of
        // these pixels stops halos and lips from painting over another fault.
        var visibles = etat.Failles
            .Select(f => PixelsVisibles(f, maintenant).Where(p => EstPierre(masque, etat, p.Item1, p.Item2)).ToList())
            .ToList();
        var fissures = new HashSet<(int, int)>(visibles.SelectMany(v => v));

        var depuisEclair = maintenant - etat.EclairGeneral;
        // The general flash is 1 for 140 ms, then falls to 0 at 190 ms; at 165 ms it is 0.5.
        var eclairGeneral = depuisEclair >= 0 && depuisEclair < 190 ? (depuisEclair < 140 ? 1f : 1 - ((depuisEclair - 140) / 50f)) : 0f;
        (int Dx, int Dy)[] voisins = [(-1, 0), (1, 0), (0, -1), (0, 1)];

        for (var i = 0; i < etat.Failles.Count; i++)
        {
            var faille = etat.Failles[i];
            var pixels = visibles[i];
            var age = maintenant - faille.Ne;
            // A fault shines fully until its own Eclair time, then fades over 140 ms. The general
            // flash can hold it higher.
            var lumiere = MathF.Max(eclairGeneral, age < faille.Eclair ? 1 : Borne(1 - ((age - faille.Eclair) / 140f)));
            // Every fault except the last in the list counts as covered by a newer one.
            var ancienne = i < etat.Failles.Count - 1;
            for (var n = 0; n < pixels.Count; n++)
            {
                var (px, py) = pixels[n];
                // Above 0.4 light, the four neighbours of each fault pixel that are stone and not
                // on a fault are darkened.
                if (lumiere > 0.4f)
                {
                    foreach (var (dx, dy) in voisins)
                    {
                        if (EstPierre(masque, etat, px + dx, py + dy) && !fissures.Contains((px + dx, py + dy)))
                        {
                            Rect(x0 + px + dx, y0 + py + dy, 1, 1, Fondu(Assombrir(masque.Couleur(px + dx, py + dy), 0.5f), 0.7f * lumiere));
                        }
                    }
                }

                if (lumiere < 1 && EstPierre(masque, etat, px, py + 1) && !fissures.Contains((px, py + 1)))
                {
                    Rect(x0 + px, y0 + py + 1, 1, 1, Fondu(Eclaircir(masque.Couleur(px, py + 1), 0.32f), 0.85f * (1 - lumiere)));
                }

                // Only the first 35 percent of an older fault's pixels get the lip on the pixel
                // above.
                if (ancienne && n < pixels.Count * 0.35f && EstPierre(masque, etat, px, py - 1) && !fissures.Contains((px, py - 1)))
                {
                    Rect(x0 + px, y0 + py - 1, 1, 1, Fondu(Melange(Assombrir(masque.Couleur(px, py - 1), 0.45f), LumiereDeFaille, lumiere), 0.9f));
                }

                Rect(x0 + px, y0 + py, 1, 1, Melange(Assombrir(masque.Couleur(px, py), 0.64f), LumiereDeFaille, lumiere));
            }
        }
    }

    /// <summary>
    /// Dessine un rocher cassé : tant que sa fracture n'est pas libérée, le rocher entier avec ses failles ;
    /// ensuite la texture donnée, qui revient en fondu, et les morceaux avec leurs ombres. Renvoie
    /// <c>false</c> quand il n'y a plus rien à dessiner.
    /// </summary>
    private static bool DessinerRocherBrise(
        Resource ressource,
        Etat etat,
        Framework.Graphics.IGameTexture texture,
        Framework.GenericClasses.FloatRect source,
        Framework.GenericClasses.FloatRect destination,
        long maintenant)
    {
        // Until the fracture is released, the whole rock is drawn at its live destination. The
        // plain texture is used when DessinerRocher has nothing special to show.
        if (etat.Frappe is { Casse: true } fracture &&
            !fracture.Libere &&
            etat.Texture != null)
        {
            var destinationVivante = DestinationDeLaRoche(ressource, etat);
            if (!DessinerRocher(ressource, etat, etat.Texture, etat.Source, destinationVivante, 1, maintenant))
            {
                Intersect.Client.Core.Graphics.DrawGameTexture(etat.Texture, etat.Source, destinationVivante, Color.White);
            }

            return true;
        }

        // A negative Brise means no break has happened; 1550 ms after the break, drawing stops.
        if (etat.Brise < 0 || maintenant - etat.Brise > 1550)
        {
            return false;
        }

        var ecoule = maintenant - etat.Brise;
        // The texture returns linearly over 380 ms, starting EboulisApres ms after the break.
        var visibiliteDeLaPierre = Borne((ecoule - EboulisApres) / 380f);

        // La texture apparaît en fondu une fois l'éboulis retombé.
        if (visibiliteDeLaPierre > 0)
        {
            Intersect.Client.Core.Graphics.DrawGameTexture(texture, source, destination, visibiliteDeLaPierre >= 1 ? Color.White : Fondu(Color.White, visibiliteDeLaPierre));
        }

        if (etat.Morceaux is { } morceaux && MapInstance.TryGet(ressource.MapId, out var grille))
        {
            // All shadows are drawn before any piece, so no shadow covers a neighbouring piece.
            foreach (var morceau in morceaux)
            {
                DessinerOmbreDeMorceau(morceau, grille.X, grille.Y);
            }

            foreach (var morceau in morceaux)
            {
                DessinerMorceau(morceau, grille.X, grille.Y);
            }
        }

        return true;
    }

    /// <summary>
    /// Ombre elliptique du morceau sur le sol, qui pâlit à mesure qu'il s'élève.
    /// </summary>
    private static void DessinerOmbreDeMorceau(MorceauDeRoche morceau, float carteX, float carteY)
    {
        // largeur is a half-width: half the piece's width plus one, at least 3. The vertical
        // radius is 34 percent of that.
        var largeur = MathF.Max(3, (morceau.MaxX - morceau.MinX) / 2f + 1);
        var rayonOmbre = MathF.Max(1, largeur * 0.34f);
        // The shadow fades linearly over 40 units of height above rest: at 20 above, it is 0.14
        // times the piece's alpha.
        var intensite = 0.28f * morceau.Alpha * Borne(1 - ((morceau.H - morceau.HRepos) / 40f));
        if (intensite <= 0.01f)
        {
            return;
        }

        var x = Arrondi(carteX + morceau.X);
        var y = Arrondi(carteY + morceau.Y);
        var ombre = Fondu(OmbreDeDebris, intensite);
        for (var dy = -(int)MathF.Ceiling(rayonOmbre); dy <= (int)MathF.Ceiling(rayonOmbre); dy++)
        {
            // Ellipse tracée ligne par ligne, au pixel près : pas d'anticrénelage.
            var halfWidth = MathF.Round(largeur * MathF.Sqrt(MathF.Max(0, 1 - ((dy / (rayonOmbre + 0.5f)) * (dy / (rayonOmbre + 0.5f))))));
            if (halfWidth > 0)
            {
                Rect(x - halfWidth, y + dy, halfWidth * 2, 1, ombre);
            }
        }
    }

    /// <summary>
    /// Dessine le morceau pixel par pixel depuis sa grille, tourné autour de son centre : chaque pixel
    /// de destination va chercher sa couleur dans la grille par la rotation inverse, ce qui ne laisse
    /// aucun trou dans le morceau.
    /// </summary>
    private static void DessinerMorceau(MorceauDeRoche morceau, float carteX, float carteY)
    {
        // Pieces are lifted on screen by H, so a bouncing piece rises while its shadow stays on
        // the ground.
        if (morceau.Alpha <= 0)
        {
            return;
        }

        var x = Arrondi(carteX + morceau.X);
        var y = Arrondi(carteY + morceau.Y - morceau.H);

        // Rotation autour du milieu d'un pixel.
        var cos = MathF.Cos(-morceau.Angle);
        var sin = MathF.Sin(-morceau.Angle);
        for (var ty = -morceau.Rayon; ty <= morceau.Rayon; ty++)
        {
            for (var tx = -morceau.Rayon; tx <= morceau.Rayon; tx++)
            {
                var ux = (cos * (tx + 0.5f)) - (sin * (ty + 0.5f));
                var uy = (sin * (tx + 0.5f)) + (cos * (ty + 0.5f));
                var px = (int)MathF.Floor(morceau.Cx + 0.5f + ux);
                var py = (int)MathF.Floor(morceau.Cy + 0.5f + uy);
                // The px < Largeur test matters because a column past the width would produce the
                // key of a pixel on the next row.
                if (px >= 0 && py >= 0 && px < morceau.Largeur && morceau.Grille.TryGetValue((py * morceau.Largeur) + px, out var couleur))
                {
                    Rect(x + tx, y + ty, 1, 1, morceau.Alpha >= 1 ? couleur : Fondu(couleur, morceau.Alpha));
                }
            }
        }
    }
}
