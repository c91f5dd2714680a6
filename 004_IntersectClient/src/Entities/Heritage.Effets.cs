/*
 * Keeps a fixed pool of up to EffetsMax posed strips in Joues, counted by _nombre, and draws them
 * in several passes per frame: the ground, each entity's sort pass (behind or in front), under the
 * treetops, and over the world. Each Bande overload fills the next free slot, may record an offset
 * to a followed entity, and counts sort-layer strips in _accroches so the per-entity pass can be
 * skipped cheaply. The other entry points hand particles, ground marks and speed lines to their
 * own stores, and each of them does nothing while the Allure setting is off. Oublier resets the
 * pool and all those stores together, and every strip is finally painted through Peindre with
 * additive blending, after Temoin sees it.
 */
using Intersect.Client.Core;
using Intersect.Client.General;
using Intersect.Framework.Core;

using IFloatRect = Intersect.Client.Framework.GenericClasses.FloatRect;
using IGameTexture = Intersect.Client.Framework.Graphics.IGameTexture;

namespace Intersect.Client.Entities;

internal static partial class Heritage
{

    /// <summary>
    /// L'orchestration des bandes d'effets du Héritage et de leurs couches de dessin.
    /// <see cref="Temoin"/> voit chaque texture peinte.
    /// </summary>
    internal static partial class Effets
    {

        /// <summary>
        /// Le plafond des effets au même instant.
        /// </summary>
        internal const int EffetsMax = 64;

        /// <summary>
        /// Etape is the stage each drawing pass hands ChronoImage back to after its own stage,
        /// while the three private names label the ground, entity and overlay stages.
        /// </summary>
        internal const string Etape = "heritage : effets";
        private const string EtapeDuSol = "sol : ki, sang, vol, sable";
        private const string EtapeDesCorps = "monde : personnages";
        private const string EtapeDuDessus = "monde : noms, barres et textes";

        /// <summary>
        /// _nombre is both the count of live strips and the index of the next free slot, so
        /// Joues[0] to Joues[_nombre - 1] are live.
        /// </summary>
        private static int _nombre;
        /// <summary>
        /// Incremented in Bande for strips on the two sort layers and zeroed in Oublier.
        /// </summary>
        private static int _accroches;

        /// <summary>
        /// When set, it receives every Peindre call, including those with a null texture.
        /// </summary>
        internal static Action<IGameTexture, IFloatRect, IFloatRect, Color, float> Temoin;

        internal static int Nombre => _nombre;

        /// <summary>Les effets d'une couche du tri, visibles ou pas.</summary>
        internal static int Accroches => _accroches;

        /// <summary>Le réglage d'allure est actif.</summary>
        private static bool AllureActive => Options.Instance.Combat.Heritage.Allure.Actif;

        /// <summary>
        /// Tout a été vidé : ni effet, ni grain, ni sol, ni fantôme, ni trait, ni son en boucle.
        /// </summary>
        private static bool RienAMontrer =>
            _nombre == 0 &&
            Particules.Nombre == 0 &&
            Sol.Nombre == 0 &&
            Fantomes.Laissees == 0 &&
            Traits.Nombre == 0 &&
            Coups.EnAttente == 0 &&
            Mouvement.EnAttente == 0 &&
            Son.Frottements == 0 &&
            Boule.Nombre == 0 &&
            Rayon.Nombre == 0 &&
            Lezardes.Nombre == 0 &&
            Garde.Nombre == 0;

        /// <summary>
        /// True for the two layers drawn by DessinerDansLeTri; these strips are counted in
        /// _accroches and, when their entity has left the sort, drawn in DessinerSousLesCimes
        /// instead.
        /// </summary>
        private static bool EstDuTri(CoucheDEffet couche)
            => couche == CoucheDEffet.DerriereUnCorps ||
               couche == CoucheDEffet.DevantUnCorps;

        /// <summary>
        /// Pose une bande. Sans le réglage, si la bande ne charge pas, rien ne se passe.
        /// Un <paramref name="corps"/> donné, la bande le suit à l'écart où elle a été posée.
        /// </summary>
        internal static void Bande(
            string nom,
            float x,
            float y,
            float sensX,
            float sensY,
            CoucheDEffet couche,
            float echelle = 1f,
            Guid corps = default,
            int retardMs = 0)
        {
            // Reads the global clock itself and discards the result, so a caller that needs to
            // know whether the strip was posed, or wants one shared frame time, uses the overload
            // taking maintenant.
            Bande(
                nom,
                x,
                y,
                sensX,
                sensY,
                couche,
                echelle,
                corps,
                retardMs,
                Timing.Global.Milliseconds
            );
        }

