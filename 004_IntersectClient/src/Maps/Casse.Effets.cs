/*
 * Turns each hit the server reports on a breakable map object into local visual effects, then
 * draws all of those effects every frame. Effet is the entry point for a hit: depending on the
 * kind of hit and the object's genre it queues leaf sprays, chips, sparks, smoke, flames and
 * particles, updates a health bar through NoterBarre, and calls Tombe once when the object first
 * gives way. These effects live in shared static lists and the Barres dictionary, each stamped
 * with a start time in seconds. DessinerAir runs every frame and draws those collections in a
 * fixed order, each drawer also pruning entries that have run their course.
 */
#region

using Intersect.Client.Core;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Config;
using Intersect.Framework.Core;
using Intersect.Framework.Core.GameObjects.Casse;
using Intersect.Network.Packets.Server;

#endregion

namespace Intersect.Client.Maps;

// Les effets posés sur la carte : les gerbes qui volent au coup d'un objet qui encaisse,
// les barres au-dessus de ce qui se fait taper, le flash d'un coup de feu, la fumée, la
// braise.
public static partial class Casse
{
    // L'effet d'un coup, vu par la carte où le mur vit.
    private static void Effet(
        MapInstance carte, CasseCarte reperee, CasseCoupPacket paquet, CasseEtat avant, int pointsAvant
    )
    {
        // Coordinates from the packet are relative to the map; adding carte.X and carte.Y gives
        // the world position that every effect below is drawn at.
        CasseObjet o = reperee.Objets[paquet.Objet];
        long maintenant = Timing.Global.Milliseconds;
        double T = Secondes(maintenant);
        var x = carte.X + paquet.X;
        var y = carte.Y + paquet.Y;
        // The seed comes from the packet, and the drawers rebuild every grain's path from it with
        // Hash01, so a spray's shape depends on the hit and not on local randomness.
        int graine = paquet.Graine;

        // Hit kinds without a case here produce no effect.
        switch (paquet.Coup)
        {
            case CasseCoup.Balle or CasseCoup.Fleche:
                // A bullet hitting vegetation gets no health bar; arrows always do, and so do
                // bullets on anything else.
                if (paquet.Coup != CasseCoup.Balle || !EstVegetal(o.Genre))
                {
                    NoterBarre(carte, reperee, paquet, pointsAvant, T);
                }

                if (EstVegetal(o.Genre))
                {
                    // No leaves fly once the plant has given way to this hit.
                    if (paquet.Etat != CasseEtat.Encaisse)
                    {
                        (float x, float y) cible;
                        // The leaves start above the struck part, 10 pixels up for a hedge and
                        // CimeHaut for other plants; an out-of-range part index falls back to 30
                        // pixels above the hit point.
                        if (paquet.Partie >= 0 && paquet.Partie < o.Parties.Length)
                        {
                            var (dx, dy) = o.Parties[paquet.Partie];
                            cible = (carte.X + dx, carte.Y + dy - (o.Genre == CasseGenre.Haie ? 10f : Casse.CimeHaut));
                        }
                        else
                        {
                            cible = (x, y - 30f);
                        }

                        Gerbes.Add(new Gerbe(GenreDeGerbe.Feuilles, cible.x, cible.y, T, graine, 0, 0, 0));
                    }
                }
                else if (o.Genre == CasseGenre.Rocher)
                {
                    EtincellesDesCoups.Add(new Etincelles(x, y, graine, 7, T, T + 0.45));

                    FumeesDesCoups.Add(new Fumee(x, y - 3f, graine, 0.3f, T, T + 1.0, T + 4.0));

                    // The larger, longer smoke only appears on the hit that moves the rock into
                    // the Casse state, so later hits on a broken rock don't repeat it.
                    if (avant != CasseEtat.Casse && paquet.Etat == CasseEtat.Casse)
                    {
                        // Contour's first two values are the left and right edges; the smoke sits
                        // at their midpoint, level with the third value, which Tombe names the
                        // top.
                        var (cx, cy, cb, par) = Contour(reperee, paquet.Objet);

                        FumeesDesCoups.Add(
                            new Fumee(carte.X + (cx + cy) / 2f, carte.Y + cb, graine + 3, 0.7f, T, T + 2.5, T + 9.0)
                        );
                    }
                }
                else if (avant != CasseEtat.Encaisse)
                {
                    // La couleur de ce qui a encaissé le coup : la tuile sous le coup, sinon un gris brun.
                    var couleur = CouleurAu(carte, o, paquet.X, paquet.Y);
                    // Falls back to the grey-brown only when CouleurAu finds no opaque pixel under
                    // the hit.
                    var (er, eg, ei) = couleur ?? (R: (byte)150, G: (byte)140, B: (byte)125);

                    var (ilx, ihx, _, ibx) = Contour(reperee, paquet.Objet);

                    // Bullets always throw chips and dust; arrows do so only when the seed's hash
                    // is below 0.5, roughly half the time.
                    if (paquet.Coup == CasseCoup.Balle || Casse.Hash01(graine) < 0.5)
                    {
                        EclatsDesMurs.Add(
                            new EclatsDeMur(
                                x,
                                y,
                                carte.Y + ibx + 2,
                                er,
                                eg,
                                ei,
                                graine,
                                paquet.Coup == CasseCoup.Balle ? 18 : 8,
                                T,
                                ihx - ilx,
                                carte.Id,
                                paquet.Objet
                            )
                        );

                        Gerbes.Add(new Gerbe(GenreDeGerbe.Poudre, x, y, T, graine, 0, 0, 0));
                    }

                    if (paquet.Coup == CasseCoup.Balle)
                    {
                        FumeesDesCoups.Add(new Fumee(x, y - 4f, graine, 0.35f, T, T + 1.4, T + 7.0));
                        // Fire magic only catches a flame from a bullet on about 60% of seeds, and
                        // not on the hit that finishes it; a second hash picks size M or L.
                        if (o.Genre == CasseGenre.MagieFeu && Casse.Hash01(graine) < 0.6 && paquet.Etat != CasseEtat.Encaisse)
                        {
                            FlammesDesCoups.Add(new FlammeAuMonde(Casse.Hash01(graine + 1) < 0.5 ? Casse.Flamme.M : Casse.Flamme.L, x, y + 4f, graine % 8, T + 0.15, T + 9d));
                        }
                    }
                }

                // Runs only on the transition into Encaisse, so a further hit on an object already
                // down does not make it fall twice.
                if (avant != CasseEtat.Encaisse && paquet.Etat == CasseEtat.Encaisse)
                {
                    Tombe(carte, reperee, paquet.Objet, o, maintenant, T);

                    // && binds tighter than ||: this is fire or thunder magic, or a wall flagged
                    // Rocher.
                    if (o.Genre is CasseGenre.MagieFeu or CasseGenre.MagieTonnerre || o.Rocher && o.Genre == CasseGenre.Mur)
                    {
                        EnMorceaux(carte, reperee, paquet.Objet, paquet.X, maintenant);
                    }
                }

                break;

            // Both these hit kinds are handed to EffetDeChoc.
            case CasseCoup.TonerreFeu or CasseCoup.VerIFeu:
                EffetDeChoc(carte, reperee, paquet, avant, pointsAvant);
                break;

            // L'arbre abattu : pas de barre.
            case CasseCoup.ChuteArbre:
                // When EmporterArbre returns true it has taken over the fallen tree, and the leaf
                // and splinter bursts below are skipped.
                if (EmporterArbre(carte, reperee, paquet, o, maintenant))
                {
                    break;
                }

                float cxa, cya;
                if (paquet.Partie >= 0 && paquet.Partie < o.Parties.Length)
                {
                    var (ax2, ay2) = o.Parties[paquet.Partie];
                    cxa = carte.X + ax2;
                    cya = carte.Y + ay2;
                }
                else
                {
                    cxa = x;
                    cya = y;
                }

                // Same height rule as for a hit on a plant: 10 pixels for a hedge, CimeHaut
                // otherwise; the second spray sits 12 pixels right and at 70% of that height.
                float h = o.Genre == CasseGenre.Haie ? 10f : CimeHaut;
                Gerbes.Add(new Gerbe(GenreDeGerbe.Feuilles, cxa, cya - h, T, graine, 0, 0, 0));
                Gerbes.Add(new Gerbe(GenreDeGerbe.Feuilles, cxa + 12f, cya - h * 0.7f, T, graine + 1, 0, 0, 0));
                // The third spray is brown splinters with an explicit colour.
                Gerbes.Add(new Gerbe(GenreDeGerbe.Eclats, cxa, cya - 12f, T, graine + 2, 96, 62, 34));
                FumeesDesCoups.Add(new Fumee(cxa, cya - 20f, graine + 3, AtterrissageTemps, T, T + 0.8, T + 5.0));

                break;

            case CasseCoup.MagieMusique:
                // Music magic ignores the hit point and centres on the object's tile rectangle,
                // converted to pixels with Case.
                x = carte.X + (o.X + o.Largeur / 2f) * Case;
                y = carte.Y + (o.Y + o.Hauteur / 2f) * Case;
                // One particle per tile of area, clamped to 4..18: a 2×3 object gives 6, a 5×5
                // object gives 18; the shared list also stops growing at 900.
                var zM = Math.Clamp(o.Largeur * o.Hauteur, 4, 18);
                for (int i = 0; i < zM && Particules.Count < 900; i++)
                {
                    // Genre 4 is drawn by DessinerParticules as a rising puff, spawn times spread
                    // over up to 120 ms, each living 700 ms.
                    Particules.Add(
                        new Particule
                        {
                            Genre = 4,
                            X = x + Entre(-o.Largeur * 12, o.Largeur * 12),
                            Y = y + Entre(-o.Hauteur * 12, o.Hauteur * 12),
                            Vx = Entre(-12f, 12f),
                            Vy = Entre(-18f, -4f),
                            Taille = Entre(10f, 18f),
                            Ne = maintenant + Hasard.Next(120),
                            Vie = 700,
                            Couleur = new Color(255, 250, 250, 245),
                        }
                    );
                }
                // Clears any chips this object had left lying on the ground.
                EclatsDesMurs.RemoveAll(e => e.Carte == carte.Id && e.Objet == paquet.Objet);
                break;
        }
    }

