using Intersect.Client.General;
using Intersect.Config;
using Intersect.Enums;
using Intersect.Framework.Core.Entities;
using Intersect.Network.Packets.Server;

namespace Intersect.Client.Entities
{
    internal static partial class Heritage
    {
        /// <summary>
        /// L’élan vers la cible agrandit la marche du joueur, il ne la force pas. Chaque trame y met un pas
        /// borné. Sans élan, l’attente fait reculer le joueur d’un corps trop proche.
        /// </summary>
        internal static class Elan
        {
            /// <summary>
            /// Half a pixel of slack so a body sitting right on its smallest gap does not count as
            /// too close.
            /// </summary>
            internal const float JeuDeLEcart = 0.5f;

            private static Budget _budget;
            private static Guid _cibleId;
            private static long _glissadeAuDepart;

            /// <summary>L’allure du recul d’attente.</summary>
            internal const float AllureDAttente = 0.5f;

            /// <summary>
            /// L’appui sous lequel on attend, la réserve de recul qui lui reste, et si le dernier pas donné en
            /// vient.
            /// </summary>
            private static long _attenteDe;
            private static float _reculDAttente;
            private static bool _pasDAttente;

            /// <summary>Le temps, après l’élan, pendant lequel le geste reste rémanent.</summary>
            internal const int RemanenceApresLElanMs = 30;

            /// <summary>La durée de la retombée du montant.</summary>
            internal const int RetombeeDuMontantMs = 80;

            /// <summary>La marge gardée en fin de geste avant la retombée du montant.</summary>
            private const int RetombeeMinMs = 16;

            private static readonly CoupHeritage[] LesCoupsAElan =
            [
                CoupHeritage.Taille,
                CoupHeritage.Revers,
                CoupHeritage.Fente,
                CoupHeritage.Montant,
                CoupHeritage.Lourd,
            ];

            internal struct Budget
            {
                /// <summary>
                /// Open only while distance is left and the age is below the closing time; both are
                /// needed for a step.
                /// </summary>
                public readonly bool Ouvert => Reste > 0f && Age < Ferme;
                public float Reste;
                /// <summary>Pixels parcourus par milliseconde ; 0 pour un pas instantané.</summary>
                public float Vitesse;
                public float Age;
                public float Ferme;
                /// <summary>La réserve de recul quand le corps est trop près de la cible.</summary>
                public float Recul;
                /// <summary>Le pas qui vient est un recul, pris sur <see cref="Recul"/> et non sur <see cref="Reste"/>.</summary>
                public bool EnArriere;
            }

            internal static Budget Nouveau(int elanPx, int elanMs, int impactAuTemps, int suiteMs, int reculMaxPx = 0)
            {
                if (elanPx <= 0)
                {
                    return default;
                }

                // The window closes at impact time plus follow-through, negatives counted as zero:
                // impact 120 and follow 80 close it at 200.
                var ferme = Math.Max(0, impactAuTemps) + Math.Max(0, suiteMs);

                return new Budget
                {
                    Reste = elanPx,
                    Vitesse = elanMs > 0 ? elanPx / (float)Math.Max(1, Math.Min(elanMs, ferme)) : 0f,
                    Age = 0f,
                    Ferme = ferme,
                    Recul = Math.Max(0, reculMaxPx),
                };
            }

