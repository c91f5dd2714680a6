/*
 * Client-side visual cues for the Heritage combat layer. Moment works out which technique moments
 * are live on a target from its seen states, whether the local player is throwing it, and the
 * consumed Lien form, and turns a matching spell into a tinted flash. Mots tells which mechanics
 * combat words to hide for non-player entities. Mouvement turns Heritage dashes into streaks,
 * puffs, ground furrows, ghost images and ground arcs. It keeps two fixed-size static buffers,
 * tracked throws and pending arcs, that Suivre advances and prunes when given the current time,
 * and Oublier empties. Onde holds the geometry for the shockwave crack.
 */
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.General;
using Intersect.Config;
using Intersect.Enums;
using Intersect.Framework.Core;
using Intersect.Framework.Core.Entities;
using Intersect.GameObjects;
using Intersect.Network.Packets.Server;

namespace Intersect.Client.Entities;

internal static partial class Heritage
{

    /// <summary>Les moments</summary>
    internal static class Moment
    {
        /// <summary>Les mots de l’écran de combat.</summary>
        internal const string NomDuKiai = "Kiai";

        /// <summary>
        /// Compared without regard to case in TechniqueAuNom, so a combat spell with this name maps
        /// to OndeDeChoc.
        /// </summary>
        internal const string NomDeLOnde = "Onde de choc";

        /// <summary>
        /// Alpha used for the full tint table; the Color constructor takes alpha first, as the call
        /// in Teintes shows.
        /// </summary>
        internal const byte OpacitePleine = byte.MaxValue;

        /// <summary>
        /// Alpha used for the dimmed tint table; Lisere.Plein chooses between this and the full
        /// alpha.
        /// </summary>
        internal const byte OpaciteBasse = 150;

        /// <summary>
        /// Built once during static initialisation, so later changes to Lisere colours do not reach
        /// it.
        /// </summary>
        private static readonly Color[] Pleines = Teintes(OpacitePleine);

        private static readonly Color[] Basses = Teintes(OpaciteBasse);

        /// <summary>
        /// Builds a lookup indexed by the byte value of each technique, reusing the colour of the
        /// state that EtatDe ties to it, with its alpha swapped for the given opacity.
        /// </summary>
        private static Color[] Teintes(byte opacite)
        {
            // One slot per value up to the largest enum value, so combined flag values below the
            // maximum index a slot without a colour of their own.
            var teintes = new Color[Enum.GetValues<MomentHeritage>().Max(static technique => (byte)technique) + 1];
            foreach (var technique in Enum.GetValues<MomentHeritage>())
            {
                // Techniques whose state has no colour keep their slot at the array's default
                // value.
                if (Lisere.Couleur(EtatDe(technique), true) is { } couleur)
                {
                    teintes[(byte)technique] = new Color(opacite, couleur.R, couleur.G, couleur.B);
                }
            }

            return teintes;
        }

        /// <summary>
        /// Each technique borrows the border colour of one Heritage state; any other value,
        /// including combined flags, gets AucunTel.
        /// </summary>
        internal static EtatHeritage EtatDe(MomentHeritage technique) => technique switch
        {
            MomentHeritage.BouleHydro => EtatHeritage.Front,
            MomentHeritage.Kiai => EtatHeritage.Emporte,
            MomentHeritage.OndeDeChoc => EtatHeritage.Contre,
            MomentHeritage.HachoirDeCanon => EtatHeritage.Lance,
            _ => EtatHeritage.AucunTel,
        };

        /// <summary>
        /// The int value of the technique indexes the table directly, and values past its end give
        /// null. For example, Couleur(Kiai, false) gives the Emporte colour at alpha 150.
        /// </summary>
        internal static Color? Couleur(MomentHeritage technique, bool plein = true) =>
            (int)technique is var id && id < Pleines.Length ? (plein ? Pleines : Basses)[id] : null;

        /// <summary>
        /// Read from the options on every access, so turning either switch off hides moments
        /// without a restart.
        /// </summary>
        internal static bool SeMontre
        {
            get
            {
                var techniques = Options.Instance.Combat.Heritage.Techniques;
                return techniques.Lien && techniques.Moments;
            }
        }

        /// <summary>
        /// An empty author id never matches, so a dash with no author cannot count as anyone's
        /// throw. The dash must be of nature Lancee and carry the Heritage form flag.
        /// </summary>
        internal static bool EstUnLancerDe(Guid auteurId, Dash glissade) => auteurId != Guid.Empty &&
            glissade.AuteurId == auteurId &&
            glissade.Nature == NatureDeGlissade.Lancee &&
            (glissade.FormeHeritage & FormeDeLancer.Heritage) != 0;

        /// <summary>Vrai quand l’entité tenant cette glissade est le lancer du joueur.</summary>
        internal static bool EstLance(Entity entite) => entite.Dashing is { } glissade &&
            Globals.Me is { } moi && EstUnLancerDe(moi.Id, glissade);

        /// <summary>La technique qui touche la cible en ce moment, ou rien.</summary>
        internal static MomentHeritage De(Guid cibleId) => DeA(cibleId, Timing.Global.Milliseconds);