    // Le mur qui tombe : ses morceaux pour la magie, sinon des éclats et de la fumée à sa base.
    private static void Tombe(
        MapInstance carte, CasseCarte reperee, int objet, CasseObjet o, long maintenant, double T
    )
    {
        var (gauche, droite, haut, bas) = Contour(reperee, objet);
        // Outline edges become a world-space origin plus width and height.
        var (x, largeur, y, hauteur) = (carte.X + gauche, droite - gauche, carte.Y + haut, bas - haut);

        // La palette du mur.
        Color[] palette = PaletteDe(o.Genre);

        if (o.Genre is CasseGenre.MagieFeu or CasseGenre.MagieTonnerre)
        {
            // RefaitesApresUnCoup particles per fall, unless the shared list already holds 900.
            for (int reprise = 0; reprise < RefaitesApresUnCoup && Particules.Count < 900; reprise++)
            {
                // Particles start anywhere across the width but only in the upper 60% of the
                // height, and land up to 10 pixels above the bottom edge.
                var (cx, cy) = (x + Entre(0f, largeur), y + Entre(0f, hauteur * 0.6f));
                Particules.Add(
                    new Particule
                    {
                        Genre = 0,
                        X = cx,
                        Y = cy,
                        Vx = Entre(-90f, 90f),
                        Vy = Entre(-140f, -20f),
                        Sol = y + hauteur - Entre(0f, 10f),
                        Taille = Entre(2f, 4.5f),
                        Ne = maintenant,
                        Vie = 3200,
                        Couleur = palette[Hasard.Next(palette.Length)],
                    }
                );
            }

            // A magic wall that falls also takes its ground chips with it.
            EclatsDesMurs.RemoveAll(e => e.Carte == carte.Id && e.Objet == objet);

            return;
        }
        else if (EstVegetal(o.Genre))
        {
            // Plants stop here: no chips or smoke at their base.
            return;
        }

        // La couleur prise sur le mur lui-même, sinon la première de la palette.
        var c = CouleurMoyenne(carte, o);
        // With no opaque pixel on the wall, the palette's first colour stands in.
        var (qr, qg, qb) = c ?? (palette[0].R, palette[0].G, palette[0].B);
        float bx = x + largeur / 2f;
        float by = carte.Y + bas - 8f;

        // The seed is the low 16 bits of the current milliseconds; the smoke adds 7 so its pattern
        // differs from the chips.
        Gerbes.Add(
            new Gerbe(GenreDeGerbe.Eclats, bx, by, T, (int)(maintenant & 0xFFFF), qr, qg, qb)
        );
        FumeesDesCoups.Add(new Fumee(bx, by - 2f, (int)(maintenant & 0xFFFF) + 7, 0.4f, T, T + 1.5, T + 6.0));
    }

