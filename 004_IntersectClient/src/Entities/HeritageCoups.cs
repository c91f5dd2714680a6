namespace Intersect.Client.Entities;

using System;
using System.Collections.Generic;

using Intersect.Client.General;
using Intersect.Client.Maps;
using Intersect.Config;
using Intersect.Enums;
using Intersect.Framework.Core;
using Intersect.Framework.Core.Entities;
using Intersect.Framework.Core.Timing;

using static Intersect.Framework.Core.Entities.CorpsACorps;

internal static partial class Heritage
{
    internal static partial class Coups
    {
        /// <summary>A quelle hauteur au-dessus des pieds un coup vient toucher la cible.</summary>
        internal const float HauteurDuContact = 16f;

        /// <summary>
        /// Smallest direction component used for a strike.
        /// </summary>
        internal const float SensMin = 0.5f;

        internal const float MarqueSousLesPieds = 1f;

        /// <summary>Ce que le direct retranche au recul avant de laisser des talons sur le sol, en pixels.</summary>
        internal const float TalonsCourtsRetraitPx = 2f;

        /// <summary>Ce que le souffle et la fauche retranchent au recul avant de marquer le sol, en pixels.</summary>
        internal const float TalonsLongsRetraitPx = 4f;

        /// <summary>Combien les talons du souffle restent sur le sol.</summary>
        internal const int TalonsLongsVieMs = 5000;

        /// <summary>Combien dure le sillon du crochet et de la fauche.</summary>
        internal const int TraitFinVieMs = 4000;

        /// <summary>Où passent les fissures sous les pieds de la cible.</summary>
        internal const float FissuresSousLesPieds = 2f;

        /// <summary>L'échelle du dessin d'un pied critique.</summary>
        internal const float EchelleDuCritique = 1.5f;

        /// <summary>La durée maximale du blanc sur la cible.</summary>
        internal const int BlancPlafondMs = 105;

        /// <summary>Le nombre de grains que recrache le montant.</summary>
        internal const int GrainsDuMontant = 4;

        /// <summary>Le nombre de bouffées de l'épaule.</summary>
        internal const int BouffeesDeLEpaule = 3;

        /// <summary>Les grains par bouffée.</summary>
        internal const int GrainsParBouffee = 5;

        /// <summary>Le temps entre deux bouffées.</summary>
        internal const int BouffeesEcartMs = 60;

        /// <summary>De combien une bouffée part derrière la cible, en pixels.</summary>
        internal const float BouffeeDerrierePx = 6f;

        /// <summary>De combien l'axe des bouffées penche.</summary>
        internal const float BouffeePenche = 0.5f;

        /// <summary>Le nombre de grains de l'élan.</summary>
        internal const int GrainsDeLElan = 5;

        /// <summary>Combien dure la première image de l'élan.</summary>
        internal const int ElanImageVieMs = 300;

        /// <summary>L'opacité à la naissance de la première image de l'élan.</summary>
        internal const float ElanImageForce = 0.85f;

        /// <summary>L'écart minimal de la première image de l'élan, en pixels.</summary>
        internal const float ElanImageEcartPx = 1f;

        /// <summary>Combien dure la deuxième image de l'élan.</summary>
        internal const int ElanSecondeVieMs = 280;

        /// <summary>L'opacité à la naissance de la deuxième image de l'élan.</summary>
        internal const float ElanSecondeForce = 0.7f;

        /// <summary>L'écart minimal de la deuxième image de l'élan, en pixels.</summary>
        internal const float ElanSecondeEcartPx = 6f;

        /// <summary>Le nombre de traits de l'élan.</summary>
        internal const int ElanTraits = 4;

        /// <summary>La largeur des traits de l'élan, en pixels.</summary>
        internal const float ElanTraitsLargePx = 26f;

        /// <summary>Combien les traits de l'élan durent après l'impact.</summary>
        internal const int ElanTraitsEnPlusMs = 140;

        /// <summary>L'élan qui reste à faire en deçà duquel on ne le montre pas, en pixels.</summary>
        internal const float ElanAMontrerPx = 6f;

        /// <summary>
        /// How long ago a strike may have ended and still be treated as the current one.
        /// </summary>
        internal const int CoupFiniDepuisMs = 300;

        /// <summary>La date d'un coup qu'on n'a jamais vu.</summary>
        private const long Jamais = -4611686018427387904L;