            /// <summary>
            /// Le pas qu’offre le budget à cette trame : jamais au-delà de ce qui reste ni de la vitesse fixée à
            /// l’ouverture, et jamais plus près de la cible que le contact. Entravé, le pas est nul mais le temps
            /// passe tout de même.
            /// </summary>
            internal static (float X, float Y) Pas(ref Budget budget, float ecoule, bool entrave, float x, float y, float cibleX, float cibleY, float contact)
            {
                // Cleared at every call so Consommer only charges the recoil reserve when this
                // very step was a retreat.
                budget.EnArriere = false;

                if (budget.Reste <= 0f)
                {
                    return default;
                }

                if (budget.Age >= budget.Ferme)
                {
                    // Le temps du geste est passé : le don retombe à rien.
                    budget.Reste = 0f;

                    return default;
                }

                if (entrave)
                {
                    // Time still passes while blocked, so a hindered lunge still closes on
                    // schedule.
                    budget.Age += Math.Max(0f, ecoule);

                    return default;
                }

                // Le temps emprunté ne dépasse pas le temps qu’il reste au don.
                var temps = Math.Clamp(ecoule, 0f, budget.Ferme - budget.Age);

                budget.Age += Math.Max(0f, ecoule);

                var dx = cibleX - x;
                var dy = cibleY - y;
                var distance = MathF.Sqrt((dx * dx) + (dy * dy));

                // Coincident positions give no direction; stepping would divide by almost zero.
                if (distance < 0.01f)
                {
                    return default;
                }

                // Plus près que le contact, le corps recule sur sa réserve au lieu d’avancer.
                const float JeuDeContact = 0.5f;

                // How far inside the contact distance the body is; retreat starts only past half a
                // pixel of that.
                var contactActif = contact - distance;
                if (contactActif > JeuDeContact && budget.Recul > 0f)
                {
                    var recul = MathF.Min(budget.Recul, contactActif);

                    if (budget.Vitesse > 0f)
                    {
                        // A retreat is limited by the same speed as the advance; an instant budget
                        // retreats the whole amount at once.
                        recul = MathF.Min(recul, budget.Vitesse * temps);
                    }

                    if (recul <= 0f)
                    {
                        return default;
                    }

                    budget.EnArriere = true;

                    return (-dx / distance * recul, -dy / distance * recul);
                }

                var pas = budget.Vitesse > 0f ? MathF.Min(budget.Reste, budget.Vitesse * temps) : budget.Reste;
                // The advance never goes beyond the contact distance, and a step that would is
                // dropped.
                pas = MathF.Min(pas, distance - contact);

                if (pas <= 0f)
                {
                    return default;
                }

                return (dx / distance * pas, dy / distance * pas);
            }

            internal static void Consommer(ref Budget budget, float parcouru)
            {
                // The distance covered is charged to the reserve it came from, never both, and
                // never below zero.
                if (budget.EnArriere)
                {
                    budget.Recul = MathF.Max(0f, budget.Recul - Math.Max(0f, parcouru));
                    return;
                }

                budget.Reste = MathF.Max(0f, budget.Reste - Math.Max(0f, parcouru));
            }

            internal static float Reste => _budget.Reste;

            /// <summary>La réserve de recul, 0 dès qu’il ne reste plus d’élan.</summary>
            internal static float ResteDeRecul => _budget.Reste > 0f ? _budget.Recul : 0f;

            /// <summary>
            /// Ouvre le budget d’élan d’un coup vers sa cible, d’après la table du coup.
            /// </summary>
            internal static void Ouvrir(Player moi, Entity cible, CoupHeritage coup)
            {
                // Reset first so any early return leaves no lunge from the previous blow.
                _budget = default;

                var table = HeritageRegles.Table(coup);

                if (table.ElanPx <= 0)
                {
                    return;
                }

                // A non-directional blow gets no lunge while the player holds a direction.
                if (!HeritageRegles.EstADirection(coup) && moi.DirectionTenuePourLElan())
                {
                    return;
                }

                var options = Options.Instance.Combat.Heritage;

                // Without both world positions, the vertical reach is worked out along an
                // arbitrary horizontal direction.
                var (directionX, directionY) = moi.PositionMonde(out var moiX, out var moiY) &&
                    cible.PositionMonde(out var cibleX, out var cibleY)
                    ? (cibleX - moiX, cibleY - moiY)
                    : (1f, 0f);

                // A recoil reserve exists only for blows whose table has a gap.
                _budget = Nouveau(table.ElanPx, table.ElanMs, HeureDeLImpact(coup, moi.AvanceDuCoupEnCours), options.ElanSuiteMs,
                    table.EcartPx > 0 ? ReserveDeRecul(options.Etats.EcartReculMaxPx, HeritageRegles.AllongeVerticale(coup, directionX, directionY)) : 0);
                _cibleId = cible.Id;
                // The dash timer at opening; any change later means a new dash and ends this
                // lunge.
                _glissadeAuDepart = moi.DashTimer;
            }