    // Une barre de vie posée au-dessus de ce qui a reçu un coup.
    private static void NoterBarre(MapInstance carte, CasseCarte reperee, CasseCoupPacket paquet, int pointsAvant, double T)
    {
        CasseObjet o = reperee.Objets[paquet.Objet];
        // No bar without a positive maximum or a valid part index.
        if (paquet.PointsMax <= 0 || paquet.Partie < 0 || paquet.Partie >= o.Parties.Length)
        {
            return;
        }

        float x, haut, largeur;
        // Trees and firs anchor the bar at the struck part, 96 pixels above it and 92 wide;
        // anything else uses the centre, top and width of its outline.
        if (o.Genre is CasseGenre.Arbre or CasseGenre.Sapin)
        {
            var (dx, dy) = o.Parties[paquet.Partie];
            x = dx;
            haut = dy - 96;
            largeur = 92;
        }
        else
        {
            var (ix, ix2, hy, _) = Contour(reperee, paquet.Objet);
            x = (ix + ix2) / 2;
            haut = hy;
            largeur = ix2 - ix;
        }

        // One bar per map, object and part: repeated hits on the same part refresh the same bar
        // instead of stacking new ones.
        var cle = (carte.Id, paquet.Objet, paquet.Partie);
        if (!Barres.TryGetValue(cle, out var b))
        {
            Barres[cle] = b = new Barre();
        }

        b.T = T;
        // Both values are clamped into 0..PointsMax, so with PointsMax 100 a pointsAvant of 130 is
        // stored as 100 and negative points as 0.
        b.Avant = Math.Clamp(pointsAvant, 0, paquet.PointsMax);
        b.Points = Math.Clamp(paquet.Points, 0, paquet.PointsMax);
        b.Max = paquet.PointsMax;
        b.X = x;
        b.Haut = haut;
        b.Largeur = largeur;
    }