        /// <summary>Pendant ce temps, la fauche d'un autre attaquant ne se dessine qu'une fois.</summary>
        internal const int FaucheUneBandeMs = 200;

        /// <summary>Le nombre de suites en attente au plus ; au-delà, la plus ancienne est oubliée.</summary>
        internal const int SuitesMax = 32;

        /// <summary>Une suite est perdue passé cette marge : mieux vaut rien que la voir apparaître longtemps après.</summary>
        internal const int SuitePerimeeMs = 500;

        /// <summary>Les couples que <see cref="Compter"/> garde en mémoire avant de faire de la place.</summary>
        internal const int PairesMax = 32;

        /// <summary>Les fauches dont se souvient <see cref="LaFaucheSeMontre"/> avant de les effacer toutes ensemble.</summary>
        internal const int FauchesMax = 16;

        /// <summary>
        /// Number of live entries at the front of Suites; the slots after it are cleared.
        /// </summary>
        private static int _suites;

        /// <summary>Le dessin du coup ; faux pour un coup qui n'en a pas.</summary>
        internal static bool DessinDe(CoupHeritage coup, out Dessin dessin) => (dessin = coup switch
        {
            CoupHeritage.Direct => new(
                "direct", Repere.Contact, -TalonsCourtsRetraitPx, 0f, CoucheDEffet.SousLesCimes, Suivi.Personne),
            CoupHeritage.Crochet => new(
                "crochet", Repere.Contact, -TalonsCourtsRetraitPx, -5f, CoucheDEffet.SousLesCimes, Suivi.Personne),
            CoupHeritage.PiedEnLAir => new(
                "pied", Repere.Contact, -TalonsLongsRetraitPx, 0f, CoucheDEffet.SousLesCimes, Suivi.Personne),
            CoupHeritage.Souffle => new(
                "souffle", Repere.Dos, -TalonsCourtsRetraitPx, TalonsCourtsRetraitPx, CoucheDEffet.DerriereUnCorps,
                Suivi.LaCible),
            CoupHeritage.Montant => new(
                "langues", Repere.PiedsDeLaCible, 0f, MarqueSousLesPieds + FissuresSousLesPieds,
                CoucheDEffet.DerriereUnCorps, Suivi.LaCible),
            CoupHeritage.FaucheAuSol or CoupHeritage.FaucheEnPlusieurs => new(
                "fauche", Repere.PiedsDeLAttaquant, 0f, 2f, CoucheDEffet.Sol, Suivi.LAttaquant),
            var _ => default,
        })
            .Bande is not null;

        /// <summary>Sur une cible lourde, le montant passe devant le corps ; sinon la couche du dessin.</summary>
        internal static CoucheDEffet CoucheSur(in Dessin dessin, CoupHeritage coup, bool lourd) =>
            lourd && coup == CoupHeritage.Montant ? CoucheDEffet.DevantUnCorps : dessin.Couche;

        /// <summary>Le montant sur une cible légère se plante dans le sol.</summary>
        internal static bool Enracinee(CoupHeritage coup, bool lourd) => coup == CoupHeritage.Montant && !lourd;

        /// <summary>C'est d'où les talons du coup vont reculer sur le sol : en arrière du rayon pour une cible lourde, sous ses pieds sinon.</summary>
        internal static (float X, float Y) DepartDesTalons(
            float piedsX, float solY, float reculX, float reculY, float rayon, bool lourd) =>
            lourd ? (piedsX - reculX * rayon, solY - reculY * rayon) : (piedsX, solY);

        /// <summary>
        ///   Le recul de l'élan qui reste à faire vers la cible du dernier coup, en pixels.
        ///   <para>Sans cible connue, il n'est pas un nombre.</para>
        /// </summary>
        internal static float ElanAFaire(Entity attaquant, CoupHeritage coup)
        {
            var cible = attaquant.CibleDuDernierCoupHeritage;

            // Any missing link, such as no target, an unknown entity or no world position, gives
            // NaN instead of a distance.
            return cible != Guid.Empty &&
                Globals.Entities.TryGetValue(cible, out var corps) && corps is not null &&
                attaquant.PositionMonde(out var deX, out var deY) && corps.PositionMonde(out var versX, out var versY)
                ? ElanAFaire(versX - deX, versY - deY, coup, corps.RayonDuCorps)
                : float.NaN;
        }

