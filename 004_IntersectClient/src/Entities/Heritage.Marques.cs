using Intersect.Client.Framework;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;
using Intersect.Client.Maps;
using Intersect.Config;
using Intersect.Enums;
using Intersect.Framework.Core;
using Intersect.Framework.Core.Entities;
using Intersect.Framework.Core.GameObjects.Maps;
using Intersect.Network.Packets.Server;
using Microsoft.Xna.Framework.Graphics;

namespace Intersect.Client.Entities;

/// <summary>
/// Tout ce qu'un coup laisse derrière lui quand le sol et les murs tombent (HERITAGE §16) : ce que la force
/// ouvre dans un mur, la silhouette d'un corps abattu, tout ce qui traîne déjà du combat lui-même.
///
/// Le serveur l'annonce : l'endroit, un moment de départ, de quoi la dessiner à n'importe quel moment. Ce
/// qu'on en fait à tout moment ensuite se calcule ici, tout seul, pour tout le monde.
/// </summary>
internal static partial class Heritage
{
    internal static partial class Marques
    {
        /// <summary>Ce qu'un coup vient laisser dans le sol ou le mur qu'il touche (§16.1, §16.2).</summary>
        internal static bool LaisseUneMarque(MatiereDArret matiere)
        {
            return matiere is MatiereDArret.Dalle or MatiereDArret.Cloison;
        }

        internal static bool Recevoir(CasseSillonPacket paquet)
        {
            return Recevoir(paquet, Timing.Global.Milliseconds);
        }

        internal static bool Recevoir(CasseSillonPacket paquet, long maintenant)
        {
            if (paquet == null || paquet.Genre != CasseTrace.Marque)
            {
                return false;
            }

            // The packet is still reported as handled when marks are turned off, so it is not
            // treated as a ghost elsewhere.
            if (Options.Instance.Combat.Heritage.DecorVu.Marques)
            {
                lock (Verrou)
                {
                    Garder(paquet.MapId, paquet, maintenant, neuve: true);
                }
            }

            return true;
        }

        /// <summary>
        /// Une carte arrive avec ses sillons: ce qu'on gardait pour elle et qu'elle n'annonce plus s'en va,
        /// ses marques sont gardées.
        ///
        /// Rend les sillons qu'il faut encore dessiner : le monde entier, moins ce qu'on a gardé soi-même
        /// (§16.6).
        /// </summary>
        internal static CasseSillonPacket[] RecevoirLaCarte(System.Guid carte, CasseSillonPacket[] sillons)
        {
            return RecevoirLaCarte(carte, sillons, Timing.Global.Milliseconds);
        }

        internal static CasseSillonPacket[] RecevoirLaCarte(System.Guid carte, CasseSillonPacket[] sillons, long maintenant)
        {
            var marques = 0;
            foreach (var sillon in sillons)
            {
                if (sillon != null && sillon.Genre == CasseTrace.Marque)
                {
                    marques++;
                }
            }

            lock (Verrou)
            {
                // Rien d'annoncé et rien de gardé pour cette carte: rien à faire.
                if (marques == 0 && !Toutes.Exists(marque => marque.Carte == carte))
                {
                    return sillons;
                }

                var decor = Options.Instance.Combat.Heritage.DecorVu.Marques;

                // The loop walks backwards because Retirer shifts the later items down.
                for (var rang = Toutes.Count - 1; rang >= 0; rang--)
                {
                    var marque = Toutes[rang];
                    if (marque.Carte != carte)
                    {
                        continue;
                    }

                    // When the feature is off, every mark for this map is dropped. Otherwise only
                    // marks the map no longer announces are dropped.
                    if (!decor || !System.Array.Exists(sillons, sillon => EstLaMeme(marque, carte, sillon)))
                    {
                        Retirer(rang);
                    }
                }

                // Désactivée en direct: on n'en garde plus rien.
                if (decor)
                {
                    foreach (var sillon in sillons)
                    {
                        if (sillon != null && sillon.Genre == CasseTrace.Marque)
                        {
                            Garder(carte, sillon, maintenant, neuve: false);
                        }
                    }
                }
            }

            // Les fantômes n'appartiennent pas à ce module: ils remontent au rendu sans passer par ici.
            if (marques == 0)
            {
                return sillons;
            }

            // Non-marks and null entries are passed through for rendering. Marks never are,
            // whether they were kept or not.
            return System.Array.FindAll(sillons, sillon => sillon == null || sillon.Genre != CasseTrace.Marque);
        }