    // La couleur du mur sous ce point (la couche la plus haute d'abord) : nul si rien d'opaque.
    private static (byte R, byte G, byte B)? CouleurAu(MapInstance carte, CasseObjet o, float px, float py)
    {
        // Pixel position to tile cell; the remainder inside the cell is computed below.
        int cx = (int)(px / Case);
        int cy = (int)(py / Case);

        // Layers are walked from last to first, so a higher layer's opaque pixel wins over the
        // ones beneath it.
        foreach (string couche in Options.Instance.Map.Layers.All.AsEnumerable().Reverse())
        {
            // Only cells the object actually owns on that layer are considered.
            if (!o.Cases.Contains((couche, cx, cy)) || !carte.Layers.TryGetValue(couche, out var tuiles))
            {
                continue;
            }

            // Cells outside the layer's tile array are skipped rather than indexed.
            if (cx < 0 || cy < 0 || cx >= tuiles.GetLength(0) || cy >= tuiles.GetLength(1))
            {
                continue;
            }

            var tuile = tuiles[cx, cy];
            if (tuile.TilesetTexture is not IGameTexture texture ||
                !TuileDe(texture, tuile.X, tuile.Y, out var pixels) || pixels == null)
            {
                continue;
            }

            int fx = (int)px - cx * Case; // 0..Case-1
            int fy = (int)py - cy * Case;
            int x = Math.Clamp(fx, 0, Case - 1);
            int y = Math.Clamp(fy, 0, Case - 1);
            // The tile's pixels are read as RGBA bytes, row-major, Case pixels wide.
            var i = (y * Case + x) * 4;
            // Alpha above 200 counts as opaque; a more transparent pixel lets the search fall to
            // the next layer down.
            if (pixels[i + 3] > 200)
            {
                return ((byte)pixels[i], (byte)pixels[i + 1], (byte)pixels[i + 2]);
            }
        }

        return null;
    }