        /// <summary>Lisible au point du temps, pour comparer l’avant et l’après sans tricher sur les sursis.</summary>
        internal static MomentHeritage DeA(Guid cibleId, long maintenant)
        {
            // Empty id, moments switched off, or a target that is unknown, null or dying all give
            // no moment.
            if (cibleId == Guid.Empty || !SeMontre ||
                !Globals.Entities.TryGetValue(cibleId, out var entite) || entite == null || entite.IsDying)
            {
                return MomentHeritage.HorsHeritage;
            }

            // All four state checks and the consumed form use the same timestamp, so one call
            // gives a consistent picture of that instant. HeritageRegles.Moments turns them into a
            // set of technique flags.
            return HeritageRegles.Moments(
                EtatsVus.Vif(cibleId, EtatHeritage.Front, maintenant),
                EtatsVus.Vif(cibleId, EtatHeritage.Contre, maintenant),
                EtatsVus.Vif(cibleId, EtatHeritage.Emporte, maintenant),
                EtatsVus.Vif(cibleId, EtatHeritage.Lance, maintenant),
                EstLance(entite),
                Lien.FormeConsommee(cibleId, maintenant));
        }

        /// <summary>
        /// Checks run in order and the first match wins: the ball rule, then beam spells, then the
        /// spell type and name from the descriptor. An id with no descriptor gives HorsHeritage.
        /// </summary>
        internal static MomentHeritage TechniqueDe(Guid sortId) => sortId == Guid.Empty ? MomentHeritage.HorsHeritage :
            HeritageRegles.EstLaBoule(sortId) ? MomentHeritage.BouleHydro :
            Options.Instance.Beam.IsBeamSpell(sortId) ? MomentHeritage.HachoirDeCanon :
            SpellDescriptor.TryGet(sortId, out var sort)
            ? TechniqueAuNom(sort.SpellType, sort.Name)
            : MomentHeritage.HorsHeritage;

        /// <summary>
        /// Only combat spells can be Kiai or Onde de choc; every other spell type is ruled out
        /// before any name is compared.
        /// </summary>
        internal static MomentHeritage TechniqueAuNom(SpellType genre, string nom)
        {
            if (genre != SpellType.CombatSpell)
            {
                return MomentHeritage.HorsHeritage;
            }

            // Ordinal comparison that ignores case, so "KIAI" also gives Kiai.
            return string.Equals(nom, NomDuKiai, StringComparison.OrdinalIgnoreCase) ? MomentHeritage.Kiai :
                string.Equals(nom, NomDeLOnde, StringComparison.OrdinalIgnoreCase) ? MomentHeritage.OndeDeChoc :
                MomentHeritage.HorsHeritage;
        }

        /// <summary>Depuis quand le moment importe.</summary>
        static long Depuis(Guid cibleId, long maintenant) =>
            Globals.Entities.TryGetValue(cibleId, out var entite) && entite != null &&
            Lisere.Porte(entite, maintenant, out var jusqueA) != EtatHeritage.AucunTel
                ? jusqueA
                : Lien.FormeConsommee(cibleId, maintenant) == FormeDeLancer.Aucune
                    ? 0
                    : Lien.FormeConsommeeA;

        /// <summary>Une teinte de plus par-dessus le liseré, quand ça colle, ou rien.</summary>
        internal static Color? Teinte(Guid sortId, Guid cibleId, long maintenant)
        {
            // Reads the moments at the caller's timestamp rather than now, so the tint agrees with
            // the rest of that frame.
            var moments = DeA(cibleId, maintenant);
            if (moments == MomentHeritage.HorsHeritage)
            {
                return null;
            }

            var technique = TechniqueDe(sortId);
            // Moments is a flag set. The spell's technique must share a bit with it, so a
            // BouleHydro spell on a target that is only in the Kiai moment gets no tint.
            if ((moments & technique) == MomentHeritage.HorsHeritage)
            {
                return null;
            }

            // The time since Depuis (the border's end time, the time the form was consumed, or 0)
            // and the configured period go through Lisere.Plein, which picks the full or the
            // dimmed table.
            var periode = Options.Instance.Combat.Heritage.Allure.LiserePeriodeMs;
            return Couleur(technique, Lisere.Plein(maintenant - Depuis(cibleId, maintenant), periode));
        }

        /// <summary>
        /// Only ever shows and recolours the panel and never hides it, so resetting it is left to
        /// the caller. Nothing happens while gliding or when either the spell id or ReferenceId is
        /// empty.
        /// </summary>
        internal static void Eclairer(ImagePanel eclat, Guid sortId, bool enGlissement)
        {
            if (enGlissement || sortId == Guid.Empty || ReferenceId == Guid.Empty || Teinte(sortId, ReferenceId, Timing.Global.Milliseconds) is not { } teinte)
            {
                return;
            }

            // Shown before it is coloured, with the tint Teinte computed for ReferenceId at the
            // current global time.
            eclat.IsHidden = false;
            eclat.RenderColor = teinte;
        }
    }

    /// <summary>
    /// Filters which combat words are suppressed under the Heritage look.
    /// </summary>
    internal static class Mots
    {
        /// <summary>
        /// True for exactly the five mechanics hit, dodge, react and block events; all other events
        /// are never silenced.
        /// </summary>
        internal static bool Tait(EchangeEvent evenement) => evenement is
            EchangeEvent.HitWithMechanicsNoFriendlyFire or EchangeEvent.DodgesHitWithMechanics or
            EchangeEvent.HitWithMechanics or EchangeEvent.ReactsAgainstHitWithMechanics or
            EchangeEvent.BlocksHitWithMechanics;

