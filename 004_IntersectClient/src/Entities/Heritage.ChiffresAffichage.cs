/*
 * Keeps the floating numbers shown over fighters and scenery. Shared static state holds a fixed
 * array of live numbers, a short queue of pending hits waiting for their number, per-target word
 * timestamps and caches of measured text. Decor builds a "+value" scenery number, and Poser stores
 * it in place of any older number of the same kind on the same target, dropping the oldest when
 * the array is full. Each frame Dessiner removes expired numbers, rebuilds the list of inks
 * already drawn (starting with warning inks), and then draws numbers in storage order, so older
 * numbers claim space first and newer ones are pushed aside. Oublier resets every piece of this
 * state at once.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Intersect.Client.Core;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;
using Intersect.Client.Localization;
using Intersect.Config;
using Intersect.Framework.Core;
using Intersect.Framework.Core.Entities;
using Intersect.Enums;

namespace Intersect.Client.Entities;

partial class Heritage
{
    internal static partial class Chiffres
    {
        internal readonly partial record struct Mesure(float Largeur, float Haut, float Bas);

        /// <summary>
        /// Default fill colour of hit numbers; CerneDe and Couleurs pair it with CerneDuCoup.
        /// </summary>
        internal static readonly Color Casse = new Color(255, 244, 239, 226);
        internal static readonly Color CerneDuCoup = new Color(255, 26, 20, 16);

        /// <summary>
        /// A custom colour compared equal to Casse gets the dark hit outline, and any other colour
        /// gets the brown one. This matches the pairs returned by Couleurs.
        /// </summary>
        internal static Color CerneDe(Color couleur)
        {
            return couleur == Casse ? CerneDuCoup : CerneBrun;
        }

        /// <summary>
        /// Live numbers, packed at the front up to _nombre in insertion order. Retirer shifts the
        /// rest left, so index 0 is always the oldest.
        /// </summary>
        private static readonly Chiffre[] Places = new Chiffre[ChiffresMax];

        internal static readonly Color Orange = new Color(255, 255, 176, 46);
        internal static readonly Color Or = new Color(255, 255, 210, 74);

        internal static readonly Color CerneBrun = new Color(255, 58, 26, 4);
        internal static readonly Color Rouge = new Color(255, 232, 64, 64);

        /// <summary>
        /// Last time a word was recorded for each target id. RetenirLeMot keeps it under 64 entries
        /// by clearing it completely.
        /// </summary>
        private static readonly Dictionary<Guid, long> MotsRetenus = new();

        private static readonly Dictionary<(Guid Attaquant, Guid Cible), long> CoupsEcrits = new();
        /// <summary>
        /// Ink rectangles already drawn this frame. Warning inks come first, then one per number
        /// that was actually drawn; Ecarte reads this list to avoid overlaps.
        /// </summary>
        private static readonly FloatRect[] EncresVues = new FloatRect[ChiffresMax];

        /// <summary>
        /// Cache of word measurements keyed by text and font size. MesureDuMot clears it completely
        /// once it reaches MotsMesuresMax.
        /// </summary>
        private static readonly Dictionary<(string Texte, int Taille), (float Haut, float Bas)> MotsMesures = new();

        /// <summary>
        /// Pending hits, packed at the front up to _attendus. The capacity of 16 must match the
        /// literal 16 used in Attendre.
        /// </summary>
        private static readonly Attendu[] Attendus = new Attendu[16];

        // Un coup en attente pour son chiffre.
        internal static bool Attendre(Guid attaquantId, Guid cibleId, int points, Color couleur, int ms, long maintenant)
        {
            // Rejects an empty attacker, non-positive points or duration, and a null colour. The
            // loop compacts the queue in place, dropping expired entries and any earlier entry for
            // the same attacker and target, so the new one replaces it. For example, with three
            // entries where the first has expired and the second has the same pair, only the third
            // stays at index 0, the new entry goes to index 1, and index 2 is cleared.
            if (attaquantId == Guid.Empty || points <= 0 || ms <= 0 || couleur is null)
            {
                return false;
            }

            var nouvelArrivant = attaquantId;
            var ecarts = 0;
            for (var i = 0; i < _attendus; i++)
            {
                ref var ancien = ref Attendus[i];
                if (Attend(ancien, maintenant) &&
                    (ancien.Attaquant != nouvelArrivant || ancien.Cible != cibleId))
                {
                    Attendus[ecarts++] = ancien;
                }
            }

            // Sixteen entries still live means the queue is full. The oldest is shifted out so the
            // new entry fits in the last slot.
            if (ecarts == 16)
            {
                Array.Copy(Attendus, 1, Attendus, 0, --ecarts);
            }

            Attendus[ecarts++] = new Attendu
            {
                Attaquant = attaquantId,
                Cible = cibleId,
                Points = points,
                Couleur = couleur,
                Jusqua = maintenant + ms,
            };
            // Clears slots left over from the old, longer queue so they hold default values.
            if (ecarts < _attendus)
            {
                Array.Clear(Attendus, ecarts, _attendus - ecarts);
            }

            _attendus = ecarts;

            return true;
        }

        /// <summary>
        /// Looks only at live entries of this attacker and stops at the first one whose target
        /// matches exactly. An entry with an empty target matches any target and is remembered as a
        /// fallback; if several exist, the last one wins.
        /// </summary>
        internal static bool PrendreLAttendu(Guid attaquantId, Guid cibleId, long maintenant, out int points, out Color couleur, bool duCoup = false)
        {
            var parCible = -1;
            for (var i = 0; i < _attendus; i++)
            {
                ref var attendu = ref Attendus[i];
                if (attendu.Attaquant != attaquantId || !Attend(attendu, maintenant))
                {
                    continue;
                }

                if (attendu.Cible == Guid.Empty)
                {
                    parCible = i;
                    continue;
                }

                if (attendu.Cible != cibleId)
                {
                    continue;
                }

                // When duCoup is set, an exact match makes the call report nothing, even if a
                // fallback exists. The matching entry stays in the queue.
                if (duCoup)
                {
                    points = 0;
                    couleur = null;

                    return false;
                }

                points = attendu.Points;
                couleur = attendu.Couleur;
                // An exact match is used once: it is removed, and later entries shift down to keep
                // the queue packed.
                _attendus--;
                Array.Copy(Attendus, i + 1, Attendus, i, _attendus - i);
                Attendus[_attendus] = default;

                return true;
            }

            // The fallback entry is returned without being removed, so it can serve more than one
            // target until it expires.
            if (parCible >= 0)
            {
                points = Attendus[parCible].Points;
                couleur = Attendus[parCible].Couleur;

                return true;
            }

            points = 0;
            couleur = null;

            return false;
        }

        /// <summary>
        /// Inclusive: an entry is still pending at exactly its Jusqua millisecond.
        /// </summary>
        private static bool Attend(in Attendu attendu, long maintenant)
        {
            return maintenant <= attendu.Jusqua;
        }

        /// <summary>
        /// Poser keeps at most one hit (non-scenery) number per target, so the first one found is
        /// the only one. The result is true only if that number belongs to the local player and is
        /// still within its life.
        /// </summary>
        private static bool PorteLeChiffreDeMonCoup(Guid cible, long maintenant)
        {
            for (var i = 0; i < _nombre; i++)
            {
                ref var chiffre = ref Places[i];
                if (chiffre.Cible != cible || chiffre.Genre == Genre.Decor)
                {
                    continue;
                }

                return chiffre.DeMoi && maintenant - chiffre.Depart < chiffre.VieMs;
            }

            return false;
        }

        /// <summary>
        /// Finds the target's hit number and returns its index even when it is too old. The
        /// true/false result mirrors the removal test in Dessiner, where an age of VieMs or more,
        /// or of -VieMs or less, counts as gone.
        /// </summary>
        private static bool LeCoupSur(Guid cible, long maintenant, out int index)
        {
            for (var i = 0; i < _nombre; i++)
            {
                ref var chiffre = ref Places[i];
                if (chiffre.Cible != cible || chiffre.Genre == Genre.Decor)
                {
                    continue;
                }

                index = i;
                var age = maintenant - chiffre.Depart;
                return age < chiffre.VieMs && age > -chiffre.VieMs;
            }

            index = -1;

            return false;
        }

        /// <summary>
        /// Same as the next overload, using the global clock as the current time.
        /// </summary>
        internal static void Decor(Entity cible, long valeur, MatiereDArret matiere, float sensX, float sensY)
        {
            Decor(cible, valeur, matiere, sensX, sensY, Timing.Global.Milliseconds);
        }

        internal static bool Decor(
            Entity cible,
            long valeur,
            MatiereDArret matiere,
            float sensX,
            float sensY,
            long maintenant)
        {
            var allure = Options.Instance.Combat.Heritage.Allure;
            var corps = cible.BodyWorldPos;
            // Returns false without storing anything when the value, the configured scenery
            // lifetime or the body size is not positive.
            if (valeur <= 0 || allure.ChiffreDecorVieMs <= 0 || corps.Width <= 0 || corps.Height <= 0)
            {
                return false;
            }

            // Turns the direction into a unit vector; a zero or non-finite length gives (0, 0).
            // For example, (3, 4) has length 5 and becomes (0.6, 0.8).
            var rayon = MathF.Sqrt(sensX * sensX + sensY * sensY);
            var ux = rayon > 0f && float.IsFinite(rayon) ? sensX / rayon : 0f;
            var uy = rayon > 0f && float.IsFinite(rayon) ? sensY / rayon : 0f;

            // When real foot coordinates are available, the body rectangle is recentred
            // horizontally on them with its bottom on the foot, keeping its size.
            if (Heritage.Decor.Pieds(cible, out float vraieX, out float vraiPied))
            {
                corps = new(
                    vraieX - corps.Width / 2f,
                    vraiPied - corps.Height,
                    corps.Width,
                    corps.Height
                );
            }

            var moi = Globals.Me;
            // The number counts as the local player's if the target is the player, the player's
            // current target, or carries the player's live hit number. Otherwise it is drawn
            // dimmed through DesAutres.
            var surMoi = moi != null &&
                (cible.Id == moi.Id ||
                 cible.Id == moi.TargetId ||
                 PorteLeChiffreDeMonCoup(cible.Id, maintenant));
            var surIci = LeCoupSur(cible.Id, maintenant, out var ouQuoi);

            // The author is taken from the live hit number on the target if there is one. Failing
            // that, it is the local player when the number is theirs and the target is someone
            // else. Placer uses the author to slide the number off that entity's body.
            var auteur = surIci ? Places[ouQuoi].Auteur : surMoi && cible.Id != moi.Id ? moi.Id : Guid.Empty;
            // The offset points away from the given direction; only its upward part raises the
            // number, on top of DecorAuDessusPx.
            var (decalX, decalY) = Ecarts(-ux, -uy, 4f, DecorAuDessusPx);
            var chiffre = new Chiffre
            {
                Cible = cible.Id,
                Auteur = auteur,
                Genre = Genre.Decor,
                Texte = "+" + valeur.ToString(CultureInfo.InvariantCulture),
                Points = PointsDuDecor(matiere, allure),
                EcartX = decalX,
                EcartMilieu = decalY,
                Cote = CoteDuDecor(matiere, ux),
                Voisin = surIci ? Places[ouQuoi].Depart : 0,
                MonteePx = DecorMonteePx,
                Depart = maintenant,
                VieMs = allure.ChiffreDecorVieMs,
                DesAutres = !surMoi,
                DeMoi = false,
            };
            // Measures the number and fixes its first position before it is stored, so it has a
            // valid place before the first draw.
            Naitre(ref chiffre, corps, Echanges.Hauteur(cible));
            Poser(chiffre);

            return true;
        }

        /// <summary>
        /// Only a Marche material with a direction pointing right (or straight) puts the number on
        /// the left side (-1); every other case puts it on the right.
        /// </summary>
        internal static sbyte CoteDuDecor(MatiereDArret matiere, float ux)
        {
            return matiere == MatiereDArret.Marche && ux >= 0 ? (sbyte)-1 : (sbyte)1;
        }

        /// <summary>
        /// Clears stored entries as well as counts, so no stale entry stays in a slot that Poser or
        /// Attendre later reuses.
        /// </summary>
        internal static void Oublier()
        {
            Array.Clear(Places, 0, _nombre);
            _nombre = 0;
            MotsRetenus.Clear();
            Array.Clear(Attendus, 0, _attendus);
            _attendus = 0;
            CoupsEcrits.Clear();
            MotsMesures.Clear();
            _encresVues = 0;
        }

        /// <summary>
        /// True for text such as "-12". Both "-" and "- 5" give false, because the character right
        /// after the minus must be a digit.
        /// </summary>
        internal static bool EstUnDegat(string texte)
        {
            return texte != null && texte.Length > 1 && texte[0] == '-' && char.IsDigit(texte[1]);
        }

        /// <summary>
        /// True whenever the text contains "crit" in any case.
        /// </summary>
        internal static bool EstLeMotDuCritique(string texte)
        {
            return !string.IsNullOrEmpty(texte)
                   && texte.Contains("crit", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Drops the first character and trims the rest, so "-12" gives "12". It throws on null or
        /// empty text, so callers check EstUnDegat first.
        /// </summary>
        internal static string Texte(string degat)
        {
            return degat[1..].Trim();
        }

        /// <summary>
        /// The entity is returned whenever it exists, even when the result is false. True needs a
        /// GlobalEntity or Player with a body of positive width and height.
        /// </summary>
        private static bool Combattant(Guid id, out Entity cible)
        {
            cible = null;
            if (id == Guid.Empty || !Globals.Entities.TryGetValue(id, out var entite) || entite == null)
            {
                return false;
            }

            cible = entite;
            var corps = entite.BodyWorldPos;
            return entite.Type is EntityType.GlobalEntity or EntityType.Player
                   && corps.Width > 0
                   && corps.Height > 0;
        }

        internal static void RetenirLeMot(Guid cible, long maintenant)
        {
            // When the map is full and a new target arrives, every entry is dropped, not just the
            // oldest one.
            if (MotsRetenus.Count >= 64 && !MotsRetenus.ContainsKey(cible))
            {
                MotsRetenus.Clear();
            }

            MotsRetenus[cible] = maintenant;
        }

        internal static bool PrendreLeMot(Guid cible, long maintenant)
        {
            // Always removes the entry, stale or not. The result is true only if the entry was
            // recorded less than RefusSonEcartMs away in either direction.
            return MotsRetenus.Remove(cible, out var vu) && Math.Abs(maintenant - vu) < RefusSonEcartMs;
        }

        internal static int Points(CoupHeritage coup, bool critique, HeritageAllureOptions allure)
        {
            // A critical hit overrides the kind of hit; otherwise Pied, then the Fauche group,
            // then ordinary hits choose the configured size.
            var points = critique
                ? allure.ChiffreCritiquePt
                : coup == CoupHeritage.Pied
                    ? allure.ChiffrePiedPt
                    : HeritageRegles.EstUneFauche(coup) ? allure.ChiffreFauchePt : allure.ChiffreCoupPt;
            // Clamped to at least 1 so a zero or negative setting still gives a visible size.
            return Math.Max(1, points);
        }

        internal static int PointsDuDecor(MatiereDArret matiere, HeritageAllureOptions allure)
        {
            // Any material other than Rocher or Falaise uses the tree size.
            var points = matiere switch
            {
                MatiereDArret.Rocher => allure.ChiffreRocherPt,
                MatiereDArret.Falaise => allure.ChiffreFalaisePt,
                _ => allure.ChiffreArbrePt,
            };
            return Math.Max(1, points);
        }

        internal static (float decalX, float decalY) Milieu(
            FloatRect corps,
            float hauteur,
            float ux,
            float uy,
            float decalagePx,
            float auDessusPx)
        {
            // Gives the number's centre x and middle y for a body whose head sits hauteur above
            // the body's top.
            var (ecartX, ecartY) = Ecarts(ux, uy, decalagePx, auDessusPx);
            return Suivie(corps, corps.Y - hauteur, ecartX, ecartY);
        }

        internal static (float ecartX, float ecartY) Ecarts(float ux, float uy, float decalagePx, float auDessusPx)
        {
            // x follows the direction; y rises only for an upward direction, because downward uy
            // is clamped to 0, and always rises by auDessusPx more. With ux=0.6, uy=0.8 and a 4 px
            // offset, the result is (2.4, -auDessusPx).
            return (ux * decalagePx, MathF.Min(0f, uy) * decalagePx - auDessusPx);
        }

        internal static (float X, float MilieuY) Suivie(FloatRect corps, float tete, float ecartX, float ecartMilieu)
        {
            // Horizontal centre of the body plus the x offset, and head height plus the middle
            // offset.
            return (corps.X + corps.Width / 2f + ecartX, tete + ecartMilieu);
        }

        internal static bool PasseAuDessusDuMot(string mot, long motDepuis, long chiffreDepuis)
        {
            // Warnings always sit under the number; any other word does only if it appeared no
            // later than the number.
            return CombatFeedback.EstUnAvertissement(mot) || motDepuis <= chiffreDepuis;
        }

        internal static float Portee(float ecartMilieu, float ecartTete, float hauteurDEncre, float monteePx)
        {
            // Vertical reach above the head over the number's life: its full rise plus its ink
            // height at birth scale, measured from its foot relative to the head. A foot set above
            // the head therefore adds to the reach.
            return monteePx + hauteurDEncre * NaissanceEchelle - Pied(ecartMilieu, hauteurDEncre, ecartTete);
        }

        internal static bool Couvre(
            float x,
            float demiLargeur,
            float haut,
            float bas,
            FloatRect auteur,
            float hauteurDeLAuteur,
            float rayonDeLAuteur)
        {
            // The author's vertical span runs from its lifted head down by its body height.
            var xHaut = auteur.Y - hauteurDeLAuteur;
            var xBas = xHaut + auteur.Height;
            // Strict overlap on both axes; horizontally, the centre distance must be below the
            // author's radius plus the number's half width.
            return xHaut < bas && xBas > haut && MathF.Abs(auteur.X + auteur.Width / 2f - x) < rayonDeLAuteur + demiLargeur;
        }

        internal static int CoteDeLAuteur(float cibleX, float auteurX)
        {
            // A tie counts as the right side.
            return cibleX >= auteurX ? 1 : -1;
        }

        internal static float ACoteDeLAuteur(float milieuDeLAuteur, float rayonDeLAuteur, float demiLargeur, int cote)
        {
            // Puts the centre 4 px clear of the author's radius. For example, centre 100, radius
            // 12, half width 20 and side -1 give 64.
            return milieuDeLAuteur + (cote < 0 ? -1f : 1f) * (rayonDeLAuteur + demiLargeur + 4f);
        }

        // Le chiffre va d'où il est à sa place. Il ne saute pas d'un coup.
        internal static float Glisse(float depuis, float vers, float pas)
        {
            // Moves at most pas toward the goal and never overshoots. From 0 toward 30 with a step
            // of 12 the result is 12; an infinite step reaches the goal at once.
            return depuis < vers ? MathF.Min(vers, depuis + pas) : MathF.Max(vers, depuis - pas);
        }

        internal static float Pas(long vu, long maintenant)
        {
            // A number never seen before (vu is 0) snaps to its place. Otherwise the step grows
            // with the time since it was last seen, and a clock that runs backwards gives no
            // movement.
            return vu == 0 ? float.PositiveInfinity : GlissePxParMs * Math.Max(0, maintenant - vu);
        }

        // A côté d'un voisin, du côté où l'on est, d'après les largeurs.
        internal static float ACote(float xDuVoisin, float demiLargeurDuVoisin, float demiLargeur, int cote)
        {
            // Leaves 8 px between the two inks. For example, a neighbour at 100 with half width
            // 15, a half width of 10 and side 1 give 133.
            return xDuVoisin + (cote < 0 ? -1f : 1f) * (demiLargeurDuVoisin + 8f + demiLargeur);
        }

        internal static bool SeCroisent(in FloatRect a, in FloatRect b)
        {
            // Strict inequalities, so rectangles that only touch along an edge do not count as
            // crossing.
            return a.X < b.X + b.Width && b.X < a.X + a.Width && a.Y < b.Y + b.Height && b.Y < a.Y + a.Height;
        }

        internal static float HautDuMot(float basDeLigne, float ligne, float hautDEncre, float echelle)
        {
            // Subtracts the scaled line height minus the ink offset from the baseline. With a
            // baseline of 200, a line of 20, an ink offset of 4 and a scale of 1.5, the top is at
            // 176.
            return basDeLigne - (ligne - hautDEncre) * echelle;
        }

        internal static float AuDessusDuMot(float pied, float hautDuMot)
        {
            // Keeps the foot 2 px above the word's top, and never moves the foot down.
            return MathF.Min(pied, hautDuMot - 2f);
        }

        internal static float Releve(float pied, float voulu, float pas)
        {
            // Raises the foot toward the wanted height by at most pas per call, and never lowers
            // it. Foot 150, wanted 130 and step 8 give 142.
            return MathF.Min(pied, MathF.Max(voulu, pied - pas));
        }

        internal static float AuDessusDuChiffre(float basDeLigne, float hautDuChiffre)
        {
            // Gives a shift that is never positive: how far a line must rise so its baseline ends
            // 2 px above the number's top.
            return MathF.Min(0f, hautDuChiffre - 2f - basDeLigne);
        }

        internal static bool Efface(string mot, long motDepuis, long chiffreDepuis)
        {
            // Only the exact Choc word erases, and only if it appeared at or after the number.
            return motDepuis >= chiffreDepuis
                   && string.Equals(mot, Strings.Echanges.Choc.ToString(), StringComparison.Ordinal);
        }

        // Bas d'un chiffre: le centre, sans descendre sous la tête.
        internal static float Pied(float milieuY, float hauteurDEncre, float teteY)
        {
            // Example: middle 100, ink height 20 and head 105 give min(110, 103) = 103, so the
            // head limit wins.
            return MathF.Min(milieuY + hauteurDEncre / 2f, teteY - 2f);
        }

        internal static FloatRect Encre(float x, float pied, in Mesure mesure, float echelle)
        {
            // The rectangle is centred on x and its bottom sits on the foot, both scaled by
            // echelle.
            var largeur = mesure.Largeur * echelle;
            var hauteur = mesure.Hauteur * echelle;

            return new FloatRect(x - largeur / 2f, pied - hauteur, largeur, hauteur);
        }

        /// <summary>
        /// Le milieu du chiffre poussé de son côté (<paramref name="cote"/>, la droite à défaut) hors des encres
        /// déjà posées, à <see cref="MargePx"/> de celle qu'il croisait ; un chiffre qui ne croise rien reste où il
        /// est.
        /// </summary>
        internal static float Ecarte(float x, float pied, in Mesure mesure, float echelle, sbyte cote, ReadOnlySpan<FloatRect> vues)
        {
            // For each pass, only the first crossed ink in list order is handled. The number is
            // moved to the near edge of that ink on its side, so any side other than a negative
            // one goes right. For example, an ink at X 50 with width 30, pushed right with half
            // width 10, gives x = 90 + MargePx.
            var demiLargeur = mesure.Largeur * echelle / 2f;
            // Each pass clears one ink, so as many passes as inks always end clear.
            for (var passe = 0; passe < vues.Length; passe++)
            {
                var encre = Encre(x, pied, mesure, echelle);
                var croisee = -1;
                for (var i = 0; i < vues.Length && croisee < 0; i++)
                {
                    if (SeCroisent(in encre, in vues[i]))
                    {
                        croisee = i;
                    }
                }

                if (croisee < 0)
                {
                    break;
                }

                var vue = vues[croisee];
                x = cote < 0 ? vue.X - MargePx - demiLargeur : vue.X + vue.Width + MargePx + demiLargeur;
            }

            return x;
        }

        internal static float Echelle(long age)
        {
            // Scales down linearly from NaissanceEchelle to 1 over the first 110 ms; age 55 lands
            // halfway. A negative age gives the full birth scale.
            return age >= 110
                ? 1f
                : NaissanceEchelle - (NaissanceEchelle - 1f) * Math.Max(0, age) / 110f;
        }

        internal static float Montee(long age, int vieMs, float px)
        {
            if (vieMs <= 0)
            {
                return 0f;
            }

            // The square root makes the rise fast at first and slower later. Age 250 of 1000 ms
            // with 40 px gives 20 px; the ratio is clamped, so the rise stops at px.
            return px * MathF.Sqrt(Math.Clamp(age / (float)vieMs, 0f, 1f));
        }

        internal static float Opacite(long age, int vieMs)
        {
            if (vieMs <= 0 || age >= vieMs)
            {
                return 0f;
            }

            // The number stays opaque until the remaining fraction of its life drops below
            // PartDuFondu, then fades linearly to zero. With 0.1 of its life left and PartDuFondu
            // at 0.25, opacity is 0.4.
            var reste = 1f - Math.Max(0, age) / (float)vieMs;

            return reste >= PartDuFondu ? 1f : reste / PartDuFondu;
        }

        internal static (Color Couleur, Color Cerne) Couleurs(Genre genre)
        {
            return genre switch
            {
                Genre.Critique => (Orange, CerneBrun),
                Genre.Decor => (Or, CerneBrun),
                _ => (Casse, CerneDuCoup),
            };
        }

        internal static void Dessiner(long maintenant)
        {
            // i only advances when nothing was removed, because Retirer shifts the next number
            // into slot i.
            for (var i = 0; i < _nombre;)
            {
                var age = maintenant - Places[i].Depart;
                if (age >= Places[i].VieMs
                    || age <= -Places[i].VieMs
                    || EffaceParLeChoc(Places[i], maintenant))
                {
                    Retirer(i);
                }
                else
                {
                    i++;
                }
            }

            var police = Graphics.ActionMsgFont;
            // The warning inks get only ChiffresMax - _nombre slots, which leaves room for one ink
            // per live number drawn below.
            _encresVues = 0;
            _encresVues = CombatFeedback.EncresDesAvertissements(
                EncresVues.AsSpan(0, ChiffresMax - _nombre)
            );

            // Drawing in storage order lets older numbers claim space first; later ones are pushed
            // away from the inks already recorded.
            for (var i = 0; i < _nombre; i++)
            {
                Dessiner(ref Places[i], police, maintenant);
            }
        }

        private static void Dessiner(ref Chiffre chiffre, IFont police, long maintenant)
        {
            // OpaciteDesAutres is treated as a percentage that dims numbers not tied to the local
            // player.
            var age = Math.Max(0, maintenant - chiffre.Depart);
            var alpha = (int)MathF.Round(255f * Opacite(age, chiffre.VieMs));
            if (chiffre.DesAutres)
            {
                alpha = alpha * OpaciteDesAutres / 100;
            }

            // Invisible numbers return before placement, so they reserve no ink in EncresVues.
            if (alpha <= 0)
            {
                return;
            }

            var taille = Mesuree(ref chiffre, police);
            var echelle = Echelle(age);
            // Suivre re-places the number on its target's current body and returns null once the
            // target is gone.
            var entite = Suivre(ref chiffre, maintenant);
            var pied = PiedDe(ref chiffre, entite, age, maintenant);

            // A scenery number sits beside the live hit number on the same target. Working out the
            // hit's foot here also updates that hit's Vu and EcartPied.
            if (chiffre.Genre == Genre.Decor && LeCoupSur(chiffre.Cible, maintenant, out var ouQuoi))
            {
                ref var coup = ref Places[ouQuoi];
                var ageDuCoup = Math.Max(0, maintenant - coup.Depart);
                Mesuree(ref coup, police);
                var piedDuCoup = PiedDe(ref coup, Suivre(ref coup, maintenant), ageDuCoup, maintenant);
                var voulu = ACote(coup.X,
                    coup.Mesure.Largeur * Echelle(ageDuCoup) / 2f,
                    chiffre.Mesure.Largeur * echelle / 2f,
                    chiffre.Cote);
                // The move is folded into EcartX so Placer keeps it on later frames.
                chiffre.EcartX += voulu - chiffre.X;
                chiffre.X = voulu;
                // The foot is aligned only with the hit it was born beside. The difference is
                // stored in EcartPied so it persists.
                if (coup.Depart == chiffre.Voisin)
                {
                    chiffre.EcartPied += piedDuCoup - pied;
                    pied = piedDuCoup;
                }
            }

            // The push away from earlier inks is also folded into EcartX. The resulting ink is
            // then recorded so later numbers avoid it.
            var ecarteX = Ecarte(chiffre.X, pied, chiffre.Mesure, echelle, chiffre.Cote, EncresVues.AsSpan(0, _encresVues));
            chiffre.EcartX += ecarteX - chiffre.X;
            chiffre.X = ecarteX;
            EncresVues[_encresVues++] = Encre(chiffre.X, pied, chiffre.Mesure, echelle);

            // A custom colour takes priority over the colour chosen by Genre.
            if (chiffre.Couleur is { } couleur)
            {
                var cerne = CerneDe(couleur);
                Ecrire(chiffre.Texte, police, taille, chiffre.X, pied, chiffre.Mesure, echelle,
                    Teinte(couleur, alpha), Teinte(cerne, alpha));

                return;
            }

            var (remplissage, bord) = Couleurs(chiffre.Genre);
            Ecrire(chiffre.Texte, police, taille, chiffre.X, pied, chiffre.Mesure, echelle,
                Teinte(remplissage, alpha), Teinte(bord, alpha));
        }

        private static void Naitre(ref Chiffre chiffre, FloatRect corps, float hauteur)
        {
            // Placing at Depart on a fresh number, whose Vu is 0, makes the slide snap straight to
            // the starting spot.
            Mesuree(ref chiffre, Graphics.ActionMsgFont);
            Placer(ref chiffre, corps, hauteur, chiffre.Depart);
        }

        private static int Mesuree(ref Chiffre chiffre, IFont police)
        {
            // Re-measures only when the world text scale has changed since the last measurement.
            var taille = TexteMonde.Taille(chiffre.Points);
            var echelle = TexteMonde.Echelle;
            if (chiffre.MesurePour != echelle)
            {
                chiffre.Mesure = Mesurer(chiffre.Texte, police, taille);
                chiffre.MesurePour = echelle;
            }

            return taille;
        }

        private static Entity Suivre(ref Chiffre chiffre, long maintenant)
        {
            // Without a live target, the number keeps its last position.
            if (!Globals.Entities.TryGetValue(chiffre.Cible, out var cible) || cible == null)
            {
                return null;
            }

            var corps = cible.BodyWorldPos;
            // A body with no positive size keeps the previous position.
            if (corps.Width > 0 && corps.Height > 0)
            {
                Placer(ref chiffre, corps, Echanges.Hauteur(cible), maintenant);
            }

            return cible;
        }

        private static void Placer(ref Chiffre chiffre, FloatRect corps, float hauteur, long maintenant)
        {
            // HauteurMin sets a floor for the head lift when it is positive.
            if (chiffre.HauteurMin > 0f)
            {
                hauteur = MathF.Max(hauteur, chiffre.HauteurMin);
            }

            var tete = corps.Y - hauteur;
            var milieu = corps.X + corps.Width / 2f;
            var decale = 0f;
            if (LAuteur(chiffre, out var auteur))
            {
                var corpsDeLAuteur = auteur.BodyWorldPos;
                if (corpsDeLAuteur.Width > 0 && corpsDeLAuteur.Height > 0)
                {
                    var milieuDuChiffre = milieu + chiffre.EcartX;

                    // Uses the birth scale, the largest the number gets, plus 2 px, so the overlap
                    // test covers the number's widest moment.
                    var demiLargeur = chiffre.Mesure.Largeur * NaissanceEchelle / 2f + 2f;
                    var portee = Portee(chiffre.EcartMilieu, chiffre.EcartTete, chiffre.Mesure.Hauteur, chiffre.MonteePx);
                    // Pushes only when the band the number covers over its life overlaps the
                    // author's body.
                    if (Couvre(milieuDuChiffre, demiLargeur, tete - portee, tete, corpsDeLAuteur, Echanges.Hauteur(auteur),
                            auteur.RayonDuCorps))
                    {
                        var milieuDeLAuteur = corpsDeLAuteur.X + corpsDeLAuteur.Width / 2f;

                        // Le côté se choisit au premier pas, et ne change plus.
                        if (chiffre.CoteDuDecale == 0)
                        {
                            chiffre.CoteDuDecale = (sbyte)CoteDeLAuteur(milieu, milieuDeLAuteur);
                        }

                        var voulu = ACoteDeLAuteur(milieuDeLAuteur, auteur.RayonDuCorps, demiLargeur, chiffre.CoteDuDecale);
                        // The push is measured from the unpushed centre, so it holds steady while
                        // the author stays put.
                        decale = voulu - milieuDuChiffre;
                    }
                }
            }

            // With no overlap, the push target is 0, so the number slides back gradually instead
            // of jumping.
            chiffre.DecaleX = Glisse(chiffre.DecaleX, decale, Pas(chiffre.Vu, maintenant));
            (chiffre.X, chiffre.MilieuY) = Suivie(corps, tete, chiffre.EcartX + chiffre.DecaleX, chiffre.EcartMilieu);
            chiffre.TeteY = tete + chiffre.EcartTete;
        }

        private static bool LAuteur(in Chiffre chiffre, out Entity auteur)
        {
            auteur = null;
            // No author when it is empty, equals the target itself, or is no longer among the
            // loaded entities.
            if (chiffre.Auteur == Guid.Empty || chiffre.Auteur == chiffre.Cible
                || !Globals.Entities.TryGetValue(chiffre.Auteur, out var vivant) || vivant == null)
            {
                return false;
            }

            auteur = vivant;

            return true;
        }

        private static float PiedDe(ref Chiffre chiffre, Entity cible, long age, long maintenant)
        {
            // Natural foot: the number's base, minus its rise so far, plus any accumulated
            // correction.
            var voulu = Pied(chiffre.MilieuY, chiffre.Mesure.Hauteur, chiffre.TeteY) -
                        Montee(age, chiffre.VieMs, chiffre.MonteePx) + chiffre.EcartPied;

            var vu = chiffre.Vu;
            // Vu is updated before any return so the next slide step measures from this frame.
            chiffre.Vu = maintenant;

            if (cible == null || !HautDuMotDe(cible, chiffre.Depart, maintenant, out var hautDuMot))
            {
                return voulu;
            }

            // When a word sits on the target, the foot rises at the slide speed to 2 px above the
            // word. Storing the rise in EcartPied keeps it raised after the word goes.
            var pied = Releve(voulu, AuDessusDuMot(voulu, hautDuMot), Pas(vu, maintenant));
            chiffre.EcartPied += pied - voulu;

            return pied;
        }

        private static bool HautDuMotDe(Entity cible, long depuis, long maintenant, out float haut)
        {
            haut = 0f;

            // While a warning is in front of the target, numbers are not moved for any word.
            if (CombatFeedback.AvertissementDevant(cible.Id, maintenant))
            {
                return false;
            }

            if (!CombatFeedback.MotDe(cible.Id, maintenant, out var mot)
                || !PasseAuDessusDuMot(mot.Texte, mot.Depuis, depuis))
            {
                return false;
            }

            var age = maintenant - mot.Depuis;
            var (taille, bas) = MesureDuMot(mot.Texte, mot.Taille);
            // The word's top comes from its baseline at the target's position and its current
            // scale, plus the lift CombatFeedback applied to that word.
            haut = HautDuMot(CombatFeedback.BasDuMot(cible.WorldPos, age), taille, bas, CombatFeedback.EchelleDuMot(age))
                   + CombatFeedback.ReleveDuMot(cible.Id, mot.Depuis);

            return true;
        }

        internal static bool HautDesChiffres(
            Guid cible,
            string mot,
            long neA,
            long maintenant,
            out float haut)
        {
            // Smaller y is higher, so the minimum over all matching numbers is the topmost edge;
            // infinity means none matched.
            haut = float.PositiveInfinity;

            for (var i = 0; i < _nombre; i++)
            {
                ref var chiffre = ref Places[i];
                var age = maintenant - chiffre.Depart;
                // Only numbers born before neA that are alive and not in the future count.
                if (chiffre.Cible != cible || chiffre.Depart >= neA || age < 0 || age >= chiffre.VieMs)
                {
                    continue;
                }

                // A hit number that the Choc word would erase is ignored, since it is about to
                // disappear.
                if (chiffre.Genre != Genre.Decor && chiffre.Somme == 0 && Efface(mot, neA, chiffre.Depart))
                {
                    continue;
                }

                // Same foot formula as PiedDe, read from stored state without changing it.
                var chiffreHaut = Pied(chiffre.MilieuY, chiffre.Mesure.Hauteur, chiffre.TeteY) -
                                  Montee(age, chiffre.VieMs, chiffre.MonteePx) + chiffre.EcartPied;
                haut = MathF.Min(haut, chiffreHaut - chiffre.Mesure.Hauteur * Echelle(age));
            }

            return haut < float.PositiveInfinity;
        }

        private static (float Haut, float Bas) MesureDuMot(string texte, int taille)
        {
            // MetreDesMots, when set, replaces both the cache and the renderer.
            if (MetreDesMots != null)
            {
                return MetreDesMots(texte, taille);
            }

            if (MotsMesures.TryGetValue((texte, taille), out var connue))
            {
                return connue;
            }

            var moteur = Graphics.Renderer;
            var police = CombatFeedback.PoliceDesMots;
            // A missing renderer or font gives (0, 0) and caches nothing, so the next call tries
            // again.
            if (moteur == null || police == null)
            {
                return default;
            }

            var mesure = (
                Haut: moteur.MeasureText(texte, police, taille, 1f).Y,
                Bas: moteur.MeasureTextInk(texte, police, taille, 1f).Item1
            );

            if (MotsMesures.Count >= MotsMesuresMax)
            {
                MotsMesures.Clear();
            }

            MotsMesures[(texte, taille)] = mesure;

            return mesure;
        }

        // Le choc efface ce qu'il rattrape.
        private static bool EffaceParLeChoc(in Chiffre chiffre, long maintenant)
        {
            // Only hit numbers with a Somme of 0 can be erased; scenery numbers never are.
            return chiffre.Genre != Genre.Decor
                   && chiffre.Somme == 0
                   && CombatFeedback.MotDe(chiffre.Cible, maintenant, out var mot)
                   && Efface(mot.Texte, mot.Depuis, chiffre.Depart);
        }

        private static Color Teinte(Color pleine, int alpha)
        {
            // Only the alpha is replaced; a full alpha returns the given colour unchanged.
            return alpha < 255 ? new(alpha, pleine.R, pleine.G, pleine.B) : pleine;
        }

        private static Mesure Mesurer(string texte, IFont police, int taille)
        {
            // Metre, when set, replaces the renderer measurement.
            if (Metre != null)
            {
                return Metre(texte, taille);
            }

            var moteur = Graphics.Renderer;
            if (moteur == null)
            {
                return default;
            }

            var echelle = TexteMonde.Echelle;
            // Measurement is taken at the world text scale, so a later scale change calls for
            // re-measuring in Mesuree.
            var (haut, bas) = moteur.MeasureTextInk(texte, police, taille, echelle);
            return new Mesure(moteur.MeasureText(texte, police, taille, echelle).X, haut, bas);
        }

        private static void Ecrire(
            string texte,
            IFont police,
            int taille,
            float x,
            float pied,
            in Mesure mesure,
            float echelle,
            Color couleur,
            Color cerne)
        {
            // Temoin receives each drawn number's ink rectangle before the renderer is checked, so
            // it is called even when nothing is drawn.
            Temoin?.Invoke(new Ecrit(texte, taille, Encre(x, pied, mesure, echelle), echelle, couleur, cerne));

            var moteur = Graphics.Renderer;
            if (moteur == null)
            {
                return;
            }

            var gauche = x - mesure.Largeur * echelle / 2f;
            // The top is placed so the ink's scaled bottom offset lands on the foot.
            var haut = pied - mesure.Bas * echelle;
            if (echelle == 1f)
            {
                TexteMonde.Ecrire(texte, police, taille, gauche, haut, couleur, cerne);
                return;
            }

            // Away from scale 1, text is drawn through DrawString with the world scale multiplied
            // by the number's scale, inside TexteMonde.Lisse.
            var grossi = TexteMonde.Echelle * echelle;
            TexteMonde.Lisse(() => moteur.DrawString(texte, police, taille, gauche, haut, grossi, couleur, true,
                null, cerne));
        }

        internal static void Poser(in Chiffre chiffre)
        {
            // At most one number of each kind (scenery or hit) is kept per target. The older one
            // is removed so the new one goes to the end as the newest.
            var decor = chiffre.Genre == Genre.Decor;
            for (var i = 0; i < _nombre; i++)
            {
                if (Places[i].Cible == chiffre.Cible && (Places[i].Genre == Genre.Decor) == decor)
                {
                    Retirer(i);
                    break;
                }
            }

            // When the array is full, the oldest number at index 0 makes room.
            if (_nombre == ChiffresMax)
            {
                Retirer(0);
            }

            Places[_nombre++] = chiffre;
        }

        private static void Retirer(int index)
        {
            _nombre--;
            // Shifts later numbers down to keep the array packed and in order, and clears the
            // freed last slot.
            Array.Copy(Places, index + 1, Places, index, _nombre - index);
            Places[_nombre] = default;
        }
    }
}