        private static void Garder(System.Guid carte, CasseSillonPacket paquet, long maintenant, bool neuve)
        {
            // Libre à un futur outil de n'envoyer que le sol : ce qui n'est pas une marque n'a rien à faire ici.
            var matiere = (MatiereDArret)paquet.Courbe;
            // A mark is rejected if it is already expired on arrival, has no life, or has a
            // non-finite coordinate. Such a value would break the distance and drawing math later
            // on.
            if (!LaisseUneMarque(matiere) ||
                paquet.VieMs <= 0 ||
                paquet.AgeMs >= paquet.VieMs ||
                !float.IsFinite(paquet.X0) ||
                !float.IsFinite(paquet.Y0) ||
                !float.IsFinite(paquet.X1) ||
                !float.IsFinite(paquet.Y1))
            {
                return;
            }

            // The start is set back by the age the server reports, so marks announced late still
            // end on time. For example, maintenant 100000, AgeMs 3000 and VieMs 30000 give debut
            // 97000 and fin 127000.
            var debut = maintenant - paquet.AgeMs;
            var fin = debut + paquet.VieMs;

            // Le même coup revient.
            for (var rang = 0; rang < Toutes.Count; rang++)
            {
                var deja = Toutes[rang];
                if (!EstLaMeme(deja, carte, paquet))
                {
                    continue;
                }

                // Une marque finie que le même coup annonce de nouveau laisse la place à une neuve.
                if (neuve && deja.Finie)
                {
                    Retirer(rang);
                    break;
                }

                // A repeat announcement can only extend the end of a mark, never shorten it. Debut
                // and the drawn image are kept.
                deja.Fin = System.Math.Max(deja.Fin, fin);
                return;
            }

            // Deux coups dans un mur au même endroit ne font qu'un seul trou (§16.5).
            if (matiere == MatiereDArret.Cloison)
            {
                // Only wall marks merge by nearness. Floor marks are matched only by EstLaMeme.
                var voisine = Voisine(carte, paquet.X1, paquet.Y1, maintenant);
                if (voisine != null)
                {
                    voisine.Fin = System.Math.Max(voisine.Fin, fin);
                    return;
                }
            }

            // Toutes only grows by Add at the end, so index 0 is the oldest kept mark. Eviction
            // drops the oldest until there is room for one more.
            while (Toutes.Count >= GardeesMax)
            {
                Retirer(0);
            }

            var (sensX, sensY) = Sens(paquet.X0, paquet.Y0, paquet.X1, paquet.Y1);

            Toutes.Add(new Marque
            {
                Carte = carte,
                X0 = paquet.X0,
                Y0 = paquet.Y0,
                X1 = paquet.X1,
                Y1 = paquet.Y1,
                Matiere = matiere,
                Debut = debut,
                Fin = fin,
                SensX = sensX,
                SensY = sensY,
                AgeeALArrivee = paquet.AgeMs > AttenteDuCorpsMs,
            });
        }

        /// <summary>Une marque de mur encore en vie près de ces pieds-là: la retenir aurait fait deux trous pour un (§16.5).</summary>
        internal static Marque Voisine(System.Guid carte, float piedsX, float piedsY, long maintenant)
        {
            var presPx = Options.Instance.Combat.Heritage.Decor.EmpreintePx;

            foreach (var marque in Toutes)
            {
                if (marque.Carte != carte ||
                    marque.Matiere != MatiereDArret.Cloison ||
                    maintenant >= marque.Fin)
                {
                    continue;
                }

                var dx = marque.X1 - piedsX;
                var dy = marque.Y1 - piedsY;
                // Squared distances are compared so no square root is taken. The test is strict,
                // so a mark exactly EmpreintePx away is not a neighbour.
                if (dx * dx + dy * dy < presPx * presPx)
                {
                    return marque;
                }
            }

            return null;
        }

        private static bool EstLaMeme(Marque marque, System.Guid carte, CasseSillonPacket paquet)
        {
            // Two marks count as the same when they share the map and matter and each of the four
            // coordinates differs by less than half a pixel.
            return paquet != null &&
                   paquet.Genre == CasseTrace.Marque &&
                   marque.Carte == carte &&
                   (int)marque.Matiere == paquet.Courbe &&
                   System.MathF.Abs(marque.X0 - paquet.X0) < 0.5f &&
                   System.MathF.Abs(marque.Y0 - paquet.Y0) < 0.5f &&
                   System.MathF.Abs(marque.X1 - paquet.X1) < 0.5f &&
                   System.MathF.Abs(marque.Y1 - paquet.Y1) < 0.5f;
        }

        private static void Retirer(int rang)
        {
            LibererLImage(Toutes[rang]);
            Toutes.RemoveAt(rang);
        }

        /// <summary>Jette les images d'une marque qui part (§16.5).</summary>
        private static void LibererLImage(Marque marque)
        {
            marque.Peinte?.Dispose();
            marque.Peinte = null;
            marque.Creuse?.Dispose();
            marque.Creuse = null;
            marque.PeintePour = null;
            marque.Silhouette = null;

            // Fendues is cleared only when it still points to this mark. Another mark on the same
            // resource may have taken the entry since.
            if (marque.Ressource != System.Guid.Empty &&
                Fendues.TryGetValue(marque.Ressource, out var inscrite) &&
                inscrite == marque)
            {
                Fendues.Remove(marque.Ressource);
            }
        }

        /// <summary>Le sens du coup, du buste du corps vers le point touché (§16.1).</summary>
        internal static (float X, float Y) Sens(float contactX, float contactY, float piedsX, float piedsY)
        {
            // For example, TileHeight 32 gives a bust 10 px above the feet.
            var hauteurBuste = Options.Instance.Map.TileHeight / 2f - 6f;
            var visX = contactX - piedsX;
            var visY = contactY - (piedsY - hauteurBuste);
            var taille = System.MathF.Sqrt(visX * visX + visY * visY);

            // Below half a pixel the direction is (0, 0). VersLaParoi then gives (0, 0), and the
            // fan falls back to pointing upward.
            return taille < 0.5f ? (0f, 0f) : (visX / taille, visY / taille);
        }

