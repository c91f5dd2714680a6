/*
 * Keeps short-lived drawing state for a projectile effect in three fixed arrays, each with its
 * live entries packed at the front: flights in LesVolantes, hits held on a monster body in
 * LesRetenues, and one-shot burst animations in LesEclats. Retenir turns a player's hit on a
 * monster into a Retenue, taking over the shooter's nearest flight for its start point and
 * drawing. Suivre, called with the clock, asks EstDue whether each Retenue should burst and fires
 * its eclater callback through Eclater; during that callback EclatDouble may throw sparks, give
 * screen feedback and queue an Eclat. DessinerALHeure ages out old flights and paints trails, held
 * balls and bursts, Lacher bursts everything at once, and Oublier wipes all state.
 */
using System;
using Intersect.Client.Entities;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;
using Intersect.Config;
using Intersect.Enums;
using Intersect.Framework.Core;

namespace Intersect.Client.Entities;

internal static partial class Heritage
{
    internal static partial class Boule
    {
        /// <summary>
        /// Sprite-sheet layout of Colonnes by Rangees equal cells, of which the first Images are
        /// cycled, each shown for MsParImage milliseconds; DessinerLaBoule divides by Colonnes,
        /// Rangees, MsParImage and Images, so none of them may be zero.
        /// </summary>
        internal readonly record struct Dessin(
            string Planche,
            int Colonnes,
            int Rangees,
            int Images,
            int MsParImage
        );

        /// <summary>
        /// A one-shot burst placed by EclatDouble, then played out and dropped by
        /// DessinerLesEclats; A holds its start time and Echelle its size multiplier.
        /// </summary>
        private struct Eclat
        {
            public string Planche;

            public float X;

            public float Y;

            public long A;

            public int Echelle;
        }

        /// <summary>
        /// A projectile still in flight, only read and removed here: the Nee fields hold where and
        /// when it started, Passe is compared with _passe in DessinerALHeure, and Dessin carries
        /// over to the Retenue that takes it over.
        /// </summary>
        private struct Volante
        {
            public object Cle;

            public float X;

            public float Y;

            public float CapX;

            public float CapY;

            public Guid Tireur;

            public long NeeA;

            public float NeeX;

            public float NeeY;

            public int Passe;

            public Dessin Dessin;
        }

        /// <summary>
        /// A hit held on a monster body until EstDue lets it burst: X/Y is the drawn ball position,
        /// CorpsX/CorpsY the body centre, EcartX/EcartY the hit point's offset from the body, and
        /// Glissade, Arrive and ArriveA track a push dash by the shooter.
        /// </summary>
        private struct Retenue
        {
            public Entity Corps;

            public Guid Tireur;

            public float CapX;

            public float CapY;

            public float X;

            public float Y;

            public float CorpsX;

            public float CorpsY;

            public float EcartX;

            public float EcartY;

            public long RetenueA;

            public long AttendDepuis;

            public long NeeA;

            public float NeeX;

            public float NeeY;

            public Dash Glissade;

            public bool Arrive;

            public long ArriveA;

            public Action<float, float, long> Eclater;

            public Dessin Dessin;
        }

        /// <summary>
        /// Spark spray settings; EclatDouble reads its Ouvert, VMin, VMax, Gravite, VieMs and
        /// Tirets members.
        /// </summary>
        internal static readonly Coups.Jet JetDesEtincelles =
            new(
                5f,
                70f,
                200f,
                120f,
                420,
                false
            );

        /// <summary>
        /// Colour set handed to Particules.Lancer for the sparks, with CerneDesOrs passed alongside
        /// it.
        /// </summary>
        internal static readonly Color[] Ors =
        [
            new(
                255,
                248,
                248,
                72
            ),
            new(
                255,
                248,
                248,
                248
            ),
            new(
                255,
                248,
                176,
                40
            ),
            new(
                255,
                248,
                208,
                0
            ),
        ];

        internal static readonly Color CerneDesOrs = new(
            255,
            74,
            28,
            6
        );

        private static readonly Color Blanc = new(
            255,
            255,
            255,
            255
        );

        /// <summary>
        /// Drawing used for a Retenue when no matching flight is found: a four-cell, single-row
        /// sheet at 60 ms per cell.
        /// </summary>
        private static readonly Dessin DessinDuJeu = new(
            "boule_energie.png",
            4,
            1,
            4,
            60
        );