            /// <summary>
            /// La réserve de recul : le recul maximal, allongé de l’allonge verticale arrondie au-dessus. Sans
            /// recul maximal, il n’y en a pas.
            /// </summary>
            internal static int ReserveDeRecul(int reculMaxPx, float allongeVerticale)
            {
                // Maximum 12 with vertical reach 3.2 gives 12 + 4 = 16; a non-positive maximum
                // gives 0 whatever the reach.
                return reculMaxPx > 0
                    ? reculMaxPx + (int)MathF.Ceiling(MathF.Max(0f, allongeVerticale))
                    : 0;
            }

            internal static void Fermer()
            {
                _budget = default;
                _attenteDe = 0L;
                _reculDAttente = 0f;
                _pasDAttente = false;
            }

            /// <summary>
            /// Le pas de cette trame : celui de l’élan tant qu’il en reste, sinon celui de l’attente.
            /// </summary>
            internal static (float X, float Y) Pas(Player moi, float x, float y, float ecoule, bool entrave)
            {
                if (_budget.Reste <= 0f)
                {
                    return PasDAttente(moi, x, y, ecoule, entrave);
                }

                // A lunge step is being given, so the next Consommer must charge the lunge, not
                // the waiting reserve.
                _pasDAttente = false;

                // The lunge dies as soon as the blow, its target, the dash or the target's life
                // changes.
                if (!HeritageRegles.Actif ||
                    moi.CoupEnCours == CoupHeritage.Aucun ||
                    moi.CibleDuCoupEnCours != _cibleId ||
                    moi.DashTimer != _glissadeAuDepart ||
                    !Globals.Entities.TryGetValue(_cibleId, out var cible) ||
                    cible == null ||
                    cible.IsDying ||
                    !cible.PositionMonde(out var cibleX, out var cibleY))
                {
                    // Le geste n’a plus de cible vivante : l’élan s’éteint.
                    _budget = default;

                    return default;
                }

                if (entrave)
                {
                    // While blocked, the age catches up with the gesture time minus this frame, so
                    // the window still closes on time.
                    _budget.Age = MathF.Max(_budget.Age, Heritage.TempsDuGeste(moi) - MathF.Max(0f, ecoule));
                }

                return Pas(ref _budget, ecoule, entrave, x, y, cibleX, cibleY, OuSArreteLElan(moi.CoupEnCours, cible.RayonDuCorps, cibleX - x, cibleY - y));
            }

            /// <summary>
            /// L’écart où l’élan d’un coup s’arrête : le rayon de la cible et dix pixels, ou l’écart du coup s’il
            /// va plus loin.
            /// </summary>
            internal static float OuSArreteLElan(CoupHeritage coup, float rayonDeLaCible)
            {
                return OuSArreteLElan(coup, rayonDeLaCible, 1f, 0f);
            }

            internal static float OuSArreteLElan(CoupHeritage coup, float rayonDeLaCible, float ecartX, float ecartY)
            {
                // The stop gap is never under the target radius plus 10: radius 16 stops at 26 or
                // more.
                return MathF.Max(10f + rayonDeLaCible, HeritageRegles.EcartDuCoup(coup, ecartX, ecartY));
            }

            /// <summary>Paie le pas donné sur la réserve d’où il vient.</summary>
            internal static void Consommer(float parcouru)
            {
                if (_pasDAttente)
                {
                    _pasDAttente = false;
                    _reculDAttente = MathF.Max(0f, _reculDAttente - Math.Max(0f, parcouru));
                    return;
                }

                Consommer(ref _budget, parcouru);
            }