        /// <summary>Le recul de l'élan qui reste à faire pour ce coup, à cette distance de la cible.</summary>
        internal static float ElanAFaire(float distance, CoupHeritage coup, float rayonDeLaCible) =>
            distance - Elan.OuSArreteLElan(coup, rayonDeLaCible);

        /// <summary>Le même recul en deux axes.</summary>
        internal static float ElanAFaire(float ecartX, float ecartY, CoupHeritage coup, float rayonDeLaCible) =>
            MathF.Sqrt(ecartX * ecartX + ecartY * ecartY) -
            Elan.OuSArreteLElan(coup, rayonDeLaCible, ecartX, ecartY);

        /// <summary>Un élan trop court ne se montre pas ; un élan inconnu se montre.</summary>
        internal static bool LElanSeMontre(float elan) => !(elan <= ElanAMontrerPx);

        /// <summary>L'écart de deux corps sur le sol, ou l'axe du regard de l'attaquant quand ils se touchent presque.</summary>
        internal static (float X, float Y) Ecart(float deX, float deY, float versX, float versY, Direction regard)
        {
            var ecartX = versX - deX; var ecartY = versY - deY;

            // Below half a pixel of separation (0.25 squared), the attacker's facing gives the
            // direction instead, so Sens never gets a zero vector.
            return ecartX * ecartX + ecartY * ecartY >= 0.25f
                ? (ecartX, ecartY)
                : CorpsACorps.Vecteur(regard);
        }

        /// <summary>Le sens du coup ramené à l'axe dominant de l'écart.</summary>
        internal static (float X, float Y) Sens(float ecartX, float ecartY) => MathF.Abs(ecartX) >= MathF.Abs(ecartY)
                ? (ecartX < 0f ? -1f : 1f, 0f)
                : (0f, ecartY < 0f ? -1f : 1f);

        /// <summary>Le sens du coup de l'attaquant vers la cible.</summary>
        internal static (float X, float Y) Sens(Entity attaquant, Entity cible)
        {
            var de = attaquant.Origin;
            var vers = cible.Origin;
            var (ecartX, ecartY) = Ecart(de.X, de.Y, vers.X, vers.Y, attaquant.DirectionFacing);

            return Sens(ecartX, ecartY);
        }

        /// <summary>Où la ligne <em>s'arrête</em> sur la cible : au bord de son corps du côté qui vient du coup.</summary>
        internal static (float X, float Y) Contact(
            float piedsX, float piedsY, float hauteur, float rayon, float ux, float uy) =>
            (piedsX - ux * rayon, piedsY - HauteurDuContact - hauteur - uy * rayon);

        /// <summary>La place de départ du dessin selon son repère.</summary>
        internal static (float X, float Y) Place(
            in Dessin dessin, float cibleX, float cibleY, float hauteur, float rayon,
            float attaquantX, float attaquantY, float ux, float uy)
        {
            switch (dessin.Repere)
            {
                case Repere.PiedsDeLaCible:
                    return (cibleX, cibleY + dessin.VersLeBas);

                case Repere.PiedsDeLAttaquant:
                    return (attaquantX, attaquantY + dessin.VersLeBas);

                default:
                    // For Dos the drawing is placed beyond the far side of the body along the
                    // strike, otherwise on the near edge; LeLongDuCoup then shifts it further
                    // along the strike.
                    var saDistance = (dessin.Repere == Repere.Dos ? rayon : -rayon) + dessin.LeLongDuCoup;

                    return (cibleX + ux * saDistance, cibleY - HauteurDuContact - hauteur + uy * saDistance + dessin.VersLeBas);
            }
        }

        /// <summary>La poussière du sol à cet endroit : d'herbe ou de sable.</summary>
        internal static Color[] Poussiere(float x, float y) =>
            Meteo.EstHerbe(x, y) ? PoussiereDHerbe : PoussiereDeSable;

        /// <summary>Le nombre de couples auteur et cible en mémoire.</summary>
        internal static int Paires => Portes.Count;

        private static bool DansLeFil(long maintenant, long coupA, int filMs) =>
            maintenant >= coupA && maintenant - coupA < filMs;