        /// <summary>
        /// Only the first _volantes entries are live; removals shift later entries down, so entries
        /// stay in insertion order.
        /// </summary>
        private static readonly Volante[] LesVolantes = new Volante[64];

        /// <summary>
        /// Capacity 16 matches the _retenues == 16 check in Retenir.
        /// </summary>
        private static readonly Retenue[] LesRetenues = new Retenue[16];

        /// <summary>
        /// Capacity 8 matches the _eclats == 8 check in EclatDouble, which drops the oldest entry
        /// when full.
        /// </summary>
        private static readonly Eclat[] LesEclats = new Eclat[8];

        /// <summary>
        /// Holds a hit at x,y with heading capX,capY on touche, to burst later through eclater;
        /// returns false when nothing is held.
        /// </summary>
        internal static bool Retenir(
            Entity touche,
            float x,
            float y,
            float capX,
            float capY,
            Guid tireurId,
            long maintenant,
            Action<float, float, long> eclater
        )
        {
            // While a burst callback is running, or when Vues is false, nothing is held, so a
            // callback that leads back here cannot add a Retenue in the middle of a burst.
            if (_enRappel || !Vues)
            {
                return false;
            }

            var dessin = DessinDuJeu;
            var derriereLeTir = maintenant;
            var arriereX = x;
            var arriereY = y;
            // The shooter's nearest flight is removed here, before the checks below, so it is
            // consumed even when the hit is then rejected; its start point, start time and drawing
            // carry over so the trail and animation continue from the flight.
            if (LaPlusProche(tireurId, x, y, out var index))
            {
                var volante = LesVolantes[index];
                arriereX = volante.NeeX;
                arriereY = volante.NeeY;
                derriereLeTir = volante.NeeA;
                dessin = volante.Dessin;
                RetirerLaVolante(index);
            }

            // Only a player's hit on a live, non-disposed non-player GlobalEntity is held, and
            // only while fewer than 16 are held.
            if (touche == null
                || eclater == null
                || _retenues == 16
                || !EstUnJoueur(tireurId)
                || !EstUnMonstre(touche)
                || touche.IsDying
                || touche.IsDisposed)
            {
                return false;
            }

            var (touchedX, touchedY) = Effets.PlaceDe(touche);
            // Takes the next free slot by reference and bumps the count; EcartX/EcartY keep the
            // hit point relative to Effets.PlaceDe, so the burst follows the body if it moves.
            ref var retenue = ref LesRetenues[_retenues++];
            retenue = new Retenue
            {
                Corps = touche,
                Tireur = tireurId,
                CapX = capX,
                CapY = capY,
                EcartX = x - touchedX,
                EcartY = y - touchedY,
                RetenueA = maintenant,
                AttendDepuis = maintenant,
                NeeA = derriereLeTir,
                NeeX = arriereX,
                NeeY = arriereY,
                Eclater = eclater,
                Dessin = dessin,
            };
            // Fills X, Y, CorpsX and CorpsY right away, so the ball can be drawn before the first
            // Suivre.
            Placer(ref retenue);

            var me = Globals.Me;
            // For the local player's own hit, marks a predicted hit and queues a pending orange
            // number of ChiffreBoulePt points for ChiffreAttenduMs through Chiffres.Attendre.
            if (me != null && tireurId == me.Id)
            {
                CombatFeedback.MarkPredictedHit(touche.Id);
                var techniquesVu = Options.Instance.Combat.Heritage.TechniquesVu;
                Chiffres.Attendre(
                    tireurId,
                    touche.Id,
                    techniquesVu.ChiffreBoulePt,
                    Chiffres.Orange,
                    ChiffreAttenduMs,
                    maintenant
                );
            }

            return true;
        }

        /// <summary>
        /// Links a dash to each Retenue on this exact entity object that has none yet, when
        /// EstSaPoussee accepts it for that Retenue's shooter; EstDue can also pick the dash up
        /// later from corps.Dashing.
        /// </summary>
        internal static void SurPoussee(Entity entite, Dash glissade)
        {
            if (entite == null || glissade == null)
            {
                return;
            }

            for (var index = 0; index < _retenues; index++)
            {
                ref var retenue = ref LesRetenues[index];
                if (ReferenceEquals(retenue.Corps, entite)
                    && retenue.Glissade == null
                    && EstSaPoussee(glissade, retenue.Tireur))
                {
                    retenue.Glissade = glissade;
                }
            }
        }