            private static (float X, float Y) PasDAttente(Player moi, float x, float y, float ecoule, bool entrave)
            {
                _pasDAttente = false;

                // Zero means no press is waiting, which also clears the remembered press below.
                var attente = HeritageRegles.Actif ? moi.AppuiQuiAttendHeritage : 0L;

                if (attente == 0L)
                {
                    _attenteDe = 0L;

                    return default;
                }

                if (entrave || moi.DirectionTenuePourLElan() || !CorpsTropPres(moi, x, y, out var cibleX, out var cibleY, out var ecart))
                {
                    return default;
                }

                // Un nouvel appui arme une nouvelle réserve.
                if (_attenteDe != attente)
                {
                    _attenteDe = attente;
                    _reculDAttente = ReserveDeRecul(
                        Options.Instance.Combat.Heritage.Etats.EcartReculMaxPx,
                        HeritageRegles.AllongeVerticaleMax(cibleX - x, cibleY - y));
                }

                var pas = PasEnArriere(_reculDAttente, AllureDAttente, ecoule, x, y, cibleX, cibleY, ecart);
                // Recorded so Consommer charges the waiting reserve only when a step really came
                // from it.
                _pasDAttente = pas.X != 0f || pas.Y != 0f;

                return pas;
            }

            /// <summary>
            /// Le plus petit écart d’arrêt parmi les coups à élan et à écart ; 0 s’il n’y en a aucun.
            /// </summary>
            internal static float PlusPetitEcart(float rayonDeLaCible, float ecartX, float ecartY)
            {
                var petit = 0f;

                foreach (var coup in LesCoupsAElan)
                {
                    var table = HeritageRegles.Table(coup);

                    if (table.ElanPx <= 0 || table.EcartPx <= 0)
                    {
                        continue;
                    }

                    var ecart = OuSArreteLElan(coup, rayonDeLaCible, ecartX, ecartY);

                    // A first value of 0 marks "none yet", so the minimum works without seeding
                    // from infinity.
                    petit = petit <= 0f ? ecart : MathF.Min(petit, ecart);
                }

                return petit;
            }

            /// <summary>Le pas de recul loin de la cible, borné par la réserve, l’écart manquant et l’allure.</summary>
            internal static (float X, float Y) PasEnArriere(float reserve, float allure, float ecoule, float x, float y, float cibleX, float cibleY, float ecart)
            {
                var dx = cibleX - x;
                var dy = cibleY - y;
                var distance = MathF.Sqrt((dx * dx) + (dy * dy));
                var recul = ecart - distance;

                // Shortfalls of half a pixel or less are ignored, which stops jitter around the
                // gap.
                if (reserve <= 0f || distance < 0.01f || recul <= 0.5f)
                {
                    return default;
                }

                // The step is bounded by reserve, shortfall and pace times elapsed time: 0.5 px/ms
                // over 16 ms allows 8 px.
                var pas = MathF.Min(MathF.Min(reserve, recul), MathF.Max(0f, allure * ecoule));

                return pas <= 0f ? default : (-dx / distance * pas, -dy / distance * pas);
            }

            /// <summary>
            /// Le corps attaquable le plus proche qui est en deçà de son plus petit écart : un PNJ hostile ou la
            /// cible du joueur.
            /// </summary>
            private static bool CorpsTropPres(Player moi, float x, float y, out float cibleX, out float cibleY, out float ecart)
            {
                cibleX = cibleY = ecart = 0f;

                var plusPres = float.MaxValue;

                foreach (var entite in Globals.Entities.Values)
                {
                    if (entite == null || ReferenceEquals(entite, moi) || entite.IsDying || !entite.CanBeAttacked ||
                        entite.Z != moi.Z || entite is Resource ||
                        !entite.PositionMonde(out var candidateX, out var candidateY))
                    {
                        continue;
                    }

                    // Only non-critter global entities that are neither neutral nor guards count
                    // as aggressive; anything else counts only if it is the player's target.
                    var aggressif = entite.Type == EntityType.GlobalEntity && entite is not Critter &&
                        entite.Aggression is not (NpcAggression.Neutral or NpcAggression.Guard);

                    if (!aggressif && entite.Id != moi.TargetId)
                    {
                        continue;
                    }

                    var distance = MathF.Sqrt(((candidateX - x) * (candidateX - x)) + ((candidateY - y) * (candidateY - y)));
                    var ecartMin = PlusPetitEcart(entite.RayonDuCorps, candidateX - x, candidateY - y);

                    // Keeps the nearest body that is inside its own smallest gap less the slack.
                    if (distance >= plusPres || distance >= ecartMin - JeuDeLEcart)
                    {
                        continue;
                    }

                    (plusPres, cibleX, cibleY, ecart) = (distance, candidateX, candidateY, ecartMin);
                }

                return plusPres < float.MaxValue;
            }

