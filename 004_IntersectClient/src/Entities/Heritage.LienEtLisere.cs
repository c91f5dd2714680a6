/*
 * Holds three combat visuals and a spell-holding rule for the client's Heritage code. Lezardes
 * keeps up to eight crack marks. It builds at most one texture per draw call from stamped
 * polylines, then fades each mark and drops it after a minute. Lien decides whether to hold a
 * spell cast until the player's current melee contact is seen, both when a slot is used and on
 * each frame after. It then casts the spell linked, so that facing, target and the byte from Octet
 * follow the hit's target. Lisere tints an outline from the most recent state seen on an entity
 * and paints a mask band by band with a lean, while Marques gives lock-guarded counts and
 * snapshots of stored marks and clears them with their images.
 */
using Intersect.Client.Core;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;
using Intersect.Client.Networking;
using Intersect.Config;
using Intersect.Enums;
using Intersect.Framework.Core;
using Intersect.Framework.Core.Entities;
using Intersect.GameObjects;
using Intersect.Network.Packets.Server;
namespace Intersect.Client.Entities;

internal static partial class Heritage
{
    /// <summary>
    /// Ce qui reste quand un coup a touché : strioles qui rampent depuis le point
    /// d'impact.
    /// </summary>
    internal static partial class Lezardes
    {
        /// <summary>
        /// Stamps an epais-pixel square at each sample along every segment of the polyline, shifted
        /// by dx and dy, into a square RGBA buffer of side cote. With a single point nothing is
        /// drawn, since the loop starts at the second point.
        /// </summary>
        internal static void Tracer(
            byte[] rgba, int cote, (double X, double Y)[] points, Color ton, int epais, int dx, int dy
        )
        {
            for (var p = 1; p < points.Length; p++)
            {
                var (ax, ay) = points[p - 1];
                var (bx, by) = points[p];

                // The sample count is the larger axis span rounded up, at least 1, so consecutive
                // stamps are at most one pixel apart. Example: (0,0) to (3.2,1) gives pas 4 and
                // five stamps at t = 0, 0.25, 0.5, 0.75 and 1.
                var pas = Math.Max(1, (int)Math.Ceiling(Math.Max(Math.Abs(bx - ax), Math.Abs(by - ay))));
                for (var i = 0; i <= pas; i++)
                {
                    var t = (double)i / pas;
                    Remplir(
                        rgba,
                        cote,
                        Arrondi(ax + (bx - ax) * t) + dx,
                        Arrondi(ay + (by - ay) * t) + dy,
                        epais,
                        ton
                    );
                }
            }
        }

        /// <summary>
        /// Writes ton at full alpha into the square whose top-left is (x, y), clipped on all sides.
        /// Negative coordinates start at 0 and both axes stop at cote, so a square wholly outside
        /// the buffer touches nothing. Pixels are row-major, four bytes each.
        /// </summary>
        private static void Remplir(byte[] rgba, int cote, int x, int y, int epais, Color ton)
        {
            var defX = Math.Min(cote, x + epais);
            var defY = Math.Min(cote, y + epais);
            for (var iy = Math.Max(0, y); iy < defY; iy++)
            {
                for (var ix = Math.Max(0, x); ix < defX; ix++)
                {
                    var i = (iy * cote + ix) * 4;
                    rgba[i + 0] = ton.R;
                    rgba[i + 1] = ton.G;
                    rgba[i + 2] = ton.B;
                    rgba[i + 3] = 255;
                }
            }
        }

        internal static readonly Color Sombre = new(255, 51, 25, 14);
        internal static readonly Color Levre = new(255, 191, 142, 122);
        /// <summary>
        /// Full-alpha white, the tint used while a mark is not fading; the constructor takes alpha
        /// first.
        /// </summary>
        private static readonly Color Plein = new(0xFF, 0xFF, 0xFF, 0xFF);

        /// <summary>
        /// One placed crack mark: world position, stroke count and radius clamped at placement,
        /// birth time, and the texture built later by Fabriquer with its top-left corner in Gauche
        /// and Haut. Texture stays null until it is built.
        /// </summary>
        private struct Posee
        {
            public float X;
            public float Y;
            public int Nombre;
            public int Rayon;
            public long Nee;
            public IGameTexture Texture;
            public int Gauche;
            public int Haut;
        }

        /// <summary>
        /// Fixed eight slots. Entries 0 to _nombre-1 are live, in placement order with the oldest
        /// first, and the rest are default.
        /// </summary>
        private static readonly Posee[] LesPosees = new Posee[8];
        internal static int Nombre => _nombre;

        /// <summary>
        /// Rejects non-positive counts, radii under 4 px and non-finite positions by returning
        /// false. When all eight slots are full, the oldest mark's texture is disposed and the rest
        /// shift down one, so the newest eight are kept. No texture is built here; Dessiner builds
        /// it later.
        /// </summary>
        internal static bool Poser(float x, float y, int nombre, int px, long maintenant)
        {
            if (nombre <= 0 || px < 4 || !float.IsFinite(x) || !float.IsFinite(y))
            {
                return false;
            }

            if (_nombre == LesPosees.Length)
            {
                Liberer(ref LesPosees[0]);
                Array.Copy(LesPosees, 1, LesPosees, 0, _nombre - 1);
                LesPosees[--_nombre] = default;
            }

            LesPosees[_nombre++] = new Posee
            {
                X = x,
                Y = y,
                Nombre = Math.Min(nombre, NombreMax),
                Rayon = Math.Min(px, LongueurMaxPx),
                Nee = maintenant,
            };
            return true;
        }