    // La couleur moyenne du mur : les pixels opaques pris sur la texture de chaque tuile.
    private static (byte R, byte G, byte B)? CouleurMoyenne(MapInstance carte, CasseObjet o)
    {
        // Sums are longs because they add every opaque pixel of every tile the object covers.
        long r = 0, v = 0, b = 0, ne = 0;
        foreach (var (couche, cx, cy) in o.Cases)
        {
            if (!carte.Layers.TryGetValue(couche, out var tuiles) || cx < 0 || cy < 0 ||
                cx >= tuiles.GetLength(0) || cy >= tuiles.GetLength(1))
            {
                continue;
            }

            if (tuiles[cx, cy].TilesetTexture is not IGameTexture texture ||
                !TuileDe(texture, tuiles[cx, cy].X, tuiles[cx, cy].Y, out var pixels) || pixels == null)
            {
                continue;
            }

            for (var i = 0; i < pixels.Length; i += 4)
            {
                if (pixels[i + 3] > 200)
                {
                    r += pixels[i];
                    v += pixels[i + 1];
                    b += pixels[i + 2];
                    ne++;
                }
            }
        }

        // No opaque pixel anywhere gives null, so the caller's fallback applies and the division
        // never sees zero.
        if (ne <= 0)
        {
            return null;
        }

        return ((byte)(r / ne), (byte)(v / ne), (byte)(b / ne));
    }

    /// <summary>
    /// Per-frame entry point; the bookkeeping calls at the top run even when no white pixel texture
    /// is available to draw with.
    /// </summary>
    public static void DessinerAir()
    {
        NouvelleImage();

        long maintenant = Timing.Global.Milliseconds;
        SortirLesDifferes(maintenant);

        PurgerRendus(maintenant);

        if (Graphics.Renderer?.WhitePixel is not { } pixel)
        {
            return;
        }

        var T = Secondes(maintenant);

        // Draw order is layer order: each later call paints over the earlier ones, so the bars at
        // the end sit on top of everything.
        DessinerCible(pixel, maintenant);
        Recenser(T, maintenant);

        DessinerFlammes(T);
        DessinerEtincelles(pixel, T, false);
        DessinerMorceaux(maintenant);
        DessinerArbres(maintenant);
        DessinerGerbes(pixel, T);
        DessinerEclatsDesMurs(pixel, T);
        DessinerParticules(pixel, maintenant);
        DessinerEclairsDesChocs(pixel, T);

        foreach (var flash in FlashsVus)
        {
            DessinerFlash(flash, T);
        }

        foreach (var poussiere in PoussieresVues)
        {
            DessinerPoussiere(poussiere, T);
        }

        foreach (var fumee in FumeesVues)
        {
            DessinerFumee(fumee, T);
        }

        DessinerBarres(pixel, T);
    }