        /// <summary>Vrai quand l'allure demande de ne pas montrer ce mot.</summary>
        internal static bool Muet(EchangeEvent evenement, Intersect.Client.Entities.Entity entite) =>
            entite is not Player && Tait(evenement) &&
            Options.Instance.Combat.Heritage.Allure is { Actif: true, MotsCaches: true };
    }

    /// <summary>
    /// Turns Heritage dashes into visual effects and keeps short-lived state for throws and ground
    /// arcs between calls to Suivre.
    /// </summary>
    internal static class Mouvement
    {

        /// <summary>En deçà de quatre pixels d'avance, il n'y a pas de trajet à tracer.</summary>
        internal const float TrajetMinPx = 4f;

        /// <summary>
        /// Lifetime in ms of each ghost image left behind along a throw.
        /// </summary>
        internal const int ImageDuLancerVieMs = 230;

        /// <summary>
        /// Strength passed to Fantomes.Laisser for throw ghosts, also used as the first value of
        /// JetDuLancer.
        /// </summary>
        internal const float ImageDuLancerForce = 0.8f;

        /// <summary>
        /// Offset passed to Fantomes.Laisser with each throw ghost.
        /// </summary>
        internal const float ImageDuLancerEcartPx = 14f;

        /// <summary>Les lancers retenus; le plus vieux cède.</summary>
        internal const int LancesMax = 16;

        /// <summary>
        /// A tracked throw older than this, measured in either direction from the time it started,
        /// is dropped by GarderLeLance.
        /// </summary>
        internal const int LancePerimeMs = 3000;

        /// <summary>
        /// Number of speed streaks launched for a throw.
        /// </summary>
        internal const int TraitsDuLancer = 5;

        /// <summary>
        /// Width passed to Heritage.Traits.Lancer for both throw and push streaks.
        /// </summary>
        internal const float TraitsLargePx = 30f;

        /// <summary>
        /// Added to the dash duration so the throw streaks outlast the dash by this many ms.
        /// </summary>
        internal const int TraitsDuLancerEnPlusMs = 80;

        /// <summary>
        /// Paths shorter than this launch no streaks, for throws and pushes alike.
        /// </summary>
        internal const float TraitsDepuisPx = 24f;

        /// <summary>
        /// Puffs are spaced evenly over the dash: with 4 puffs and a 400 ms dash they start after
        /// 0, 100, 200 and 300 ms.
        /// </summary>
        internal const int BouffeesDuLancer = 4;

        internal const int GrainsParBouffee = 4;

        /// <summary>
        /// Distance behind the entity, against the direction of travel, at which each puff appears.
        /// </summary>
        internal const float BouffeeDerrierePx = 8f;

        /// <summary>
        /// Tilt, in radians, applied by AxeDeBouffee; its sign follows the horizontal direction of
        /// travel.
        /// </summary>
        internal const float BouffeePenche = 0.6f;

        /// <summary>
        /// TraceDuSillon starts the furrow this far along the path.
        /// </summary>
        internal const float SillonAvancePx = 8f;

        /// <summary>
        /// Taken off the path length so the furrow stops short of the landing point.
        /// </summary>
        internal const float SillonRetraitPx = 6f;

        /// <summary>
        /// A throw shorter than this draws no furrow and plays no scraping sound.
        /// </summary>
        internal const float SillonDepuisPx = 12f;

        /// <summary>
        /// Streak count and extra duration for technique pushes, fewer and shorter than for throws.
        /// </summary>
        internal const int TraitsDeLaTechnique = 4;
        internal const int TraitsDeLaTechniqueEnPlusMs = 20;

        /// <summary>
        /// Technique pushes need a shorter path than throws to draw a furrow (8 px instead of 12).
        /// </summary>
        internal const float SillonDeTechniqueDepuisPx = 8f;

        /// <summary>
        /// Radius of the ground arc drawn by Poser, in px.
        /// </summary>
        internal const float ArcRayonPx = 44f;

        /// <summary>
        /// Drops the arc this far below the entity's origin so it sits under the feet.
        /// </summary>
        internal const float ArcSousLesPieds = 2f;

        /// <summary>
        /// How long an arc waits before it is drawn (hit arcs) or stays in the buffer after it is
        /// placed (dash arcs); see Recent.
        /// </summary>
        internal const int ArcAttenteMs = 250;

        /// <summary>
        /// Capacity of the arc buffer; adding to a full buffer drops the oldest entry.
        /// </summary>
        internal const int ArcsMax = 16;

        /// <summary>
        /// Fractions of the path at which a throw leaves a ghost image; PartsPassees never returns
        /// more than its length.
        /// </summary>
        internal static readonly float[] ImagesDuLancer = { 0.1f, 0.26f, 0.46f };
        internal static readonly Color CremeDuLancer = new(255, 244, 227, 200);
        /// <summary>
        /// Puff settings shared by every throw puff; its first value is the throw ghost strength.
        /// </summary>
        internal static readonly Heritage.Coups.Jet JetDuLancer = new(ImageDuLancerForce, 40f, 120f, 160f, 300, Tirets: true);