        /// <summary>
        /// Disposes every live texture, then clears the slots so no stale texture reference
        /// survives.
        /// </summary>
        internal static void Oublier()
        {
            for (var i = 0; i < _nombre; i++)
            {
                Liberer(ref LesPosees[i]);
            }

            Array.Clear(LesPosees, 0, _nombre);
            _nombre = 0;
        }

        private static void Liberer(ref Posee posee)
        {
            posee.Texture?.Dispose();
            posee.Texture = null;
        }

        private static long Age(in Posee posee, long maintenant)
        {
            // Clamped at zero, so a birth time ahead of the clock reads as just placed.
            return Math.Max(0, maintenant - posee.Nee);
        }

        /// <summary>
        /// Draws and compacts the marks in one pass, copying each survivor down to index restants
        /// so order is kept. A mark aged 60000 ms or more is disposed and dropped. Only the first
        /// unbuilt mark met gets a texture per call; later unbuilt ones wait for following calls,
        /// and one whose build fails is dropped.
        /// </summary>
        internal static void Dessiner(long maintenant)
        {
            var restants = 0;
            var fabriquee = false;
            for (var i = 0; i < _nombre; i++)
            {
                ref var posee = ref LesPosees[i];
                var age = Age(posee, maintenant);
                if (age >= 60000)
                {
                    Liberer(ref posee);
                    continue;
                }

                if (posee.Texture is null && !fabriquee)
                {
                    // Une par image : la forme est chère à tracer.
                    fabriquee = true;
                    if (!Fabriquer(ref posee))
                    {
                        continue;
                    }
                }

                if (posee.Texture is { } texture)
                {
                    // During the last 600 ms alpha falls linearly: with 300 ms left it is 255 *
                    // 300 / 600 = 127. The long cast keeps the product whole before the division.
                    var quitte = 60000 - age;
                    var regard = quitte < 600
                        ? new Color(
                            (int)((long)0xFF * quitte / 600),
                            0xFF,
                            0xFF,
                            0xFF
                        )
                        : Plein;

                    Heritage.Effets.Peindre(
                        texture,
                        new FloatRect(0f, 0f, texture.Width, texture.Height),
                        new FloatRect(posee.Gauche, posee.Haut, texture.Width, texture.Height),
                        regard
                    );
                }

                // Copies only once an earlier entry was dropped; the slot left behind is cleared
                // after the loop.
                if (restants != i)
                {
                    LesPosees[restants] = posee;
                }

                restants++;
            }

            // Clears the vacated tail so dropped entries and their textures are no longer
            // referenced.
            Array.Clear(LesPosees, restants, _nombre - restants);
            _nombre = restants;
        }

        /// <summary>
        /// Paints the pixel frame with a seed from GraineDe of the position, then turns it into a
        /// texture under a fresh numbered identifier. The Sol.Fabrique hook is used when set,
        /// otherwise the renderer. Returns false with no texture when neither yields one, for
        /// example with no renderer. Gauche and Haut place the frame so its origin point falls on
        /// the mark's position.
        /// </summary>
        private static bool Fabriquer(ref Posee posee)
        {
            var cadre = Peindre(posee.Nombre, posee.Rayon, GraineDe(posee.X, posee.Y));

            var identifiant = $"heritage/lezardes/{++_fabriquees}";
            posee.Texture = Sol.Fabrique is not null
                ? Sol.Fabrique(identifiant, cadre.Largeur, cadre.Hauteur, cadre.Rgba)
                : Graphics.Renderer?.CreateTextureFromPixels(
                    identifiant,
                    cadre.Largeur,
                    cadre.Hauteur,
                    cadre.Rgba,
                    null
                );

            if (posee.Texture is null)
            {
                return false;
            }

            posee.Gauche = Arrondi(posee.X - cadre.OrigineX);
            posee.Haut = Arrondi(posee.Y - cadre.OrigineY);
            return true;
        }
    }

    /// <summary>Le lien de combat.</summary>
    internal static class Lien
    {
        /// <summary>Un coup d'œil : aucun lancement normal ne met autant.</summary>
        internal const int AbsenceMaxMs = 500;

        internal const int PoseMs = 400;

        /// <summary>
        /// Fraction of each rectangle's height used as its vertical reference by AngleVers; 0 would
        /// be the top edge.
        /// </summary>
        internal const float HauteurDuCentre = 0.65f;
        /// <summary>
        /// Below this distance AngleVers returns null rather than an angle.
        /// </summary>
        internal const float EcartMinPx = 1f;

        /// <summary>
        /// Dash form flags that SuivreLeLancer keeps; any other flag is masked off.
        /// </summary>
        internal const FormeDeLancer FormesConsommees =
            FormeDeLancer.Froide | FormeDeLancer.Refraichie | FormeDeLancer.Premiere;

        /// <summary>
        /// Spell slot being held, or -1 when none.
        /// </summary>
        private static int _case = -1;
        /// <summary>
        /// Clock time of the last call that held or extended the hold; a gap over AbsenceMaxMs ends
        /// it.
        /// </summary>
        private static long _gardeeVueA;

        internal enum Decision : byte
        {
            /// <summary>
            /// The cast goes out cold, not tied to the hit.
            /// </summary>
            AFroid,

            /// <summary>Le lancement se retient.</summary>
            Gardee,

            /// <summary>Le lancement part, lié au coup.</summary>
            Liee
        }

        /// <summary>
        /// Start time of the tracked gesture. Together with _coupCible it identifies one hit, and a
        /// change in either resets the contact state.
        /// </summary>
        private static long _gesteDebut;

        private static Guid _coupCible;
        /// <summary>
        /// Predicted contact time of that hit, later replaced by the first observed time if that is
        /// earlier.
        /// </summary>
        private static long _contactA;