    // Les gerbes au coup : chaque grain file de son départ, retombe, puis s'efface.
    private static void DessinerGerbes(IGameTexture pixel, double T)
    {
        // Sprays are dropped after 1.2 s, exactly when their alpha 1 - age/1.2 reaches zero.
        Gerbes.RemoveAll(g => T - g.T > 1.2);

        foreach (var gerbe in Gerbes)
        {
            double age = T - gerbe.T;
            // An entry whose start time is still in the future waits.
            if (age < 0)
            {
                continue;
            }

            switch (gerbe.Genre)
            {
                case GenreDeGerbe.Feuilles:
                    // Twelve leaves, each path recomputed every frame from the seed; the angle
                    // lies between -0.1π and -0.9π, so they fly upward, then fall under 60·age²
                    // with a small sideways sway.
                    for (int i = 0; i < 12; i++)
                    {
                        double hacheAngle = Casse.Hash01(gerbe.Graine + i * 131L);
                        double hacheForce = Casse.Hash01(gerbe.Graine * 3L + i * 17);
                        double angle = -Math.PI * (0.1 + 0.8 * hacheAngle);
                        double force = 30 + 45 * hacheForce;
                        double x = gerbe.X + (Math.Cos(angle) * force * age) + (Math.Sin(age * 7 + i) * 3);
                        double y = gerbe.Y + (Math.Sin(angle) * force * age) + (60 * age * age);

                        var (r, g, b) = (i % 3) switch
                        {
                            0 => (158, 211, 106),
                            1 => (60, 138, 46),
                            _ => (43, 94, 34),
                        };

                        // Odd-numbered leaves are 2 pixels wide, even ones 1.
                        Point(pixel, x, y, i % 2 != 0 ? 2 : 1, 1, Math.Max(0, 1 - age / 1.2), r, g, b);
                    }

                    break;

                case GenreDeGerbe.Poudre:
                    // La poussière : des nuages qui s'élèvent et s'étalent, puis s'effacent.
                    for (int k = 0; k < 4; k++)
                    {
                        double a = Casse.Hash01(gerbe.Graine + k * 131L);
                        // ecl ramps from 0 to 1 over the first 0.8 s and drives size, rise and
                        // spread; alpha 0.55·(1 - ecl) has faded out by then.
                        double ecl = Math.Min(1, age / 0.8);
                        float taille = (float)(40 * (0.25 + 0.3 * Adoucir(ecl)));
                        double xk = gerbe.X + ((a - 0.5) * 14) + ((k - 1.5) * 4 * ecl);
                        double yk = gerbe.Y + 2 - 10 * ecl * (0.5 + a);
                        var nuage = BouffeesPoussiere[k % 3];
                        // Missing puff textures are simply not drawn.
                        if (nuage != null)
                        {
                            Graphics.DrawGameTexture(
                                nuage,
                                new FloatRect(0, 0, 40, 40),
                                new FloatRect((float)xk - taille / 2, (float)yk - taille * 0.55f, taille, taille),
                                new Color((int)(255 * Math.Clamp(0.55 * (1 - ecl), 0, 1)), 255, 255, 255),
                                null,
                                GameBlendModes.None
                            );
                        }
                    }

                    break;

                case GenreDeGerbe.Eclats:
                    // Ten chips under stronger gravity (220); one that drops more than 10 pixels
                    // below its origin is no longer drawn.
                    for (int i = 0; i < 10; i++)
                    {
                        double hacheAngle = Casse.Hash01(gerbe.Graine + i * 131L);
                        double hacheForce = Casse.Hash01(gerbe.Graine * 3L + i * 17);
                        double angle = -Math.PI * (0.1 + 0.8 * hacheAngle);
                        double force = 40 + 50 * hacheForce;
                        double x = gerbe.X + (Math.Cos(angle) * force * age);
                        double y = gerbe.Y + (Math.Sin(angle) * force * age) + (220 * age * age);
                        if (y > gerbe.Y + 10)
                        {
                            continue;
                        }

                        // Each chip's brightness factor lies between 0.7 and 1.2 of the base
                        // colour, capped at 255.
                        var bleu = 0.7 + (0.5 * hacheForce);
                        Point(
                            pixel,
                            x,
                            y,
                            2,
                            2,
                            Math.Max(0, 1 - age / 1.2),
                            (int)Math.Min(255, gerbe.R * bleu),
                            (int)Math.Min(255, gerbe.G * bleu),
                            (int)Math.Min(255, gerbe.B * bleu)
                        );
                    }

                    break;
            }
        }
    }

    // Les morceaux d'un mur : le saut, la retombée, puis posés au sol avec leur ombre.
    private static void DessinerEclatsDesMurs(IGameTexture pixel, double T)
    {
        // Wall chips stay on the ground for 120 s.
        EclatsDesMurs.RemoveAll(e => T - e.T > 120);

        foreach (var eclat in EclatsDesMurs)
        {
            double age = T - eclat.T;
            if (age < 0)
            {
                continue;
            }

            for (int i = 0; i < eclat.N; i++)
            {
                double a = Casse.Hash01(eclat.Graine + i * 131L);
                double force = Casse.Hash01(eclat.Graine * 3L + i * 17);
                double colore = Casse.Hash01(eclat.Graine * 7L + i * 29);
                // Horizontal speed scales with the wall's width, at least 90 pixels per second
                // across the full range.
                double vx = (a - 0.5) * Math.Max(90, eclat.Largeur * 0.9);
                double vy = -30 - (70 * force);

                // The resting level is at least 4 pixels below the start, so the landing time
                // below always has a positive root.
                double sol = Math.Max(eclat.Y + 4, eclat.Sol + (colore * 12));
                // Positive root of Y + vy·t + 210·t² = sol: for vy = -30 and sol 4 pixels down, t
                // = (30 + √(900 + 3360)) / 420 ≈ 0.23 s.
                double tAt = (-vy + Math.Sqrt((vy * vy) + (4 * 210 * (sol - eclat.Y)))) / 420;
                // Time is frozen at landing, so a chip stays where it lands.
                double tFixe = Math.Min(age, tAt);
                double x = Math.Round(eclat.X + (vx * tFixe));
                double y = Math.Round(eclat.Y + (vy * tFixe) + (210 * tFixe * tFixe));
                double eclair = 0.62 + (0.55 * force);
                int taille = i % 3 == 2 ? 1 : 2;

                // Once landed, a dark shadow line is drawn just under the chip.
                if (age >= tAt)
                {
                    Point(pixel, x, y + taille, taille + 1, 1, 0.55, 20, 14, 10);
                }

                Point(pixel, x, y, taille, taille, 1, (int)Math.Min(255, eclat.R * eclair), (int)Math.Min(255, eclat.G * eclair), (int)Math.Min(255, eclat.B * eclair));
            }
        }
    }