        /// <summary>
        /// Only the first _lances entries are live, oldest first: new ones are appended and
        /// removals shift the rest down. Slots past the count are reset to default.
        /// </summary>
        static readonly Lance[] Lances = new Lance[LancesMax];
        static int _lances;

        /// <summary>
        /// A pending ground arc for one entity. Glissade is set when a quarter-turn dash created it
        /// and null when LaFaucheTouche did. Cible is the dash author, and Pose marks an arc whose
        /// drawing has been decided and that only waits out ArcAttenteMs.
        /// </summary>
        struct Arc
        {

            public Guid Corps;

            public Dash? Glissade;

            public Guid Cible;

            public long Depuis;

            public float SensX;

            public float SensY;

            public bool Pose;

        }

        /// <summary>
        /// One throw being followed so ghost images can be dropped as it crosses each fraction of
        /// its path. DepartX/DepartY is the last drawn image at the start, Passees counts the
        /// fractions already marked, and Glissade must stay the entity's current dash.
        /// </summary>
        struct Lance
        {

            public Guid Corps;

            public Dash? Glissade;

            public float DepartX;

            public float DepartY;

            public float Ux;

            public float Uy;

            public float Longueur;

            public int Passees;

            public long Depuis;

        }

        /// <summary>
        /// Same layout as Lances: live entries first in insertion order, the rest default, count in
        /// _arcs.
        /// </summary>
        static readonly Arc[] Arcs = new Arc[ArcsMax];
        static int _arcs;

        /// <summary>
        /// Which visual treatment a dash gets; Aucun means none.
        /// </summary>
        internal enum Genre : byte
        {
            Aucun = 0,
            Lancer = 1,
            QuartDeTour = 2,
            Technique = 3,
        }

        /// <summary>
        /// The heraldic escape is checked first and becomes a quarter turn even without the
        /// Heritage flag. Otherwise the flag is required: Lancee gives Lancer, and a plain glide
        /// with the Technique flag gives Technique.
        /// </summary>
        internal static Genre GenreDe(Dash glissade)
        {
            if (glissade.Nature == NatureDeGlissade.FuiteHeraldique)
            {
                return Genre.QuartDeTour;
            }

            if ((glissade.FormeHeritage & FormeDeLancer.Heritage) == 0)
            {
                return Genre.Aucun;
            }

            return glissade.Nature switch
            {
                NatureDeGlissade.Lancee => Genre.Lancer,
                NatureDeGlissade.Glissade when (glissade.FormeHeritage & FormeDeLancer.Technique) != 0 => Genre.Technique,
                _ => Genre.Aucun,
            };
        }

        /// <summary>
        /// True while the entity is in a Heritage throw and the Heritage look is active.
        /// </summary>
        internal static bool AuSol(Intersect.Client.Entities.Entity entite) => entite.Dashing is { } glissade &&
            glissade.Nature == NatureDeGlissade.Lancee &&
            (glissade.FormeHeritage & FormeDeLancer.Heritage) != 0 &&
            Options.Instance.Combat.Heritage.Allure.Actif;

        /// <summary>Le cap d'une glissade: où elle sort de l'entité, où elle y retombe, et le chemin entre
        /// les deux. Faux si le trajet est trop court pour être lu.</summary>
        internal static bool Trajet(Dash glissade, out float ux, out float uy, out float longueur)
        {
            (var departX, var departY) = glissade.StartOffset;
            (var arriveX, var arriveY) = glissade.EndOffset;
            // The path runs from the start offset to the end offset of the dash, not from the
            // entity's position.
            var dx = arriveX - departX;
            var dy = arriveY - departY;
            longueur = MathF.Sqrt((dx * dx) + (dy * dy));
            // Written as a negated comparison so a NaN length is also rejected. For example,
            // offsets (0,0) to (3,4) give length 5 and direction (0.6, 0.8).
            if (!(longueur >= TrajetMinPx) || float.IsInfinity(longueur))
            {
                ux = 0;
                uy = 0;
                return false;
            }

            ux = dx / longueur;
            uy = dy / longueur;
            return true;
        }

        /// <summary>
        /// Clamped to 0 to int.MaxValue, so a dash that ends before it starts lasts 0 ms and a very
        /// long one does not overflow.
        /// </summary>
        internal static int Duree(Dash glissade) => (int)Math.Clamp(glissade.EndsAt - glissade.StartedAt, 0L, int.MaxValue);

        internal static bool TraceDuSillon(float departX, float departY, float ux, float uy, float longueur,
            out float x, out float y, out float dx, out float dy)
        {
            // Begins 8 px along the path and 1 px lower, and spans the length minus 6 px. For a 20
            // px path going right it starts at departX+8 with dx 14. The outputs are always set,
            // and the return value only says whether the path reaches 12 px.
            var utile = longueur - SillonRetraitPx;
            x = departX + (ux * SillonAvancePx);
            y = departY + 1f + (uy * SillonAvancePx);
            dx = ux * utile;
            dy = uy * utile;
            return longueur >= SillonDepuisPx;
        }

        /// <summary>L'axe d'où les grains volent: la queue de la comète, penchées du côté d'où elle vient.</summary>
        internal static float AxeDeBouffee(float ux, float uy) => MathF.Atan2(-uy, -ux) - (BouffeePenche * (ux < 0 ? -1 : 1));