        /// <summary>
        /// Set when a hold began while some hit was waiting; the hold then only follows that hit's
        /// waiting state.
        /// </summary>
        private static bool _pourUnCoupQuiAttend;

        /// <summary>Ce que l'image suivante a vu de l'impact.</summary>
        private static bool _contactVu;
        /// <summary>
        /// Whether the seen contact landed on a valid target, from ATouche.
        /// </summary>
        private static bool _contactPorte;

        /// <summary>
        /// True only during the TryUseSpell call in Partir, so a nested GarderA does not hold the
        /// cast again.
        /// </summary>
        private static bool _depart;

        /// <summary>
        /// Whether the cast now leaving is linked; _cible is the hit's target it follows.
        /// </summary>
        private static bool _lie;
        private static Guid _cible;

        /// <summary>
        /// Last dash recorded, so each dash is read once. The next three fields keep its masked
        /// form, its shooter and when it was seen.
        /// </summary>
        private static Dash _lancerVu;
        private static FormeDeLancer _forme;
        private static Guid _formeSur;
        private static long _formeA;

        /// <summary>
        /// Beam target latched at the beam's start by CibleVisee.
        /// </summary>
        private static bool _rayon;
        private static Guid _rayonCible;

        /// <summary>
        /// La pure table du lien : un seul coup à la fois, et dès qu'il n'y en a plus.
        /// Isolée pour être enseignée seule.
        /// </summary>
        internal static Decision Decider(
            bool gardee,
            bool gesteEnCours,
            bool glisse,
            long depuisLeContact,
            int departMs,
            int memoireMs,
            bool aPorte
        )
        {
            // While the gesture runs and contact is younger than departMs, the cast is held. This
            // includes negative ages, when contact is still ahead: contact due in 120 ms gives
            // -120, under any positive departMs.
            if (gesteEnCours && depuisLeContact < departMs)
            {
                return Decision.Gardee;
            }

            // Le monde a filé : l'image vue ne vaut plus. Coup qui continue, on attend
            // la prochaine image, où le contact est revenu.
            if (glisse && (gesteEnCours || gardee))
            {
                return Decision.Gardee;
            }

            // A held cast always counts as having the last hit; otherwise contact must be 0 to
            // memoireMs ms old. Example: gesture over, contact 300 ms ago, memoireMs 500, landed
            // gives Liee. At 600 ms, or with aPorte false, the result is AFroid.
            var aLeDernierCoup =
                gardee
                || (depuisLeContact >= 0 && depuisLeContact <= memoireMs);

            return aPorte && aLeDernierCoup ? Decision.Liee : Decision.AFroid;
        }

        /// <summary>
        /// Lets a hold begun for a waiting hit bypass the table. That hold stays Gardee while the
        /// hit still waits, turns AFroid once it stops, and never becomes Liee.
        /// </summary>
        internal static Decision Decider(
            bool pourUnCoupQuiAttend,
            bool ceCoupAttend,
            bool gardee,
            bool gesteEnCours,
            bool glisse,
            long depuisLeContact,
            int departMs,
            int memoireMs,
            bool aPorte
        )
        {
            if (pourUnCoupQuiAttend)
            {
                return ceCoupAttend ? Decision.Gardee : Decision.AFroid;
            }

            return Decider(gardee, gesteEnCours, glisse, depuisLeContact, departMs, memoireMs, aPorte);
        }

        /// <summary>
        /// Où le temps commence pour cette technique : le démarrage et la tenue.
        /// </summary>
        internal static int DepartApresLeContact(CoupHeritage coup, int departMs) =>
            HeritageRegles.DepartDuLien(
                HeritageRegles.Table(coup).TenueMs,
                HeritageRegles.Table(coup).ArretMs,
                departMs
            );

        /// <summary>
        /// True while an impact is pending and belongs to the player's current gesture, which keeps
        /// SuivreLeCoup from recording contact early.
        /// </summary>
        private static bool LImpactAttend(Player moi) =>
            Heritage._impactEnAttente && Heritage.LImpactEstCeluiDuGeste(moi);

        /// <summary>
        /// Tracks the player's current hit and does nothing without a hit or a target. A new
        /// gesture start or target resets the predicted contact to the gesture start plus
        /// HeureDeLImpact. Contact is recorded once per hit, on the first call with no pending
        /// impact for the gesture.
        /// </summary>
        private static void SuivreLeCoup(Player moi, long maintenant)
        {
            var coup = moi.CoupEnCours;
            var cibleId = moi.CibleDuCoupEnCours;
            if (coup == CoupHeritage.Aucun || cibleId == Guid.Empty)
            {
                return;
            }

            // AttackTimer minus DureeDuGeste gives the gesture's start, which stays the same
            // across frames of one gesture.
            var gesteDebut = moi.AttackTimer - moi.DureeDuGeste();
            if (gesteDebut != _gesteDebut || cibleId != _coupCible)
            {
                _gesteDebut = gesteDebut;
                _coupCible = cibleId;
                _contactA = gesteDebut + Heritage.HeureDeLImpact(coup, moi.AvanceDuCoupEnCours);
                _contactVu = false;
                _contactPorte = false;
                _pourUnCoupQuiAttend = false;
            }

            if (_contactVu || LImpactAttend(moi))
            {
                return;
            }

            _contactVu = true;

            // Le premier contact, au plus tôt vu.
            _contactA = Math.Min(_contactA, maintenant);
            // Whether it landed is judged at this one moment only; APorte later rechecks just the
            // target's presence.
            _contactPorte = ATouche(moi, cibleId);
        }