        /// <summary>L'opacité d'une marque maintenant: elle s'efface sur ses vingt dernières secondes au plus (§16.9, §16.10).</summary>
        internal static float Opacite(Marque marque, long maintenant)
        {
            if (maintenant < marque.Debut || maintenant >= marque.Fin)
            {
                return 0f;
            }

            // The fade lasts 20 s, or the whole life if that is shorter. For example, a 60000 ms
            // life at 10000 ms before its end gives 10000 / 20000 = 0.5, while an 8000 ms life
            // fades across all 8 s. durMs is never 0 here, because Fin > maintenant >= Debut.
            var durMs = System.Math.Min(20000L, marque.Fin - marque.Debut);
            return System.Math.Clamp((float)(marque.Fin - maintenant) / durMs, 0f, 1f);
        }

        /// <summary>
        /// Tient les marques à jour: retire celles qui ont fini, prépare l'image des autres.
        ///
        /// Rend combien restent à dessiner (§16.11, §16.12) : au plus une image refaite par appel, parce
        /// que la ressource se relit sur le moment.
        /// </summary>
        internal static int Suivre(long maintenant)
        {
            lock (Verrou)
            {
                // Fendues is rebuilt on every pass from the fissure marks that still follow a live
                // resource, so nothing stale survives a pass.
                Fendues.Clear();

                if (Toutes.Count == 0)
                {
                    return 0;
                }

                if (!Options.Instance.Combat.Heritage.DecorVu.Marques)
                {
                    foreach (var marque in Toutes)
                    {
                        LibererLImage(marque);
                    }

                    Toutes.Clear();
                    return 0;
                }

                var aPeindre = 0;
                var faites = 0;

                // rang advances only when nothing was removed, because Retirer shifts the next
                // mark into this slot.
                for (var rang = 0; rang < Toutes.Count;)
                {
                    var marque = Toutes[rang];

                    if (maintenant >= marque.Fin)
                    {
                        Retirer(rang);
                        continue;
                    }

                    rang++;

                    // Marks not yet started, finished, or on a map not loaded stay in the list
                    // until their Fin, but are not counted.
                    if (maintenant < marque.Debut || marque.Finie ||
                        !MapInstance.TryGet(marque.Carte, out var carte) || carte == null)
                    {
                        continue;
                    }

                    if (marque.Matiere == MatiereDArret.Cloison)
                    {
                        SuivreLeCreux(marque, carte, maintenant, ref faites);
                    }
                    else
                    {
                        SuivreLaFente(marque, carte, maintenant, ref faites);
                    }

                    if (!marque.Finie)
                    {
                        aPeindre++;
                    }
                }

                return aPeindre;
            }
        }

        /// <summary>Le creux sous un corps, et les lézardes qui en partent sur la paroi (§16.3, §16.7, §16.12).</summary>
        private static void SuivreLeCreux(Marque marque, MapInstance carte, long maintenant, ref int faites)
        {
            if (!marque.Tranchee)
            {
                marque.Tranchee = Trancher(marque, carte.X, carte.Y, maintenant, SilhouetteDuJeu);
                if (!marque.Tranchee)
                {
                    return;
                }
            }

            // Déjà peinte, vide, ou une image déjà faite cette fois-ci.
            if (marque.Peinte != null || marque.Vide || faites > 0)
            {
                return;
            }

            // Une couche peinte au-dessus de la case la cache: rien à y creuser.
            if (Couverte(marque, carte))
            {
                marque.Cachee = true;
                marque.Vide = true;
                marque.Silhouette = null;
                return;
            }

            faites++;

            // Le regard du corps montre la vraie brèche (§16.8).
            var (versX, versY) = VersLaParoi(marque);

            var image = ImageDesLezardes(Graine(marque, SelDesLezardes), versX, versY,
                // Sans silhouette, on dessine le creux sous le trou; avec, c'est elle qui en sort (§16.3).
                ovale: marque.Silhouette == null);

            if (!PoserDansLaRoche(marque, carte, image))
            {
                // Rien à perforer: rien n'est peint.
                marque.Cachee = true;
                marque.Vide = true;
                marque.Silhouette = null;
                return;
            }

            marque.Peinte = Fabriquer(LezardesCotePx, LezardesCotePx, image);
            // If Fabriquer returns null, the mark is marked empty and not rebuilt.
            marque.Vide = marque.Peinte == null;
        }

        /// <summary>Le sens dans lequel regarde un corps formé, pour creuser devant lui et non sous lui (§16.8).</summary>
        internal static (int X, int Y) VersLaParoi(Marque marque)
        {
            // Sign of a float is -1, 0 or 1, so the result is a unit step along one axis or (0,
            // 0).
            return marque.DeProfil
                ? (System.MathF.Sign(marque.SensX), 0)
                : (0, System.MathF.Sign(marque.SensY));
        }

        /// <summary>Vrai si la case qui arrête le coup est peinte sur une couche au-dessus du joueur.</summary>
        internal static bool Couverte(Marque marque, MapInstance carte)
        {
            var (tx, ty) = CaseQuiArrete(marque);
            var autre = CarteDeLaCase(carte, ref tx, ref ty);

            return autre != null && PeinteAuDessus(autre.Layers, tx, ty);
        }