        /// <summary>
        /// La bande posée, ou <c>false</c>. <paramref name="retardMs"/> repousse son départ.
        /// </summary>
        internal static bool Bande(
            string nom,
            float x,
            float y,
            float sensX,
            float sensY,
            CoucheDEffet couche,
            float echelle,
            Guid corps,
            int retardMs,
            long maintenant)
        {
            // Refuses in three cases: the setting is off, no strip named nom is found, or
            // Bandes.Planche yields null. Each leaves the pool and _accroches unchanged.
            if (!AllureActive ||
                !Bandes.Trouver(nom, out var bande) ||
                Bandes.Planche(in bande) is not { } planche)
            {
                return false;
            }

            // When the pool is full, Balayer runs first with the same time, and slot 0 is dropped
            // only if the count is still at EffetsMax, so the count never exceeds the array's
            // capacity.
            if (_nombre == EffetsMax)
            {
                Balayer(maintenant);
                if (_nombre == EffetsMax)
                {
                    // Le plus vieux d'abord.
                    Retirer(0);
                }
            }

            // Takes the slot at _nombre and bumps the count in one step; for example, with _nombre
            // at 3 the strip lands in Joues[3] and _nombre becomes 4. The ref writes straight into
            // the array element.
            ref var effet = ref Joues[_nombre++];
            // Depart is pushed forward by retardMs and a negative delay counts as zero: posed at
            // 1000 with retardMs 250 it starts at 1250, and with -40 it starts at 1000.
            effet = new Joue
            {
                Bande = bande,
                Planche = planche,
                X = x,
                Y = y,
                SensX = sensX,
                SensY = sensY,
                Couche = couche,
                Echelle = Bandes.Echelle(echelle),
                Suivi = corps,
                Depart = maintenant + Math.Max(0, retardMs),
            };

            // Following starts only if the id is not the default Guid and the entity exists at
            // posing time; otherwise Suit stays false and the strip stays where it was posed.
            // Suivi is set to corps either way, and it is what DessinerDansLeTri matches on.
            if (corps != default &&
                Globals.Entities.TryGetValue(corps, out var vers))
            {
                var (vX, vY) = PlaceDe(vers);
                effet.Suit = true;
                // The offset is measured from PlaceDe: a strip posed at (120, 80) on an entity
                // placed at (100, 90) keeps the offset (20, -10) as the entity moves.
                effet.EcartX = x - vX;
                effet.EcartY = y - vY;
            }

            if (EstDuTri(couche))
            {
                // Counted only after the slot is filled, so a refused strip never raises
                // _accroches.
                _accroches++;
            }
            return true;
        }

        /// <summary>
        /// Comme ci-dessus; <paramref name="teinte"/> colore la bande posée.
        /// </summary>
        internal static bool Bande(
            string nom,
            float x,
            float y,
            float sensX,
            float sensY,
            CoucheDEffet couche,
            float echelle,
            Guid corps,
            int retardMs,
            long maintenant,
            Color teinte)
        {
            // The tint is written only when the inner call succeeded, because only then does
            // Joues[_nombre - 1] hold the strip it just posed.
            if (!Bande(nom, x, y, sensX, sensY, couche, echelle, corps, retardMs, maintenant))
            {
                return false;
            }

            // Left unset, Dessiner paints the strip with Blanc.
            Joues[_nombre - 1].Teinte = teinte;
            return true;
        }

        /// <summary>
        /// Rend la dernière bande indépendante du corps dont elle a jailli.
        /// </summary>
        internal static void PlanterLaDerniere()
        {
            // Guards the empty pool, where _nombre - 1 would index -1.
            if (_nombre > 0)
            {
                // Suivi stays set, so the strip is still drawn in its entity's sort pass, only
                // Placer no longer moves it with that entity.
                Joues[_nombre - 1].Suit = false;
            }
        }