        /// <summary>
        /// A hit counts as landed only if the player is not under a suffered state. The target must
        /// also exist, not be a resource, not be dying or blocking, and not be an allied player.
        /// </summary>
        private static bool ATouche(Player moi, Guid cibleId)
        {
            if (Heritage.EtatSubi(moi))
            {
                return false;
            }

            return Globals.Entities.TryGetValue(cibleId, out var cible)
                   && cible is not (null or Resource)
                   && cible.IsDying is false
                   && cible.IsBlocking is false
                   && (cible is not Player other || !moi.IsAllyOf(other));
        }

        /// <summary>
        /// An empty id, or an unknown, dying or disposed entity, counts as absent.
        /// </summary>
        private static bool Presente(Guid id) =>
            id != Guid.Empty
            && Globals.Entities.TryGetValue(id, out var entite)
            && entite is { IsDying: false, IsDisposed: false };

        /// <summary>
        /// Requires the contact to be seen and landed, the last hit not refused, and its target
        /// still present.
        /// </summary>
        private static bool APorte(Player moi) =>
            _contactVu &&
            _contactPorte &&
            moi.DernierCoupRefuseHeritage is false &&
            Presente(_coupCible);

        /// <summary>
        /// Only a valid slot with a known descriptor qualifies, and then only a beam spell or a
        /// non-friendly combat spell.
        /// </summary>
        private static bool SeLie(Player moi, int caseDuLivre)
        {
            if (caseDuLivre < 0 ||
                caseDuLivre >= moi.Spells.Length ||
                moi.Spells[caseDuLivre] is not { } spell ||
                !SpellDescriptor.TryGet(spell.Id, out var descriptor))
            {
                return false;
            }

            var cadence = Options.Instance.Beam;
            return cadence.IsBeamSpell(descriptor.Id) ||
                   descriptor.SpellType is SpellType.CombatSpell &&
                   descriptor.Combat.Friendly is false;
        }

        /// <summary>
        /// Gathers the live inputs for Decider; any active dash counts as a slide. visa means a hit
        /// with a target is under way. Without one departMs is 0 and is never read, because
        /// gesteEnCours is then false.
        /// </summary>
        private static Decision Juger(Player moi, bool gardee, long maintenant)
        {
            var techniques = Options.Instance.Combat.Heritage.Techniques;
            var coup = moi.CoupEnCours;
            var visa = coup != CoupHeritage.Aucun
                       && moi.CibleDuCoupEnCours != Guid.Empty;

            var attend = moi.UnCoupAttendHeritage(maintenant);

            // Latched only on a fresh judgment, so a continuing hold keeps the mode it began in.
            if (gardee is false)
            {
                _pourUnCoupQuiAttend = attend;
            }

            return Decider(
                _pourUnCoupQuiAttend,
                attend,
                gardee,
                visa,
                moi.Dashing is not null,
                maintenant - _contactA,
                visa ? DepartApresLeContact(coup, techniques.LienDepartMs) : 0,
                techniques.LienMemoireMs,
                APorte(moi)
            );
        }

        /// <summary>
        /// Linking copies the tracked hit's target, and unlinking clears it.
        /// </summary>
        private static void Lier(bool lie)
        {
            _lie = lie;
            _cible = lie ? _coupCible : Guid.Empty;
        }

        internal static bool Garder(Player moi, int caseDuLivre) =>
            GarderA(moi, caseDuLivre, Timing.Global.Milliseconds);

        /// <summary>
        /// Returns true to hold the cast from slot caseDuLivre. Any hold is cleared when Lien is
        /// off, the player is not the local one, or the spell cannot be linked.
        /// </summary>
        internal static bool GarderA(Player moi, int caseDuLivre, long maintenant)
        {
            if (_depart)
            {
                return false;
            }

            Lier(false);
            if (Options.Instance.Combat.Heritage.Techniques.Lien is false
                || moi != Globals.Me
                || !SeLie(moi, caseDuLivre))
            {
                _case = -1;
                _pourUnCoupQuiAttend = false;
                return false;
            }

            // Counts as a continued hold only for the same slot seen within AbsenceMaxMs;
            // otherwise Decider sees a new request.
            var encore = _case == caseDuLivre && maintenant - _gardeeVueA <= AbsenceMaxMs;

            SuivreLeCoup(moi, maintenant);

            var decision = Juger(moi, encore, maintenant);
            if (decision == Decision.Gardee)
            {
                _case = caseDuLivre;
                _gardeeVueA = maintenant;
                return true;
            }

            _case = -1;
            _pourUnCoupQuiAttend = false;
            // When the cast proceeds, _lie stays set after this returns. EnDepart, CibleDe and
            // Octet then report the link until the next Lier(false).
            Lier(decision == Decision.Liee);
            return false;
        }

        internal static void Suivre(Player moi) => SuivreA(moi, Timing.Global.Milliseconds);

        /// <summary>
        /// Per-frame side of the hold. It drops a declined beam's latch, resets the link, tracks
        /// the hit and, with Moments on, the last dash. A held slot is rejudged here and released
        /// through Partir once Decider stops holding.
        /// </summary>
        internal static void SuivreA(Player moi, long maintenant)
        {
            if (_rayon && KiBeam.PhaseOf(moi) == BeamPhase.Declined)
            {
                _rayon = false;
                _rayonCible = Guid.Empty;
            }

            Lier(false);
            var techniques = Options.Instance.Combat.Heritage.Techniques;
            if (techniques.Lien is false)
            {
                _case = -1;
                _pourUnCoupQuiAttend = false;

                return;
            }

            SuivreLeCoup(moi, maintenant);
            if (techniques.Moments)
            {
                SuivreLeLancer(moi, maintenant);
            }

            if (_case < 0)
            {
                // Ni gardé à cette image ni rejugé à la suivante.
                _pourUnCoupQuiAttend = false;
                return;
            }

            // Une image qui saute ne rejuge pas dans le vide : l'absence tient le
            // bénéfice le temps d'un coup d'œil.
            if (maintenant - _gardeeVueA > AbsenceMaxMs)
            {
                _case = -1;
                _pourUnCoupQuiAttend = false;
                return;
            }

            // Refreshing the time keeps the hold alive for the next frame's gap check.
            _gardeeVueA = maintenant;
            var decision = Juger(moi, true, maintenant);
            if (decision != Decision.Gardee)
            {
                Partir(moi, decision == Decision.Liee);
            }
        }

