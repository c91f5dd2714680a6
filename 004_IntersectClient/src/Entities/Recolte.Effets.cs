/*
 * Draws the transient harvest effects each frame: dithered dust flames at struck rock, impact
 * flashes, stone chips and grains, loot flying to the player's hand, water splashes, fish schools
 * with jumps and caught fish. It also holds the shape, easing, noise, rotated-sprite and
 * texture-mask helpers these share. Effect records hold map-local positions and a birth time Ne,
 * and the draw methods add the map's X and Y and take age from the maintenant clock. They skip
 * records whose map is not loaded, and expire old ones by marking them Mort, removing them or
 * nulling them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;
using Intersect.Client.Maps;
using Intersect.Enums;

namespace Intersect.Client.Entities;

public static partial class Recolte
{
    /// <summary>
    /// Builds a closed 13-point tongue polygon rising from the base point (bx, by) along the
    /// direction (dx, dy). The base spans large across that direction, and the tip sits haut along
    /// it, pushed sideways by courbe. Both sides are quadratic Bézier curves through off-center
    /// control points. Callers pass a normalized direction; an unnormalized one scales both width
    /// and length.
    /// </summary>
    private static List<(float X, float Y)> LangueOrientee(float bx, float by, float dx, float dy, float large, float haut, float courbe)
    {
        // (nx, ny) is the direction turned a quarter turn. Base width and the tip's sideways bend
        // are measured along it; direction (0, -1) gives normal (1, 0).
        var nx = -dy;
        var ny = dx;
        var points = new List<(float X, float Y)>(13);
        var gauche = (bx - nx * large / 2f, by - ny * large / 2f);
        var droite = (bx + nx * large / 2f, by + ny * large / 2f);
        var pointe = (bx + dx * haut + nx * courbe, by + dy * haut + ny * courbe);
        var appuiGauche = (bx + dx * haut * 0.6f - nx * large * 0.3f, by + dy * haut * 0.6f - ny * large * 0.3f);
        var appuiDroit = (bx + dx * haut * 0.55f + nx * large * 0.3f, by + dy * haut * 0.55f + ny * large * 0.3f);
        // Left side: seven samples at t = 0, 1/6 … 1, from the left base corner to the tip.
        for (var i = 0; i <= 6; i++)
        {
            points.Add(Courbe(gauche, appuiGauche, pointe, i / 6f));
        }

        // Starts at i = 1 because t = 0 would repeat the tip, giving 7 + 6 = 13 points. The filler
        // closes the polygon from the right corner back to the left one.
        for (var i = 1; i <= 6; i++)
        {
            points.Add(Courbe(pointe, appuiDroit, droite, i / 6f));
        }

        return points;

        // Quadratic Bézier (1−t)²P0 + 2(1−t)tP1 + t²P2; at t = 0.5 the weights are 0.25, 0.5 and
        // 0.25.
        static (float X, float Y) Courbe((float X, float Y) depart, (float X, float Y) appui, (float X, float Y) arrivee, float t)
        {
            var u = 1f - t;
            return (
                u * u * depart.X + 2f * u * t * appui.X + t * t * arrivee.X,
                u * u * depart.Y + 2f * u * t * appui.Y + t * t * arrivee.Y
            );
        }
    }

    /// <summary>
    /// Fills a polygon by scanlines, testing each row at its pixel center y + 0.5 and pairing the
    /// sorted edge crossings under the even–odd rule. With dissolution at or below zero each span
    /// is one Rect. Otherwise pixels are kept by a 4×4 ordered dither from Bayer, so a larger
    /// dissolution removes more pixels in a fixed repeating pattern. The point list must not be
    /// empty, because Min and Max throw on an empty sequence.
    /// </summary>
    private static void RemplirTrame(IReadOnlyList<(float X, float Y)> points, Color couleur, float dissolution)
    {
        var haut = points.Min(p => p.Y);
        var bas = points.Max(p => p.Y);
        var croisements = new List<float>(8);
        // Rows run from the floor of the top to the ceiling of the bottom; a row with no crossings
        // simply draws nothing.
        for (var ligne = (int)MathF.Floor(haut); ligne <= (int)MathF.Ceiling(bas); ligne++)
        {
            var milieu = ligne + 0.5f;
            croisements.Clear();
            for (var i = 0; i < points.Count; i++)
            {
                var a = points[i];
                // The modulo joins the last point back to the first, closing the polygon.
                var b = points[(i + 1) % points.Count];
                // Half-open test: a vertex lying exactly on the center line counts for only one of
                // its two edges, so spans are not doubled. Horizontal edges never pass, which
                // keeps b.Y − a.Y from being zero below.
                if (a.Y <= milieu && b.Y > milieu || b.Y <= milieu && a.Y > milieu)
                {
                    croisements.Add(a.X + (milieu - a.Y) / (b.Y - a.Y) * (b.X - a.X));
                }
            }

            croisements.Sort();
            for (var i = 0; i + 1 < croisements.Count; i += 2)
            {
                // Keeps the whole pixels whose centers lie between the two crossings. Crossings
                // 2.3 and 5.8 give debut = ceil(1.8) = 2 and fin = floor(5.3) = 5, so pixels 2 to
                // 5. A sliver containing no pixel center gives fin < debut and is skipped.
                var debut = (int)MathF.Ceiling(croisements[i] - 0.5f);
                var fin = (int)MathF.Floor(croisements[i + 1] - 0.5f);
                if (fin < debut)
                {
                    continue;
                }

                if (dissolution <= 0f)
                {
                    Rect(debut, ligne, fin - debut + 1, 1f, couleur);
                    continue;
                }

                for (var x = debut; x <= fin; x++)
                {
                    // ligne & 3 and x & 3 pick the cell of the 4×4 table and stay in 0..3 for
                    // negative coordinates too. A pixel is drawn while its table value divided by
                    // 16 is at least the dissolution.
                    if (Bayer[(ligne & 3) * 4 + (x & 3)] / 16f >= dissolution)
                    {
                        Rect(x, ligne, 1f, 1f, couleur);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Draws rock dust puffs for one layer. derriere selects the back pass, which uses Eclaircir
    /// 0.18, Fondu 0.34, a 1.3× scale and a 1 px upward shift; the front pass uses Fondu 0.62.
    /// Ground puffs (Sol) are a row of tongues across Largeur, and other puffs are a fan of five
    /// tongues.
    /// </summary>
    private static void DessinerPoussieresDeRoche(bool derriere, long maintenant)
    {
        foreach (var poussiere in PoussieresDeRoche)
        {
            var age = maintenant - poussiere.Ne;
            if (age < 0L || !MapInstance.TryGet(poussiere.MapId, out var carte))
            {
                continue;
            }

            // Ground puffs last 8 × 78 = 624 ms and others 6 × 58 = 348 ms. Age 400 on a ground
            // puff gives frame 5; past the last frame the puff is marked Mort and not drawn.
            var dureeImage = poussiere.Sol ? 78 : 58;
            var images = poussiere.Sol ? 8 : 6;
            var image = (int)(age / dureeImage);
            if (image >= images)
            {
                poussiere.Mort = true;
                continue;
            }

            // Per-frame size and dissolution curves. Both tables must match the frame counts
            // above, since image indexes them directly.
            var tailles = poussiere.Sol
                ? new[] { 0.3f, 0.7f, 0.95f, 1f, 0.95f, 0.82f, 0.62f, 0.42f }
                : new[] { 0.55f, 1f, 1f, 0.85f, 0.62f, 0.4f };
            var dissolutions = poussiere.Sol
                ? new[] { 0f, 0f, 0f, 0.08f, 0.25f, 0.45f, 0.66f, 0.84f }
                : new[] { 0f, 0f, 0.18f, 0.42f, 0.66f, 0.86f };
            // The seed mixes Graine, the frame index and the layer rather than the clock, and the
            // back layer gets its own seed. The order of the alea() calls below is part of the
            // shape: adding a call shifts every later value.
            var alea = Alea(poussiere.Graine * 31 + image * 97 + (derriere ? 7 : 0));
            var couleur = Fondu(derriere ? Eclaircir(poussiere.Couleur, 0.18f) : poussiere.Couleur, derriere ? 0.34f : 0.62f);
            var echelle = derriere ? 1.3f : 1f;
            var ox = carte.X + poussiere.X;
            var oy = carte.Y + poussiere.Y;

            if (poussiere.Sol)
            {
                var nombre = poussiere.Nombre;
                for (var i = 0; i < nombre; i++)
                {
                    // Spreads tongues evenly from −1 to 1 across the puff: with Nombre = 5 the
                    // positions are −1, −0.5, 0, 0.5 and 1. A single tongue sits at 0, which also
                    // avoids dividing by zero.
                    var position = nombre > 1 ? (i - (nombre - 1) / 2f) / ((nombre - 1) / 2f) : 0f;
                    var bx = ox + position * poussiere.Largeur / 2f + (alea() - 0.5f) * 2f;
                    // Outer tongues sit up to 1.5 px higher than the middle, and the back layer
                    // sits 1 px higher again.
                    var by = oy - MathF.Abs(position) * 1.5f + (derriere ? -1 : 0);
                    // Leans against Sens and splays outward with position; the vertical component
                    // is fixed at −1 (up), and both are normalized by norme. For Sens = 1 at the
                    // center, dx = −0.25, a slight lean to the left.
                    var dx = -poussiere.Sens * (0.25f + 0.2f * MathF.Abs(position)) + position * 0.25f;
                    var norme = MathF.Sqrt(dx * dx + 1f);
                    // Even tongues are tall and narrow, odd ones short and wide. The largest base
                    // height, 18, is at the center.
                    var grande = i % 2 == 0;
                    var haut = (grande ? 11f + 7f * (1f - MathF.Abs(position)) : 5f + 4f * (1f - MathF.Abs(position)))
                               * tailles[image] * poussiere.Ampleur * echelle * (0.85f + alea() * 0.3f);
                    var large = (grande ? 3.5f + alea() * 1.5f : 6.5f + alea() * 2f) * echelle;
                    RemplirTrame(
                        LangueOrientee(bx, by, dx / norme, -1f / norme, large, haut, (alea() - 0.5f) * 3f),
                        couleur,
                        dissolutions[image]
                    );
                }
            }
            else
            {
                // Base angle of the fan. With Sens = 1, Atan2(−0.35, −1) points left and slightly
                // up, since screen y grows downward; with Sens = 0 the fan points straight up.
                var angle = poussiere.Sens != 0 ? MathF.Atan2(-0.35f, -poussiere.Sens) : -MathF.PI / 2f;
                for (var i = 0; i < 5; i++)
                {
                    // The five tongues sit 0.34 rad apart around the base angle, with index 2 in
                    // the middle, each given a small random tilt.
                    var direction = angle + (i - 2f) * 0.34f + (alea() - 0.5f) * 0.15f;
                    // Before frame size, Ampleur and scale, the middle tongue's length is 9 and
                    // the two outer ones 5.
                    var haut = (5f + 4f * (1f - MathF.Abs(i - 2) / 2f)) * tailles[image] * poussiere.Ampleur * echelle
                               * (0.8f + alea() * 0.4f);
                    var large = (5f + alea() * 2.5f) * echelle;
                    var bx = ox + (alea() - 0.5f) * 2f;
                    // Stacks the five tongue bases 1.4 px apart vertically.
                    var by = oy + (i - 2) * 1.4f;
                    RemplirTrame(
                        LangueOrientee(bx, by, MathF.Cos(direction), MathF.Sin(direction), large, haut, (alea() - 0.5f) * 2f),
                        couleur,
                        dissolutions[image]
                    );
                }
            }
        }
    }

    /// <summary>
    /// Draws mining effects back to front: impact flashes, stone chips with ground shadows,
    /// single-pixel grains, then the front dust layer and flying loot, so the last two land on top.
    /// </summary>
    private static void DessinerMinage(long maintenant)
    {
        foreach (var choc in ChocsDeFrappe)
        {
            var age = maintenant - choc.Ne;
            // Flashes are skipped, not removed, once age reaches Duree.
            if (age < 0L || age >= choc.Duree || !MapInstance.TryGet(choc.MapId, out var carte))
            {
                continue;
            }

            (int X, int Y)[] motif = age < AttenteMs
                ? choc.Fort
                    ? new[] { (0, 0), (-1, 0), (1, 0), (0, -1), (0, 1), (-2, -1), (1, -2), (-1, 2), (2, 1), (-3, 0) }
                    : new[] { (0, 0), (-1, 0), (0, -1), (0, 1), (-2, -1), (1, -2), (-1, 2) }
                : new[] { (0, 0), (-1, -1), (-1, 1), (-2, 0) };
            var cx = Arrondi(carte.X + choc.X);
            var cy = Arrondi(carte.Y + choc.Y);
            // The pattern is chosen by age: before AttenteMs it is 10 pixels for Fort hits or 7
            // otherwise, then a 4-pixel remnant. The first offset is (0, 0) in every pattern and
            // is the only pixel in ChocBlanc.
            for (var i = 0; i < motif.Length; i++)
            {
                Rect(cx + motif[i].X, cy + motif[i].Y, 1f, 1f, i == 0 ? ChocBlanc : Fondu(ChocChaud, 0.85f));
            }
        }

        foreach (var eclat in EclatsDePierre)
        {
            if (maintenant < eclat.Ne || !MapInstance.TryGet(eclat.MapId, out var carte))
            {
                continue;
            }

            // A chip still in flight (Repos < 0) gets factor 1. After it comes to rest it keeps
            // full strength for 1000 ms and then fades over 350 ms: 1175 ms after rest the factor
            // before Borne is 1 − 175/350 = 0.5. At zero the chip is marked Mort.
            var opacite = eclat.Repos < 0L ? 1f : Borne(1f - (maintenant - eclat.Repos - 1000L) / 350f);
            if (opacite <= 0f)
            {
                eclat.Mort = true;
                continue;
            }

            // Shadow: a 3×1 strip one pixel below the chip's ground point, weaker the higher the
            // chip's H is relative to BouillonRx.
            Rect(
                Arrondi(carte.X + eclat.X) - 1f,
                Arrondi(carte.Y + eclat.Y) + 1f,
                3f,
                1f,
                Fondu(OmbreDeDebris, 0.24f * opacite * Borne(1f - eclat.H / BouillonRx))
            );
            var x = Arrondi(carte.X + eclat.X);
            var y = Arrondi(carte.Y + eclat.Y - eclat.H);
            // The chip is drawn by sampling backward. Each screen offset within Rayon is rotated
            // by −Angle and rounded to a Grille key, so a rotated chip has no holes. Offsets with
            // no Grille entry stay transparent.
            var cos = MathF.Cos(-eclat.Angle);
            var sin = MathF.Sin(-eclat.Angle);
            for (var dy = -eclat.Rayon; dy <= eclat.Rayon; dy++)
            {
                for (var dx = -eclat.Rayon; dx <= eclat.Rayon; dx++)
                {
                    var cle = ((int)MathF.Round(cos * dx - sin * dy), (int)MathF.Round(sin * dx + cos * dy));
                    if (eclat.Grille.TryGetValue(cle, out var couleur))
                    {
                        Rect(x + dx, y + dy, 1f, 1f, Fondu(couleur, 0.93f * opacite));
                    }
                }
            }
        }

        foreach (var grain in GrainsDePierre)
        {
            if (maintenant < grain.Ne || !MapInstance.TryGet(grain.MapId, out var carte))
            {
                continue;
            }

            // Grains in the air (Pose < 0) use 0.95. Once landed they use 0.6 times a factor that
            // falls from 1 toward 0 over 380 ms; they are never marked Mort here.
            var opacite = grain.Pose < 0L ? 0.95f : 0.6f * Borne(1f - (maintenant - grain.Pose) / 380f);
            Rect(Arrondi(carte.X + grain.X), Arrondi(carte.Y + grain.Y - grain.H), 1f, 1f, Fondu(grain.Couleur, opacite));
        }

        DessinerPoussieresDeRoche(false, maintenant);
        foreach (var butin in ButinsDeRoche)
        {
            DessinerButinDeRoche(butin, maintenant);
        }
    }

    /// <summary>
    /// Moves one loot sprite from the rock into the player's hand. From 0 to 540 ms it flies an arc
    /// with a ground shadow, from 540 to 840 ms it is held with a bob, and from 840 to 1080 ms it
    /// is tucked toward the body while fading. The pickup sound plays once, on the first frame that
    /// gets past both checks.
    /// </summary>
    private static void DessinerButinDeRoche(ButinDeRoche butin, long maintenant)
    {
        var age = maintenant - butin.Ne;
        // Not yet born or map not loaded: wait without marking it dead.
        if (age < 0L || !MapInstance.TryGet(butin.MapId, out var carte))
        {
            return;
        }

        // Dies at 1080 ms, or at once if the player entity is gone.
        if (age >= 1080L || !Globals.Entities.TryGetValue(butin.Joueur, out var joueur))
        {
            butin.Mort = true;
            return;
        }

        if (!butin.Sonne)
        {
            butin.Sonne = true;
            // Cristal wins first. Otherwise Lignes must be the same array instance as
            // LignesCuivre, an array reference comparison, to pick copper, and anything else plays
            // stone.
            SonDeRoche(
                butin.Cristal
                    ? "recolte_butin_cristal.wav"
                    : butin.Lignes == LignesCuivre ? "recolte_butin_cuivre.wav" : "recolte_butin_pierre.wav",
                joueur
            );
        }

        var corps = joueur.WorldPos;
        // The hand is offset 5 px toward the facing side; facing up or down keeps it centered.
        var sens = joueur.DirectionFacing switch
        {
            Direction.Left => -1,
            Direction.Right => 1,
            _ => 0,
        };
        var mainX = corps.X + corps.Width / 2f + sens * 5;
        var mainY = corps.Y + corps.Height * 0.6f;
        var solJoueur = corps.Y + corps.Height - 2f;
        var departX = carte.X + butin.X;
        var departY = carte.Y + butin.Y;
        float x, y;
        var alpha = 1f;
        if (age < 540L)
        {
            var k = age / 540f;
            x = Lerp(departX, mainX, k);
            y = Lerp(departY - 3f, mainY, k) - MathF.Sin(MathF.PI * k) * LongueurCanne;
            var ombreY = Lerp(departY, solJoueur, k);
            // The shadow slides from the rock to the player's feet. Its factor inside Borne drops
            // from 1 to 0.2 at the top of the arc (k = 0.5).
            Rect(
                Arrondi(x) - 2f,
                Arrondi(ombreY),
                5f,
                1f,
                Fondu(OmbreDeDebris, 0.25f * Borne(1f - MathF.Sin(MathF.PI * k) * 0.8f))
            );
        }
        else if (age < 840L)
        {
            x = mainX;
            // A bob of at most one pixel after rounding; the sine period is 2π × 70 ≈ 440 ms.
            y = mainY + MathF.Round(MathF.Sin((age - 540L) / 70f) * 0.8f);
        }
        else
        {
            // k runs from 0 to 1 over 840–1080 ms. Movement uses smoothstep, and alpha is 1 at k =
            // 0.35 (Sortie of 0) and reaches 0 at k = 1.
            var k = (age - 540L - 300L) / 240f;
            x = Lerp(mainX, corps.X + corps.Width / 2f - 3f, Lisse(k));
            y = Lerp(mainY, corps.Y + corps.Height * 0.77f, Lisse(k));
            alpha = 1f - Sortie(Borne((k - 0.35f) / 0.65f));
        }

        // Width is taken from the first row, so every row of Lignes is expected to have that
        // length. The sprite is centered on (x, y), '.' stays transparent, and other characters go
        // through Palette.
        var largeur = butin.Lignes[0].Length;
        var hauteur = butin.Lignes.Length;
        var gauche = Arrondi(x - largeur / 2f);
        var haut = Arrondi(y - hauteur / 2f);
        for (var ligne = 0; ligne < hauteur; ligne++)
        {
            for (var colonne = 0; colonne < largeur; colonne++)
            {
                var pixel = butin.Lignes[ligne][colonne];
                if (pixel != '.')
                {
                    Rect(gauche + colonne, haut + ligne, 1f, 1f, Fondu(butin.Palette(pixel), alpha));
                }
            }
        }

        // A cross-shaped glint 4 px right of and 4 px above the sprite, shown from 216 to 396 ms.
        // Its arms are 1, 2, then 1 px long in 60 ms steps.
        var scintille = age - 216f;
        if (scintille >= 0f && scintille < 180f)
        {
            var rayon = new[] { 1, 2, 1 }[(int)(scintille / 60f)];
            var sx = Arrondi(x + 4f);
            var sy = Arrondi(y - 4f);
            var eclat = butin.Cristal ? Hex(0xE8F8FF, 255) : Hex(0xFFF6D8, 255);
            Rect(sx - rayon, sy, rayon * 2 + 1, 1f, eclat);
            Rect(sx, sy - rayon, 1f, rayon * 2 + 1, eclat);
        }
    }

    /// <summary>
    /// Starts a splash at the world point (ix, iy), storing map-local coordinates. It adds a sheaf,
    /// two ripples (now and ContactDuCoup later) and four droplets. The droplets begin 6 px above
    /// the point and are born 60 ms later. Their sideways speed is between −1.1 and 1.1, their
    /// upward speed between 2.2 and 3.2, and they land on a line up to 2 px below.
    /// </summary>
    private static void Eclabousser(Guid mapId, MapInstance carte, float ix, float iy, long maintenant, int graine, float ampleur)
    {
        var x = ix - carte.X;
        var y = iy - carte.Y;
        Gerbes.Add(new Gerbe(mapId, x, y, maintenant, graine, ampleur, null));
        Ondes.Add(new Onde(mapId, x, y, maintenant, PriseArc, false, ampleur));
        Ondes.Add(new Onde(mapId, x, y, maintenant + ContactDuCoup, PriseArc, false, ampleur));
        for (var i = 0; i < 4; i++)
        {
            Eclats.Add(
                new Eclat
                {
                    Genre = Genre.Goutte,
                    MapId = mapId,
                    X = x,
                    Y = y - 6f,
                    Vx = ((float)Hasard.NextDouble() - 0.5f) * 2.2f,
                    Vy = -2.2f - (float)Hasard.NextDouble(),
                    Sol = y + (float)Hasard.NextDouble() * 2f,
                    Couleur = CouleursGouttes[Hasard.Next(2)],
                    Taille = 2,
                    Ne = maintenant + 60L,
                }
            );
        }

        // Only the oldest sheaf is dropped, one per call; since each call adds one, a full list
        // stays at 24.
        if (Gerbes.Count > 24)
        {
            Gerbes.RemoveAt(0);
        }
    }

    /// <summary>
    /// Draws and expires splash sheaves, iterating backward so RemoveAt(i) does not skip the next
    /// entry. Each sheaf is a row of upright tongues whose heights come from Style, or from
    /// GerbeTouche when Style is null. It is drawn twice: a wider EauClaire pass, then a narrower
    /// white pass on top.
    /// </summary>
    private static void DessinerGerbes(long maintenant)
    {
        for (var i = Gerbes.Count - 1; i >= 0; i--)
        {
            var gerbe = Gerbes[i];
            var age = maintenant - gerbe.Ne;
            // Removed at 330 ms; sheaves not yet born are kept.
            if (age >= 330L)
            {
                Gerbes.RemoveAt(i);
                continue;
            }

            if (age < 0L || !MapInstance.TryGet(gerbe.MapId, out var carte))
            {
                continue;
            }

            // The force table has six entries, so with age below 330 the index stays in range only
            // while PlongeeBouchon is at least 55.
            var image = (int)(age / PlongeeBouchon);
            var force = new[] { 0.45f, 0.95f, 1f, 0.8f, 0.5f, 0.22f }[image] * gerbe.Ampleur;
            var alea = Alea(gerbe.Graine * 31 + image * 97);
            var x = carte.X + gerbe.X;
            var y = carte.Y + gerbe.Y;
            var style = gerbe.Style ?? GerbeTouche;
            var centre = (style.Length - 1) / 2f;
            // Spacing grows with Ampleur up to a cap: Ampleur 1 gives 3.4 px, and Ampleur 3 gives
            // 3.4 × 1.25 = 4.25 px.
            var ecart = 3.4f * MathF.Min(1.25f, 0.8f + gerbe.Ampleur * 0.2f);
            foreach (var (teinte, opacite, etirement, largeur) in new[]
                     {
                         (EauClaire, 0.55f, 1.25f, 4.2f),
                         (Color.White, 0.9f, 1f, 2.6f),
                     })
            {
                // Both passes draw from one alea sequence, so the white pass gets different
                // jitter. Frames 4 and 5 multiply the Fondu factor by 0.7.
                var couleur = Fondu(teinte, opacite * (image >= 4 ? 0.7f : 1f));
                for (var j = 0; j < style.Length; j++)
                {
                    var bx = x + (j - centre) * ecart;
                    var haut = style[j] * force * etirement * (0.85f + alea() * 0.3f);
                    // Tips lean away from the middle tongue in proportion to force, so the sheaf
                    // opens outward.
                    var pointe = bx + (j - centre) * 1.7f * force + (alea() - 0.5f) * 2f;
                    RemplirPolygone(Langue(bx, y, largeur, haut, pointe), couleur);
                }
            }
        }
    }

    /// <summary>
    /// Upright counterpart of LangueOrientee with fixed control points. It builds 13 points from
    /// the left base corner up to the tip at (tx, y − haut) and down to the right corner.
    /// </summary>
    private static List<(float X, float Y)> Langue(float bx, float y, float large, float haut, float tx)
    {
        var points = new List<(float X, float Y)>(14);
        var gauche = (bx - large / 2f, y);
        var pointe = (tx, y - haut);
        var droite = (bx + large / 2f, y);
        for (var i = 0; i <= 6; i++)
        {
            points.Add(Courbe(gauche, (bx - large * 0.2f, y - haut * 0.55f), pointe, i / 6f));
        }

        for (var i = 1; i <= 6; i++)
        {
            points.Add(Courbe(pointe, (bx + large * 0.2f, y - haut * 0.5f), droite, i / 6f));
        }

        return points;

        static (float X, float Y) Courbe((float X, float Y) depart, (float X, float Y) appui, (float X, float Y) arrivee, float t)
        {
            var u = 1f - t;
            return (
                u * u * depart.X + 2f * u * t * appui.X + t * t * arrivee.X,
                u * u * depart.Y + 2f * u * t * appui.Y + t * t * arrivee.Y
            );
        }
    }

    /// <summary>
    /// Updates and draws the fish school of each resource whose descriptor Tool is 3 and whose map
    /// is loaded, and schedules fish jumps. The Banc is created on first sight and re-centered on
    /// the tile every frame. Its step receives the float position when a fisher's float is in
    /// water, and NaN as x otherwise.
    /// </summary>
    private static void DessinerOmbresDePoissons(long maintenant, float dt)
    {
        foreach (var entite in Globals.Entities.Values)
        {
            if (entite is not Resource ressource ||
                ressource.Descriptor?.Tool != 3 ||
                !MapInstance.TryGet(ressource.MapId, out var carte))
            {
                continue;
            }

            var etat = EtatDe(ressource);
            // Center of the resource's tile, in map-local pixels.
            var cx = ressource.X * TailleCase + TailleCase / 2f;
            var cy = ressource.Y * HauteurCase + HauteurCase / 2f;
            var coin = ressource.Id;
            // The callback captures the id in coin, so SurGrignote calls Grignoter for this spot.
            etat.Banc ??= new Banc(cx, cy, ressource.IsDead) { SurGrignote = _ => Grignoter(coin) };
            etat.Banc.CentreX = cx;
            etat.Banc.CentreY = cy;

            var pecheur = PecheurDuCoin(coin);
            var flotteurX = float.NaN;
            var flotteurY = 0f;
            if (pecheur != null && pecheur.Phase == default && pecheur.Flotteur == EtatFlotteur.Eau)
            {
                flotteurX = pecheur.Fx;
                flotteurY = pecheur.Fy;
            }

            // dt arrives in milliseconds, while Pas takes seconds.
            etat.Banc.Pas(dt / 1000f, maintenant, flotteurX, flotteurY);
            var bouillon = DessinerBouillon(ressource, carte, cx, cy, pecheur != null, maintenant, dt);
            // Fish are drawn larger while the spot bubbles: a bouillon of 1 gives scale 1.7.
            etat.Banc.Dessiner(carte.X, carte.Y, 1f + 0.7f * bouillon);

            // Regrowth progress over 900 ms after Repousse; a negative Repousse counts as fully
            // grown.
            var repousse = etat.Repousse >= 0L ? Borne((maintenant - etat.Repousse) / 900f) : 1f;
            if (ressource.IsDead ||
                pecheur != null ||
                etat.Saut != null ||
                etat.Banc.Poissons.Count == 0 ||
                repousse < 1f ||
                maintenant <= etat.ProchainSaut ||
                maintenant - etat.Geste <= 400L)
            {
                continue;
            }

            // ProchainSaut of 0 means no jump is scheduled yet. The first jump is set 1.5 to 4 s
            // ahead instead of happening at once.
            if (etat.ProchainSaut == 0L)
            {
                etat.ProchainSaut = maintenant + 1500L + Hasard.Next(2500);
                continue;
            }

            var poisson = etat.Banc.Poissons[Hasard.Next(etat.Banc.Poissons.Count)];
            // A fish still fading in is not launched; the next frame retries with a new random
            // pick.
            if (poisson.Alpha < 0.9f)
            {
                continue;
            }

            var sens = Hasard.Next(2) == 0 ? -1 : 1;
            // The jump carries the fish 16 px left or right, and the next jump is set 2.6 to 4.4 s
            // away. Ripples mark the takeoff now and the landing point FouetCanne later.
            etat.Saut = new Saut
            {
                X0 = poisson.X,
                Y0 = poisson.Y,
                X1 = poisson.X + sens * 16,
                Ne = maintenant,
                Sens = sens,
            };
            etat.ProchainSaut = maintenant + 2600L + Hasard.Next(1800);
            Ondes.Add(new Onde(ressource.MapId, poisson.X, poisson.Y, maintenant, PredictionMs, false, 1f));
            Ondes.Add(new Onde(ressource.MapId, poisson.X + sens * 16, poisson.Y, maintenant + FouetCanne, PredictionMs, false, 1f));
        }
    }

    /// <summary>
    /// Draws active fish jumps and catches for every spot state and clears them when done. A jump
    /// is an arc 22 px high over 460 ms, and it is kept until 1000 ms, which blocks new jumps
    /// meanwhile. A catch flies to the fisher's hand in 480 ms, wiggles there until 840 ms, and is
    /// then cleared.
    /// </summary>
    private static void DessinerSautsEtPrises(long maintenant)
    {
        foreach (var (id, etat) in Etats)
        {
            if (etat.Saut == null && etat.Prise == null)
            {
                continue;
            }

            if (!Globals.Entities.TryGetValue(id, out var entite) ||
                entite is not Resource ressource ||
                !MapInstance.TryGet(ressource.MapId, out var carte))
            {
                continue;
            }

            var saut = etat.Saut;
            if (saut != null)
            {
                var age = maintenant - saut.Ne;
                var avance = age / 460f;
                if (avance >= 0f && avance < 1f)
                {
                    var x = carte.X + saut.X0 + (saut.X1 - saut.X0) * avance;
                    var y = carte.Y + saut.Y0 - MathF.Sin(MathF.PI * avance) * 22f;
                    // Tilts the fish along its path. The arc's vertical rate is
                    // −cos(π·avance)·π·22 per unit of progress and its horizontal rate is the jump
                    // length, so the fish rises nose up and falls nose down.
                    var angle = MathF.Atan2(
                        -MathF.Cos(MathF.PI * avance) * MathF.PI * 22f,
                        MathF.Abs(saut.X1 - saut.X0)
                    );
                    DessinerPoisson(x, y, angle, saut.Sens < 0, maintenant, 1f);
                    // Sheds a drop every 80 ms, thrown slightly backward from behind the fish; it
                    // falls to the water line Y0.
                    if (maintenant - saut.Goutte > 80L)
                    {
                        saut.Goutte = maintenant;
                        AjouterGoutte(
                            ressource.MapId,
                            x - carte.X - saut.Sens * 6,
                            y - carte.Y + 2f,
                            -saut.Sens * 0.2f,
                            saut.Y0,
                            maintenant
                        );
                    }
                }

                if (age > 1000L)
                {
                    etat.Saut = null;
                }
            }

            var prise = etat.Prise;
            if (prise == null)
            {
                continue;
            }

            var duree = maintenant - prise.Ne;
            if (duree < 0L)
            {
                continue;
            }

            var mainX = carte.X + prise.X0;
            // Without a known fisher, the hand target is 20 px above the catch point.
            var mainY = carte.Y + prise.Y0 - 20f;
            if (prise.Pecheur != Guid.Empty && Globals.Entities.TryGetValue(prise.Pecheur, out var pecheur))
            {
                var corps = pecheur.BodyWorldPos;
                mainX = corps.X + corps.Width / 2f + 1f;
                mainY = corps.Y + corps.Height * 0.55f;
            }

            var departX = carte.X + prise.X0 + 6f;
            var departY = carte.Y + prise.Y0;
            var trajet = duree / 480f;
            if (trajet < 1f)
            {
                var x = departX + (mainX - departX) * trajet;
                var y = departY + (mainY - departY) * trajet - MathF.Sin(MathF.PI * trajet) * BouillonRx;
                // The +1 keeps the fish from turning fully vertical when the hand is straight
                // above the start.
                var angle = MathF.Atan2(
                    mainY - departY - MathF.Cos(MathF.PI * trajet) * MathF.PI * BouillonRx,
                    MathF.Abs(mainX - departX) + 1f
                );
                // Mirrored when the hand is left of the start.
                DessinerPoisson(x, y, angle, mainX < departX, maintenant, 1f);
                if (maintenant - prise.Goutte > 70L)
                {
                    prise.Goutte = maintenant;
                    AjouterGoutte(ressource.MapId, x - carte.X, y - carte.Y + 2f, 0f, prise.Y0, maintenant);
                }
            }
            else if (duree < 840L)
            {
                // While held, the fish wiggles up to ±0.3 rad and bobs by a pixel.
                var angle = MathF.Sin(duree / 45f) * 0.3f;
                DessinerPoisson(mainX, mainY + MathF.Round(MathF.Sin(duree / 60f)), angle, false, maintenant, 1f);
            }
            else
            {
                etat.Prise = null;
            }
        }
    }

    /// <summary>
    /// Adds a one-pixel droplet at (x, y) with sideways speed vx, falling to the line sol.
    /// </summary>
    private static void AjouterGoutte(Guid mapId, float x, float y, float vx, float sol, long maintenant)
    {
        Eclats.Add(
            new Eclat
            {
                Genre = Genre.Goutte,
                MapId = mapId,
                X = x,
                Y = y,
                Vx = vx,
                Vy = 0.2f,
                Sol = sol,
                Couleur = CouleursGouttes[Hasard.Next(2)],
                Taille = 1,
                Ne = maintenant,
            }
        );
    }

    /// <summary>
    /// Rounds half up: 2.5 gives 3 and −2.5 gives −2.
    /// </summary>
    private static float Arrondi(float valeur) => MathF.Floor(valeur + 0.5f);

    private static float Lerp(float a, float b, float k) => a + (b - a) * k;

    /// <summary>
    /// Smoothstep with zero slope at both ends: k = 0.25 gives 0.0625 × 2.5 = 0.15625.
    /// </summary>
    private static float Lisse(float k)
    {
        k = Borne(k);
        return k * k * (3f - 2f * k);
    }

    /// <summary>
    /// Cubic ease-out, fast then slow: k = 0.5 gives 1 − 0.125 = 0.875.
    /// </summary>
    private static float Sortie(float k) => 1f - MathF.Pow(1f - Borne(k), 3f);

    /// <summary>
    /// Cubic ease-in: k = 0.5 gives 0.125.
    /// </summary>
    private static float Entree(float k) => MathF.Pow(Borne(k), 3f);

    /// <summary>
    /// Ease-out with overshoot: 0 at k = 0 and 1 at k = 1, going above 1 in between when force &gt;
    /// 0. With force = 1, k = 0.75 gives 0.0625 × 0.5 + 1 = 1.03125.
    /// </summary>
    private static float Depasse(float k, float force)
    {
        k = Borne(k) - 1f;
        return k * k * ((force + 1f) * k + force) + 1f;
    }

    /// <summary>
    /// Signed shortest turn from a to b, within −π..π: from 350° to 10° gives +20°, not −340°.
    /// </summary>
    private static float EcartAngle(float a, float b) => MathF.Atan2(MathF.Sin(b - a), MathF.Cos(b - a));

    /// <summary>
    /// Straight-line distance over x, y and height.
    /// </summary>
    private static float Distance3(float ax, float ay, float ah, float bx, float by, float bh)
    {
        var dx = bx - ax;
        var dy = by - ay;
        var dh = bh - ah;
        return MathF.Sqrt(dx * dx + dy * dy + dh * dh);
    }

    /// <summary>
    /// Hashes a grid cell to a value from 0 up to about 1, the same every time for the same (x, y).
    /// It relies on wrapping integer overflow. h ^ h &gt;&gt; 13 means h ^ (h &gt;&gt; 13), because
    /// shift binds tighter than xor.
    /// </summary>
    private static float Bruit(int x, int y)
    {
        var h = (uint)(x * 374761393 + y * 668265263);
        h = (h ^ h >> 13) * 1274126177u;
        return (h ^ h >> 16) / 4294967296f;
    }

    /// <summary>
    /// Draws a character sprite rotated by angle about its point (cx, cy), placed at screen (x, y)
    /// and optionally mirrored. For each screen pixel in a square wide enough for any rotation, it
    /// rotates the pixel center into sprite space and reads that cell, so the result has no gaps.
    /// With a null palette every visible pixel uses teinteUnique.
    /// </summary>
    private static void DessinerMatriceTournee(
        string[] lignes,
        float cx,
        float cy,
        Func<char, Color> palette,
        Color teinteUnique,
        float x,
        float y,
        float angle,
        bool miroir,
        float alpha
    )
    {
        var cos = MathF.Cos(angle);
        var sin = MathF.Sin(angle);
        var ox = Arrondi(x);
        var oy = Arrondi(y);
        var largeur = lignes[0].Length;
        var hauteur = lignes.Length;
        // Half the sprite diagonal plus one: an 8×6 sprite gives ceil(10/2) + 1 = 6, a 13×13 scan.
        var rayon = (int)MathF.Ceiling(MathF.Sqrt(largeur * largeur + hauteur * hauteur) / 2f) + 1;
        for (var dy = -rayon; dy <= rayon; dy++)
        {
            for (var dx = -rayon; dx <= rayon; dx++)
            {
                var px = dx + 0.5f;
                var py = dy + 0.5f;
                // Mirroring flips the screen-side x before the rotation is applied.
                if (miroir)
                {
                    px = -px;
                }

                var colonne = (int)MathF.Floor(cos * px + sin * py + cx);
                var ligne = (int)MathF.Floor(-sin * px + cos * py + cy);
                if (colonne < 0 || ligne < 0 || colonne >= largeur || ligne >= hauteur)
                {
                    continue;
                }

                var pixel = lignes[ligne][colonne];
                if (pixel == '.')
                {
                    continue;
                }

                var couleur = palette?.Invoke(pixel) ?? teinteUnique;
                Rect(ox + dx, oy + dy, 1f, 1f, Fondu(couleur, alpha));
            }
        }
    }

    /// <summary>
    /// Returns a CPU copy of one texture region, split into alpha bytes and full-alpha colors,
    /// cached by texture and integer rectangle. It returns null for no texture, an empty rectangle,
    /// a rotated atlas entry, or a read that throws. Null results are not cached, so they are tried
    /// again on the next call.
    /// </summary>
    private static Masque MasqueDe(IGameTexture texture, FloatRect source)
    {
        if (texture == null || source.Width <= 0f || source.Height <= 0f)
        {
            return null;
        }

        var cle = (
            Texture: texture,
            X: (int)source.X,
            Y: (int)source.Y,
            Largeur: (int)source.Width,
            Hauteur: (int)source.Height
        );
        if (Masques.TryGetValue(cle, out var masque))
        {
            return masque;
        }

        masque = null;
        try
        {
            var texture2D = texture.GetTexture<Microsoft.Xna.Framework.Graphics.Texture2D>();
            if (texture2D != null && texture.AtlasReference?.IsRotated != true)
            {
                var x = cle.X;
                var y = cle.Y;
                var atlas = texture.AtlasReference;
                // Inside an atlas the region is relative to the entry's bounds, so the entry
                // offset is added before reading.
                if (atlas != null)
                {
                    x += atlas.Bounds.X;
                    y += atlas.Bounds.Y;
                }

                var pixels = new Microsoft.Xna.Framework.Color[cle.Largeur * cle.Hauteur];
                texture2D.GetData(
                    0,
                    new Microsoft.Xna.Framework.Rectangle(x, y, cle.Largeur, cle.Hauteur),
                    pixels,
                    0,
                    pixels.Length
                );
                var alphas = new byte[pixels.Length];
                var couleurs = new Color[pixels.Length];
                for (var i = 0; i < pixels.Length; i++)
                {
                    alphas[i] = pixels[i].A;
                    couleurs[i] = new Color(255, pixels[i].R, pixels[i].G, pixels[i].B);
                }

                masque = new Masque
                {
                    Largeur = cle.Largeur,
                    Hauteur = cle.Hauteur,
                    Alphas = alphas,
                    Couleurs = couleurs,
                };
            }
        }
        catch
        {
            masque = null;
        }

        if (masque == null)
        {
            return null;
        }

        // The whole cache is cleared once it holds more than 64 entries, before the new one is
        // stored.
        if (Masques.Count > 64)
        {
            Masques.Clear();
        }

        Masques[cle] = masque;
        return masque;
    }

    /// <summary>
    /// Finds the world x of one side of a resource sprite's opaque body on the row at yMonde. It
    /// starts from a pixel with alpha ≥ 235 near the middle and walks in the sens direction while
    /// the next pixel is also that opaque. It returns null when there is no mask, the row lies
    /// outside the sprite, or no such pixel is within 8 px of the middle.
    /// </summary>
    private static float? BordOpaque(Resource ressource, float yMonde, int sens)
    {
        var destination = ressource.RenderDestination;
        var masque = MasqueDe(ressource.Texture, ressource.RenderSource);
        if (masque == null)
        {
            return null;
        }

        var ligne = (int)MathF.Floor(yMonde - destination.Y);
        if (ligne < 0 || ligne >= masque.Hauteur)
        {
            return null;
        }

        var milieu = masque.Largeur / 2;
        var depart = -1;
        // Searches outward from the middle, checking the right side before the left at each
        // distance.
        for (var ecart = 0; ecart <= 8 && depart < 0; ecart++)
        {
            if (masque.Alpha(milieu + ecart, ligne) >= 235)
            {
                depart = milieu + ecart;
            }
            else if (masque.Alpha(milieu - ecart, ligne) >= 235)
            {
                depart = milieu - ecart;
            }
        }

        if (depart < 0)
        {
            return null;
        }

        var bord = depart;
        while (masque.Alpha(bord + sens, ligne) >= 235)
        {
            bord += sens;
        }

        // A right edge adds 1 to give the far boundary of the last opaque pixel; a left edge gives
        // its near boundary.
        return destination.X + bord + (sens > 0 ? 1 : 0);
    }
}