    // Les grains : la montée, la chute, l'atterrissage ; les bouffées qui filent et s'évaporent.
    private static void DessinerParticules(IGameTexture pixel, long maintenant)
    {
        // Walks backwards so RemoveAt does not skip the next particle.
        for (int i = Particules.Count - 1; i >= 0; i--)
        {
            var p = Particules[i];
            var age = maintenant - p.Ne;
            if (age < 0)
            {
                continue;
            }

            if (age >= p.Vie)
            {
                Particules.RemoveAt(i);
                continue;
            }

            var f = (float)age / p.Vie;
            var tSec = age / 1000f;

            if (p.Genre == 0)
            {
                // Genre 0 particles drift sideways for 0.8 s at most and fall under gravity 260.
                var x = p.X + p.Vx * Math.Min(tSec, 0.8f);
                var y = p.Y + p.Vy * tSec + 260f * tSec * tSec;

                // After the first 0.1 s a particle that reaches its ground line is held there, at
                // 90% of its drift.
                if (y >= p.Sol && tSec > 0.1f)
                {
                    y = p.Sol;
                    x = p.X + (p.Vx * Math.Min(tSec, 0.8f) * 0.9f);
                }

                // Fully opaque for 75% of its life, then fading linearly: at f = 0.875 alpha is
                // 0.5.
                var alpha = f < 0.75f ? 1f : (1f - f) / 0.25f;
                Graphics.DrawGameTexture(
                    pixel,
                    new FloatRect(0, 0, 1, 1),
                    new FloatRect(MathF.Round(x), MathF.Round(y), p.Taille, p.Taille),
                    Teinte(p.Couleur, alpha),
                    null,
                    GameBlendModes.None
                );
            }
            else
            {
                var tex = BouffeesFroid[i % 3];
                if (tex != null)
                {
                    // Puffs grow to 1.9 times their size over their life, times 1.4, while sliding
                    // along their velocity with a slight sine wobble.
                    var taille = p.Taille * (1f + (f * 0.9f)) * 1.4f;
                    var x = p.X + (p.Vx * tSec) + (MathF.Sin((f * 4f) + (p.Ne % 11)) * 2f);
                    var y = p.Y + (p.Vy * tSec);
                    Graphics.DrawGameTexture(
                        tex,
                        new FloatRect(0, 0, 40, 40),
                        new FloatRect(x - (taille / 2), y - (taille / 2), taille, taille),
                        Teinte(new Color(255, 255, 255, 255), 0.85f * (1 - f)),
                        null,
                        GameBlendModes.None
                    );
                }
            }
        }
    }