        /// <summary>
        /// Clears the hold and sets _depart before casting, so the GarderA reached from TryUseSpell
        /// lets the cast through while the link is set. The finally block resets both even if the
        /// cast throws.
        /// </summary>
        private static void Partir(Player moi, bool lie)
        {
            var caseDuLivre = _case;
            _case = -1;
            _pourUnCoupQuiAttend = false;
            _depart = true;
            Lier(lie);

            try
            {
                moi.TryUseSpell(caseDuLivre);
            }
            finally
            {
                _depart = false;
                Lier(false);
            }
        }

        internal static bool EnDepart => _lie;

        /// <summary>
        /// Acts only when linked. It turns to face the target when both positions and a direction
        /// are known, sending the direction only when it changed, then plays the spell pose and
        /// keeps rank. Returns true whenever linked, even if the target was not found.
        /// </summary>
        internal static bool Tourner(Player moi)
        {
            if (!_lie)
            {
                return false;
            }

            if (Globals.Entities.TryGetValue(_cible, out var cible) && cible is not null
                && moi.PositionMonde(out var departX, out var departY)
                && cible.PositionMonde(out var cibleX, out var cibleY)
                && CorpsACorps.DirectionVers(cibleX - departX, cibleY - departY)
                    is not Direction.None and var direction)
            {
                if (direction != moi.DirectionFacing)
                {
                    moi.DirectionFacing = direction;
                    PacketSender.SendDirection(direction);
                }
            }

            moi.PlaySpellPose(Heritage.ChocApresLeGesteMs);

            moi.GarderLeRangHeritage();

            return true;
        }

        /// <summary>Qui part lié vise celle de son coup, et qui ne part pas vise celle du livre.</summary>
        internal static Guid CibleDe(Guid visee) => _lie ? _cible : visee;

        internal static byte Octet()
        {
            // 0 when Lien is off; otherwise HeritageRegles packs the link flag with the held
            // direction.
            if (Options.Instance.Combat.Heritage.Techniques.Lien is false)
            {
                return 0;
            }

            return HeritageRegles.OctetDeLien(_lie, DirectionTenue());
        }

        internal static Direction DirectionTenue()
        {
            // Tenues is read as up, down, left and right, in that order.
            var tenus = Appuis.Tenues;
            return DirectionTenue(
                tenus[0],
                tenus[1],
                tenus[2],
                tenus[3],
                Options.Instance.Map.EnableDiagonalMovement
            );
        }

        /// <summary>
        /// Opposite keys cancel. Without diagonals, vertical input wins whenever present. Example:
        /// up and right give UpRight with diagonals and Up without; left and right alone give None.
        /// </summary>
        internal static Direction DirectionTenue(
            bool haut,
            bool bas,
            bool gauche,
            bool droite,
            bool diagonales
        )
        {
            var dx =
                (droite ? 1 : 0) - (gauche ? 1 : 0);
            var dy =
                (bas ? 1 : 0) - (haut ? 1 : 0);

            if (dy == 0)
            {
                return dx > 0
                    ? Direction.Right
                    : dx < 0
                        ? Direction.Left
                        : Direction.None;
            }

            if (dx == 0 || diagonales is false)
            {
                return dy > 0
                    ? Direction.Down
                    : Direction.Up;
            }

            return dy > 0
                ? dx > 0
                    ? Direction.DownRight
                    : Direction.DownLeft
                : dx > 0
                    ? Direction.UpRight
                    : Direction.UpLeft;
        }

        /// <summary>
        /// At a beam's start it latches the linked target, if any, and keeps rank. Later calls
        /// return that latched target, or empty when the beam started unlinked.
        /// </summary>
        internal static Guid CibleVisee(Player moi, bool debut)
        {
            if (debut)
            {
                // Le rayon : la visée de ce lancement.
                _rayon = _lie && _cible != Guid.Empty;
                _rayonCible = _rayon ? _cible : Guid.Empty;

                if (_rayon)
                {
                    moi.GarderLeRangHeritage();
                }
            }

            return _rayon ? _rayonCible : Guid.Empty;
        }

        internal static Guid CibleDuRayon => _rayon ? _rayonCible : Guid.Empty;