        /// <summary>
        /// The index advances only when an entry stays, because both RetirerLaRetenue and Eclater
        /// shift the later entries down into the current slot.
        /// </summary>
        internal static void Suivre(long maintenant)
        {
            if (_retenues == 0)
            {
                return;
            }

            var attenteMs = Options.Instance.Combat.Heritage.TechniquesVu.BouleAttenteMs;
            // fige is true while the clock is before CombatFeedback.ArretJusqua; EstDue uses it to
            // restart the wait.
            var fige = maintenant < CombatFeedback.ArretJusqua;
            var index = 0;
            while (index < _retenues)
            {
                // An entry held for more than 2000 ms, in either direction because of Math.Abs, is
                // dropped without calling its eclater callback.
                if (Math.Abs(maintenant - LesRetenues[index].RetenueA) > 2000L)
                {
                    RetirerLaRetenue(index);
                }
                else if (!EstDue(ref LesRetenues[index], attenteMs, fige, maintenant))
                {
                    index++;
                }
                else
                {
                    Eclater(index, maintenant);
                }
            }
        }

        /// <summary>
        /// Decides whether a Retenue bursts now, updating its placement and push state as it goes.
        /// Example without a push: held at 1000 with attenteMs 150 and left undisturbed, it bursts
        /// on the first Suivre at or after 1150; if a freeze keeps resetting AttendDepuis until
        /// 1500, the 600 ms cap still makes it due at 1600.
        /// </summary>
        private static bool EstDue(ref Retenue retenue, int attenteMs, bool fige, long maintenant)
        {
            var corps = retenue.Corps;
            // A body that was disposed or is no longer registered bursts at once, at its last
            // placed position.
            if (!EstLa(corps))
            {
                return true;
            }

            Placer(ref retenue);
            if (corps.IsDying)
            {
                return true;
            }

            // A push can start after the hit, so the shooter's technique dash is adopted here if
            // SurPoussee has not linked one already.
            var glissade = corps.Dashing;
            if (retenue.Glissade == null && glissade != null && EstSaPoussee(glissade, retenue.Tireur))
            {
                retenue.Glissade = glissade;
            }

            var pousse = retenue.Glissade;
            if (pousse != null)
            {
                // While the adopted dash is still the body's current dash and before its EndsAt,
                // the burst waits; once the dash ends or is replaced, the arrival time is fixed
                // once, clamped to EndsAt so a late tick does not push it later.
                if (!retenue.Arrive)
                {
                    if (ReferenceEquals(glissade, pousse) && maintenant < pousse.EndsAt)
                    {
                        return false;
                    }

                    retenue.Arrive = true;
                    retenue.ArriveA = Math.Min(maintenant, pousse.EndsAt);
                }

                // After arrival it bursts immediately, or ApresLeChocMs later when Decor.SeJoue
                // returns true for the dash's ArretHeritage values; the 600 ms cap below does not
                // apply here, so only the 2000 ms limit in Suivre bounds this path.
                return maintenant
                    >= retenue.ArriveA
                        + (Intersect.Client.Entities.Heritage.Decor.SeJoue(
                            pousse.ArretHeritage,
                            pousse.DegatsDArretHeritage
                        )
                        ? ApresLeChocMs
                        : 0);
            }

            // Without a push, a freeze or any other dash restarts the wait.
            if (fige || glissade != null)
            {
                retenue.AttendDepuis = maintenant;
            }

            // Due after attenteMs of undisturbed waiting, or 600 ms after the hit in any case.
            return maintenant - retenue.AttendDepuis >= attenteMs || !(maintenant - retenue.RetenueA < 600L);
        }

        /// <summary>
        /// Recomputes the body centre, the origin raised by Echanges.Hauteur, and the ball
        /// position: the Coups.Contact point on RayonDuCorps along the heading, pulled back
        /// DerriereLeBordPx against it. Needs a non-null Corps.
        /// </summary>
        private static void Placer(ref Retenue retenue)
        {
            var corps = retenue.Corps;
            var origine = corps.Origin;
            var milieu = Echanges.Hauteur(corps);
            (retenue.CorpsX, retenue.CorpsY) = (origine.X, origine.Y - milieu);
            var (X, Y) = Coups.Contact(
                origine.X,
                origine.Y,
                milieu,
                corps.RayonDuCorps,
                retenue.CapX,
                retenue.CapY
            );
            retenue.X = X - (retenue.CapX * DerriereLeBordPx);
            retenue.Y = Y - (retenue.CapY * DerriereLeBordPx);
        }