        /// <summary>
        /// Same as the overload below, using the global clock.
        /// </summary>
        internal static void SurGlissade(Intersect.Client.Entities.Entity entite, Dash glissade) =>
            SurGlissade(entite, glissade, Timing.Global.Milliseconds);

        internal static Genre SurGlissade(
            Intersect.Client.Entities.Entity entite,
            Dash glissade,
            long maintenant)
        {
            // Dashes with no Heritage treatment, or any dash while the Heritage look is off,
            // produce nothing.
            var genre = GenreDe(glissade);
            if (genre == Genre.Aucun || !Options.Instance.Combat.Heritage.Allure.Actif)
            {
                return Genre.Aucun;
            }

            var duree = Duree(glissade);
            // Quarter turns need no path, so they skip the Rayon note and the length check.
            if (genre == Genre.QuartDeTour)
            {
                MontrerLeQuartDeTour(entite, glissade, duree, maintenant);
                return genre;
            }

            // The end time passed on is never earlier than now, so a dash already over still
            // counts as ending now.
            Heritage.Rayon.NoterLaGlissade(
                entite.Id,
                glissade.ArretHeritage,
                Math.Max(maintenant, glissade.EndsAt),
                maintenant);

            if (genre == Genre.Technique)
            {
                // Called before the length check, so even a push too short to draw still reaches
                // Boule.
                Heritage.Boule.SurPoussee(entite, glissade);
            }

            // A path too short to read gives Aucun, though Rayon and Boule have already been told
            // about the dash.
            if (!Trajet(glissade, out var ux, out var uy, out var longueur))
            {
                return Genre.Aucun;
            }

            if (genre == Genre.Lancer)
            {
                // Throws get ghosts, streaks, puffs and a furrow; technique pushes get a furrow,
                // streaks and the Kiai reaction.
                MontrerLeLancer(entite, glissade, ux, uy, longueur, duree, Options.Instance.Combat.Heritage.Allure.SillonVieMs, maintenant);
            }
            else
            {
                MontrerLaPoussee(entite, ux, uy, longueur, duree, Options.Instance.Combat.Heritage.Allure.SillonVieMs, maintenant);
                Heritage.Kiai.SurPoussee(entite, glissade, duree, maintenant);
            }

            return genre;
        }

        static void MontrerLeLancer(Intersect.Client.Entities.Entity entite, Dash glissade, float ux, float uy,
            float longueur, int dureeMs, int sillonVieMs, long maintenant)
        {
            // The origin is taken at the start of the dash, before the entity moves.
            var depart = entite.Origin;
            SuivreLeLance(entite, glissade, ux, uy, longueur, maintenant);

            if (longueur >= TraitsDepuisPx)
            {
                Heritage.Traits.Lancer(entite.Id, ux, uy, dureeMs + TraitsDuLancerEnPlusMs, TraitsDuLancer, TraitsLargePx, maintenant);
            }

            var axe = AxeDeBouffee(ux, uy);
            for (var numero = 0; numero < BouffeesDuLancer; numero++)
            {
                // Each puff is placed behind the entity along the reverse of the path and delayed
                // by its share of the duration.
                Heritage.Coups.BouffeePlusTard(entite.Id, dureeMs * numero / BouffeesDuLancer,
                    -ux * BouffeeDerrierePx, -uy * BouffeeDerrierePx, GrainsParBouffee, axe, JetDuLancer, maintenant);
            }

            // The scraping sound only plays when a furrow is actually drawn.
            if (TraceDuSillon(depart.X, depart.Y, ux, uy, longueur,
                    out var sillonX, out var sillonY, out var sillonDx, out var sillonDy))
            {
                Heritage.Sol.Sillon(sillonX, sillonY, sillonDx, sillonDy,
                    dureeMs, sillonVieMs, false, maintenant);
                Heritage.Son.Frotter(entite, glissade);
            }
        }

        static void MontrerLaPoussee(Intersect.Client.Entities.Entity entite, float ux, float uy, float longueur,
            int dureeMs, int sillonVieMs, long maintenant)
        {
            // Unlike the throw, the push furrow starts at the origin and spans the full length.
            var depart = entite.Origin;
            if (longueur >= SillonDeTechniqueDepuisPx)
            {
                Heritage.Sol.Sillon(depart.X, depart.Y + 1f,
                    ux * longueur, uy * longueur, dureeMs, sillonVieMs, false, maintenant);
            }

            // Pushes shorter than TraitsDepuisPx keep their furrow but get no streaks.
            if (longueur < TraitsDepuisPx)
            {
                return;
            }

            Heritage.Traits.Lancer(
                entite.Id,
                ux,
                uy,
                dureeMs + TraitsDeLaTechniqueEnPlusMs,
                TraitsDeLaTechnique,
                TraitsLargePx,
                maintenant);
        }

        /// <summary>
        /// Count of throws currently followed.
        /// </summary>
        internal static int LancesSuivis => _lances;