        /// <summary>
        /// Lance les grains d'un effet (étincelles, larmes); sans tons, ceux du sol.
        /// Le réglage les tient.
        /// </summary>
        internal static void Grains(
            float x,
            float y,
            int nombre,
            float axe,
            float ouvert,
            float vMin,
            float vMax,
            float gravite,
            int vieMs,
            Color[] tons,
            bool tirets = false,
            float solY = float.NaN,
            int resteMs = 0,
            Color cerne = null)
        {
            if (!AllureActive)
            {
                return;
            }

            // A null or empty tons array falls back to Particules.TonsDuSol at the launch point;
            // the shared Globals.Random and the current global time are passed along.
            Particules.Lancer(
                x,
                y,
                nombre,
                axe,
                ouvert,
                vMin,
                vMax,
                gravite,
                vieMs,
                tons is { Length: > 0 } ? tons : Particules.TonsDuSol(x, y),
                tirets,
                solY,
                resteMs,
                cerne,
                Globals.Random,
                Timing.Global.Milliseconds
            );
        }

        /// <summary>
        /// Une foulée au sol; le réglage la tient.
        /// </summary>
        internal static void Talons(
            float x,
            float y,
            float dx,
            float dy,
            int pousseMs,
            int vieMs)
        {
            // As with Grains, the request is dropped while the setting is off, not kept for later.
            if (!AllureActive)
            {
                return;
            }

            Sol.Talons(x, y, dx, dy, pousseMs, vieMs, Timing.Global.Milliseconds);
        }

        /// <summary>
        /// Un sillon d'élan au sol.
        /// </summary>
        internal static void Sillon(
            float x,
            float y,
            float dx,
            float dy,
            int pousseMs,
            int vieMs,
            bool fin = false)
        {
            if (!AllureActive)
            {
                return;
            }

            Sol.Sillon(x, y, dx, dy, pousseMs, vieMs, fin, Timing.Global.Milliseconds);
        }

        /// <summary>
        /// L'arc du tranchant au sol.
        /// </summary>
        internal static void ArcRacle(float x, float y, float rayon, float angle, int vieMs)
        {
            if (!AllureActive)
            {
                return;
            }

            Sol.Arc(x, y, rayon, angle, vieMs, Timing.Global.Milliseconds);
        }

        /// <summary>
        /// Des fissures autour du point d'impact.
        /// </summary>
        internal static void Fissures(float x, float y)
        {
            if (!AllureActive)
            {
                return;
            }

            Sol.Fissures(x, y, Timing.Global.Milliseconds);
        }

        /// <summary>
        /// Les traits de vitesse du corps qui file, pendant <paramref name="dureeMs"/>.
        /// </summary>
        /// <param name="corps">Le corps qui file.</param>
        internal static void TraitsDeVitesse(
            Entity corps,
            float sensX,
            float sensY,
            int dureeMs,
            int nombre,
            float large)
        {
            if (!AllureActive)
            {
                return;
            }

            // Only the entity's id reaches Traits, not the entity itself.
            Traits.Lancer(
                corps.Id,
                sensX,
                sensY,
                dureeMs,
                nombre,
                large,
                Timing.Global.Milliseconds
            );
        }

        /// <summary>
        /// Vide toutes les couches : effets, grains, sol, traits, fantômes, coups, sons et le reste.
        /// </summary>
        internal static void Oublier()
        {
            // Clearing the used slots drops the references they hold, including the textures in
            // Planche, and then every other store is reset in the same call.
            Array.Clear(Joues, 0, _nombre);
            _nombre = 0;
            _accroches = 0;
            Particules.Oublier();
            Sol.Oublier();
            Traits.Oublier();
            Fantomes.OublierLesLaissees();
            Coups.Oublier();
            Mouvement.Oublier();
            Son.CouperLesFrottements();
            Garde.Oublier();
            Son.OublierLesPieds();
            Son.OublierLesFauches();
            Chiffres.Oublier();
            Boule.Oublier();
            Kiai.Oublier();
            Rayon.Oublier();
            Lezardes.Oublier();
        }

        /// <summary>
        /// Le sol : tout ce qui passe sous les corps.
        /// </summary>
        internal static void DessinerAuSol()
        {
            // Marques are drawn before any early return, so they still appear when nothing else is
            // stored or the setting is off.
            Marques.DessinerAuSol();
            if (RienAMontrer)
            {
                return;
            }

            // With the setting off, the ground stores and pending work are dropped here instead of
            // drawn. The strip pool and particles are left as they are.
            if (!AllureActive)
            {
                Sol.Oublier();
                Coups.OublierLesSuites();
                Mouvement.Oublier();
                Son.CouperLesFrottements();
                Garde.Oublier();
                Boule.Lacher();
                Rayon.Oublier();
                Lezardes.Oublier();
                return;
            }

            DessinerAuSol(Timing.Global.Milliseconds);
        }