        /// <summary>
        /// Copies the entry before removing it, because removal shifts the array and clears the
        /// last slot. The callback gets the body centre plus the stored hit offset. Heading and
        /// shooter are stashed for EclatDouble, which only works while _enRappel is set, and the
        /// finally block clears the flag even if the callback throws.
        /// </summary>
        private static void Eclater(int index, long maintenant)
        {
            var retenue = LesRetenues[index];
            RetirerLaRetenue(index);
            _enRappel = true;
            (_rappelCapX, _rappelCapY, _rappelTireur) = (retenue.CapX, retenue.CapY, retenue.Tireur);
            try
            {
                retenue.Eclater(retenue.CorpsX + retenue.EcartX, retenue.CorpsY + retenue.EcartY, maintenant);
            }
            finally
            {
                _enRappel = false;
            }
        }

        /// <summary>
        /// Meant to run inside an eclater callback: it sprays 8 sparks along the stored heading,
        /// gives the local shooter impact feedback, then queues a scaled burst. It returns true
        /// only when the Eclat is queued; the sparks and feedback still happen when it returns
        /// false.
        /// </summary>
        internal static bool EclatDouble(string planche, float x, float y, long maintenant)
        {
            if (!_enRappel || !Vues)
            {
                return false;
            }

            var techniquesVu = Options.Instance.Combat.Heritage.TechniquesVu;
            Particules.Lancer(
                x,
                y,
                8,
                MathF.Atan2(_rappelCapY, _rappelCapX),
                JetDesEtincelles.Ouvert,
                JetDesEtincelles.VMin,
                JetDesEtincelles.VMax,
                JetDesEtincelles.Gravite,
                JetDesEtincelles.VieMs,
                Ors,
                JetDesEtincelles.Tirets,
                float.NaN,
                0,
                CerneDesOrs,
                Globals.Random,
                maintenant
            );

            if (Globals.Me is { } me && _rappelTireur == me.Id)
            {
                CombatFeedback.ImpactHeritage(
                    techniquesVu.BouleArretMs,
                    techniquesVu.BouleSecousseDixiemes / 10f,
                    techniquesVu.BouleSecousseMs,
                    _rappelCapX,
                    _rappelCapY,
                    maintenant
                );
            }

            // No Eclat is queued when the scale is 1 or less, the sheet name is null or empty, or
            // the texture cannot be loaded.
            if (techniquesVu.BouleEclatEchelle <= 1
                || string.IsNullOrEmpty(planche)
                || Globals.ContentManager?.GetTexture(TextureType.Animation, planche) == null)
            {
                return false;
            }

            // When full, the oldest entry at index 0 is shifted out and the count drops to 7, so
            // the new entry lands in the last slot.
            if (_eclats == 8)
            {
                Array.Copy(LesEclats, 1, LesEclats, 0, --_eclats);
            }

            LesEclats[_eclats++] = new Eclat
            {
                Planche = planche,
                X = x,
                Y = y,
                A = maintenant,
                Echelle = techniquesVu.BouleEclatEchelle,
            };

            return true;
        }

        internal static void Lacher() => Lacher(Timing.Global.Milliseconds);

        /// <summary>
        /// Bursts the front Retenue repeatedly until none remain, each through its callback with
        /// _enRappel set, then clears flights and bursts as well.
        /// </summary>
        internal static void Lacher(long maintenant)
        {
            while (_retenues > 0)
            {
                Eclater(0, maintenant);
            }

            Oublier();
        }

        /// <summary>
        /// Clears only the live entries, which releases entity, texture-name and delegate
        /// references, then resets the counts and the pass counter.
        /// </summary>
        internal static void Oublier()
        {
            Array.Clear(LesVolantes, 0, _volantes);
            Array.Clear(LesRetenues, 0, _retenues);
            Array.Clear(LesEclats, 0, _eclats);
            _volantes = 0;
            _retenues = 0;
            _eclats = 0;
            _passe = 0;
        }

        internal static void Dessiner() => DessinerALHeure(Timing.Global.Milliseconds);