        /// <summary>
        /// True only while a latched beam's phase is not Declined and its target is present.
        /// </summary>
        internal static bool RayonLie
        {
            get
            {
                if (_rayon)
                {
                    var moi = Globals.Me;
                    if (moi is not null && KiBeam.PhaseOf(moi) != BeamPhase.Declined)
                    {
                        return Presente(_rayonCible);
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Angle in degrees from Atan2 between the reference points: the horizontal centres and the
        /// point at HauteurDuCentre of each height. Example: 10 px right on the same line gives 0,
        /// 10 px below gives 90. Points closer than EcartMinPx give null.
        /// </summary>
        internal static float? AngleVers(FloatRect de, FloatRect vers)
        {
            var dx = vers.X + vers.Width / 2f - (de.X + de.Width / 2f);
            var dy = vers.Y + vers.Height * HauteurDuCentre - (de.Y + de.Height * HauteurDuCentre);

            return dx * dx + dy * dy < EcartMinPx * EcartMinPx ? null : MathF.Atan2(dy, dx) * 180f / MathF.PI;
        }

        /// <summary>
        /// Records a dash of the reference entity only when it is not the last one recorded and
        /// Moment says it is a throw from this player.
        /// </summary>
        private static void SuivreLeLancer(Player moi, long maintenant)
        {
            if (Heritage.ReferenceId == Guid.Empty
                || !Globals.Entities.TryGetValue(Heritage.ReferenceId, out var tireur)
                || tireur?.Dashing is not { } dash
                || dash == _lancerVu
                || !Heritage.Moment.EstUnLancerDe(moi.Id, dash))
            {
                return;
            }

            _lancerVu = dash;

            // On ne retient que la forme.
            _forme = dash.FormeHeritage & FormesConsommees;
            _formeSur = tireur.Id;
            _formeA = maintenant;
        }

        /// <summary>
        /// The recorded form applies only to its own entity, and only for MomentAcquisMs after it
        /// was seen; otherwise Aucune.
        /// </summary>
        internal static FormeDeLancer FormeConsommee(Guid cibleId, long maintenant) =>
            cibleId != Guid.Empty
            && cibleId == _formeSur
            && maintenant - _formeA
                < Options.Instance.Combat.Heritage.Techniques.MomentAcquisMs
                ? _forme
                : FormeDeLancer.Aucune;

        internal static long FormeConsommeeA => _formeA;

        /// <summary>La case gardée, pour qui cherche le verdict exact de l'image.</summary>
        internal static int CaseGardee => _case;

        /// <summary>Gardée, mais seulement parce que le geste d'un autre attend encore.</summary>
        internal static bool GardeePourUnCoupQuiAttend => _case >= 0 && _pourUnCoupQuiAttend;

        /// <summary>
        /// Returns every field to its starting value, including the beam latch and the dash memory.
        /// </summary>
        internal static void Oublier()
        {
            _case = -1;
            _gardeeVueA = 0;
            _pourUnCoupQuiAttend = false;

            _depart = false;
            Lier(false);

            _gesteDebut = 0;
            _coupCible = Guid.Empty;

            _contactA = 0;
            _contactVu = false;
            _contactPorte = false;
            _lancerVu = null;
            _forme = FormeDeLancer.Aucune;
            _formeSur = Guid.Empty;
            _formeA = 0;
            _rayon = false;
            _rayonCible = Guid.Empty;
        }
    }

    /// <summary>
    /// Le liseré, aux couleurs de ce qu'on vient de vous faire.
    /// </summary>
    internal static class Lisere
    {
        /// <summary>
        /// Upper bound that Epaisseur applies to outline thickness.
        /// </summary>
        internal const int PlafondPx = 6;
        internal const byte OpacitePleine = 255;
        internal const byte OpaciteBasse = 150;
        /// <summary>
        /// Rows per lean step in Decalage.
        /// </summary>
        internal const int TrancheDuCorps = 2;

        /// <summary>En dessous, la corde tournerait sur elle-même : pas de penche.</summary>
        internal const int LignesMin = 4;

        internal const int EcartMin = 80;

        /// <summary>Le masque du liseré : la silhouette recomposée au code.</summary>
        internal static Func<IGameTexture, FloatRect, int, IGameTexture> Masque;

        /// <summary>
        /// Largest per-channel difference, ignoring alpha. Example: (10,200,30) and (40,190,30)
        /// give 30.
        /// </summary>
        internal static int Ecart(Color a, Color b) =>
            Math.Max(
                Math.Abs(
                    a.R
                    - b.R
                ), Math.Max(
                    Math.Abs(
                        a.G
                        - b.G
                    ), Math.Abs(
                        a.B
                        - b.B
                    )
                )
            );

        /// <summary>
        /// Table indexed by state value, sized to the largest value plus one. Only the four states
        /// set here get a colour, and every other entry stays null. The first constructor argument
        /// is opacity.
        /// </summary>
        private static Color[] Teintes(byte opacite)
        {
            var teintes =
                new Color[(int)Enum.GetValues<EtatHeritage>().Max(etat => etat)
                          + 1];

            teintes[(int)EtatHeritage.Gele] = new Color(
                opacite,
                Jaune.R,
                Jaune.G,
                Jaune.B
            );
            teintes[(int)EtatHeritage.Ebranle] = new Color(
                opacite,
                TeinteDeFlanc.R,
                TeinteDeFlanc.G,
                TeinteDeFlanc.B
            );
            teintes[(int)EtatHeritage.Enracine] = new Color(
                opacite,
                TeinteEbranle.R,
                TeinteEbranle.G,
                TeinteEbranle.B
            );
            teintes[(int)EtatHeritage.Lance] = new Color(
                opacite,
                Bleu.R,
                Bleu.G,
                Bleu.B
            );
            return teintes;
        }

        internal static readonly Color
            Jaune = new(255, 0xF8, 0xF8, 0x48),
            TeinteDeFlanc = new(255, 0xFF, 0x6A, 0xD5),
            TeinteEbranle = new(255, 0xA0, 0x70, 0xFF),
            Bleu = new(255, 0x7F, 0xD0, 0xFF);

        private static readonly Color[]
            Pleines = Teintes(OpacitePleine),
            Basses = Teintes(OpaciteBasse);

        /// <summary>
        /// Bit mask, through EtatsVus.Bit, of every state that has a colour; passed to LePlusRecent
        /// so uncoloured states are not picked.
        /// </summary>
        internal static readonly uint EtatsMontres = Enum
                                                     .GetValues<EtatHeritage>()
                                                     .Where(
                                                         etat => Pleines[(int)etat]
                                                                 != null
                                                     )
                                                     .Aggregate(
                                                         0u,
                                                         (filtre, etat) => filtre
                                                             | Heritage.EtatsVus.Bit(
                                                                 etat
                                                             )
                                                     );

        /// <summary>
        /// Null for values past the table or without a colour; plein picks full opacity over low.
        /// </summary>
        internal static Color Couleur(EtatHeritage etat, bool plein = true)
        {
            var indice = (int)etat;
            return indice >= Pleines.Length
                ? null
                : (plein
                    ? Pleines
                    : Basses)[indice];
        }

        /// <summary>
        /// Full during the first half of each period and low after. With a 400 ms period, age 150
        /// is full and age 250 is low (250 % 400 = 250, not under 200). Periods under 2 never
        /// blink.
        /// </summary>
        internal static bool Plein(long age, int periodeMs) =>
            periodeMs < 2
            || age
                % periodeMs
                < periodeMs
                / 2;

        /// <summary>L'épaisseur de ce qu'il faut dessiner, ou rien.</summary>
        internal static int Epaisseur(HeritageAllureOptions allure)
        {
            if (!allure.Actif)
            {
                return 0;
            }

            // Clamped to 0..PlafondPx, so a negative setting draws nothing.
            return Math.Clamp(allure.LiserePx, 0, PlafondPx);
        }

        /// <summary>
        /// Le porté qu'on montre — le plus récent qui en a un. <c>out depuis</c> dit
        /// depuis quand.
        /// </summary>
        internal static EtatHeritage Montre(Entity entite, long maintenant, out long depuis)
        {
            var etat = Heritage.EtatsVus.LePlusRecent(entite.Id, maintenant, EtatsMontres, out depuis, out _, out _);
            if (etat is EtatHeritage.Aucun)
            {
                return EtatHeritage.Aucun;
            }

            // A dying entity shows nothing, even with a recent state.
            if (entite.IsDying)
            {
                return EtatHeritage.Aucun;
            }

            // A Lance state is hidden while the entity is in a swinging glide.
            if (etat is EtatHeritage.Lance &&
                entite.Dashing is { Nature: NatureDeGlissade.GlissadeBallante })
            {
                return EtatHeritage.Aucun;
            }

            return etat;
        }

        /// <summary>
        /// Le même choix que Montre, puis, au repos, le lancement en cours.
        /// <c>depuis</c> dit depuis quand la teinte vaut.
        /// </summary>
        internal static EtatHeritage Porte(Entity entite, long maintenant, out long depuis)
        {
            var etat = Montre(entite, maintenant, out depuis);
            if (etat != EtatHeritage.Aucun)
            {
                return etat;
            }

            // Falls back to the live dash only when Moment shows and counts it as a throw; depuis
            // becomes its start so blinking runs from there.
            depuis = 0;
            if (!entite.IsDying
                && entite.Dashing is { } dash
                && Heritage.Moment.SeMontre
                && Heritage.Moment.EstLance(entite))
            {
                depuis = dash.StartedAt;
                return EtatHeritage.Lance;
            }

            return EtatHeritage.Aucun;
        }

        /// <summary>
        /// Le liseré dans l'image.
        /// </summary>
        internal static void Dessiner(
            Entity entite,
            FloatRect destination,
            IGameTexture texture,
            FloatRect source
        )
        {
            // La boucle entière ne court que sur un liseré : sans porté ni glissade,
            // le test le plus cher du dessin n'est pas payé.
            if (Heritage.EtatsVus.Entites == 0 && entite.Dashing is null)
            {
                return;
            }

            Dessiner(entite, destination, texture, source, Timing.Global.Milliseconds);
        }

        /// <summary>
        /// Le corps, sa mise en place et l'état qu'il montre, à l'heure donnée.
        /// </summary>
        internal static bool Dessiner(
            Entity entite,
            FloatRect destination,
            IGameTexture texture,
            FloatRect source,
            long maintenant
        )
        {
            var allure = Options.Instance.Combat.Heritage.Allure;
            var px = Epaisseur(
                allure
            );
            // Nothing is drawn with zero thickness, no texture or an empty source rectangle; false
            // tells the caller so.
            if (px <= 0 || texture is null || source.Width <= 0 || source.Height <= 0)
            {
                return false;
            }

            var etat = Porte(
                entite, maintenant, out var depuis
            );

            // The blink phase counts from depuis, so each newly shown state starts at full
            // opacity.
            var couleur = Couleur(
                etat,
                Plein(
                    maintenant
                    - depuis,
                    allure
                        .LiserePeriodeMs
                )
            );
            if (couleur == null)
            {
                return false;
            }

            // The Masque hook, when set, replaces KiCharge.MaskOf.
            var silhouette = Masque != null
                ? Masque(texture, source, px)
                : KiCharge.MaskOf(
                    texture,
                    source,
                    px
                );
            if (silhouette is null)
            {
                return false;
            }

            var (penche, tremble) = PoseDuCorps(entite, maintenant);

            Tracer(
                silhouette,
                destination,
                source,
                px,
                penche,
                tremble,
                couleur
            );
            return true;
        }

        /// <summary>
        /// The lean sums the knockback push, the exchange x offset and Corps.Penche. The vertical
        /// tremble takes the knockback mountain value when nonzero, else the exchange y.
        /// </summary>
        internal static (float Penche, float Tremble) PoseDuCorps(Entity entite, long maintenant)
        {
            var (poussee, montagne) = Knockback.Pose(
                entite
            );
            var (x, y) = Echanges.Pose(
                entite
            );
            return (poussee + x + Corps.Penche(entite, maintenant), montagne != 0 ? montagne : y);
        }

        /// <summary>
        /// Row offset for the lean. Rows are counted from the sprite top past the px padding,
        /// clamped into the sprite, floored to steps of TrancheDuCorps, then scaled so the top
        /// leans fully. Example: lignes 32, px 2, penche 6, row 10 gives 8 rows from the top, step
        /// 8, and 6 * 0.75 = 4.5, which rounds to even as 4; row 0 gives 6.
        /// </summary>
        internal static float Decalage(int ligne, int px, int lignes, float penche)
        {
            var depuisLeSommet = Math.Clamp(
                ligne - px,
                0,
                Math.Max(
                    0,
                    lignes
                    - 1
                )
            );

            var trancheDuCorps = depuisLeSommet
                                 - depuisLeSommet
                                 % TrancheDuCorps;
            return MathF.Round(
                penche
                * (1f
                   - (float)trancheDuCorps
                   / Math.Max(
                       1,
                       lignes
                   )
                )
            );
        }

        /// <summary>
        /// Paints the mask in horizontal bands of rows that share one offset, with one
        /// Effets.Peindre call per band. The destination-to-source ratio turns mask rows and the px
        /// padding into screen units. The x start is pulled left by the scaled padding and moved by
        /// tremble, and each band is widened by the padding on both sides.
        /// </summary>
        internal static void Tracer(
            IGameTexture silhouette,
            FloatRect destination,
            FloatRect source,
            int px,
            float penche,
            float tremble,
            Color couleur
        )
        {
            var mise = destination.X - px * (destination.Width / source.Width) + tremble;

            var largeArret = destination.Width + 2 * px * (destination.Width / source.Width);

            // Sprites under LignesMin rows draw without lean.
            if (source.Height < LignesMin)
            {
                penche = 0;
            }

            var lignes = (int)source.Height;
            // Mask rows include px rows of padding above and below the sprite.
            var total = lignes + 2 * px;

            var debut = 0;
            var decale = Decalage(
                0,
                px,
                lignes,
                penche
            );
            for (var ligne = 1; ligne <= total; ligne++)
            {
                // NaN past the last row equals no offset, so the final band is always flushed.
                var suivant = ligne < total
                    ? Decalage(
                        ligne,
                        px,
                        lignes,
                        penche
                    )
                    : float.NaN;
                if (suivant != decale)
                {
                    Effets.Peindre(
                        silhouette,
                        new FloatRect(
                            0f,
                            debut,
                            silhouette.Width,
                            ligne
                            - debut
                        ),
                        new FloatRect(
                            mise
                            + decale,
                            destination.Y + (debut - px) * (destination.Height / source.Height),
                            largeArret,
                            (ligne
                             - debut
                            ) * (destination.Height / source.Height)
                        ),
                        couleur
                    );
                    debut = ligne;
                    decale = suivant;
                }
            }
        }
    }

    internal static partial class Marques
    {
        internal const int GardeesMax = 64;
        internal const int EffacementMs = 20000;

        private const float MemePx = 0.5f;
        private const float SensMinPx = 0.5f;
        internal const float CorpsPresPx = 24f;

        internal const int AttenteDuCorpsMs = 600;
        internal const float Agrandi = 1.2f;
        internal const float ProfilPx = 22f;
        internal const float AretePx = 2f;
        internal const int Fond = 0x33190E;
        internal const int Ombre = 0x5B2C19;
        internal const int Clair = 0xBF8E7A;
        internal const float CentreAuDessusDesPiedsPx = 18f;

        internal const int LezardeRayonPx = 26;
        internal const int LezardesCotePx = 82;
        internal const int LezardesMin = 5;
        internal const int LezardesMax = 6;
        internal const double EventailDemiRad = 1.9477874452256718;
        internal const double DemiPlanRad = 1.413716694115407;
        private const double LezardeDepartPx = 12d;
        private const double LezardeDepartHaut = 1.5;
        internal const int OvaleLargePx = 18;
        internal const int OvaleHautPx = 26;
        private const int SelDesLezardes = 0x3DDE;

        internal const byte Plein = 0xEB;
        internal const int FenteAGauchePx = 6;
        internal const int FenteADroitePx = 8;
        private const int FenteBandePx = 2;
        internal const int FenteMinPx = 8;
        internal const int FenteLevre = 0xE3DAD9;
        internal const int FenteSombre = 0x2B2420;
        internal const int FenteNoyau = 0x15100E;
        private const int SelDeLaFente = 100;
        internal const float RocherPousseePx = 6f;
        internal const float RocherPresPx = 12f;
        internal const int RechercheMs = 0x1F4;
        internal const int LectureEssais = 30;
        private const int ImageMaxPx = 512;
        private static long _fabriquees;

        internal const int EnfoncementMaxPx = 8;
        internal const float EssentielSurLaRoche = 0.6666667f;

        internal static int Gardees
        {
            get
            {
                // The count is read under Verrou, as are all other accesses here.
                lock (Verrou)
                {
                    return Toutes.Count;
                }
            }
        }

        internal static IReadOnlyList<Marque> Liste
        {
            get
            {
                lock (Verrou)
                {
                    // Returns an array copy made under the lock, so callers can iterate without
                    // holding it.
                    return Toutes.ToArray();
                }
            }
        }

        /// <summary>
        /// La ressource dont la surface porte une fissure.
        /// </summary>
        internal static bool EstFendue(Guid ressource)
        {
            lock (Verrou)
            {
                return Fendues.ContainsKey(ressource);
            }
        }

        /// <summary>
        /// Frees each mark's image, then clears the marks and the cracked resources together, all
        /// under the lock.
        /// </summary>
        internal static void Oublier()
        {
            lock (Verrou)
            {
                foreach (var marque in Toutes)
                {
                    LibererLImage(marque);
                }

                Toutes.Clear();
                Fendues.Clear();
            }
        }
    }
}