        /// <summary>Le rang de ce coup dans la série du même auteur sur la même cible : un, deux ou trois.</summary>
        internal static int Compter(Guid attaquant, Guid cible, long maintenant, int filMs)
        {
            // The key is ordered, so A hitting B and B hitting A are counted separately.
            var paire = (attaquant, cible);
            var compte = 1;
            // Jamais is far enough in the past that a pair seen only once can never fall inside
            // the window when its older date is tested later.
            var precedente = Jamais;

            if (Portes.TryGetValue(paire, out var dates))
            {
                precedente = dates.Derniere;
                // The rank climbs only while each stored hit lies within filMs of now; a date
                // later than now does not count. With a 600 ms window and hits at 0, 300 and 700,
                // the hit at 700 ranks 2, because 0 is 700 ms old.
                if (DansLeFil(maintenant, dates.Derniere, filMs))
                {
                    compte++;
                    if (DansLeFil(maintenant, dates.Precedente, filMs))
                    {
                        compte++;
                    }
                }
            }
            else if (Portes.Count >= PairesMax)
            {
                FaireDeLaPlace(maintenant, filMs);
            }

            // The previous last date moves into the older slot, so only the two most recent hits
            // per pair are kept.
            Portes[paire] = (maintenant, precedente);

            return compte;
        }

        private static void FaireDeLaPlace(long maintenant, int filMs)
        {
            Perimees.Clear();
            foreach (var (paire, dates) in Portes)
            {
                if (!DansLeFil(maintenant, dates.Derniere, filMs))
                {
                    Perimees.Add(paire);
                }
            }

            // If every pair is still inside its window, the whole table is emptied rather than
            // letting it grow past PairesMax, which resets all counts to one.
            if (Perimees.Count == 0)
            {
                Portes.Clear();
                return;
            }

            foreach (var paire in Perimees)
            {
                Portes.Remove(paire);
            }

            Perimees.Clear();
        }

        /// <summary>Les grains d'un coup selon son rang dans la série.</summary>
        internal static int Grains(HeritageAllureOptions allure, int compte) => compte switch
        {
            <= 1 => allure.Grains1,
            2 => allure.Grains2,
            _ => allure.Grains3,
        };

        /// <summary>La durée du blanc sur la cible, bornée.</summary>
        internal static int Blanc(HeritageAllureOptions allure) => Math.Clamp(allure.BlancMs, 0, BlancPlafondMs);

        /// <summary>Le coup en cours de l'entité, ou son dernier tant qu'il n'est pas trop ancien.</summary>
        internal static CoupHeritage CoupDe(Entity entite, long maintenant)
        {
            var enCours = entite.CoupEnCours;
            if (enCours != default)
            {
                return enCours;
            }

            var dernier = entite.DernierCoupHeritage;
            // The last strike is still reported for CoupFiniDepuisMs after it ends; from then on it
            // counts as none.
            if (dernier == default || maintenant >= entite.FinDuDernierCoupHeritage + CoupFiniDepuisMs)
            {
                return default;
            }

            return dernier;
        }

        /// <summary>Un pied en l'air est critique sur une cible prise de flanc.</summary>
        internal static bool PiedCritique(Entity cible, CoupHeritage coup, long maintenant)
        {
            var heritage = Options.Instance.Combat.Heritage;

            return coup == CoupHeritage.PiedEnLAir && heritage.Allure.Actif && heritage.Etats.CritiqueSurFlanc &&
                EtatsVus.Vif(cible.Id, EtatHeritage.DeFlanc, maintenant);
        }

        /// <summary>La cible est-elle assez proche pour que la fauche la prenne.</summary>
        internal static bool ALaPorteeDeLaFauche(Entity attaquant, Entity cible)
        {
            var de = attaquant.Origin;
            var vers = cible.Origin;
            var ecartX = vers.X - de.X;
            var ecartY = vers.Y - de.Y;
            var portee = Options.Instance.Combat.Heritage.Etats.FaucheRayonPx + cible.RayonDuCorps +
                HeritageRegles.Table(CoupHeritage.FaucheAuSol).ReculPx;

            return ecartX * ecartX + ecartY * ecartY < portee * portee;
        }

        /// <summary>
        ///   La fauche ne se dessine qu'une fois par passage.
        ///   <para>Pour le joueur, sur sa propre cible ; pour un autre, une fois par <see cref="FaucheUneBandeMs"/>.</para>
        /// </summary>
        private static bool LaFaucheSeMontre(Entity attaquant, Entity cible, long maintenant)
        {
            // For the local player, the sweep is drawn only on the target it last aimed at, so
            // each sweep shows once even when it hits several bodies.
            if (ReferenceEquals(attaquant, Globals.Me))
            {
                return cible.Id == attaquant.CibleDuDernierCoupHeritage;
            }

            // Another attacker's sweeps within FaucheUneBandeMs of the last drawn one are not
            // drawn again; a stored date later than now does not block.
            if (Fauches.TryGetValue(attaquant.Id, out var derniere) && maintenant >= derniere &&
                maintenant - derniere < FaucheUneBandeMs)
            {
                return false;
            }

            // Once FauchesMax attackers are remembered, everything is forgotten together, so some
            // sweep may be drawn twice.
            if (Fauches.Count >= FauchesMax)
            {
                Fauches.Clear();
            }

            Fauches[attaquant.Id] = maintenant;

            return true;
        }