            /// <summary>
            /// La fente reste rémanente pendant son élan et un court temps après, si les rémanences sont
            /// activées.
            /// </summary>
            internal static bool Remanent(CoupHeritage coup, long tempsDuGeste)
            {
                // The lunge lingers from time 0 until the lunge time plus 30 ms.
                return coup == CoupHeritage.Fente &&
                       Options.Instance.Combat.Heritage.Remanences &&
                       tempsDuGeste >= 0L &&
                       tempsDuGeste < HeritageRegles.Table(coup).ElanMs + RemanenceApresLElanMs;
            }

            internal static bool Remanent(Entity entite)
            {
                if (!HeritageRegles.Actif || entite is not Player)
                {
                    return false;
                }

                var coup = entite.CoupEnCours;

                return coup == CoupHeritage.Fente && Remanent(coup, Heritage.TempsDuGeste(entite));
            }

            /// <summary>
            /// La hauteur du bond du montant : nulle pendant l’armement, montante jusqu’à l’impact, tenue, puis
            /// retombant avant la fin du geste.
            /// </summary>
            internal static float HauteurDuMontant(int ecoule, int duree, int avance)
            {
                var bond = Options.Instance.Combat.Heritage.MontantBondPx;

                if (bond <= 0 || duree <= 0 || ecoule < 0 || ecoule >= duree)
                {
                    return 0f;
                }

                var table = HeritageRegles.Table(CoupHeritage.Montant);

                avance = Math.Max(0, avance);

                var total = duree + avance;
                var temps = ecoule + avance;
                // Timing is reckoned from the gesture start plus the advance; impact and wind-up
                // are clamped so 0 ≤ armement ≤ impact ≤ total.
                var impact = Math.Clamp(table.ImpactMs, 0, total);
                var armement = Math.Clamp(table.ArmementTenuMs, 0, impact);

                if (temps < armement)
                {
                    return 0f;
                }

                if (temps < impact)
                {
                    // A linear rise: with wind-up 40, impact 140 and a 20 px bound, time 90 gives
                    // 10 px.
                    return (float)(bond * (temps - armement)) / (impact - armement);
                }

                // The hold ends no later than 16 ms before the end, and never before impact.
                var finDeTenue = Math.Max(impact, Math.Min(impact + Math.Max(0, table.TenueMs), total - RetombeeMinMs));

                if (temps < finDeTenue)
                {
                    return bond;
                }

                var retombee = Math.Min(RetombeeDuMontantMs, total - finDeTenue);

                // A linear fall over at most 80 ms; with no time left the height drops straight to
                // zero.
                return retombee > 0 ? bond * MathF.Max(0f, 1f - ((float)(temps - finDeTenue) / retombee)) : 0f;
            }

            internal static float HauteurDuMontant(Entity entite)
            {
                if (entite is not Player || entite.Dashing != null || entite.CoupEnCours != CoupHeritage.Montant)
                {
                    return 0f;
                }

                return HauteurDuMontant((int)Heritage.TempsDuGeste(entite), entite.DureeDuGeste(), entite.AvanceDuCoupEnCours);
            }
        }
    }
}