        static void SuivreLeLance(Intersect.Client.Entities.Entity entite, Dash glissade, float ux, float uy,
            float longueur, long maintenant)
        {
            // At most one entry per entity: a new throw replaces that entity's older one.
            for (var index = 0; index < _lances; index++)
            {
                if (Lances[index].Corps == entite.Id)
                {
                    RetirerLeLance(index);
                    break;
                }
            }

            // Without a last drawn image the throw cannot be followed, and the older entry stays
            // removed.
            if (!Heritage.Fantomes.DerniereImage(entite.Id, out _, out _, out var dessin))
            {
                return;
            }

            // When the buffer is full the oldest throw, at index 0, gives way.
            if (_lances == LancesMax)
            {
                RetirerLeLance(0);
            }

            Lances[_lances++] = new Lance
            {
                Corps = entite.Id,
                Glissade = glissade,
                DepartX = dessin.X,
                DepartY = dessin.Y,
                Ux = ux,
                Uy = uy,
                Longueur = longueur,
                Depuis = maintenant,
            };
        }

        /// <summary>
        /// Shifts later entries down to keep the order, then resets the freed last slot.
        /// </summary>
        static void RetirerLeLance(int index)
        {
            _lances--;
            if (index < _lances)
            {
                Array.Copy(Lances, index + 1, Lances, index, _lances - index);
            }

            Lances[_lances] = default;
        }

        /// <summary>Le trajet parcouru depuis le départ, projeté sur l'axe du tir.</summary>
        internal static float TrajetFait(float departX, float departY, float x, float y, float ux, float uy) =>
            ((x - departX) * ux) + ((y - departY) * uy);

        /// <summary>
        /// Counts the leading fractions already reached. With length 100, fait 20 gives 1 and fait
        /// 50 gives 3.
        /// </summary>
        internal static int PartsPassees(float fait, float longueur)
        {
            var passees = 0;
            while (passees < ImagesDuLancer.Length && fait >= ImagesDuLancer[passees] * longueur)
            {
                passees++;
            }

            return passees;
        }

        /// <summary>
        /// Compacts in place while keeping the order; entries that are no longer kept are cleared
        /// past the new count.
        /// </summary>
        static void SuivreLesLances(long maintenant)
        {
            var garde = 0;
            for (var index = 0; index < _lances; index++)
            {
                ref var lance = ref Lances[index];
                if (GarderLeLance(ref lance, maintenant))
                {
                    if (garde != index)
                    {
                        Lances[garde] = lance;
                    }

                    garde++;
                }
            }

            Array.Clear(Lances, garde, _lances - garde);
            _lances = garde;
        }

        /// <summary>
        /// A throw is dropped once it is stale, its entity is gone, the entity is on a different
        /// dash, or no drawn image with a texture exists.
        /// </summary>
        static bool GarderLeLance(ref Lance lance, long maintenant)
        {
            if (Math.Abs(maintenant - lance.Depuis) > LancePerimeMs ||
                !Globals.Entities.TryGetValue(lance.Corps, out var entite) || entite == null ||
                !ReferenceEquals(entite.Dashing, lance.Glissade) ||
                !Heritage.Fantomes.DerniereImage(lance.Corps, out var texture, out var source, out var dernier) || texture == null)
            {
                return false;
            }

            var fait = TrajetFait(lance.DepartX, lance.DepartY, dernier.X, dernier.Y, lance.Ux, lance.Uy);
            var passees = PartsPassees(fait, lance.Longueur);
            // No new fraction crossed: keep it and leave no ghost.
            if (passees <= lance.Passees)
            {
                return true;
            }

            while (lance.Passees < passees)
            {
                // Each ghost is pulled back along the axis by the overshoot, so it sits where that
                // fraction was reached. With length 100 and fait 30, the first ghost goes 20 px
                // back from the current image.
                var parcouru = fait - (ImagesDuLancer[lance.Passees] * lance.Longueur);
                Heritage.Fantomes.Noter(lance.Corps, texture, source,
                    new FloatRect(
                        MathF.Round(dernier.X - (lance.Ux * parcouru)),
                        MathF.Round(dernier.Y - (lance.Uy * parcouru)),
                        dernier.Width,
                        dernier.Height));
                Heritage.Fantomes.Laisser(lance.Corps, ImageDuLancerVieMs, ImageDuLancerForce, CremeDuLancer, ImageDuLancerEcartPx, maintenant);
                lance.Passees++;
            }

            // The real current frame is recorded again so the latest image in Fantomes is the true
            // position and not the last back-filled one.
            Heritage.Fantomes.Noter(lance.Corps, texture, source, dernier);
            // Once every fraction has its ghost the throw is no longer followed.
            return lance.Passees < ImagesDuLancer.Length;
        }

        static void MontrerLeQuartDeTour(Intersect.Client.Entities.Entity entite, Dash glissade, int dureeMs, long maintenant)
        {
            // One ghost when the turn starts and a fainter one halfway through the dash.
            Heritage.Fantomes.Laisser(entite.Id, 300, 0.85f, Heritage.Coups.CremeDeLElan, 1f, maintenant);
            Heritage.Coups.ImagePlusTard(entite.Id, dureeMs / 2, 280,
                0.7f, Heritage.Coups.CremeDeLElan, 6f, maintenant);
            // A direction stored by a hit arc (no dash) carries over to the new dash arc; a
            // previous dash arc's direction does not.
            var sens = (X: 0f, Y: 0f);
            if (Trouver(entite.Id, out var retenu))
            {
                if (Arcs[retenu].Glissade is null)
                {
                    (sens.X, sens.Y) = (Arcs[retenu].SensX, Arcs[retenu].SensY);
                }

                Retirer(retenu);
            }

            Ajouter(new Arc { Corps = entite.Id, Glissade = glissade, Cible = glissade.AuteurId, Depuis = maintenant, SensX = sens.X, SensY = sens.Y });
        }

