/*
 * Builds and draws the fire effects of breakable world objects: flames, halos, smoke, sparks, dust
 * and flashes. Each frame, Recenser clears five shared static lists and refills them from the
 * burning or burnt parts of recently seen maps. It hands each part to a helper chosen by its
 * object's kind, and each helper adds effects placed in world coordinates with start and end times
 * on the clock of T. Effects that come from hits live in their own lists and are merged in
 * afterwards. DessinerFlammes and DessinerEtincelles only read these lists, so they show whatever
 * the latest Recenser call built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Intersect.Client.Core;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Config;
using Intersect.Framework.Core.GameObjects.Casse;

namespace Intersect.Client.Maps;

/// <summary>
/// Les objets cassables du monde de jeu qui brûlent ou s'écroulent : flammes, halos, fumées, étincelles,
/// poussières et éclairs, recalculés à chaque image à partir de l'état de chaque partie.
/// </summary>
public static partial class Casse
{
    /// <summary>
    /// Recense les effets des cartes vues depuis moins de 250 ms : chaque partie en feu ou brûlée depuis
    /// moins d'une minute donne ses flammes, fumées et étincelles selon le genre de son objet ; les effets
    /// des coups encore vivants s'y ajoutent, et les flammes sont triées du haut vers le bas.
    /// </summary>
    private static void Recenser(double T, long maintenant)
    {
        // The lists are rebuilt from scratch on every call; without clearing, effects would pile
        // up frame after frame.
        FlammesVues.Clear();
        FumeesVues.Clear();
        EtincellesVues.Clear();
        PoussieresVues.Clear();
        FlashsVus.Clear();

        foreach (var (carteId, vue) in DernieresVues)
        {
            // Maps not seen within the last 250 units of maintenant, or no longer loaded, add
            // nothing.
            if (maintenant - vue > 250 || !MapInstance.TryGet(carteId, out var carte))
            {
                continue;
            }

            CasseCarte? reperee = CarteDe(carte);
            if (reperee == null)
            {
                continue;
            }

            foreach (var (objet, parties) in ObjetsTouches(carteId))
            {
                // Touched-object and part indexes come from separate state and may not match the
                // layout, so out-of-range entries are ignored.
                if (objet < 0 || objet >= reperee.Objets.Length)
                {
                    continue;
                }

                CasseObjet o = reperee.Objets[objet];
                foreach (var (partie, etat) in parties)
                {
                    if (etat.Etat is not (CasseEtat.EnFeu or CasseEtat.Brule) || partie < 0 || partie >= o.Parties.Length)
                    {
                        continue;
                    }

                    double depuis = Secondes(etat.Depuis);
                    // A burnt part keeps emitting for 60 seconds: burnt at depuis 100, it is
                    // skipped from T 160.01 on. A part that is still burning has no such limit.
                    if (etat.Etat == CasseEtat.Brule && T - depuis > 60)
                    {
                        continue;
                    }

                    if (Dehors(o, partie))
                    {
                        continue;
                    }

                    var (x, y) = o.Parties[partie];
                    // A cut part only smoulders as a stump, and only on layer 0. The continue
                    // keeps it out of the kind-specific effects below.
                    if (etat.Tranche)
                    {
                        if (etat.Couche == 0)
                        {
                            // When ForetGardee gives a foot for the part, the stump sits at that
                            // foot, raised by HautDeSouche less 14.
                            if (ForetGardee(carte, objet, o)?.PiedDe(x, y) is { } pied)
                            {
                                SoucheFumante(carte, pied.Item1, pied.Item2 - HautDeSouche + 14, depuis);
                            }
                            else
                            {
                                SoucheFumante(carte, x, y, depuis);
                            }
                        }

                        continue;
                    }

                    switch (o.Genre)
                    {
                        case CasseGenre.Arbre:
                        case CasseGenre.Fruitier:
                            // Only an explicit false picks ArbreSec; any other result uses
                            // ArbreRond.
                            if (EstRond(carte, reperee, objet) == false)
                            {
                                ArbreSec(carte, reperee, objet, x, y, etat, depuis, T);
                            }
                            else
                            {
                                ArbreRond(carte, x, y, etat, depuis, T);
                            }

                            break;

                        case CasseGenre.Buisson:
                            BuissonEnFeu(carte, x, y, etat, depuis, T);
                            break;

                        case CasseGenre.Poubelle:
                            PoubelleEnFeu(carte, reperee, objet, x, y, etat, depuis, T);
                            break;

                        case CasseGenre.Ruine:
                        case CasseGenre.Palissade:
                            // Ruins and palisades show nothing while burning; their collapse
                            // effects start once they are burnt.
                            if (etat.Etat == CasseEtat.Brule)
                            {
                                Ruine(carte, reperee, objet, o, depuis, T);
                            }

                            break;
                    }
                }
            }
        }

        // Hit flames and sparks are dropped once their end time has passed, and hit smoke 4
        // seconds after W1. Survivors are appended so they are sorted with the rest.
        FlammesDesCoups.RemoveAll(f => f.T1 < T);
        FumeesDesCoups.RemoveAll(f => f.W1 < T - 4);
        EtincellesDesCoups.RemoveAll(e => e.T1 < T);
        FlammesVues.AddRange(FlammesDesCoups);
        FumeesVues.AddRange(FumeesDesCoups);
        EtincellesVues.AddRange(EtincellesDesCoups);
        // Ascending Y means flames lower on screen come later in the list, so DessinerFlammes
        // draws them over higher ones.
        FlammesVues.Sort((p, q) => p.Y.CompareTo(q.Y));
    }

    /// <summary>Deux bouts de troncs calcinés au plus, espacés d'au moins 24 px, pris dans l'image des troncs.</summary>
    private static List<(int X, int Y)> BoutsDesTroncs()
    {
        // Greedy pick over the ember clusters: a point is kept only if it lies at least 24 px from
        // every point already kept. With clusters (10,10), (20,10), (40,10), the second is
        // rejected (10 px) and the third kept (30 px). Returns an empty list when BraisesDe gives
        // nothing.
        var pts = new List<(int X, int Y)>();
        var calcines = BraisesDe(ImageTroncsCalcines);
        if (calcines != null)
        {
            foreach (var (x, y, _) in calcines.Amas)
            {
                if (pts.Count < 2 && pts.All(b => MathF.Sqrt((b.X - x) * (b.X - x) + (b.Y - y) * (b.Y - y)) >= 24))
                {
                    pts.Add((x, y));
                }
            }
        }

        return pts;
    }

    /// <summary>
    /// Cubic ease-out on u clamped to [0, 1]: u 0.5 gives 1 − 0.125 = 0.875.
    /// </summary>
    private static double Adoucir(double u) => 1 - Math.Pow(1 - Math.Clamp(u, 0, 1), 3);

    #region Le cours d'un feu

    private static void SoucheFumante(MapInstance carte, float px, float py, double depuis)
    {
        // px and py are map-local; adding the map origin gives world coordinates, as in every
        // helper below.
        float x = carte.X + px;
        float y = carte.Y + py;
        // Le tas charbonné au pied d'un tronc : une fumée et quelques étincelles.
        int graine = GrainePied(px, py, 30);
        FumeesVues.Add(new Fumee(x, y - 14, graine, 0.3f, depuis, depuis + 5, depuis + 11));
        EtincellesVues.Add(new Etincelles(x, y - 12, graine + 1, 5, depuis, depuis + 1.8));
    }

    /// <summary>L'arbre au noyau rond : trois flammes dans la cime, puis, une fois le feu passé, des flammes
    /// qui couvent selon l'humeur (sur les bouts des troncs calcinés ou sur les taches de l'arbre), une fumée
    /// et des étincelles.</summary>
    private static void ArbreRond(MapInstance carte, float px, float py, EtatPartie etat, double depuis, double T)
    {
        // Hashes the part position with channel cx and scales it by 8 into an animation phase, so
        // each flame gets its own offset.
        int Phase(int cx) => (int)(HachePied(px, py, cx) * 8);

        float x = carte.X + px;
        float y = carte.Y + py;
        bool enFeu = etat.Etat == CasseEtat.EnFeu;
        // Fire window: while burning it opens at depuis and closes at the later of depuis +
        // DureeDuFeu and T + 0.6, so it keeps moving 0.6 s ahead of now. Once burnt, depuis is the
        // end, so the start is back-dated by DureeDuFeu. The same rule is used by the other
        // helpers.
        double f0 = enFeu ? depuis : depuis - DureeDuFeu;
        double f1 = enFeu ? Math.Max(depuis + DureeDuFeu, T + 0.6) : depuis;
        // The three crown flames start slightly staggered and outlast the fire window by 0.3 to
        // 0.5 s.
        FlammesVues.Add(new FlammeAuMonde(Flamme.XL, x, y - 54, Phase(40), f0 - 0.1, f1 + 0.5));
        FlammesVues.Add(new FlammeAuMonde(Flamme.M, x - 22, y - 40, Phase(41), f0 + 0.15, f1 + 0.3));
        FlammesVues.Add(new FlammeAuMonde(Flamme.M, x + 22, y - 42, Phase(42), f0 + 0.25, f1 + 0.3));

        Humeur humeur = HumeurDe(px, py);
        // About one position in eight uses the charred-trunk layout; the rest use the crown spots.
        bool calcine = Hache((int)px, (int)py, 8) % 8 == 0;
        (float X, float Y) fumee;
        (float X, float Y) etincelles;
        if (calcine)
        {
            List<(int X, int Y)> bouts = BoutsDesTroncs();
            // Trunk-end points are coordinates in the charred-trunk image, whose origin sits 48 px
            // left of and 46 px above the part's point.
            float gauche = x - 48;
            float haut = y - 46;
            // Without trunk ends, smoke falls back to 10 px above the part's point.
            fumee = bouts.Count > 0 ? (gauche + bouts[0].X, haut + bouts[0].Y - 8) : (x, y - 10);
            etincelles = (fumee.X, fumee.Y + 2);
            if (!enFeu)
            {
                for (int r = 0; r < bouts.Count; r++)
                {
                    // The test does not depend on r, so either every trunk end smoulders or none
                    // does. The flames last 3 s for the smoking mood and 8 s otherwise.
                    if (HachePied(px, py, 4) < 0.6 || humeur == Humeur.Feu)
                    {
                        FlammesVues.Add(new FlammeAuMonde(Flamme.M, gauche + bouts[r].X, haut + bouts[r].Y, Phase(20 + r), f1, f1 + (humeur == Humeur.Fume ? 3 : 8)));
                    }
                }
            }
        }
        else
        {
            var (noyau, tacheGauche, tacheDroite, tacheBasse) = TachesDeLArbre();
            float gauche = x - CimeRx;
            float haut = y - 92;
            fumee = (gauche + noyau.Item1, haut + noyau.Item2 - 30);
            etincelles = (gauche + noyau.Item1, haut + noyau.Item2 - 12);
            if (!enFeu)
            {
                // Core smoulder time: 7 s for Feu, 3.5 s for Braise on 60% of positions, otherwise
                // 0, which adds no flame.
                double couve = humeur == Humeur.Feu ? 7 : humeur == Humeur.Braise && HachePied(px, py, 17) < 0.6 ? 3.5 : 0;
                if (couve > 0)
                {
                    FlammesVues.Add(new FlammeAuMonde(humeur == Humeur.Feu ? Flamme.XL : Flamme.L, gauche + noyau.Item1, haut + noyau.Item2, Phase(20), f1, f1 + couve));
                }

                // Under Braise only the side spot picked here smoulders, for 5 s; under Feu both
                // side spots burn for 9 s. Missing spots are skipped.
                int choisie = HachePied(px, py, 16) < 0.5 ? 0 : 1;
                var taches = new[] { tacheGauche, tacheDroite };
                for (int k = 0; k < 2; k++)
                {
                    if (taches[k] is not { } tache)
                    {
                        continue;
                    }

                    int duree = humeur == Humeur.Feu ? 9 : humeur == Humeur.Braise && k == choisie ? 5 : 0;
                    if (duree > 0)
                    {
                        FlammesVues.Add(new FlammeAuMonde(Flamme.M, gauche + tache.Item1, haut + tache.Item2, Phase(21 + k), f1, f1 + duree));
                    }
                }

                if (tacheBasse is { } bas)
                {
                    // The low spot burns 5 s on half of Feu positions and 3 s on 30% of Braise
                    // positions.
                    int duree = humeur == Humeur.Feu && HachePied(px, py, 15) < 0.5 ? 5
                        : humeur == Humeur.Braise && HachePied(px, py, 15) < 0.3 ? 3 : 0;
                    if (duree > 0)
                    {
                        FlammesVues.Add(new FlammeAuMonde(Flamme.G, gauche + bas.Item1, haut + bas.Item2, Phase(23), f1, f1 + duree));
                    }
                }
            }
        }

        // About 22% of positions, hashed from the rounded point, get a small ground flame after
        // the fire. It starts 0.5 s after f1 and ends 2.5, 3 or 4 s after f1, depending on the
        // mood.
        if (!enFeu && Hash01((long)Math.Round(px) * 31 + (long)Math.Round(py - 4f) * 17 + 7919) < 0.22)
        {
            double finPied = humeur switch
            {
                Humeur.Braise => 3,
                Humeur.Feu => 4,
                _ => 2.5,
            };
            FlammesVues.Add(new FlammeAuMonde(Flamme.G, x, y - 7, Phase(24), f1 + 0.5, f1 + finPied));
        }

        // Smoke settings by mood: seconds after f1 for the two later smoke times, then the size.
        var (calme, eteinte, taille) = humeur switch
        {
            Humeur.Feu => (9d, 26d, 0.9f),
            Humeur.Braise => (5d, 18d, 0.6f),
            _ => (2d, 12d, 0.5f),
        };
        FumeesVues.Add(new Fumee(fumee.X, fumee.Y, GrainePied(px, py, 31), taille, f0, f1 + calme, f1 + eteinte));
        // Sparks stop at f1 while burning or for the smoking mood, and linger 7 s (Feu) or 3.5 s
        // (Braise) otherwise. There are 9 of them while burning or for Feu, and 4 otherwise.
        double finEtincelles = enFeu ? f1 : humeur == Humeur.Fume ? f1 : f1 + (humeur == Humeur.Feu ? 7 : 3.5);
        EtincellesVues.Add(new Etincelles(etincelles.X, etincelles.Y, GrainePied(px, py, 30), enFeu || humeur == Humeur.Feu ? 9 : 4, f0 + 0.6, finEtincelles));
    }

    /// <summary>L'arbre au noyau plat : une flamme au haut du contour, parfois une seconde plus bas le long
    /// du tronc, une fumée et des étincelles.</summary>
    private static void ArbreSec(MapInstance carte, CasseCarte reperee, int objet, float px, float py, EtatPartie etat, double depuis, double T)
    {
        // Flames start from the top of the object's contour, not from the part's point.
        float nord = Contour(reperee, objet).Nord;
        float x = carte.X + px;
        float haut = carte.Y + nord;
        bool enFeu = etat.Etat == CasseEtat.EnFeu;
        double f0 = enFeu ? depuis : depuis - DureeDuFeu;
        double f1 = enFeu ? Math.Max(depuis + DureeDuFeu, T + 0.6) : depuis;
        int ph = (int)(HachePied(px, py, 1) * 8);
        FlammesVues.Add(new FlammeAuMonde(Flamme.L, x, haut + 14, ph, f0 - 0.1, f1 + 1.5));
        // On 30% of positions a second flame appears after the fire, 45% of the way down from the
        // contour top toward the part's point.
        if (HachePied(px, py, 3) < 0.3)
        {
            float fy = haut + (carte.Y + py - haut) * 0.45f;
            FlammesVues.Add(new FlammeAuMonde(Flamme.M, x, fy, (int)(HachePied(px, py, 2) * 8), f1, f1 + 6));
        }

        FumeesVues.Add(new Fumee(x, haut + 4, GrainePied(px, py, 3), 0.6f, f0, f1 + 6, f1 + 20));
        EtincellesVues.Add(new Etincelles(x, haut + 8, GrainePied(px, py, 30), 4, f0 + 0.6, f1 + 2));
    }

    private static void BuissonEnFeu(MapInstance carte, float px, float py, EtatPartie etat, double depuis, double T)
    {
        float x = carte.X + px;
        float y = carte.Y + py;
        bool enFeu = etat.Etat == CasseEtat.EnFeu;
        double f0 = enFeu ? depuis : depuis - DureeDuFeu;
        double f1 = enFeu ? Math.Max(depuis + DureeDuFeu, T + 0.6) : depuis;
        int ph = (int)(HachePied(px, py, 40) * 8);
        FlammesVues.Add(new FlammeAuMonde(Flamme.M, x, y - 6, ph, f0 - 0.1, f1 + 0.4));
        // A burnt bush keeps one extra flame for 4 s after its fire window.
        if (!enFeu)
        {
            FlammesVues.Add(new FlammeAuMonde(Flamme.M, x, y - 4, (int)(HachePied(px, py, 5) * 8), f1, f1 + 4));
        }

        FumeesVues.Add(new Fumee(x, y - 10, GrainePied(px, py, 31), 0.45f, f0, f1 + 9, f1 + 26));
        EtincellesVues.Add(new Etincelles(x, y - 8, GrainePied(px, py, 30), 9, f0 + 0.6, f1 + 7));
    }

    /// <summary>La poubelle : des flammes réparties sur le couvercle, qui continuent de couver après le feu.</summary>
    private static void PoubelleEnFeu(MapInstance carte, CasseCarte reperee, int objet, float px, float py, EtatPartie etat, double depuis, double T)
    {
        bool enFeu = etat.Etat == CasseEtat.EnFeu;
        double f0 = enFeu ? depuis : depuis - DureeDuFeu;
        double f1 = enFeu ? Math.Max(depuis + DureeDuFeu, T + 0.6) : depuis;
        // Three lid points at 30%, 55% and 80% of its width. The phase offsets modulo 8 keep the
        // flames from animating in step.
        int ph = (int)(HachePied(px, py, 60) * 8);
        var (gx, gy) = SurLeCouvercle(carte, reperee, objet, 0.3f);
        var (mx, my) = SurLeCouvercle(carte, reperee, objet, 0.55f);
        var (dx, dy) = SurLeCouvercle(carte, reperee, objet, 0.8f);
        FlammesVues.Add(new FlammeAuMonde(Flamme.L, mx, my, ph, f0 - 0.05, f1 + 6));
        FlammesVues.Add(new FlammeAuMonde(Flamme.M, gx, gy, (ph + 3) % 8, f0 + 0.25, f1 + 0.4));
        FlammesVues.Add(new FlammeAuMonde(Flamme.M, dx, dy, (ph + 5) % 8, f0 + 0.45, f1 + 0.2));
        FlammesVues.Add(new FlammeAuMonde(Flamme.S, (gx + mx) / 2f, (gy + my) / 2f + 3, (ph + 6) % 8, f0 + 0.8, f1));
        // These three flames start after f1 and run to f1 + 14, + 22 and + 12, so the bin keeps
        // smouldering well after the fire.
        FlammesVues.Add(new FlammeAuMonde(Flamme.M, mx, my + 1, (ph + 1) % 8, f1 + 5.6, f1 + 14));
        FlammesVues.Add(new FlammeAuMonde(Flamme.S, dx, dy + 1, (ph + 2) % 8, f1 + 1.5, f1 + 22));
        FlammesVues.Add(new FlammeAuMonde(Flamme.S, gx, gy + 1, (ph + 7) % 8, f1 + 3, f1 + 12));
        FumeesVues.Add(new Fumee(mx, my - 22, GrainePied(px, py, 61), 0.6f, f0 + 0.2, f1 + 16, f1 + 34));
        EtincellesVues.Add(new Etincelles(mx, my - 6, GrainePied(px, py, 62), 10, f0 + 0.3, f1 + 10));
    }

    /// <summary>Un point sur le couvercle, à la fraction <paramref name="u"/> de sa largeur : d'après les hauts
    /// du rendu cuit s'il existe, sinon d'après le contour.</summary>
    private static (float X, float Y) SurLeCouvercle(MapInstance carte, CasseCarte reperee, int objet, float u)
    {
        CasseObjet o = reperee.Objets[objet];
        float x0 = carte.X + o.X * Case;
        float y0 = carte.Y + o.Y * Case;
        if (Rendus.TryGetValue((carte.Id, objet), out Rendu? rendu) && rendu.Hauts is { } hauts)
        {
            // Hauts holds one top per pixel column, and a negative value marks an empty column.
            // The chosen column is interpolated between the first and last non-empty ones, so it
            // can land on an empty interior column; Max(0, …) guards that case.
            int premier = Array.FindIndex(hauts, h => h >= 0);
            int dernier = Array.FindLastIndex(hauts, h => h >= 0);
            if (premier >= 0)
            {
                int colonne = (int)MathF.Round(premier + (dernier - premier) * u);
                int plusHaut = hauts.Where(h => h >= 0).Min();
                // Drop below the column top: 30% of the gap between the object's full height and
                // its highest top, clamped to 10..22. A height of 64 px with the highest top at 14
                // gives 50 × 0.3 = 15.
                float enDessous = Math.Clamp((o.Hauteur * Case - plusHaut) * 0.3f, 10f, 22f);
                return (x0 + colonne, y0 + Math.Max(0, hauts[colonne]) + enDessous);
            }
        }

        // Fallback with no cooked render: the same fraction across the contour, with the same
        // clamped drop measured from the contour's north edge.
        var (ouest, est, nord, sud) = Contour(reperee, objet);
        return (carte.X + ouest + (est - ouest) * u, carte.Y + nord + Math.Clamp((sud - nord) * 0.3f, 10f, 22f));
    }

    /// <summary>La lueur des fentes d'un objet en feu ou brûlé : elle monte en 1,5 s, s'éteint en 25 s,
    /// respire et vacille ; rien si aucune partie n'a pris.</summary>
    private static float? LueurDesFentes(Guid carte, int objet, double T)
    {
        EtatPartie? enCours = null;
        if (ObjetsTouches(carte).TryGetValue(objet, out var parties))
        {
            // The first burning or burnt part found decides the glow, in whatever order the part
            // collection enumerates.
            foreach (var (_, etat) in parties)
            {
                if (etat.Etat is CasseEtat.EnFeu or CasseEtat.Brule)
                {
                    enCours = etat;
                    break;
                }
            }
        }

        if (enCours == null)
        {
            return null;
        }

        double depuis = Secondes(enCours.Depuis);
        double souffle = 0.5 + 0.5 * Math.Sin(T * 2.3 + objet);
        double vacille = 0.85 + 0.15 * Math.Sin(T * 11.3 + objet * 1.7);
        // Burning ramps intensity 0→1 over 1.5 s, and burnt fades it 1→0 over 25 s. Breathing
        // scales it by 0.55..0.95 and flicker by 0.7..1.0. Burnt 5 s ago at peak breathing and
        // flicker: 0.8 × 0.95 = 0.76.
        double intensite = enCours.Etat == CasseEtat.EnFeu
            ? Math.Clamp((T - depuis) / 1.5, 0d, 1d)
            : Math.Clamp(1d - (T - depuis) / 25d, 0d, 1d);
        return (float)Math.Clamp(intensite * (0.55 + 0.4 * souffle) * vacille, 0d, 1d);
    }

    /// <summary>L'écroulement : poussière, éclair, quelques flammes et deux fumées sur le tas.</summary>
    private static void Ruine(MapInstance carte, CasseCarte reperee, int objet, CasseObjet o, double depuis, double T)
    {
        var (ouest, est, nord, sud) = Contour(reperee, objet);
        float gauche = carte.X + ouest;
        float droite = carte.X + est;
        float haut = carte.Y + nord;
        float bas = carte.Y + sud;
        float cx = (gauche + droite) / 2f;

        // Hash keyed by the pile's rounded centre and bottom, so each pile gets the same random
        // choices every frame.
        double Hh(int u) => Hash01((long)Math.Round(cx) * 7919 + (long)Math.Round(bas) * 131 + u * 104729L);

        PoussieresVues.Add(new Poussiere(gauche, droite, bas, haut, depuis, (int)Math.Round(Hh(5) * 99991)));
        FlashsVus.Add((cx, (haut + bas) / 2f, depuis, 70f));
        // Short objects (height ≤ 4) get their fire at 30% of the way up from the bottom, taller
        // ones at 45%.
        float part = o.Hauteur <= 4 ? 0.3f : 0.45f;
        float foyer = bas - (bas - haut) * part;
        // Scale from contour width: 144 px gives 1.5, which selects Flamme.L below (≥ 1.2);
        // results are clamped to 0.6..1.6.
        float ampleur = Math.Clamp((droite - gauche) / 96f, 0.6f, 1.6f);
        // Ruins always get two flames, palisades one on half of hashes and none otherwise.
        int flammes = o.Genre == CasseGenre.Ruine ? 2 : Hh(9) < 0.5 ? 1 : 0;
        for (int k = 0; k < flammes; k++)
        {
            float p = k == 0 ? 0.36f : 0.62f;
            Flamme taille = ampleur >= 1.2f ? Flamme.L : Flamme.M;
            FlammesVues.Add(new FlammeAuMonde(taille, gauche + p * (droite - gauche), foyer + 3, (k * 3 + 5) % 8, depuis + 0.2 + 0.15 * k, depuis + 12 + 3 * Hh(10 + k)));
        }

        // Two smokes at 25% and 70% across the width, sized by the scale but never below 0.7.
        for (int r = 0; r < 2; r++)
        {
            float s = r == 0 ? 0.25f : 0.7f;
            FumeesVues.Add(new Fumee(gauche + s * (droite - gauche), foyer + 6, (int)Math.Round(Hh(20 + r) * 99991), Math.Max(0.7f, ampleur * 1.1f), depuis, depuis + 16, depuis + 36));
        }
    }

    /// <summary>Le contour d'un objet dans sa carte, resserré sur sa silhouette (blocs de 8 px) s'il en a une ;
    /// gardé en cache.</summary>
    private static (float Ouest, float Est, float Nord, float Sud) Contour(CasseCarte reperee, int objet)
    {
        if (Contours.TryGetValue((reperee.Id, objet), out var connu))
        {
            return connu;
        }

        CasseObjet o = reperee.Objets[objet];
        float ouest = o.X * Case;
        float est = (o.X + o.Largeur) * Case;
        float nord = o.Y * Case;
        float sud = (o.Y + o.Hauteur) * Case;
        // Silhouette is a bitmask with one bit per 8×8 px block, row by row, lowest bit first in
        // each byte. Bits past the array count as empty. The contour shrinks to the bounding box
        // of the set blocks.
        if (o.Silhouette.Length != 0)
        {
            int colonnes = o.Largeur * Case / 8;
            int rangs = o.Hauteur * Case / 8;
            int minX = colonnes;
            int maxX = -1;
            int minY = rangs;
            int maxY = -1;
            for (int ry = 0; ry < rangs; ry++)
            {
                for (int rx = 0; rx < colonnes; rx++)
                {
                    int bit = ry * colonnes + rx;
                    if (bit >> 3 < o.Silhouette.Length && (o.Silhouette[bit >> 3] & (1 << (bit & 7))) != 0)
                    {
                        minX = Math.Min(minX, rx);
                        maxX = Math.Max(maxX, rx);
                        minY = Math.Min(minY, ry);
                        maxY = Math.Max(maxY, ry);
                    }
                }
            }

            // With no set block, the full tile rectangle is kept.
            if (maxX >= 0)
            {
                ouest = o.X * Case + minX * 8;
                est = o.X * Case + (maxX + 1) * 8;
                nord = o.Y * Case + minY * 8;
                sud = o.Y * Case + (maxY + 1) * 8;
            }
        }

        // The result is cached per layout and object, so later calls skip the scan.
        return Contours[(reperee.Id, objet)] = (ouest, est, nord, sud);
    }

    #endregion

    #region Rendu au monde

    /// <summary>
    /// Fades in over 0.15 s after t0 and out over the last 0.4 s before t1, capped at 1. T = t0 +
    /// 0.075 gives 0.5. The value turns negative outside the window, so callers check the window
    /// first.
    /// </summary>
    private static float Vie(double t0, double t1, double T) => (float)Math.Min(1d, Math.Min((T - t0) / 0.15, (t1 - T) / 0.4));

    private static void DessinerFlammes(double T)
    {
        if (FlammesVues.Count == 0)
        {
            return;
        }

        // Halos go first, in their own pass, so every flame is drawn over all halos. Only L and XL
        // flames get one.
        if (HaloChaud is { } halo)
        {
            foreach (FlammeAuMonde flamme in FlammesVues)
            {
                if (T < flamme.T0 || T >= flamme.T1 || flamme.Taille is not (Flamme.L or Flamme.XL))
                {
                    continue;
                }

                // The halo box is shifted up by 1.2 radius, so it centres 0.2 radius above the
                // flame point. Its alpha pulses between 0.14 and 0.26 before the fade is applied.
                float rayon = flamme.Taille == Flamme.XL ? 36f : 26f;
                float alpha = (0.2f + 0.06f * (float)Math.Sin(T * 9 + flamme.Phase * 1.7)) * Vie(flamme.T0, flamme.T1, T);
                Graphics.DrawGameTexture(
                    halo,
                    new FloatRect(0, 0, halo.Width, halo.Height),
                    new FloatRect(flamme.X - rayon, flamme.Y - rayon * 1.2f, rayon * 2, rayon * 2),
                    new Color((int)(255f * Math.Clamp(alpha, 0f, 1f)), 255, 255, 255),
                    null,
                    GameBlendModes.None,
                    null,
                    0f,
                    false);
            }
        }

        // Frame counter advancing every 70 ms of T, shared by all flames for this draw.
        long image = (long)Math.Floor(T * 1000 / 70);
        foreach (FlammeAuMonde flamme in FlammesVues)
        {
            if (FlammeVue(flamme, T, image) is not { } vue)
            {
                continue;
            }

            var (texture, cible, alpha) = vue;
            Graphics.DrawGameTexture(
                texture,
                new FloatRect(0, 0, cible.Width, cible.Height),
                cible,
                new Color((int)(255f * alpha), 255, 255, 255),
                null,
                GameBlendModes.Add,
                null,
                0f,
                false);
        }
    }

    private static void DessinerEtincelles(IGameTexture pixel, double T, bool dansLaLumiere = false)
    {
        foreach (Etincelles e in EtincellesVues)
        {
            if (T < e.T0 || T >= e.T1)
            {
                continue;
            }

            for (int k = 0; k < e.N; k++)
            {
                // Each spark index gets a fixed horizontal offset and delay from the seed; the
                // period ranges from 0.9 to 1.6 s.
                double decalage = Hash01(e.Graine * 131L + k * 7);
                double retard = Hash01(e.Graine * 17L + k * 131);
                double periode = 0.9 + 0.7 * decalage;
                // The double modulo keeps age inside [0, periode) even when the first remainder is
                // negative. Progress 0..1 drives the fade and the three colour stages: pale, then
                // orange, then deep red.
                double age = ((T + retard * periode) % periode + periode) % periode;
                double avance = age / periode;
                double scintille = Math.Sin(T * 23 + k * 3.1);
                double alpha = (1 - avance) * (0.55 + 0.45 * scintille * scintille);
                var (r, g, b) = avance < 0.35 ? (255, 233, 160) : avance < 0.7 ? (255, 179, 71) : (224, 86, 28);
                // Sparks drift right 6 px per second, wobbling more as they age, and rise 20 to 34
                // px per second. Positions are rounded to whole pixels.
                double x = Math.Round(e.X + (decalage - 0.5) * 8 + Math.Sin(age * 5 + k) * 2 * avance + age * 6);
                double y = Math.Round(e.Y - age * (20 + 14 * retard));
                var couleur = new Color((int)(255 * Math.Clamp(alpha, 0d, 1d)), r, g, b);
                var cible = new FloatRect((float)x, (float)y, 1, 1);
                // In the light pass, sparks are added as light textures rather than drawn
                // additively on the scene.
                if (dansLaLumiere)
                {
                    Graphics.AddLightTexture(pixel, new FloatRect(0, 0, 1, 1), cible, couleur);
                }
                else
                {
                    Graphics.DrawGameTexture(pixel, new FloatRect(0, 0, 1, 1), cible, couleur, null, GameBlendModes.Add, null, 0f, false);
                }
            }
        }
    }

    #endregion
}