        internal static void Jouer(Entity attaquant, Entity cible, CoupHeritage coup, int rang) =>
            Jouer(attaquant, cible, coup, rang, Global.Milliseconds);

        /// <summary>Joue l'impact d'un coup sur la cible : dessin, blanc, marques au sol, poussière et lueur.</summary>
        internal static bool Jouer(Entity attaquant, Entity cible, CoupHeritage coup, int rang, long maintenant)
        {
            var heritage = Options.Instance.Combat.Heritage;
            var allure = heritage.Allure;
            if (!allure.Actif || !DessinDe(coup, out var dessin))
            {
                return false;
            }

            var de = attaquant.Origin;
            var vers = cible.Origin;
            var (ecartX, ecartY) = Ecart(de.X, de.Y, vers.X, vers.Y, attaquant.DirectionFacing);
            var (ux, uy) = Sens(ecartX, ecartY);
            var hauteur = Echanges.Hauteur(cible);
            var rayon = cible.RayonDuCorps;
            var fauche = HeritageRegles.EstUneFauche(coup);
            var lourd = Echanges.EstLourd(cible);

            // The hit still whitens and squashes the target even when a repeated sweep skips its
            // drawing.
            if (!fauche || LaFaucheSeMontre(attaquant, cible, maintenant))
            {
                var (x, y) = Place(in dessin, vers.X, vers.Y, hauteur, rayon, de.X, de.Y, ux, uy);
                var critique = PiedCritique(cible, coup, maintenant);
                var suivi = dessin.Suit switch
                {
                    Suivi.LaCible => cible.Id,
                    Suivi.LAttaquant => attaquant.Id,
                    _ => Guid.Empty,
                };

                // Only a drawing that was actually placed gets rooted, and only on a light target.
                if (Heritage.Effets.Bande(
                        dessin.Bande, x, y, ux, uy, CoucheSur(in dessin, coup, lourd),
                        critique ? EchelleDuCritique : 1f, suivi, 0, maintenant) &&
                    Enracinee(coup, lourd))
                {
                    Heritage.Effets.PlanterLaDerniere();
                }

                if (fauche)
                {
                    Heritage.Mouvement.LaFaucheTouche(attaquant, ux, uy, maintenant);
                }
            }

            cible.HitWhiteUntil = maintenant + Blanc(allure);
            Heritage.Corps.Ecraser(cible.Id, allure.EcraseMs, maintenant);

            // A tenacious target gets only its own glow, with no counting, ground marks, dust or
            // flash; because of this early return, such hits never advance the combo count.
            if (Heritage.Actif && Heritage.Riposte.Tenace(cible.Id, maintenant))
            {
                return Heritage.Riposte.LueurSurUnCorpsTenace(vers.X, vers.Y, hauteur, rayon, ux, uy);
            }

            var grains = Grains(allure, Compter(attaquant.Id, cible.Id, maintenant, heritage.Etats.FilMs));
            var regles = HeritageRegles.Table(coup);
            // Players are never pushed back, so with a zero recoil none of the recoil-length
            // ground marks appear.
            var (reculX, reculY, recul) = cible is Player
                ? (0f, 0f, 0f)
                : HeritageRegles.Recul(coup, ecartX, ecartY, lourd);
            var solY = vers.Y + 1f;
            var tons = Poussiere(vers.X, vers.Y);
            var (talonsX, talonsY) = DepartDesTalons(vers.X, solY, reculX, reculY, rayon, lourd);

            switch (coup)
            {
                case CoupHeritage.Direct:
                    // The heel marks are shorter than the recoil by 2 px and are skipped under 1
                    // px; a recoil of 10 leaves 8 px of heels.
                    var talonsCourts = recul - TalonsCourtsRetraitPx;
                    if (talonsCourts >= 1f)
                    {
                        Heritage.Sol.Talons(
                            talonsX, talonsY, reculX * talonsCourts, reculY * talonsCourts, regles.ReculMs,
                            allure.TalonsVieMs, maintenant);
                    }

                    Poudrer(vers.X, vers.Y, grains, MathF.Atan2(uy, ux), in JetDuDirect, tons, maintenant);
                    break;

                case CoupHeritage.Crochet:
                    if (recul >= 1f)
                    {
                        Heritage.Sol.Sillon(
                            vers.X, solY, reculX * recul, reculY * recul, regles.ReculMs, TraitFinVieMs, true,
                            maintenant);
                    }

                    Poudrer(
                        vers.X, vers.Y, grains, recul > 0f ? MathF.Atan2(reculY, reculX) : MathF.Atan2(uy, ux),
                        in JetDuCrochet, tons, maintenant);
                    break;

                case CoupHeritage.Souffle:
                    var talonsLongs = recul - TalonsLongsRetraitPx;
                    if (talonsLongs >= 1f)
                    {
                        Heritage.Sol.Talons(
                            talonsX, talonsY, reculX * talonsLongs, reculY * talonsLongs, regles.ReculMs,
                            TalonsLongsVieMs, maintenant);
                        Heritage.Son.Talons(cible);
                    }

                    // The puffs leave behind the target, with the axis tilted by half a radian
                    // against the horizontal sign; on a vertical strike it tilts as if X were 1.
                    var axe = MathF.Atan2(-uy, -ux) - BouffeePenche * (ux != 0f ? ux : 1f);
                    for (var bouffee = 0; bouffee < BouffeesDeLEpaule; bouffee++)
                    {
                        // Each puff follows the target's current position when it plays; 3 puffs
                        // at 60 ms apart land at 0, 60 and 120 ms.
                        BouffeePlusTard(
                            cible.Id, bouffee * BouffeesEcartMs, -ux * BouffeeDerrierePx, -uy * BouffeeDerrierePx,
                            GrainsParBouffee, axe, in JetDeLEpaule, maintenant);
                    }

                    break;

                case CoupHeritage.Montant:
                    Heritage.Sol.Fissures(vers.X, vers.Y + FissuresSousLesPieds, maintenant);
                    // Minus half pi points straight up on screen, where Y grows downward.
                    Poudrer(vers.X, vers.Y, GrainsDuMontant, -MathF.PI / 2f, in JetDuMontant, tons, maintenant);
                    break;

                case CoupHeritage.FaucheAuSol:
                case CoupHeritage.FaucheEnPlusieurs:
                    var sillon = recul - TalonsLongsRetraitPx;
                    if (sillon >= 1f)
                    {
                        Heritage.Sol.Sillon(
                            vers.X, solY, reculX * sillon, reculY * sillon, regles.ReculMs, TraitFinVieMs, true,
                            maintenant);
                    }

                    Poudrer(vers.X, vers.Y, grains, MathF.Atan2(ecartY, ecartX), in JetDeLaFauche, tons, maintenant);
                    break;
            }

            var (contactX, contactY) = Contact(vers.X, vers.Y, hauteur, rayon, ux, uy);
            KiLight.AddFlash(contactX, contactY, Or, true);

            return true;
        }