        /// <summary>
        /// Throws and arcs still held, taken together.
        /// </summary>
        internal static int EnAttente => _arcs + _lances;

        internal static int ArcsRetenus => _arcs;

        /// <summary>
        /// True only within ArcAttenteMs after depuis; a clock earlier than depuis counts as not
        /// recent.
        /// </summary>
        static bool Recent(long maintenant, long depuis) => maintenant >= depuis && maintenant - depuis < ArcAttenteMs;

        /// <summary>
        /// Linear search; index holds the first match when found.
        /// </summary>
        static bool Trouver(Guid corps, out int index)
        {
            index = 0;
            while (index < _arcs)
            {
                if (Arcs[index].Corps == corps)
                {
                    return true;
                }

                index = index + 1;
            }

            return false;
        }

        /// <summary>
        /// Same shift-and-reset removal as RetirerLeLance.
        /// </summary>
        static void Retirer(int index)
        {
            _arcs--;
            if (index < _arcs)
            {
                Array.Copy(Arcs, index + 1, Arcs, index, _arcs - index);
            }

            Arcs[_arcs] = default;
        }

        /// <summary>
        /// Evicts the oldest arc when full, so adding always succeeds.
        /// </summary>
        static void Ajouter(in Arc arc)
        {
            if (_arcs == ArcsMax)
            {
                Retirer(0);
            }

            Arcs[_arcs++] = arc;
        }

        /// <summary>
        /// A hit does not replace an arc whose dash is still running, or one placed less than
        /// ArcAttenteMs ago. Otherwise the entity's arc is replaced by a hit arc facing the given
        /// direction.
        /// </summary>
        internal static void LaFaucheTouche(Intersect.Client.Entities.Entity attaquant, float ux, float uy, long maintenant)
        {
            if (Trouver(attaquant.Id, out var retenu))
            {
                ref var arc = ref Arcs[retenu];
                if (arc.Glissade is not null && (!arc.Pose || Recent(maintenant, arc.Depuis)))
                {
                    return;
                }

                Retirer(retenu);
            }

            Ajouter(new Arc
            {
                Corps = attaquant.Id,
                Depuis = maintenant,
                SensX = ux,
                SensY = uy,
            });
        }

        /// <summary>
        /// Follows throws first, then keeps or drops each arc, drawing those that come due.
        /// </summary>
        internal static void Suivre(long maintenant)
        {
            if (_lances > 0)
            {
                SuivreLesLances(maintenant);
            }

            if (_arcs == 0)
            {
                return;
            }

            // Same stable in-place compaction as SuivreLesLances.
            var garde = 0;
            for (var index = 0; index < _arcs; index++)
            {
                ref var arc = ref Arcs[index];
                if (Garder(ref arc, maintenant))
                {
                    if (garde != index)
                    {
                        Arcs[garde] = arc;
                    }

                    garde++;
                }
            }

            Array.Clear(Arcs, garde, _arcs - garde);
            _arcs = garde;
        }

        static bool Garder(ref Arc arc, long maintenant)
        {
            // A placed arc only waits out ArcAttenteMs and is never drawn again.
            if (arc.Pose)
            {
                return Recent(maintenant, arc.Depuis);
            }

            // The entity may be missing, in which case Poser draws nothing.
            Globals.Entities.TryGetValue(arc.Corps, out var entite);
            if (arc.Glissade is { } glissade)
            {
                // Kept while the entity is still on this same dash and it has not reached its end
                // time.
                if (entite != null && ReferenceEquals(entite.Dashing, glissade) && maintenant < glissade.EndsAt)
                {
                    return true;
                }

                // Once the dash is over, the arc is drawn unless its end is more than 500 ms past,
                // and it is marked placed either way.
                if (ALHeure(maintenant, glissade.EndsAt))
                {
                    Poser(arc, entite, maintenant);
                }

                arc.Pose = true;
                return Recent(maintenant, arc.Depuis);
            }

            // A hit arc waits ArcAttenteMs, then is drawn at most once and dropped.
            if (Recent(maintenant, arc.Depuis))
            {
                return true;
            }

            if (ALHeure(maintenant, arc.Depuis + ArcAttenteMs))
            {
                Poser(arc, entite, maintenant);
            }

            return false;
        }

        /// <summary>
        /// True unless the due time is more than 500 ms in the past; a time still ahead also
        /// counts.
        /// </summary>
        static bool ALHeure(long maintenant, long due) => maintenant - due <= 500L;