        internal static void DessinerALHeure(long maintenant)
        {
            if (Nombre == 0)
            {
                return;
            }

            Bandes.Bande bande = default;
            IGameTexture bandePlanche = null;
            // Trails are drawn only when BouleTrainee is on and a band named boule_trainee is
            // found; otherwise bandePlanche stays null and every trail is skipped.
            if (Options.Instance.Combat.Heritage.TechniquesVu.BouleTrainee
                && Bandes.Trouver(
                    "boule_trainee",
                    out bande
                ))
            {
                bandePlanche = Bandes.Planche(bande);
            }

            var volantes = 0;
            for (var index = 0; index < _volantes; index++)
            {
                var volante = LesVolantes[index];
                // Flights whose Passe lags _passe by two or more are dropped, and the rest are
                // compacted in place. Example: with _passe 10, Passe 9 and 10 stay and Passe 8
                // goes.
                if (_passe - volante.Passe >= 2)
                {
                    continue;
                }

                if (bandePlanche != null)
                {
                    DessinerLaTrainee(
                        bande,
                        bandePlanche,
                        volante.X,
                        volante.Y,
                        volante.CapX,
                        volante.CapY,
                        maintenant - volante.NeeA,
                        Parcouru(volante.X, volante.Y, volante.NeeX, volante.NeeY, volante.CapX, volante.CapY)
                    );
                }

                if (volantes != index)
                {
                    LesVolantes[volantes] = volante;
                }

                volantes++;
            }

            // Clears the vacated tail so that dropped flights hold no references.
            Array.Clear(LesVolantes, volantes, _volantes - volantes);
            _volantes = volantes;
            // _passe stands still while the clock is before CombatFeedback.ArretJusqua, so a
            // freeze does not age flights out.
            if (maintenant >= CombatFeedback.ArretJusqua)
            {
                _passe++;
            }

            for (var index = 0; index < _retenues; index++)
            {
                ref var retenue = ref LesRetenues[index];
                // A body that is gone keeps its last placement, so the ball is still drawn there
                // until Suivre bursts it.
                if (EstLa(retenue.Corps))
                {
                    Placer(ref retenue);
                }

                if (bandePlanche != null)
                {
                    DessinerLaTrainee(
                        bande,
                        bandePlanche,
                        retenue.X,
                        retenue.Y,
                        retenue.CapX,
                        retenue.CapY,
                        maintenant - retenue.NeeA,
                        Parcouru(retenue.X, retenue.Y, retenue.NeeX, retenue.NeeY, retenue.CapX, retenue.CapY)
                    );
                }

                DessinerLaBoule(retenue, maintenant);
            }

            DessinerLesEclats(maintenant);
        }

        private static void DessinerLaTrainee(
            in Bandes.Bande bande,
            IGameTexture planche,
            float x,
            float y,
            float capX,
            float capY,
            long age,
            float parcouru
        )
        {
            // Loops the band's frames by age with no end time; a negative frame means there is
            // nothing to draw. Bandes.AuCap aligns the frame with the heading and is given
            // TraineeVisible of age and distance from the start point.
            var image = Bandes.ImageEnBoucle(
                bande,
                age,
                long.MaxValue
            );
            if (image < 0)
            {
                return;
            }

            var (source, cible, angle) = Bandes.AuCap(
                bande,
                x,
                y,
                capX,
                capY,
                image,
                TraineeVisible(age, parcouru)
            );
            Effets.Peindre(planche, source, cible, Blanc, angle);
        }

        private static void DessinerLaBoule(in Retenue retenue, long maintenant)
        {
            var dessin = retenue.Dessin;
            var planche = Globals.ContentManager?.GetTexture(TextureType.Animation, dessin.Planche);
            if (planche == null)
            {
                return;
            }

            // A texture smaller than the grid gives a zero cell size and is skipped.
            var largeur = planche.Width / dessin.Colonnes;
            var hauteur = planche.Height / dessin.Rangees;
            if (largeur <= 0 || hauteur <= 0)
            {
                return;
            }

            // The frame comes from time since the flight's start, clamped at 0 and wrapped by
            // Images. Example with DessinDuJeu on a 128x32 sheet: cells are 32x32, and age 150 ms
            // gives 150/60 = 2, so the source x is 64. The target is centred on X,Y, rounded to
            // whole pixels and rotated by Tournee.
            var image = (int)(Math.Max(0L, maintenant - retenue.NeeA) / dessin.MsParImage % dessin.Images);
            Effets.Peindre(
                planche,
                new FloatRect(
                    image % dessin.Colonnes * largeur,
                    image / dessin.Colonnes * hauteur,
                    largeur,
                    hauteur
                ),
                new FloatRect(
                    MathF.Round(retenue.X - (largeur / 2f)),
                    MathF.Round(retenue.Y - (hauteur / 2f)),
                    largeur,
                    hauteur
                ),
                Blanc,
                Tournee(retenue.CapX, retenue.CapY)
            );
        }