        private static void Poudrer(float x, float y, int nombre, float axe, in Jet jet, Color[] tons, long maintenant) =>
            Heritage.Particules.Lancer(
                x, y, nombre, axe, jet.Ouvert, jet.VMin, jet.VMax, jet.Gravite, jet.VieMs, tons, jet.Tirets,
                float.NaN, 0, null, Globals.Random, maintenant);

        internal static void Partir(Entity attaquant, CoupHeritage coup) =>
            Partir(attaquant, coup, Global.Milliseconds);

        /// <summary>Le départ du souffle : images et traits de l'élan, et la poussière qu'il soulève.</summary>
        internal static bool Partir(Entity attaquant, CoupHeritage coup, long maintenant)
        {
            if (coup != CoupHeritage.Souffle || !Options.Instance.Combat.Heritage.Allure.Actif)
            {
                return false;
            }

            var de = attaquant.Origin;
            var versX = de.X;
            var versY = de.Y;
            var cible = attaquant.CibleDuDernierCoupHeritage;
            // Without a known target, the attacker's own position is used, so Ecart falls back to
            // the facing direction.
            if (cible != Guid.Empty && Globals.Entities.TryGetValue(cible, out var corps) && corps is not null)
            {
                var sonOrigine = corps.Origin;
                versX = sonOrigine.X;
                versY = sonOrigine.Y;
            }

            var (ecartX, ecartY) = Ecart(de.X, de.Y, versX, versY, attaquant.DirectionFacing);
            var (ux, uy) = Sens(ecartX, ecartY);
            var impactMs = Heritage.HeureDeLImpact(coup, attaquant.AvanceDuCoupEnCours);

            if (LElanSeMontre(ElanAFaire(attaquant, coup)))
            {
                Heritage.Fantomes.Laisser(
                    attaquant.Id, ElanImageVieMs, ElanImageForce, CremeDeLElan, ElanImageEcartPx, maintenant);
                // The second image comes halfway to impact, and the lines last 140 ms beyond
                // impact.
                ImagePlusTard(
                    attaquant.Id, impactMs / 2, ElanSecondeVieMs, ElanSecondeForce, CremeDeLElan, ElanSecondeEcartPx,
                    maintenant);
                Heritage.Traits.Lancer(
                    attaquant.Id, ux, uy, impactMs + ElanTraitsEnPlusMs, ElanTraits, ElanTraitsLargePx, maintenant);
            }

            Poudrer(de.X, de.Y, GrainsDeLElan, MathF.Atan2(-uy, -ux), in JetDeLElan, Poussiere(de.X, de.Y), maintenant);

            return true;
        }