        /// <summary>
        /// The arc points toward the dash author when that is another known entity, else along the
        /// stored direction, else along the way the entity faces.
        /// </summary>
        static void Poser(in Arc arc, Intersect.Client.Entities.Entity? corps, long maintenant)
        {
            if (corps == null)
            {
                return;
            }

            var sensCoup = (X: arc.SensX, Y: arc.SensY);
            if (arc.Cible != Guid.Empty && arc.Cible != arc.Corps &&
                Globals.Entities.TryGetValue(arc.Cible, out var cible) && cible != null)
            {
                sensCoup = Heritage.Coups.Sens(corps, cible);
            }
            else if (sensCoup is { X: 0, Y: 0 })
            {
                var (faceX, faceY) = Intersect.Framework.Core.Entities.CorpsACorps.Vecteur(corps.DirectionFacing);
                sensCoup = Heritage.Coups.Sens(faceX, faceY);
            }

            var origine = corps.Origin;
            // The direction becomes an angle with Atan2, so (1,0) is 0 radians and (0,1) is π/2.
            Heritage.Sol.Arc(origine.X, origine.Y + ArcSousLesPieds, ArcRayonPx,
                MathF.Atan2(sensCoup.Y, sensCoup.X), Options.Instance.Combat.Heritage.Allure.ArcVieMs, maintenant);
        }

        /// <summary>Les retenus oubliés.</summary>
        internal static void Oublier()
        {
            Array.Clear(Arcs, 0, _arcs);
            _arcs = 0;
            Array.Clear(Lances, 0, _lances);
            _lances = 0;
        }
    }

    internal static partial class Onde
    {
        /// <summary>
        /// Start offset of the crack along a horizontal direction.
        /// </summary>
        internal const float DepartDeProfilPx = 12f;

        /// <summary>
        /// Start offset of the crack along a vertical direction.
        /// </summary>
        internal const float DepartDeFacePx = 8f;

        /// <summary>
        /// Crack length in px before squashing.
        /// </summary>
        internal const float LongueurPx = 76f;

        /// <summary>
        /// Vertical parts of the crack are squashed to 0.6 of their length.
        /// </summary>
        internal const float Ecrasement = 0.6f;

        /// <summary>
        /// Time the crack takes to open; each tongue's delay is its share of it.
        /// </summary>
        internal const int OuvreMs = 180;

        /// <summary>Les langues ourlent la fissure des deux côtés.</summary>
        internal const int LanguesParLevre = 5;

        /// <summary>
        /// Scale used for the tongues.
        /// </summary>
        internal const float EchelleDesLangues = 1.5f;

        /// <summary>
        /// Sideways distance of each lip from the crack's axis, multiplied by the lip value.
        /// </summary>
        internal const float LevrePx = 3f;

        internal const int Grains = 5;

        /// <summary>
        /// Distance in front at which grains appear, for side and front views.
        /// </summary>
        internal const float GrainsDevantPx = 14f;
        internal const float GrainsDeFaceDevantPx = 8f;

        internal const int ArretMs = 60;

        internal const float SecoussePx = 4;

        internal const int SecousseMs = 200;

        internal const int ChiffreAttenduMs = 300;

        /// <summary>
        /// Diagonals fold onto the horizontal. Up gives (0,-1), and Down or any other value gives
        /// (0,1).
        /// </summary>
        internal static (float X, float Y) AxeDe(Intersect.Enums.Direction sens)
        {
            return sens switch
            {
                Intersect.Enums.Direction.Left or Intersect.Enums.Direction.LeftUp or Intersect.Enums.Direction.LeftDown => (-1, 0),
                Intersect.Enums.Direction.Right or Intersect.Enums.Direction.RightDown or Intersect.Enums.Direction.RightUp => (1, 0),
                Intersect.Enums.Direction.Up => (0, -1),
                _ => (0, 1),
            };
        }

        /// <summary>
        /// Starts at the feet, 1 px lower and offset along the axis, and squashes the vertical
        /// span. Feet (100,200) facing right give (112,201,76,0); facing down give
        /// (100,209,0,45.6).
        /// </summary>
        internal static (float X0, float Y0, float Dx, float Dy) Fissure(float piedsX, float piedsY, float ux, float uy)
        {
            return (
                piedsX + (ux * DepartDeProfilPx),
                piedsY + 1f + (uy * DepartDeFacePx),
                ux * LongueurPx,
                uy * LongueurPx * Ecrasement);
        }

        /// <summary>
        /// For each lip, five tongues spread along the crack and pushed sideways by the lip.
        /// Negative lips are offset by half a step, so with index 0 a positive lip gets t 0.2 (36
        /// ms) and a negative one t 0.1 (18 ms). On vertical cracks sensX takes the side of x0 the
        /// tongue lies on. Results are sorted by Y.
        /// </summary>
        internal static Langue[] Langues(float x0, float y0, float dx, float dy, float ux, float uy) =>
            Levres.SelectMany(levre => Enumerable.Range(0, LanguesParLevre).Select(index =>
            {
                var temps = (index + (levre < 0 ? 0.5f : 1f)) / LanguesParLevre;
                var x = x0 + (dx * temps) - (uy * levre * LevrePx);
                var y = y0 + (dy * temps) + (ux * levre * LevrePx);
                var sensX = ux != 0 ? ux : (x > x0 ? 1f : -1f);
                return new Langue(x, y, sensX, (int)MathF.Round(temps * OuvreMs));
            })).OrderBy(static langue => langue.Y).ToArray();

        /// <summary>
        /// Same as JouerALHeure, using the global clock.
        /// </summary>
        internal static bool Jouer(Intersect.Client.Entities.Entity lanceur, EchangePacket paquet) =>
            JouerALHeure(lanceur, paquet, Timing.Global.Milliseconds);
    }
}