    // La barre : un rectangle de fond sombre, la part de vie qui glisse vers sa nouvelle
    // valeur, et la part de vie juste au-dessus.
    private static void DessinerBarres(IGameTexture pixel, double T)
    {
        // Expired keys are collected and removed after the loop, since a dictionary can't be
        // changed while it is enumerated.
        List<(Guid Carte, int Objet, int Partie)> expirées = null;
        foreach (var ((carteId, objet, partie), b) in Barres)
        {
            double age = T - b.T;
            // A bar goes after 4 s, 0.6 s after reaching zero points, or as soon as its map is no
            // longer found.
            if (age > 4 || ((b.Points <= 0 && age > 0.6) || !MapInstance.TryGet(carteId, out var carte)))
            {
                (expirées ??= []).Add((carteId, objet, partie));
                continue;
            }

            // Full strength until 3 s, then fading to nothing at 4 s.
            var fondu = age < 3 ? 1d : (4 - age);
            // Half the object's width, clamped to 24..56: a 92-pixel tree gives 46.
            var largeur = Math.Clamp(b.Largeur * 0.5f, 24f, 56f);

            var x = MathF.Round(carte.X + b.X - (largeur / 2f));
            var y = MathF.Round(carte.Y + b.Haut - 9f);
            // The displayed value eases from the old points to the new over 0.45 s.
            double affiche = age < 0.45
                ? b.Avant + ((b.Points - b.Avant) * Adoucir(age / 0.45))
                : b.Points;
            var sain = (double)b.Points / b.Max;

            Point(pixel, x - 1, y - 1, largeur + 2, 5, 0.85 * fondu, 6, 8, 14);
            // The pale strip shows the easing value and the coloured strip on top the current
            // points, so the pale part visible beyond it is the damage just taken, shrinking away.
            Point(pixel, x, y, MathF.Round((float)(largeur * affiche / b.Max)), 3, fondu, 244, 241, 232);
            // Above 60% green, above 30% yellow, otherwise red: 25 of 100 is red.
            var (r2, g2, b2) = sain > 0.6 ? (98, 210, 111) : sain > 0.3 ? (245, 197, 66) : (240, 80, 60);
            Point(pixel, x, y, MathF.Round((float)(largeur * sain)), 3, fondu, r2, g2, b2);
        }

        if (expirées != null)
        {
            foreach (var clé in expirées)
            {
                Barres.Remove(clé);
            }
        }
    }

    // Un rectangle simple, tuile blanche teintée.
    private static void Point(
        IGameTexture pixel, double x, double y, float largeur, float hauteur, double alpha, int r, int g, int b
    )
    {
        // Invisible or empty rectangles are skipped before any draw call.
        if (alpha <= 0 || largeur <= 0 || hauteur <= 0)
        {
            return;
        }

        Graphics.DrawGameTexture(
            pixel,
            new FloatRect(0, 0, 1, 1),
            new FloatRect((float)Math.Round(x), (float)Math.Round(y), largeur, hauteur),
            new Color((int)(255 * Math.Clamp(alpha, 0, 1)), r, g, b),
            null,
            GameBlendModes.None
        );
    }

    // Une couleur dont l'opacité est multipliée par alpha.
    private static Color Teinte(Color couleur, float alpha)
    {
        // Only alpha changes: with A at 200 and alpha 0.5 the result has A 100, clamped to 0..255.
        return new Color(
            (int)Math.Clamp(255f * alpha * couleur.A / 255f, 0, 255),
            (int)couleur.R,
            (int)couleur.G,
            (int)couleur.B
        );
    }

    #region HumeurFeu

    // Une valeur fixe par position : la même d'une image à l'autre, sans aléa ni horloge.
    private static double HachePied(float x, float y, int n)
    {
        // Rounded coordinates keep the value stable when the position jitters by a fraction of a
        // pixel; n lets one position give several independent values.
        return Hash01((long)Math.Round(x) * 7919 + (long)Math.Round(y) * 131 + (n * 104729L));
    }

    private static int GrainePied(float x, float y, int n)
    {
        // Scales the hash to an integer seed in 0..99991.
        return (int)Math.Round(HachePied(x, y, n) * 99991);
    }

    private static Humeur HumeurDe(float x, float y)
    {
        // The value for n = 12 picks the mood: below 0.4 Feu, below 0.7 Braise, otherwise Fume.
        double h = HachePied(x, y, 12);
        return h < 0.4 ? Humeur.Feu : h < 0.7 ? Humeur.Braise : Humeur.Fume;
    }
    #endregion

    #region Temps

    /// <summary>
    /// Every effect timeline in this class runs in seconds from this conversion.
    /// </summary>
    private static double Secondes(long ms)
    {
        return ms / 1000d;
    }

    // La durée du feu, une seconde au moins.
    private static double DureeDuFeu => Math.Max(1000, Reglages.FeuDureeMs) / 1000d;
    #endregion
}