        /// <summary>Le nombre de suites en attente.</summary>
        internal static int EnAttente => _suites;

        /// <summary>Une bouffée de grains autour d'un corps, plus tard.</summary>
        internal static void BouffeePlusTard(
            Guid corps, int retardMs, float ecartX, float ecartY, int nombre, float axe, in Jet jet, long maintenant)
        {
            var suite = new PlusTard
            {
                A = maintenant + Math.Max(0, retardMs),
                Genre = Genre.Bouffee,
                Corps = corps,
                EcartX = ecartX,
                EcartY = ecartY,
                Axe = axe,
                Nombre = nombre,
                Jet = jet,
            };
            Plus(in suite, maintenant);
        }

        /// <summary>Une image d'un corps, plus tard.</summary>
        internal static void ImagePlusTard(
            Guid corps, int retardMs, int vieMs, float force, Color couleur, float ecartMin, long maintenant)
        {
            var suite = new PlusTard
            {
                A = maintenant + Math.Max(0, retardMs),
                Genre = Genre.Image,
                Corps = corps,
                VieMs = vieMs,
                Force = force,
                Couleur = couleur,
                EcartMin = ecartMin,
            };
            Plus(in suite, maintenant);
        }

        private static void Plus(in PlusTard suite, long maintenant)
        {
            // A follow-up whose time has already come, such as a zero or negative delay clamped to
            // now, is played at once and never enters the queue.
            if (suite.A <= maintenant)
            {
                Faire(in suite, maintenant);
                return;
            }

            // When the queue is full, the oldest pending follow-up is dropped by shifting the
            // array left by one, so the order of arrival is kept and the newest always finds a
            // slot; with SuitesMax at 32, the entry at index 0 is lost and index 31 takes the new
            // one.
            if (_suites == SuitesMax)
            {
                Array.Copy(Suites, 1, Suites, 0, SuitesMax - 1);
                _suites--;
            }

            Suites[_suites++] = suite;
        }

        private static void Faire(in PlusTard suite, long maintenant)
        {
            switch (suite.Genre)
            {
                case Genre.Bouffee:
                    if (!Globals.Entities.TryGetValue(suite.Corps, out var corps) || corps is null)
                    {
                        return;
                    }

                    var origine = corps.Origin;
                    var x = origine.X + suite.EcartX;
                    var y = origine.Y + suite.EcartY;
                    Poudrer(x, y, suite.Nombre, suite.Axe, in suite.Jet, Poussiere(x, y), maintenant);
                    return;

                case Genre.Image:
                    var couleur = suite.Couleur;
                    // An image without a colour is dropped silently.
                    if (couleur is not null)
                    {
                        Heritage.Fantomes.Laisser(suite.Corps, suite.VieMs, suite.Force, couleur, suite.EcartMin, maintenant);
                    }

                    return;
            }
        }