        /// <summary>
        /// <see cref="DessinerAuSol()"/> avec l'heure d'image déjà lue.
        /// </summary>
        internal static void DessinerAuSol(long maintenant)
        {
            // Followers and pending sequences advance first, then Balayer runs with the same time,
            // and only then does drawing start, so drawing sees the pool as Balayer left it for
            // this frame.
            ChronoImage.Tour(EtapeDuSol);

            Coups.Suivre(maintenant);
            Mouvement.Suivre(maintenant);
            Son.SuivreLesFrottements(maintenant);
            Garde.Suivre(maintenant);
            Boule.Suivre(maintenant);
            Rayon.Battre();

            Balayer(maintenant);

            Sol.Dessiner(maintenant);
            Lezardes.Dessiner(maintenant);
            Particules.DessinerPoses(maintenant);
            // Only ground-layer strips are drawn here, each moved by Suivre just before painting.
            for (var i = 0; i < _nombre; i++)
            {
                ref var effet = ref Joues[i];
                if (effet.Couche != CoucheDEffet.Sol)
                {
                    continue;
                }

                Suivre(ref effet);
                Dessiner(ref effet, maintenant);
            }

            // Drawn last in this pass, above the ground strips and particles.
            Fantomes.Dessiner(maintenant);
            ChronoImage.Tour(Etape);
        }

        /// <summary>
        /// Les bandes collées à un corps : celles de dessous quand <paramref name="derriere"/>,
        /// celles de dessus sinon.
        /// </summary>
        internal static void DessinerDansLeTri(Entity entite, bool derriere)
        {
            // Marques draw regardless; the rest is skipped when no sort-layer strip is counted and
            // Rayon has no charge, or when the setting is off.
            Marques.DessinerDansLeTri(entite, derriere);
            if ((_accroches == 0 && Rayon.Charges == 0) || !AllureActive)
            {
                return;
            }

            DessinerDansLeTri(entite, derriere, Timing.Global.Milliseconds);
        }

        /// <summary>
        /// <see cref="DessinerDansLeTri(Entity, bool)"/> avec l'heure d'image déjà lue.
        /// </summary>
        internal static void DessinerDansLeTri(
            Entity entite,
            bool derriere,
            long maintenant)
        {
            // The same entity is served by two calls, one per side, and each picks only strips
            // whose Suivi is that entity's id.
            var couche = derriere
                ? CoucheDEffet.DerriereUnCorps
                : CoucheDEffet.DevantUnCorps;
            var id = entite.Id;
            // commence delays the stage switch until something is actually drawn, so an entity
            // with nothing to show adds no stage changes, and the closing Tour(Etape) runs only if
            // a stage was opened.
            var commence = false;
            for (var i = 0; i < _nombre; i++)
            {
                ref var effet = ref Joues[i];
                if (effet.Couche != couche || effet.Suivi != id)
                {
                    continue;
                }

                if (!commence)
                {
                    ChronoImage.Tour(EtapeDesCorps);
                    commence = true;
                }
                if (effet.Suit)
                {
                    // Only following strips are moved onto the entity before drawing; planted ones
                    // keep their posed X and Y.
                    Placer(ref effet, entite);
                }
                Dessiner(ref effet, maintenant);
            }

            // The Rayon crown is drawn in this pass even when no strip matched, opening the stage
            // itself if the loop did not.
            if (Rayon.ChargeVue(id))
            {
                if (!commence)
                {
                    ChronoImage.Tour(EtapeDesCorps);
                    commence = true;
                }
                Rayon.DessinerLaCouronne(entite, derriere, maintenant);
            }

            if (commence)
            {
                ChronoImage.Tour(Etape);
            }
        }

        /// <summary>
        /// Les couches à montrer sous les cimes.
        /// </summary>
        internal static void DessinerSousLesCimes()
        {
            // Skipped when every store is empty or the setting is off; unlike the ground pass,
            // nothing is cleared here.
            if (RienAMontrer || !AllureActive)
            {
                return;
            }

            DessinerSousLesCimes(Timing.Global.Milliseconds);
        }