        /// <summary>Une tuile posée à cette case sur une couche du milieu ou du haut.</summary>
        internal static bool PeinteAuDessus(System.Collections.Generic.IReadOnlyDictionary<string, Tile[,]> couches, int tx, int ty)
        {
            if (couches == null || tx < 0 || ty < 0)
            {
                return false;
            }

            var ciel = Options.Instance.Map.Layers;
            foreach (var couche in new[] { ciel.MiddleLayers, ciel.UpperLayers })
            {
                foreach (var nom in couche)
                {
                    if (couches.TryGetValue(nom, out var tuiles) &&
                        tuiles != null &&
                        tx < tuiles.GetLength(0) &&
                        ty < tuiles.GetLength(1) &&
                        tuiles[tx, ty].TilesetId != System.Guid.Empty)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>La figure d'un corps: sa silhouette, la forme du joueur pour qui le voit (§16.3, §16.9).</summary>
        private static IGameTexture SilhouetteDuJeu(IGameTexture texture, FloatRect source)
        {
            return KiCharge.MaskOf(texture, source, 0);
        }

        /// <summary>
        /// Cherche le corps tombé à l'endroit de la marque pour garder sa silhouette (§16.5). On l'attend
        /// un moment; passé deux fois ce moment, ou si la marque arrive déjà vieille, on y renonce.
        /// </summary>
        /// <returns>vrai dès que la marque est définitive: silhouette prise, attente passée, ou renoncé.</returns>
        internal static bool Trancher(
            Marque marque,
            float carteX,
            float carteY,
            long maintenant,
            System.Func<IGameTexture, FloatRect, IGameTexture> silhouetteDe)
        {
            var age = maintenant - marque.Debut;
            // Once the age reaches twice the wait, the mark is final even without a silhouette. A
            // mark that arrived old is final at once.
            if (marque.AgeeALArrivee || age >= AttenteDuCorpsMs * 2L)
            {
                return true;
            }

            var formes = age >= AttenteDuCorpsMs;

            var corps = CorpsArrete(carteX + marque.X1, carteY + marque.Y1);
            if (corps != null &&
                (corps.Dashing == null || formes) &&
                Fantomes.DerniereImage(corps.Id, out var image, out var source, out _) &&
                image != null &&
                source.Width >= 1f &&
                source.Height >= 1f)
            {
                var figure = silhouetteDe(image, source);
                if (figure != null)
                {
                    marque.Silhouette = figure;
                    marque.SilhouetteLargeur = source.Width;
                    marque.SilhouetteHauteur = source.Height;
                    return true;
                }
            }

            // Pas de corps à regarder: on se fie au serveur une fois l'attente passée.
            return formes;
        }

        /// <summary>Le corps dont les pieds sont les plus proches, à moins de <see cref="CorpsPresPx"/> (§16.5).</summary>
        internal static Entity CorpsArrete(float piedsX, float piedsY)
        {
            Entity proche = null;
            var reste = CorpsPresPx;

            foreach (var entite in Globals.Entities.Values)
            {
                if (entite == null ||
                    entite.IsDisposed ||
                    entite.IsHidden ||
                    entite.Type is not (EntityType.GlobalEntity or EntityType.Player))
                {
                    continue;
                }

                if (!Decor.Pieds(entite, out var x, out var y))
                {
                    continue;
                }

                var distance = System.MathF.Sqrt(
                    (x - piedsX) * (x - piedsX) + (y - piedsY) * (y - piedsY));

                if (distance < reste)
                {
                    reste = distance;
                    proche = entite;
                }
            }

            return proche;
        }

        /// <summary>Où poser la marque (§16.8): sur les pieds, décalée sur le côté quand le corps est de profil.</summary>
        internal static (float X, float Y) Pose(
            Marque marque,
            float carteX,
            float carteY)
        {
            // Rounding comes before EnfonceX and EnfonceY are added, so those offsets move the
            // mark by exact amounts.
            var x = System.MathF.Round(carteX + marque.X1 + (marque.DeProfil ? System.MathF.Sign(marque.SensX) * ProfilPx : 0f))
                  + marque.EnfonceX;
            var y = System.MathF.Round(carteY + marque.Y1) + marque.EnfonceY;

            return (x, y);
        }

        /// <summary>Le creux sous les pieds: <see cref="Agrandi"/> ce qu'on y montre (§16.7), posé pile dessus.</summary>
        internal static FloatRect Creux(float piedsX, float piedsY, float largeur, float hauteur)
        {
            var larg = System.MathF.Round(largeur * Agrandi);
            var haut = System.MathF.Round(hauteur * Agrandi);

            // The rectangle is centred horizontally on the feet, and its bottom edge sits on
            // piedsY.
            return new FloatRect(System.MathF.Round(piedsX - larg / 2f), piedsY - haut, larg, haut);
        }

        /// <summary>
        /// Plus gros que le trou du corps (§16.3) et que le creux où il s'allonge (§16.7), pour qu'il en
        /// dépasse de partout une fois posé dessus.
        /// </summary>
        internal static FloatRect ZoneDesLezardes(float piedsX, float piedsY)
        {
            return new FloatRect(
                piedsX - 41f,
                piedsY - CentreAuDessusDesPiedsPx - 41f,
                LezardesCotePx,
                LezardesCotePx);
        }

        /// <summary>De cinq à six lézardes (§16.2).</summary>
        internal static int Branches(uint graine)
        {
            // An odd seed gives 6 branches and an even one gives 5.
            return 5 + (int)(graine % 2);
        }

        /// <summary>Les lézardes tout autour de l'endroit, ou en éventail vers le haut (§16.3).</summary>
        internal static byte[] ImageDesLezardes(uint graine, bool autour, bool ovale)
        {
            return ImageDesLezardes(graine, autour ? null : -System.Math.PI / 2, ovale);
        }

        /// <summary>
        /// En éventail dans le sens où regarde le corps (§16.8); sans sens, l'éventail part vers le haut.
        /// </summary>
        internal static byte[] ImageDesLezardes(uint graine, int versX, int versY, bool ovale)
        {
            return ImageDesLezardes(
                graine,
                versX != 0 || versY != 0 ? System.Math.Atan2(versY, versX) : -System.Math.PI / 2,
                ovale);
        }

        private static byte[] ImageDesLezardes(uint graine, double? milieu, bool ovale)
        {
            var image = new byte[LezardesCotePx * LezardesCotePx * 4];
            var cx = LezardesCotePx / 2.0;
            var cy = LezardesCotePx / 2.0;

            if (ovale)
            {
                // Un creux ovale, bordé de clair puis d'ombre décalés vers le bas à droite.
                PeindreUnOvale(image, LezardesCotePx, cx + 2, cy + 2, Clair);
                PeindreUnOvale(image, LezardesCotePx, cx + 1, cy + 1, Ombre);
                PeindreUnOvale(image, LezardesCotePx, cx, cy, Fond);
            }

            var alea = new Alea(graine);
            var branches = Branches(graine);
            var traits = new System.Collections.Generic.List<(double X, double Y)[]>();
            // The half-opening is capped by DemiPlanRad so the fan never reaches past the half
            // plane that DansLeDemiPlan folds back.
            var ecarteRad = System.Math.Min(EventailDemiRad, DemiPlanRad);

            for (var n = 0; n < branches; n++)
            {
                // With a gaze, branches spread evenly from regard-ecarteRad to regard+ecarteRad,
                // so the first and last sit on the edges. Without one, they share the full circle:
                // 5 branches sit 72° apart. Branches is always 5 or 6, so branches - 1 is never
                // zero.
                var angle = milieu is { } regard
                    ? regard - ecarteRad + (double)n / (branches - 1) * 2 * ecarteRad
                    : n / (double)branches * System.Math.PI * 2;
                var departX = cx + System.Math.Cos(angle) * LezardeDepartPx;
                // The start point is squashed vertically by LezardeDepartHaut, so the starts lie
                // on an ellipse around the centre.
                var departY = cy + System.Math.Sin(angle) * LezardeDepartPx * LezardeDepartHaut;
                (departX, departY) = DansLeDemiPlan(departX, departY, cx, cy, milieu);

                var points = new System.Collections.Generic.List<(double X, double Y)> { (departX, departY) };

                var longueur = 26.0 * (0.5 + alea.Suivant() * 0.5);
                var nombre = 4 + (int)(alea.Suivant() * 2);

                for (var i = 0; i < nombre; i++)
                {
                    // Successive segments alternate left and right of the branch angle (odd i one
                    // way, even i the other), which gives the zigzag. The small first term adds
                    // jitter around that.
                    var courbe = angle + (alea.Suivant() - 0.5) * 0.3 + ((i % 2 == 1 ? 1 : -1) * (0.3 + alea.Suivant() * 0.5));
                    var avancee = longueur / nombre * (0.7 + alea.Suivant() * 0.6);

                    departX += System.Math.Cos(courbe) * avancee;
                    departY += System.Math.Sin(courbe) * avancee;
                    (departX, departY) = DansLeDemiPlan(departX, departY, cx, cy, milieu);

                    points.Add((departX, departY));

                    // Only the second segment may sprout one side twig, with a 55% chance. The
                    // twig is stored as its own two-point stroke.
                    if (i == 1 && alea.Suivant() < 0.55)
                    {
                        var cote = angle + ((alea.Suivant() < 0.5 ? 1 : -1) * (0.8 + alea.Suivant() * 0.4));
                        traits.Add(
                        [
                            (departX, departY),
                            DansLeDemiPlan(
                                departX + System.Math.Cos(cote) * longueur * 0.3,
                                departY + System.Math.Sin(cote) * longueur * 0.3,
                                cx,
                                cy,
                                milieu),
                        ]);
                    }
                }

                // The branch is added after its twig, but every stroke is drawn in the two passes
                // below, so the order in the list does not change the result.
                traits.Add([.. points]);
            }

            foreach (var trait in traits)
            {
                // First pass: a light stroke shifted right by 2 and down by 1. The dark core drawn
                // next goes over it, so the light only shows as a lip on that side.
                Trait(image, LezardesCotePx, LezardesCotePx, trait, Clair, 1, 1, 2, 1, null);
            }

            foreach (var trait in traits)
            {
                Trait(image, LezardesCotePx, LezardesCotePx, trait, Fond, 2, 2, 0, 0, null);
            }

            return image;
        }

        /// <summary>Ramène un point du côté du regard, s'il y en a un (§16.8): un éventail fuit, il ne traverse pas.</summary>
        internal static (double X, double Y) DansLeDemiPlan(double x, double y, double cx, double cy, double? milieu)
        {
            if (milieu is not { } regard)
            {
                return (x, y);
            }

            var (vx, vy) = (System.Math.Cos(regard), System.Math.Sin(regard));
            var projete = (x - cx) * vx + (y - cy) * vy;

            // A point behind the gaze is mirrored across the line through the centre perpendicular
            // to the gaze, so it keeps its distance but moves to the front side. Points on that
            // line (projete 0) stay put.
            return projete >= 0 ? (x, y) : (x - 2 * projete * vx, y - 2 * projete * vy);
        }

        /// <summary>Un ovale plein, de 9 sur 13 pixels de demi-axes, posé dans l'image déjà écrite (§16.3, §16.7).</summary>
        private static void PeindreUnOvale(byte[] image, int cote, double cx, double cy, int rvb)
        {
            const double demiGrand = 9.0;
            const double demiHaut = 13.0;

            // The bounds are floored and ceiled so every pixel whose centre falls inside the 9 by
            // 13 ellipse is tested. Remplir drops any pixel outside the image.
            for (var y = (int)System.Math.Floor(cy - demiHaut); y <= (int)System.Math.Ceiling(cy + demiHaut); y++)
            {
                for (var x = (int)System.Math.Floor(cx - demiGrand); x <= (int)System.Math.Ceiling(cx + demiGrand); x++)
                {
                    var dx = (x + 0.5 - cx) / demiGrand;
                    var dy = (y + 0.5 - cy) / demiHaut;

                    if (dx * dx + dy * dy <= 1)
                    {
                        Remplir(image, cote, cote, x, y, 1, 1, rvb, null);
                    }
                }
            }
        }

        /// <summary>La fente levée sur la ressource, tant que le serveur la trouve devant soi (§16.3, §16.12).</summary>
        private static void SuivreLaFente(Marque marque, MapInstance carte, long maintenant, ref int faites)
        {
            if (marque.Ressource == System.Guid.Empty)
            {
                // The resource search runs at most once every 500 ms until it finds one.
                if (maintenant < marque.ProchaineRecherche)
                {
                    return;
                }

                marque.ProchaineRecherche = maintenant + 500;

                var sur = LaRessource(carte.X + marque.X0, carte.Y + marque.Y0, marque.SensX, marque.SensY);
                if (sur == null)
                {
                    return;
                }

                marque.Ressource = sur.Id;
            }

            if (!Globals.Entities.TryGetValue(marque.Ressource, out var entite) ||
                entite is not Resource ressource ||
                ressource.IsDisposed)
            {
                return;
            }

            // A dead resource finishes the mark and frees its image, but the mark stays in the
            // list until Fin.
            if (ressource.IsDead)
            {
                marque.Finie = true;
                LibererLImage(marque);
                return;
            }

            // La ressource est fendue: on le retient pour son dessin (§16.3).
            Fendues[ressource.Id] = marque;

            var texture = ressource.Texture;
            var source = ressource.RenderSource;
            if (texture == null || source.Width < 1 || source.Height < 1)
            {
                return;
            }

            // Déjà peinte pour cette image: rien à refaire.
            if (marque.PeintePour == texture && MemeImage(marque.PeinteSource, source))
            {
                return;
            }

            // The old image is freed even when this call's budget is already used, so a stale
            // crack is never drawn over a new sprite.
            marque.Peinte?.Dispose();
            marque.Peinte = null;
            marque.PeintePour = null;

            if (faites > 0)
            {
                return;
            }

            faites++;

            var largeur = (int)source.Width;
            var hauteur = (int)source.Height;

            // Recording the texture and area here stops further attempts for this same image.
            if (largeur > ImageMaxPx || hauteur > ImageMaxPx)
            {
                // Trop grosse pour la relire: on n'y peint pas de fente (§16.3, §16.12).
                marque.PeintePour = texture;
                marque.PeinteSource = source;
                return;
            }

            // Sans les opacités, on réessaie un certain nombre de fois avant de s'en passer (§16.3, §16.12).
            var opacites = LireLOpacite(texture, source, largeur, hauteur);
            // An unreadable texture is retried up to LectureEssais calls. After that, the crack is
            // drawn without opacities, across the full height at the middle.
            if (opacites == null && ++marque.Essais < LectureEssais)
            {
                return;
            }

            marque.Essais = 0;
            marque.PeintePour = texture;
            marque.PeinteSource = source;

            var image = ImageDeLaFente(Graine(marque, SelDeLaFente), largeur, hauteur, opacites);
            if (image != null)
            {
                marque.Peinte = Fabriquer(largeur, hauteur, image);
            }
        }

        /// <summary>La même plage d'image deux fois: le même rocher, et pas un autre mis là depuis.</summary>
        private static bool MemeImage(FloatRect a, FloatRect b)
        {
            return a.X == b.X && a.Y == b.Y && a.Width == b.Width && a.Height == b.Height;
        }

        /// <summary>
        /// La ressource vivante la plus proche du point visé, un peu au-delà du contact dans le sens du coup,
        /// à moins de <see cref="RocherPresPx"/> de sa case (§16.12).
        /// </summary>
        internal static Resource LaRessource(float contactX, float contactY, float sensX, float sensY)
        {
            var map = Options.Instance.Map;
            var visesX = contactX + sensX * 6f;
            var visesY = contactY + sensY * 6f;

            Resource meilleure = null;
            var ecart = RocherPresPx;

            foreach (var entite in Globals.Entities.Values)
            {
                if (entite is not Resource ressource ||
                    ressource.IsDead ||
                    entite.IsDisposed ||
                    !MapInstance.TryGet(ressource.MapId, out var ou) ||
                    ou == null)
                {
                    continue;
                }

                var left = ou.X + ressource.X * map.TileWidth;
                var top = ou.Y + ressource.Y * map.TileHeight;

                // The distance is measured to the tile rectangle, and it is 0 when the aimed point
                // is inside. The closest resource wins, and ties keep the first one found.
                var dx = System.MathF.Max(System.MathF.Max(left - visesX, 0f), visesX - (left + map.TileWidth));
                var dy = System.MathF.Max(System.MathF.Max(top - visesY, 0f), visesY - (top + map.TileHeight));
                var d = System.MathF.Sqrt(dx * dx + dy * dy);

                if (d < ecart)
                {
                    ecart = d;
                    meilleure = ressource;
                }
            }

            return meilleure;
        }

        /// <summary>Les opacités du rocher dessiné, ligne par ligne de haut en bas. Null si on ne peut pas les lire.</summary>
        private static byte[] LireLOpacite(IGameTexture texture, FloatRect source, int largeur, int hauteur)
        {
            try
            {
                var image = texture.GetTexture<Texture2D>();
                // Rotated atlas regions are not read, because the pixel rows would not match the
                // source area.
                if (image == null || texture.AtlasReference is { IsRotated: true })
                {
                    return null;
                }

                var dex = (int)source.X;
                var dey = (int)source.Y;

                // Dans un atlas, la plage se décale de la place de l'image.
                if (texture.AtlasReference is { } atlas)
                {
                    dex += atlas.Bounds.X;
                    dey += atlas.Bounds.Y;
                }

                var pixels = new Microsoft.Xna.Framework.Color[largeur * hauteur];
                // GetData reads back from the GPU. It can fail or be slow, which is why there is a
                // try block and only one build per call.
                image.GetData(0, new Microsoft.Xna.Framework.Rectangle(dex, dey, largeur, hauteur), pixels, 0, pixels.Length);

                var opacites = new byte[pixels.Length];
                for (var i = 0; i < pixels.Length; i++)
                {
                    opacites[i] = pixels[i].A;
                }

                return opacites;
            }
            catch
            {
                // Illisible pour l'instant: l'appelant réessaie.
                return null;
            }
        }

        /// <summary>Où le rocher se tient (§16.12): sa colonne du milieu et, sur elle, ses lignes du haut et du bas, passé le seuil de 235/255. False s'il est vide.</summary>
        internal static bool Etendue(byte[] alphas, int largeur, int hauteur, out int centre, out int haut, out int bas)
        {
            var gauche = largeur;
            var droite = -1;
            var dessus = -1;
            var dessous = -1;

            for (var y = 0; y < hauteur; y++)
            {
                for (var x = 0; x < largeur; x++)
                {
                    if (alphas[y * largeur + x] < 235)
                    {
                        continue;
                    }

                    gauche = System.Math.Min(gauche, x);
                    droite = System.Math.Max(droite, x);
                    dessus = dessus < 0 ? y : dessus;
                    dessous = y;
                }
            }

            centre = haut = bas = 0;
            if (droite < 0)
            {
                return false;
            }

            // This rounds the middle of the solid span toward the right. For example, gauche 10
            // and droite 21 give (10 + 21 + 1) / 2 = 16.
            centre = (gauche + droite + 1) / 2;

            // Le bord de la colonne du milieu, pas celui du rocher: une pointe en haut ferait descendre la fente sur son trait (§16.12).
            haut = -1;
            // The scan runs only over rows that hold a solid pixel somewhere, so haut and bas stay
            // inside dessus..dessous. It looks at the five columns centre-2..centre+2, clamped to
            // the image.
            for (var y = dessus; y <= dessous; y++)
            {
                for (var x = System.Math.Max(0, centre - 2); x <= System.Math.Min(largeur - 1, centre + 2); x++)
                {
                    if (alphas[y * largeur + x] < 235)
                    {
                        continue;
                    }

                    haut = haut < 0 ? y : haut;
                    bas = y;
                    break;
                }
            }

            // If the middle columns never reach 235, this falls back to the top and bottom of the
            // whole rock, so the result is never -1.
            if (haut < 0)
            {
                haut = dessus;
                bas = dessous;
            }

            return true;
        }

        /// <summary>
        /// Une ligne en zigzag du haut en bas du rocher, sur sa colonne du milieu (§16.12). Elle s'écrit
        /// comme les lézardes du sol (§16.3): une lèvre claire, son ombre et un noyau presque noir, et
        /// seulement sur les pixels pleins du rocher quand on a pu les lire. Null si le rocher est trop bas.
        /// </summary>
        internal static byte[] ImageDeLaFente(uint graine, int largeur, int hauteur, byte[] alphas)
        {
            if (largeur <= 0 || hauteur <= 0)
            {
                return null;
            }

            // Sans lecture, toute la hauteur au milieu de l'image.
            var centre = largeur / 2;
            var haut = 0;
            var bas = hauteur - 1;

            if (alphas != null && alphas.Length < largeur * hauteur)
            {
                alphas = null;
            }

            // `&&` binds tighter than `||`, so the height test applies even when no opacities were
            // read. A rock whose solid span is under 8 rows (for example haut 20, bas 26, which
            // gives 7) gets no crack. A rock whose opacities show no solid pixel at all also
            // returns null.
            if (alphas != null && !Etendue(alphas, largeur, hauteur, out centre, out haut, out bas) || bas - haut + 1 < 8)
            {
                return null;
            }

            var alea = new Alea(graine);
            var points = new System.Collections.Generic.List<(double X, double Y)>();

            var x = (double)(centre - 1);
            var y = (double)haut;
            var sens = 1;

            while (y < bas)
            {
                points.Add((x, y));
                y += 4 + alea.Suivant() * 4;
                sens = -sens;
                // The +0.4 pushes the line slightly right at each step. The clamp keeps it between
                // centre-6 and centre+8.
                x = System.Math.Clamp(x + sens * (2 + alea.Suivant() * 3) + 0.4, centre - 6, centre + 8);
            }

            // The last point sits one row below bas so the stroke reaches the bottom solid row.
            points.Add((x, bas + 1d));

            var image = new byte[largeur * hauteur * 4];
            // Order matters: the lip goes first, shifted right, then the wide shadow, then a
            // narrow core. Each pass overwrites the one before.
            Trait(image, largeur, hauteur, points, FenteLevre, 2, 1, 2, 0, alphas);
            Trait(image, largeur, hauteur, points, FenteSombre, 3, 1, 0, 0, alphas);
            Trait(image, largeur, hauteur, points, FenteNoyau, 1, 1, 1, 0, alphas);

            // Un petit éclat sombre près du départ.
            var debut = points.Count > 2 ? points[2] : points[1];
            for (var i = 0; i < 6; i++)
            {
                Remplir(image, largeur, hauteur, Arrondi(debut.X - 2 - i), Arrondi(debut.Y + i * 0.7), 2, 1, FenteSombre, alphas);
            }

            return image;
        }

        /// <summary>Une graine tirée de la place de la marque: la même marque donne la même figure d'un relevé à l'autre.</summary>
        private static uint Graine(Marque marque, int sel)
        {
            // Coordinates are truncated, so positions within the same pixel give the same figure.
            // For example, X1 40.7 and Y1 12.3 give sel + 520 + 12. Different spots can collide,
            // for instance one pixel right versus 13 pixels down.
            return (uint)(sel + (int)marque.X1 * 13 + (int)marque.Y1);
        }

        private static int Arrondi(double valeur)
        {
            return (int)System.Math.Floor(valeur + 0.5);
        }

        /// <summary>Un trait épais qui suit les points, décalé de <paramref name="dx"/>, <paramref name="dy"/>.</summary>
        private static void Trait(
            byte[] image,
            int largeur,
            int hauteur,
            System.Collections.Generic.IReadOnlyList<(double X, double Y)> points,
            int rvb,
            int epaisX,
            int epaisY,
            int dx,
            int dy,
            byte[] alphas)
        {
            for (var i = 1; i < points.Count; i++)
            {
                var (departX, departY) = points[i - 1];
                var (finX, finY) = points[i];

                // Assez de pas pour que deux points voisins ne se quittent pas.
                var pas = System.Math.Max(1, (int)System.Math.Ceiling(System.Math.Max(System.Math.Abs(finX - departX), System.Math.Abs(finY - departY))));

                for (var n = 0; n <= pas; n++)
                {
                    var t = (double)n / pas;
                    Remplir(image, largeur, hauteur, Arrondi(departX + (finX - departX) * t) + dx, Arrondi(departY + (finY - departY) * t) + dy, epaisX, epaisY, rvb, alphas);
                }
            }
        }

        /// <summary>Un rectangle de pixels pleins; avec des opacités, seulement là où l'image est pleine.</summary>
        private static void Remplir(byte[] image, int largeur, int hauteur, int x, int y, int l, int h, int rvb, byte[] alphas)
        {
            for (var j = System.Math.Max(0, y); j < System.Math.Min(hauteur, y + h); j++)
            {
                for (var i = System.Math.Max(0, x); i < System.Math.Min(largeur, x + l); i++)
                {
                    // With opacities, only pixels at or above 235 are painted, so the crack never
                    // spills past the rock's outline.
                    if (alphas != null && alphas[j * largeur + i] < 235)
                    {
                        continue;
                    }

                    var p = (j * largeur + i) * 4;
                    // rvb is packed as 0xRRGGBB. Every pixel written is fully opaque.
                    image[p] = (byte)((rvb >> 16) & 255);
                    image[p + 1] = (byte)((rvb >> 8) & 255);
                    image[p + 2] = (byte)(rvb & 255);
                    image[p + 3] = 255;
                }
            }
        }
    }
}