        /// <summary>Fait les suites arrivées à leur heure, oublie celles trop anciennes et garde les autres.</summary>
        internal static void Suivre(long maintenant)
        {
            if (_suites == 0)
            {
                return;
            }

            var gardees = 0;
            // Compaction happens in place: entries still waiting are slid down to the front in
            // their original order, entries that are due are played, and entries more than
            // SuitePerimeeMs late are dropped without being played.
            for (var index = 0; index < _suites; index++)
            {
                ref var suite = ref Suites[index];
                if (maintenant < suite.A)
                {
                    if (gardees != index)
                    {
                        Suites[gardees] = suite;
                    }

                    gardees++;
                }
                else if (maintenant - suite.A <= SuitePerimeeMs)
                {
                    Faire(in suite, maintenant);
                }
            }

            // Clearing the freed tail releases the stored colours and jets, so nothing stays
            // referenced past the live count.
            Array.Clear(Suites, gardees, _suites - gardees);
            _suites = gardees;
        }

        internal static void OublierLesSuites()
        {
            Array.Clear(Suites, 0, _suites);
            _suites = 0;
        }

        internal static void Oublier()
        {
            // Resets every piece of shared state: pending follow-ups, counts and sweep memory.
            OublierLesSuites();
            Portes.Clear();
            Perimees.Clear();
            Fauches.Clear();
        }

        /// <summary>La lueur au point de contact du coup.</summary>
        internal static readonly Color Or = new(255, 248, 208, 0);

        /// <summary>La teinte des images de l'élan.</summary>
        internal static readonly Color CremeDeLElan = new(255, 255, 233, 204);

        /// <summary>La poussière du direct.</summary>
        internal static readonly Jet JetDuDirect = new(
            Ouvert: 1f, VMin: 40f, VMax: 110f, Gravite: 80f, VieMs: 260);

        /// <summary>Le jet du crochet.</summary>
        internal static readonly Jet JetDuCrochet = new(
            Ouvert: 1.2f, VMin: 40f, VMax: 110f, Gravite: 80f, VieMs: 260);

        /// <summary>Le jet des bouffées de l'épaule.</summary>
        internal static readonly Jet JetDeLEpaule = new(
            Ouvert: 0.8f, VMin: 30f, VMax: 100f, Gravite: 120f, VieMs: 300);

        /// <summary>Les grains que recrache le montant.</summary>
        internal static readonly Jet JetDuMontant = new(
            Ouvert: 1.6f, VMin: 60f, VMax: 150f, Gravite: 300f, VieMs: 380, Tirets: false);

        /// <summary>Ceux de la fauche.</summary>
        internal static readonly Jet JetDeLaFauche = new(
            Ouvert: 1.2f, VMin: 40f, VMax: 120f, Gravite: 100f, VieMs: 280);

        /// <summary>Ceux de l'élan, qui partent dans le dos de l'attaquant.</summary>
        internal static readonly Jet JetDeLElan = new(
            Ouvert: 0.9f, VMin: 30f, VMax: 90f, Gravite: 60f, VieMs: 240);

        /// <summary>La poussière du coup sur le sable.</summary>
        private static readonly Color[] PoussiereDeSable =
        [
            Particules.Sable[3], Particules.Sable[4], Particules.Sable[1], Particules.Sable[3],
        ];

        /// <summary>La poussière du coup sur l'herbe.</summary>
        private static readonly Color[] PoussiereDHerbe =
        [
            Particules.Herbe[3], Particules.Herbe[2], Particules.Herbe[1], Particules.Herbe[3],
        ];

        /// <summary>Chaque couple d'auteur et de cible avec deux dates : son dernier coup et celui d'avant.</summary>
        private static readonly Dictionary<(Guid, Guid), (long Derniere, long Precedente)> Portes = [];

        /// <summary>Les couples à retirer de <see cref="Portes"/> d'un seul coup, sans reprendre la boucle qui les y a lus.</summary>
        private static readonly List<(Guid, Guid)> Perimees = [];

        /// <summary>Quand chaque attaquant a dessiné sa dernière fauche.</summary>
        private static readonly Dictionary<Guid, long> Fauches = [];

        /// <summary>Les suites en attente, dans l'ordre où elles sont venues.</summary>
        private static readonly PlusTard[] Suites = new PlusTard[SuitesMax];

        /// <summary>Le jet autour du coup, en pixels par seconde.</summary>
        internal readonly partial record struct Jet(
            float Ouvert, float VMin, float VMax, float Gravite, int VieMs, bool Tirets = true);
    }
}