        /// <summary>
        /// Each sheet is one row of square frames, its frame count width/height, shown 60 ms each
        /// and played once. An entry is dropped when its texture is missing, its age is negative or
        /// it is past its last frame, and survivors are compacted. Example: a 256x32 sheet has 8
        /// frames and lasts 480 ms; Echelle 2 draws it 64x64, centred on X,Y.
        /// </summary>
        private static void DessinerLesEclats(long maintenant)
        {
            var vivants = 0;
            for (var index = 0; index < _eclats; index++)
            {
                ref var eclat = ref LesEclats[index];
                IGameTexture planche =
                    Globals.ContentManager?.GetTexture(TextureType.Animation, eclat.Planche);
                var images = planche is { Height: > 0 } ? planche.Width / planche.Height : 0;
                var age = maintenant - eclat.A;
                var image = age / 60;
                if (planche == null || age < 0 || image >= images)
                {
                    continue;
                }

                var cote = planche.Height * eclat.Echelle;
                Effets.Peindre(
                    planche,
                    new FloatRect(image * planche.Height, 0f, planche.Height, planche.Height),
                    new FloatRect(
                        MathF.Round(eclat.X - (cote / 2f)),
                        MathF.Round(eclat.Y - (cote / 2f)),
                        cote,
                        cote
                    ),
                    Blanc,
                    0f
                );

                if (vivants != index)
                {
                    LesEclats[vivants] = eclat;
                }

                vivants++;
            }

            Array.Clear(LesEclats, vivants, _eclats - vivants);
            _eclats = vivants;
        }

        /// <summary>
        /// Guid.Empty is rejected first; otherwise the id must map to a Player in Globals.Entities.
        /// </summary>
        private static bool EstUnJoueur(Guid id) =>
            id != Guid.Empty && Globals.Entities.TryGetValue(id, out var entite) && entite is Player;

        /// <summary>
        /// Needs a non-null argument; Retenir checks touche for null before calling this.
        /// </summary>
        private static bool EstUnMonstre(Entity corps) =>
            corps is not Player && corps.Type == EntityType.GlobalEntity;

        /// <summary>
        /// The same object must still be registered under its id, so a different entity registered
        /// with the same id does not count.
        /// </summary>
        private static bool EstLa(Entity corps) => corps != null
            && !corps.IsDisposed
            && Globals.Entities.TryGetValue(corps.Id, out var la)
            && ReferenceEquals(la, corps);

        /// <summary>
        /// Accepts a technique-kind dash whose author is this shooter or is not recorded.
        /// </summary>
        private static bool EstSaPoussee(Dash glissade, Guid tireur) =>
            Mouvement.GenreDe(glissade) == Mouvement.Genre.Technique
            && (glissade.AuteurId == Guid.Empty || glissade.AuteurId == tireur);

        /// <summary>
        /// pire starts at 2304 and is compared with squared distance, so only flights within 48
        /// units qualify, and it shrinks to each accepted distance; on equal distances the later
        /// flight wins.
        /// </summary>
        private static bool LaPlusProche(Guid tireur, float x, float y, out int index)
        {
            index = -1;
            var pire = 2304f;
            for (var volante = 0; volante < _volantes; volante++)
            {
                ref var fille = ref LesVolantes[volante];
                if (fille.Tireur != tireur)
                {
                    continue;
                }

                var dx = fille.X - x;
                var dy = fille.Y - y;
                var distance = (dx * dx) + (dy * dy);
                if (distance > pire)
                {
                    continue;
                }

                pire = distance;
                index = volante;
            }

            return index >= 0;
        }

        private static void RetirerLaVolante(int index)
        {
            // Shift-down removal keeps the order, and the freed last slot is reset to default;
            // index must be below the live count.
            Array.Copy(LesVolantes, index + 1, LesVolantes, index, _volantes - index - 1);
            LesVolantes[--_volantes] = default;
        }

        private static void RetirerLaRetenue(int index)
        {
            // Same shift-down removal as RetirerLaVolante, applied to LesRetenues.
            Array.Copy(LesRetenues, index + 1, LesRetenues, index, _retenues - index - 1);
            LesRetenues[--_retenues] = default;
        }
    }
}