        /// <summary>
        /// <see cref="DessinerSousLesCimes()"/> avec l'heure d'image déjà lue.
        /// </summary>
        internal static void DessinerSousLesCimes(long maintenant)
        {
            ChronoImage.Tour(EtapeDesCorps);

            // SousLesCimes strips follow and draw here. Sort-layer strips whose entity has left
            // the sort also draw here, without Placer, so they stay where they last were.
            for (var i = 0; i < _nombre; i++)
            {
                ref var effet = ref Joues[i];
                if (effet.Couche == CoucheDEffet.SousLesCimes)
                {
                    Suivre(ref effet);
                    Dessiner(ref effet, maintenant);
                }
                else if (EstDuTri(effet.Couche) && SonCorpsNEstPlusDansLeTri(ref effet))
                {
                    // Collé à un corps qui n'est plus dans le tri : dessiné ici.
                    Dessiner(ref effet, maintenant);
                }
            }

            // After the strips, the other stores draw in this fixed order, so
            // Rayon.DessinerLesCloues paints above Traits.
            Traits.Dessiner(maintenant);
            Garde.Dessiner(maintenant);
            Particules.DessinerEnLAir(maintenant);
            Boule.DessinerALHeure(maintenant);
            Rayon.DessinerLesCloues(maintenant);

            ChronoImage.Tour(Etape);
        }

        /// <summary>
        /// Les couches au-dessus du dessin du monde.
        /// </summary>
        internal static void DessinerParDessus()
        {
            // Proceeds when Chiffres has entries, or when strips exist and the setting is on. With
            // the setting off but Chiffres present, the ParDessus strips in the pool are drawn
            // too, since the timed overload does not check the setting.
            if (Chiffres.Nombre == 0 && (_nombre == 0 || !AllureActive))
            {
                return;
            }

            DessinerParDessus(Timing.Global.Milliseconds);
        }

        /// <summary>
        /// <see cref="DessinerParDessus()"/> avec l'heure d'image déjà lue.
        /// </summary>
        internal static void DessinerParDessus(long maintenant)
        {
            // The overlay stage opens lazily, as in the sort pass, and closes only if it was
            // opened.
            var commence = false;
            for (var i = 0; i < _nombre; i++)
            {
                ref var effet = ref Joues[i];
                if (effet.Couche != CoucheDEffet.ParDessus)
                {
                    continue;
                }

                if (!commence)
                {
                    ChronoImage.Tour(EtapeDuDessus);
                    commence = true;
                }
                Suivre(ref effet);
                Dessiner(ref effet, maintenant);
            }

            // Chiffres are drawn after the strips, so they appear above them.
            if (Chiffres.Nombre > 0)
            {
                if (!commence)
                {
                    ChronoImage.Tour(EtapeDuDessus);
                    commence = true;
                }
                Chiffres.Dessiner(maintenant);
            }

            if (commence)
            {
                ChronoImage.Tour(Etape);
            }
        }

        /// <summary>
        /// Paints with GameBlendModes.Add, so colours add to what is already drawn, and black adds
        /// nothing.
        /// </summary>
        internal static void Peindre(
            IGameTexture texture,
            IFloatRect source,
            IFloatRect destination,
            Color couleur,
            float rotation = 0f)
        {
            // Temoin runs before the null check, so it also sees calls that end up painting
            // nothing.
            Temoin?.Invoke(texture, source, destination, couleur, rotation);
            if (texture is null)
            {
                return;
            }

            Core.Graphics.DrawGameTexture(
                texture,
                source,
                destination,
                couleur,
                null,
                Framework.Graphics.GameBlendModes.Add,
                null,
                rotation,
                false
            );
        }

        /// <summary>
        /// Dessine la bande à l'heure demandée; hors de ses planches, rien.
        /// </summary>
        private static void Dessiner(ref Joue joue, long maintenant)
        {
            // Before Depart the elapsed time passed in is negative: posed at 1000 with a 250 ms
            // delay, at 1100 it is -150. Any negative index that comes back means there is no
            // frame, and nothing is painted.
            var image = Bandes.Image(in joue.Bande, maintenant - joue.Depart);
            if (image < 0)
            {
                return;
            }

            // Bandes.Rectangle turns position, direction, scale and frame index into the sheet
            // rectangle, the screen rectangle and a rotation.
            var (source, destination, rotation) = Bandes.Rectangle(
                in joue.Bande,
                joue.X,
                joue.Y,
                joue.SensX,
                joue.SensY,
                joue.Echelle,
                image
            );
            // An unset Teinte falls back to Blanc.
            Peindre(
                joue.Planche,
                source,
                destination,
                joue.Teinte ?? Blanc,
                rotation
            );
        }
    }
}
