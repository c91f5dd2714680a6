/*
 * Queues and draws top-of-screen banners one at a time for places, server messages, events,
 * achievements, story and quest completions, task rewards and found golden capsules. Static
 * observers (ObserverSucces, ObserverQuetes, Histoire) record what changed into shared static
 * lists between frames. Each Update then snapshots the inventory and turns those pending lists
 * into Annonce objects. It inserts them ahead of events queued since the previous pass, and starts
 * the head of the queue once no banner is running and no mastery toast is up. Render lays out the
 * current Annonce from its age: a 240 ms slide-in, its own hold time, then a 300 ms fade, with
 * reward rows and capsule diamonds animating inside that window. Measuring must run before
 * drawing, because MesurerGains stores each Gain's width and DessinerGains reads it back.
 */
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Control.EventArguments;
using Intersect.Client.General;
using Intersect.Client.Core;
using Intersect.Client.Maps;
using Intersect.Client.Interface.Game.Chat;
using Intersect.Client.Interface.Game.Dungeons;
using Intersect.Client.Interface.Game.EntityPanel;
using Intersect.Client.Interface.Game.Enseignements;
using Intersect.Client.Interface.Game.Techniques;
using Intersect.Client.Localization;
using Intersect.Configuration;
using Intersect.Framework.Core;
using Intersect.Framework.Core.GameObjects.Items;
using Intersect.Framework.Core.GameObjects.Quests;
using Intersect.GameObjects;
using Intersect.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using Renderer = Intersect.Client.Framework.Gwen.Renderer.Base;

namespace Intersect.Client.Interface.Game
{

    /// <summary>
    /// Banderoles d'état et annonces d'événements: le lieu, le message du
    /// serveur et l'histoire qui vient de basculer.
    /// Une seule à la fois — elles glissent depuis le haut et se rejouent en
    /// file, sans jamais se chevaucher.
    /// </summary>
    public sealed class Annonces : Intersect.Client.Framework.Gwen.Control.Base
    {
        /// <summary>La chaîne des succès de collection des capsules dorées.</summary>
        private const string ChaineDesCapsules = "variable:eb5709da217cb7e24d49782e70e18830";

        /// <summary>Les zénis donnés par capsule, pour l'icône de la monnaie de la bannière.</summary>
        private const long ZenisParCapsule = 100L;

        /// <summary>Le temps que l'annonce d'une capsule reste affichée.</summary>
        private const long CapsuleHoldMs = 5000L;

        /// <summary>Le losange de la capsule trouvée se redresse à ce moment.</summary>
        private const long CapsuleMonteMs = 740L;

        /// <summary>
        /// Length of the flash on the newly found diamond, counted from CapsuleMonteMs;
        /// DessinerCapsule peaks its size and whiteness halfway, at 740 + 300 = 1040 ms of banner
        /// age.
        /// </summary>
        private const long CapsuleEclatMs = 600L;

        /// <summary>Le personnage dont on a compté les capsules.</summary>
        private static Guid _personnageDesCapsules = Guid.Empty;

        /// <summary>
        /// Slide-in and fade-out durations wrap every banner's HoldMs, so a banner lives InMs +
        /// HoldMs + OutMs in total; a safe place banner lasts 240 + 2600 + 300 = 3140 ms.
        /// </summary>
        private const long InMs = 240L;
        private const long OutMs = 300L;
        /// <summary>
        /// Hold times per kind of banner; AvecGains raises any hold to at least GainsHoldMs once a
        /// reward row is attached, and Serveur clamps its caller's duration instead of using these.
        /// </summary>
        private const long LieuHoldMs = 2600L;
        private const long LieuPvpHoldMs = 3500L;
        private const long HistoireHoldMs = 4600L;
        private const long GainsHoldMs = 5200L;
        private const long QueteHoldMs = 2600L;
        private const long EtapeHoldMs = 3000L;
        /// <summary>
        /// Reward row timing: gain i starts at InMs + GainRetardMs + i × GainEcartMs and settles
        /// over GainEntreeMs, so three gains begin at 340, 460 and 580 ms of banner age.
        /// </summary>
        private const long GainRetardMs = 100L;
        private const long GainEcartMs = 120L;
        private const long GainEntreeMs = 300L;
        /// <summary>
        /// CompteMs is how long a gain's number takes to count up from zero; HaloMs is how long the
        /// glow behind an item or technique slot rises and fades.
        /// </summary>
        private const long CompteMs = 700L;
        private const long HaloMs = 700L;
        /// <summary>
        /// Point sizes, before Pt scaling, of the counted number in a normal reward row and in the
        /// small row of a task banner.
        /// </summary>
        private const float Chiffre = 29f;
        private const float ChiffrePetit = 22f;
        /// <summary>
        /// Cap applied by GainsDe: past six gains, the first five are kept and a sixth entry
        /// carries the count of the rest.
        /// </summary>
        private const int GainsMax = 6;
        /// <summary>
        /// Colour of the diamonds for capsules not yet found.
        /// </summary>
        private static readonly Color LosangeEteint = new(255, 58, 72, 104);
        /// <summary>
        /// Accent and zone colours of a place banner: red for a PvP zone, green for a safe one.
        /// </summary>
        private static readonly Color RougeJcJ = new(255, 255, 90, 76);
        private static readonly Color VertSur = new(255, 78, 200, 120);
        /// <summary>
        /// Ink of the hour text on a place banner's status line.
        /// </summary>
        private static readonly Color Encre = new(255, 238, 241, 247);
        /// <summary>
        /// Title gradients for place banners, from white or near-white through a warm tint to gold,
        /// or to red for a PvP zone; each float is the position of the colour after it.
        /// </summary>
        private static readonly TechniqueArt.Stops TitreLieu = new(TechniqueArt.White, 0f, new Color(255, 255, 246, 224), 0.48f, new Color(255, 255, 210, 122));
        private static readonly TechniqueArt.Stops TitreJcJ = new(new Color(255, 255, 242, 239), 0f, new Color(255, 255, 180, 168), 0.46f, new Color(255, 255, 74, 60));

        /// <summary>Le chapitre qui vient de basculer, en attente de la prochaine passe.</summary>
        private static (Guid Done, Guid Next, string Giver, string Place)? _histoire;

        /// <summary>Les capsules déjà trouvées ce séjour — on ne les compte pas deux fois.</summary>
        private static int _capsulesConnues = -1;

        /// <summary>
        /// Les capsules trouvées, au rythme d'UNE par bannière: un autre succès
        /// peut tomber pendant qu'on les compte, on ne les mélange JAMAIS.
        /// </summary>
        private static readonly List<(int Rang, int Total, string Texte)> CapsulesTrouvees = [];

        /// <summary>
        /// _personnage is the character whose quest progress is held in Connues, and _sacDe the one
        /// whose inventory is held in _sac; a change of character resets the matching snapshot
        /// instead of announcing differences.
        /// </summary>
        private static Guid _personnage;
        private static Guid _sacDe;

        /// <summary>
        /// Pending banners in play order; Update starts index 0 next. Lieu puts places at the
        /// front, Evenement and Serveur append, and Inserer places quest, story, step and capsule
        /// banners.
        /// </summary>
        private readonly List<Annonce> _file = [];
        /// <summary>
        /// _courante is the banner on screen and _debut its start timestamp, or -1 when nothing
        /// plays; every path that ends or cancels a banner clears both.
        /// </summary>
        private Annonce? _courante;
        private long _debut = -1L;

        /// <summary>Les annonces déjà dans la file à la dernière passe, pour savoir où s'insérer.</summary>
        private readonly HashSet<Annonce> _vues = [];

        /// <summary>
        /// Starts hidden and with mouse input off, so the full-width bounds set in Update do not
        /// take mouse input.
        /// </summary>
        public Annonces(Canvas canvas) : base(canvas, nameof(Annonces))
        {
            MouseInputEnabled = false;
            IsHidden = true;
        }

        /// <summary>True tant qu'une annonce est à l'écran.</summary>
        public static bool EstAffichee { get; private set; }

        /// <summary>
        /// Clipping is off because the glow around the panel extends 30 px to the sides and 20 px
        /// above and below at scale 1, and may fall outside the control's bounds.
        /// </summary>
        protected override bool ShouldClip => false;

        /// <summary>True pendant l'entrée, la tenue et la sortie.</summary>
        public bool IsShowing => _debut >= 0L;

        /// <summary>
        /// UI scale from the parent size against a 1600×900 reference, on the tighter axis and
        /// never below 0.6: 1920×1080 gives 1.2, 1280×720 gives 0.8, and 800×600 would give 0.5 but
        /// is raised to 0.6. Without a parent the scale is 1.
        /// </summary>
        private float Scale
        {
            get
            {
                var parent = Parent;
                return parent == null ? 1f : Math.Max(0.6f, Math.Min(parent.Width / 1600f, parent.Height / 900f));
            }
        }

        /// <summary>
        /// Un lieu de zone: il passe devant toute la file et remplace le lieu
        /// en cours.
        /// </summary>
        public void Lieu(string region, string titre, bool pvp, bool decouverte, string heure)
        {
            var region2 = region.Trim().ToUpperInvariant();
            var prefix = Strings.Banners.PlaceNew.ToString().ToUpperInvariant();
            // Label choice: a discovered place reads the "new" prefix plus the region when there
            // is one; a known place shows the region alone, or the generic place tag when the
            // region is blank. For a PvP zone the hour is replaced by the warning text.
            var annonce = new Annonce
            {
                Genre = Genre.Lieu,
                Etiquette = decouverte ? region2.Length > 0 ? prefix + " · " + region2 : prefix : region2.Length > 0 ? region2 : Strings.Banners.PlaceTag.ToString().ToUpperInvariant(),
                Titre = titre.Trim().ToUpperInvariant(),
                Accent = pvp ? RougeJcJ : TechniqueArt.Gold,
                Degrade = pvp ? TitreJcJ : TitreLieu,
                HoldMs = pvp ? LieuPvpHoldMs : LieuHoldMs,
                Decouverte = decouverte,
                Zone = (pvp ? Strings.Banners.PlacePvp : Strings.Banners.PlaceSafe).ToString().ToUpperInvariant(),
                ZoneCouleur = pvp ? RougeJcJ : VertSur,
                Heure = pvp ? Strings.Banners.PlacePvpWarning.ToString() : heure,
            };

            // Only one place banner can exist: queued places are dropped, and a place already
            // playing is cut off at once by clearing _courante and _debut, so the next Update
            // starts the new one from its slide-in.
            _file.RemoveAll(attente => attente.Genre == Genre.Lieu);
            if (_courante?.Genre == Genre.Lieu)
            {
                _courante = null;
                _debut = -1L;
            }

            // Placed at the head so it plays before any queued event, quest or capsule banner.
            _file.Insert(0, annonce);
        }

        /// <summary>Annule un lieu pas encore annoncé — le départ du groupe est fait avant l'arrivée.</summary>
        public void AnnulerLieu()
        {
            // Same removal as in Lieu, with nothing queued, so a pending or playing place banner
            // is gone by the next frame.
            _file.RemoveAll(attente => attente.Genre == Genre.Lieu);
            if (_courante?.Genre == Genre.Lieu)
            {
                _courante = null;
                _debut = -1L;
            }
        }

        /// <summary>Un événement fort, en file derrière les autres.</summary>
        public void Evenement(string etiquette, string titre, string? sousTitre, Color accent, long holdMs = LieuHoldMs)
        {
            // Appended at the tail, so events play in arrival order after everything already
            // queued; Inserer may later put quest and capsule banners ahead of it if it was queued
            // after the previous Update.
            _file.Add(new Annonce
            {
                Genre = Genre.Evenement,
                Etiquette = etiquette.Trim().ToUpperInvariant(),
                Titre = titre.Trim().ToUpperInvariant(),
                SousTitre = sousTitre?.Trim() ?? string.Empty,
                Accent = accent,
                Degrade = new TechniqueArt.Stops(TechniqueArt.White, 0.3f, TechniqueArt.Mix(accent, TechniqueArt.White, 0.6f), 0.75f, accent),
                HoldMs = holdMs,
            });
        }

        /// <summary>Un succès obtenu, en file ; une capsule dorée a déjà la sienne, que compte sa chaîne.</summary>
        public void Succes(string id, string nom, int points)
        {
            // Looks the id up in Globals.Achievements and compares the chain ignoring case;
            // capsule-chain achievements get no generic banner here, and an id missing from the
            // list still gets one.
            if (!Globals.Achievements.Any(succes => succes.Id == id && string.Equals(succes.Chain, ChaineDesCapsules, StringComparison.OrdinalIgnoreCase)))
            {
                Evenement(Strings.Achievements.Title, nom, Strings.Succes.Worth.ToString(points), TechniqueArt.Gold);
            }
        }

        /// <summary>Un message du serveur: la même familiarité que le lieu, jamais un bandeau à part.</summary>
        public void Serveur(string message, long dureeMs)
        {
            // A server message is an event with a plain title kept in its own case, unlike the
            // uppercased titles elsewhere; its duration is clamped to 2.5–8 s, so 1000 becomes
            // 2500 and 20000 becomes 8000.
            _file.Add(new Annonce
            {
                Genre = Genre.Evenement,
                Etiquette = Strings.Banners.ServerTag.ToString().ToUpperInvariant(),
                Titre = message.Trim(),
                TitreSimple = true,
                Accent = TechniqueArt.Ki,
                Degrade = TechniqueArt.Stops.Solid(TechniqueArt.Text),
                HoldMs = Math.Clamp(dureeMs, 2500L, 8000L),
            });
        }

        /// <summary>Le chapitre qui vient de basculer: l'annonce se compose quand l'histoire arrive.</summary>
        public static void Histoire(Guid done, Guid next, string giver, string place)
        {
            // Only the latest request is kept: a second call before the next Update replaces the
            // first. VerserLesQuetes composes and queues the banner.
            _histoire = (done, next, giver, place);
        }

        /// <summary>
        /// Builds the story banner from quest definitions read by id at composition time; a missing
        /// finished quest gives an empty title and no chapter change rather than an error.
        /// </summary>
        private static Annonce ComposerHistoire((Guid Done, Guid Next, string Giver, string Place) demande)
        {
            var accompli = DatabaseObject<QuestDescriptor>.Get(demande.Done);
            // Guid.Empty stands for "no next quest", and no lookup is made then.
            var prochaine = demande.Next == Guid.Empty ? null : DatabaseObject<QuestDescriptor>.Get(demande.Next);
            var ancien = accompli?.Folder?.Trim() ?? string.Empty;
            // A chapter counts as crossed when the finished quest exists and either there is no
            // next quest and StoryThread reports it as the chapter's last, or the next quest sits
            // in another folder (trimmed, compared ignoring case). Folders therefore act as
            // chapter keys.
            var franchi = accompli != null && (prochaine == null ? StoryThread.IsLastOfChapter(accompli) : !string.Equals(ancien, prochaine.Folder?.Trim(), StringComparison.OrdinalIgnoreCase));

            string etiquette;
            string titre;
            if (franchi)
            {
                // Crossed chapter: the label names the finished chapter, with its title when
                // StoryThread has one. The big title becomes the next chapter's title, falling
                // back to the next quest's name, or to a to-be-continued text when nothing
                // follows.
                var intitule = StoryThread.ChapterTitle(ancien);
                etiquette = string.IsNullOrEmpty(intitule) ? Strings.Story.ChapterDoneShort.ToString(ancien.ToUpperInvariant()) : Strings.Story.ChapterDone.ToString(ancien.ToUpperInvariant(), intitule);
                titre = prochaine != null ? StoryThread.ChapterTitle(prochaine.Folder) ?? prochaine.Name : Strings.Story.ToBeContinued.ToString();
            }
            else
            {
                // Same chapter: a plain quest-done label over the finished quest's name.
                etiquette = Strings.Story.QuestDoneTag.ToString();
                titre = accompli?.Name ?? string.Empty;
            }

            string suite;
            if (prochaine == null)
            {
                // With no next quest the subtitle announces more to come instead of a destination.
                suite = $"{Strings.Story.Next} · {Strings.Story.ComingSoon}";
            }
            else
            {
                // The giver part needs a giver name, and the place is added only when it is also
                // present. A crossed chapter names the next step by its translated folder,
                // otherwise by the next quest's name, and each part is joined with " · ".
                var donneur = string.IsNullOrEmpty(demande.Giver) ? string.Empty : string.IsNullOrEmpty(demande.Place) ? Strings.Story.Waiting.ToString(demande.Giver) : Strings.Story.WaitingAt.ToString(demande.Giver, demande.Place);
                var nom = franchi ? Traduction.Contenu(prochaine.Folder?.Trim() ?? string.Empty) : prochaine.Name;
                suite = donneur.Length > 0 ? $"{Strings.Story.Next} · {nom} · {donneur}" : $"{Strings.Story.Next} · {nom}";
            }

            // Gold marks a crossed chapter and green a single finished quest; the same accent
            // drives the gradient, the side bar and the glow.
            var accent = franchi ? TechniqueArt.Gold : TechniqueArt.Green;
            return new Annonce
            {
                Genre = Genre.Histoire,
                Etiquette = etiquette.ToUpperInvariant(),
                Titre = titre.ToUpperInvariant(),
                SousTitre = suite,
                Accent = accent,
                Degrade = new TechniqueArt.Stops(TechniqueArt.White, 0.3f, TechniqueArt.Mix(accent, TechniqueArt.White, 0.6f), 0.75f, accent),
                HoldMs = HistoireHoldMs,
            };
        }

        /// <summary>Avance la file: relève ce qui est arrivé, prend l'annonce suivante et place la bannière.</summary>
        public void Update()
        {
            // Order matters. The bag is compared first so item colours can use this frame's
            // receipts. Pending steps, quests, stories and capsules then become banners, and only
            // afterwards is the queue copied into _vues, so events queued before the next Update
            // count as new for Inserer.
            var maintenant = Timing.Global.MillisecondsUtc;
            ObserverLeSac(maintenant);
            VerserLesQuetes(maintenant);
            VerserLesCapsules(maintenant);
            RetenirLaFile();

            if (_debut < 0L)
            {
                // Nothing starts while the queue is empty or a mastery toast is on screen, so the
                // two never overlap; the control stays hidden meanwhile.
                if (_file.Count == 0 || MasteryToast.EstAffiche)
                {
                    EstAffichee = false;
                    IsHidden = true;
                    return;
                }

                // Dequeue the head and stamp its start; a discovered place plays its sound once,
                // at this moment.
                _courante = _file[0];
                _file.RemoveAt(0);
                _debut = maintenant;
                if (_courante.Decouverte)
                {
                    Audio.AddGameSound("lieu_decouvert.wav", false);
                }
            }

            // A banner ends once its age reaches InMs + HoldMs + OutMs, for a capsule banner 240 +
            // 5000 + 300 = 5540 ms; clearing _debut lets the next Update start the following one.
            if (_courante == null || maintenant - _debut >= InMs + _courante.HoldMs + OutMs)
            {
                _courante = null;
                _debut = -1L;
                EstAffichee = false;
                IsHidden = true;
                return;
            }

            var parent = Parent;
            if (parent != null)
            {
                // The control spans the parent's width and is tall enough for the band reserved by
                // the dungeon or trial HUD plus 300 px scaled, since Render places the banner
                // below that band.
                var reserve = Math.Max(DungeonHud.ReservedBottom, TrialHud.ReservedBottom);
                SetBounds(0, 0, parent.Width, reserve + (int)(300f * Scale));
            }

            // Public flag, set here while a banner runs and cleared when it ends or nothing can
            // start.
            EstAffichee = true;
            IsHidden = false;
        }

        protected override void Render(Intersect.Client.Framework.Gwen.Skin.Base skin)
        {
            base.Render(skin);
            var a = _courante;
            // Nothing to draw between banners.
            if (_debut < 0L || a == null)
            {
                return;
            }

            var renderer = skin.Renderer;
            var s = Scale;
            // All animation derives from the age since _debut, recomputed each frame rather than
            // stored.
            var age = Timing.Global.MillisecondsUtc - _debut;
            var entree = Math.Clamp(age / (float)InMs, 0f, 1f);
            // Quadratic ease-out on the slide-in: at 120 ms, t = 0.5 becomes 1 − 0.25 = 0.75.
            entree = 1f - (1f - entree) * (1f - entree);
            // Fade progress starts only after InMs + HoldMs and reaches 1 after OutMs; alpha
            // combines both, rising with the slide-in and falling during the fade.
            var sortie = age > InMs + a.HoldMs ? Math.Clamp((age - InMs - a.HoldMs) / (float)OutMs, 0f, 1f) : 0f;
            var alpha = entree * (1f - sortie);

            // L scales a design length to pixels. Pt turns a CSS point size into a font size at
            // 0.75 of its scaled value, at least 7: at scale 1, Pt(13) = round(9.75) = 10. A
            // applies the current alpha to a colour.
            int L(float value) => (int)MathF.Round(value * s);
            int Pt(float css) => Math.Max(7, (int)MathF.Round(css * s * 0.75f));
            Color A(Color color, float factor = 1f) => TechniqueArt.Alpha(color, factor * alpha);

            // Layout is measured fully before drawing: the width is the widest of label, title
            // (with slant and capsule icon), bottom line, reward row and diamond row, plus a
            // margin on each side.
            var lieu = a.Genre == Genre.Lieu;
            var policeEtiquette = TechniqueArt.Label;
            var policeTitre = a.TitreSimple ? TechniqueArt.Heavy : TechniqueArt.Display;
            var policeTexte = TechniqueArt.Body ?? TechniqueArt.Label;
            var tailleEtiquette = Pt(13f);
            var tailleTitre = Pt(lieu ? 40 : a.TitreSimple ? 24 : 34);
            var tailleTexte = Pt(15f);
            var espacement = L(2f);
            var largeurEtiquette = a.Etiquette.Length > 0 ? TechniqueArt.SpacedWidth(renderer, policeEtiquette, tailleEtiquette, a.Etiquette, espacement) : 0;
            var titre = TechniqueArt.Measure(renderer, policeTitre, tailleTitre, a.Titre);
            // Styled titles lean, so a fifth of the title height is added to the width to keep the
            // slant inside the panel.
            var penche = a.TitreSimple ? 0 : (int)MathF.Ceiling(titre.Y * 0.2f);
            var largeurIcone = LargeurIconeCapsule(a, L);
            var capsule = MesurerCapsule(a, L);
            var largeurTitre = titre.X + penche + largeurIcone;
            var largeurBas = lieu ? LargeurStatut(renderer, a, policeEtiquette, policeTexte, tailleTexte, L) : a.SousTitre.Length > 0 ? TechniqueArt.Measure(renderer, policeTexte, tailleTexte, a.SousTitre).X : 0;
            var gains = MesurerGains(renderer, a, L, Pt);
            var marge = L(lieu ? 22 : 28);
            var largeur = Math.Max(Math.Max(Math.Max(Math.Max(largeurEtiquette, largeurTitre), largeurBas), gains.Largeur), capsule.Largeur) + marge * 2;
            // Width is floored at 400 design px for a place and 420 otherwise, then capped at the
            // control width minus 80 px scaled; the cap comes last, so on a narrow parent it wins
            // over the floor.
            largeur = Math.Max(largeur, L(lieu ? 400 : 420));
            largeur = Math.Min(largeur, Width - L(80f));
            var bord = L(lieu ? 9 : 12);
            var hautEtiquette = a.Etiquette.Length > 0 ? L(16f) : 0;
            var hautBas = lieu || a.SousTitre.Length > 0 ? L(20f) : 0;
            var hautFilet = lieu ? L(12f) : 0;
            // Height stacks padding, label, a 4 px gap when there is a label, title, diamond row,
            // reward row, a 4 px gap and bottom band when present, the place rule, then padding;
            // drawing below walks the same stack.
            var hauteur = bord + hautEtiquette + (hautEtiquette > 0 ? L(4f) : 0) + titre.Y + capsule.Haut + gains.Haut + (hautBas > 0 ? L(4f) : 0) + hautBas + hautFilet + bord;
            var reserve = Math.Max(DungeonHud.ReservedBottom, TrialHud.ReservedBottom);
            // The top sits 10 px below any reserved HUD band, or 18 px from the top without one,
            // and starts 8 px higher, sliding down as entree reaches 1.
            var haut = (reserve > 0 ? reserve + L(10f) : L(18f)) - (int)((1f - entree) * L(8f));
            var cadre = new Intersect.Client.Framework.GenericClasses.Rectangle((Width - largeur) / 2, haut, largeur, hauteur);
            var centreX = cadre.X + cadre.Width / 2;

            // Drawn back to front: accent glow, panel patch, then the accent bar along the left
            // edge.
            TechniqueArt.GlowRect(renderer, new Intersect.Client.Framework.GenericClasses.Rectangle(cadre.X - L(30f), cadre.Y - L(20f), cadre.Width + L(60f), cadre.Height + L(40f)), A(a.Accent, 0.22f), false, "tech_lueur.png");
            TechniqueArt.Patch(renderer, "tech_panneau.png", cadre, A(TechniqueArt.White), 12);
            TechniqueArt.Fill(renderer, new Intersect.Client.Framework.GenericClasses.Rectangle(cadre.X + 1, cadre.Y + L(6f), Math.Max(2, L(3f)), cadre.Height - L(12f)), A(a.Accent));

            var y = cadre.Y + bord;
            if (hautEtiquette > 0)
            {
                // The label is letter-spaced by 2 px scaled and centred in its 16 px band.
                TechniqueArt.SpacedCenter(renderer, policeEtiquette, tailleEtiquette, a.Etiquette, centreX, y + hautEtiquette / 2, espacement, A(a.Accent));
                y += hautEtiquette + L(4f);
            }

            var x = centreX - largeurTitre / 2;
            var texte = a.Titre;
            // Capsule banners put a spinning capsule before the title, flash around the counter
            // when it ticks, and show the previous count until the tick.
            if (a.Capsule > 0)
            {
                DessinerIconeCapsule(renderer, a, x, y + titre.Y / 2, age, alpha, L);
                x += largeurIcone;
                DessinerEclatDuCompteur(renderer, new Intersect.Client.Framework.GenericClasses.Rectangle(x, y, titre.X, titre.Y), age, alpha, L);
                texte = TitreCapsule(a, age);
            }

            // Plain titles are written in the text colour; styled ones use the gradient and the
            // possibly swapped capsule counter text.
            if (a.TitreSimple)
            {
                TechniqueArt.Write(renderer, policeTitre, tailleTitre, a.Titre, x, y, A(TechniqueArt.Text));
            }
            else
            {
                TechniqueArt.Styled(renderer, policeTitre, tailleTitre, texte, x, y, a.Degrade, alpha, true);
            }

            y += titre.Y;
            if (capsule.Haut > 0)
            {
                DessinerCapsule(renderer, a, centreX, y, age, alpha, L);
                y += capsule.Haut;
            }

            if (gains.Haut > 0)
            {
                DessinerGains(renderer, a, new Intersect.Client.Framework.GenericClasses.Rectangle(cadre.X + marge, y, cadre.Width - marge * 2, gains.Haut), age, alpha, Timing.Global.MillisecondsUtc, L, Pt);
                y += gains.Haut;
            }

            y += hautBas > 0 ? L(4f) : 0;
            if (lieu)
            {
                // Place banners draw the status line in the bottom band instead of a subtitle.
                DessinerStatut(renderer, a, policeEtiquette, policeTexte, tailleTexte, centreX, y + hautBas / 2, alpha, L);
            }
            else if (a.SousTitre.Length > 0)
            {
                // Other banners show their subtitle in the soft text colour, centred in the 20 px
                // bottom band.
                TechniqueArt.TextCenter(renderer, policeTexte, tailleTexte, a.SousTitre, centreX, y + hautBas / 2, A(TechniqueArt.Soft));
            }

            y += hautBas;
            // Only place banners have the rule and ring underneath.
            if (!lieu)
            {
                return;
            }

            var filetY = y + L(6f);
            var trait = new Intersect.Client.Framework.GenericClasses.Rectangle(centreX - L(120f), filetY, L(240f), Math.Max(1, L(2f)));
            // The rule is transparent at both ends and takes the accent colour in the middle.
            TechniqueArt.FillHorizontal(renderer, trait, A(TechniqueArt.Ki, 0f), A(a.Accent), A(TechniqueArt.Gold, 0f));

            // L'onde d'un lieu découvert, qui s'élargit sur le filet.
            if (a.Decouverte && age >= 250L && age <= 1150L)
            {
                // The ring grows from 250 to 1150 ms with a cubic ease-out, from 12 to 96 px
                // scaled, and fades as it grows: at 700 ms, onde = 1 − 0.5³ = 0.875.
                var onde = 1f - MathF.Pow(1f - (age - 250L) / 900f, 3f);
                var cote = L(12f + onde * 84f);
                TechniqueArt.Image(renderer, "lieu_anneau.png", new Intersect.Client.Framework.GenericClasses.Rectangle(centreX - cote / 2, filetY - cote / 2, cote, cote), A(TechniqueArt.Ki, 0.85f * (1f - onde)));
            }
        }

        /// <summary>La largeur du statut d'un lieu: le point, la zone et l'heure.</summary>
        private static int LargeurStatut(Renderer renderer, Annonce a, IFont chipFont, IFont extraFont, int size, Func<float, int> L)
        {
            // Dot slot (12) and gap (7), the spaced zone label, then, when there is an hour, a 10
            // px gap, a 1 px divider and another 10 px gap before the hour. DessinerStatut walks
            // the same offsets, so the drawing matches this width.
            var largeurZone = TechniqueArt.SpacedWidth(renderer, chipFont, size, a.Zone, L(2f));
            var largeurHeure = a.Heure.Length > 0 ? TechniqueArt.Measure(renderer, extraFont, size, a.Heure).X : 0;

            return L(12f) + L(7f) + largeurZone + (largeurHeure > 0 ? L(10f) * 2 + 1 + largeurHeure : 0);
        }

        private static void DessinerStatut(Renderer renderer, Annonce a, IFont chipFont, IFont extraFont, int size, int centreX, int centerY, float alpha, Func<float, int> L)
        {
            var largeur = LargeurStatut(renderer, a, chipFont, extraFont, size, L);
            var x = centreX - largeur / 2;
            var point = L(24f);
            // The dot is 24 px scaled and centred 6 px into its 12 px slot, so it overhangs the
            // slot on both sides.
            TechniqueArt.Image(renderer, "lieu_point.png", new Intersect.Client.Framework.GenericClasses.Rectangle(x + L(6f) - point / 2, centerY - point / 2, point, point), TechniqueArt.Alpha(a.ZoneCouleur, alpha));
            // Advances by the same 12 + 7 offset that LargeurStatut counted, then by the width
            // that Spaced returns.
            x += L(12f) + L(7f);
            x += TechniqueArt.Spaced(renderer, chipFont, size, a.Zone, x, centerY, L(2f), TechniqueArt.Alpha(a.ZoneCouleur, alpha));
            if (a.Heure.Length == 0)
            {
                return;
            }

            x += L(10f);
            // A thin divider at 28% white between zone and hour.
            TechniqueArt.Fill(renderer, new Intersect.Client.Framework.GenericClasses.Rectangle(x, centerY - L(6f), 1, L(12f)), TechniqueArt.Alpha(TechniqueArt.White, 0.28f * alpha));
            x += 1 + L(10f);
            TechniqueArt.TextMiddle(renderer, extraFont, size, a.Heure, x, centerY, TechniqueArt.Alpha(Encre, alpha));
        }

        /// <summary>
        /// Compte les capsules dorées nouvellement trouvées, d'après les succès
        /// de leur chaîne.
        /// </summary>
        public static void ObserverSucces()
        {
            var me = Globals.Me;
            if (me == null)
            {
                return;
            }

            // Capsule achievements sorted by objective; the last is the full collection, and its
            // progress value, capped at its objective, is the number of capsules found.
            var capsules = Globals.Achievements
                .Where(succes => string.Equals(succes.Chain, ChaineDesCapsules, StringComparison.OrdinalIgnoreCase))
                .OrderBy(succes => succes.Objective)
                .ToArray();
            if (capsules.Length == 0)
            {
                return;
            }

            var derniere = capsules[^1];
            var total = (int)Math.Min(derniere.Value, derniere.Objective);
            // A first call, or a different character, only records a baseline, so capsules found
            // before this point are never announced.
            if (me.Id != _personnageDesCapsules || _capsulesConnues < 0)
            {
                _personnageDesCapsules = me.Id;
                _capsulesConnues = total;

                return;
            }

            // No increase announces nothing; a decrease lowers the baseline, so later finds are
            // counted from there.
            if (total <= _capsulesConnues)
            {
                _capsulesConnues = total;

                return;
            }

            // CapsulesTrouvees is locked here and while VerserLesCapsules drains it, so entries
            // are added and taken as whole batches.
            lock (CapsulesTrouvees)
            {
                // One entry per new capsule, in rank order. With baseline 4, total 6 and tiers at
                // 5 and 10, rank 5 gets an unlocked text naming the tier-5 achievement and rank 6
                // a text with 10 − 6 = 4 left before the tier-10 one; past the last tier the text
                // is empty.
                for (var rang = _capsulesConnues + 1; rang <= total; rang++)
                {
                    var palier = capsules.FirstOrDefault(palier => palier.Objective == rang);
                    var prochain = capsules.FirstOrDefault(palier => palier.Objective > rang);
                    var recompense = palier != null ? Strings.Banners.CapsuleUnlocked.ToString(palier.Name).ToUpperInvariant() : prochain != null ? Strings.Banners.CapsuleLeft.ToString(prochain.Objective - rang, prochain.Name) : string.Empty;
                    CapsulesTrouvees.Add((rang, (int)derniere.Objective, recompense));
                }
            }

            _capsulesConnues = total;

            // Le pilier s'allume avec la capsule.
            CapsulePilier.Allumer();
        }

        /// <summary>
        /// Une capsule trouvée, annoncée: son losange se redresse en dorure, le
        /// compteur passe à la suivante, et la bannière DIT son gain — une
        /// capsule, c'est 100 Z, pas seulement un chiffre de plus.
        /// </summary>
        private void VerserLesCapsules(long maintenant)
        {
            (int Rang, int Total, string Texte)[] trouvees;
            // The list is copied and cleared under the lock, and the banners are built outside it.
            lock (CapsulesTrouvees)
            {
                if (CapsulesTrouvees.Count == 0)
                {
                    return;
                }

                trouvees = CapsulesTrouvees.ToArray();
                CapsulesTrouvees.Clear();
            }

            // Les zénis de la capsule: la monnaie du PERSONNAGE, comme l'HUD.
            var monnaie = Globals.Me?.CurrencyItemId ?? Guid.Empty;
            foreach (var (rang, total, recompense) in trouvees)
            {
                // Each capsule becomes its own 5 s banner with a single zeni gain of
                // ZenisParCapsule; setting Capsule to its rank makes Render draw the icon, the
                // counter flash and the diamond row.
                var annonce = new Annonce
                {
                    Genre = Genre.Evenement,
                    Etiquette = Strings.Banners.CapsuleTag.ToString().ToUpperInvariant(),
                    Titre = Strings.Banners.CapsuleCount.ToString(rang, total),
                    SousTitre = recompense,
                    Accent = TechniqueArt.Gold,
                    Degrade = new TechniqueArt.Stops(TechniqueArt.White, 0.3f, TechniqueArt.Mix(TechniqueArt.Gold, TechniqueArt.White, 0.6f), 0.75f, TechniqueArt.Gold),
                    HoldMs = CapsuleHoldMs,
                    Capsule = rang,
                    CapsulesAuTotal = total,
                    Filet = Strings.Banners.CapsuleGains.ToString().ToUpperInvariant(),
                    Gains = [new Gain { Genre = GenreDeGain.Zeni, Montant = ZenisParCapsule, Icone = IconeDeLaMonnaie(monnaie) }],
                    CreeeA = maintenant,
                };

                // Inserer rather than Add, so capsule banners go ahead of events queued since the
                // last pass and stay in rank order, since each inserted banner joins _vues.
                Inserer(annonce);
            }
        }

        /// <summary>
        /// Le titre de l'annonce pendant son compteur: à 4/10 pendant la montée,
        /// 5/10 sitôt son losange redressé.
        /// </summary>
        private static string TitreCapsule(Annonce a, long age)
        {
            // Uses the same counter format as the stored title, so only the number changes once
            // the rise ends.
            return age < CapsuleMonteMs ? Strings.Banners.CapsuleCount.ToString(a.Capsule - 1, a.CapsulesAuTotal) : a.Titre;
        }

        /// <summary>La place de l'icône de la capsule, devant le compteur.</summary>
        private static int LargeurIconeCapsule(Annonce a, Func<float, int> L)
        {
            // 34 px of icon plus 12 px of gap, scaled; zero for other banners, so their title
            // width is untouched.
            return a.Capsule <= 0 ? 0 : L(34f) + L(12f);
        }

        private static void DessinerIconeCapsule(Renderer renderer, Annonce a, int x, int centreY, long age, float alpha, Func<float, int> L)
        {
            // The texture is looked up by name among tileset textures on each frame; DessinerImage
            // draws nothing when it is null.
            var texture = Globals.ContentManager?.GetTexture(TextureType.Tileset, "capsule_doree.png");
            var haut = L(72f);
            // La pièce tourne sur elle-même: sa largeur suit le cosinus.
            var bascule = Math.Clamp((age - 100L) / 800f, 0f, 1f);
            var largeur = Math.Max(2, (int)MathF.Round(haut * MathF.Abs(MathF.Cos(bascule * MathF.PI * 2f))));
            var cx = x + L(17f);
            // Une lueur d'or autour de la pièce trouvée.
            TechniqueArt.GlowRect(renderer, new Intersect.Client.Framework.GenericClasses.Rectangle(cx - L(26f), centreY - L(26f), L(52f), L(52f)), TechniqueArt.Alpha(TechniqueArt.Gold, 0.3f * alpha), true, "tech_lueur.png");
            // The coin also fades in over its first 200 ms, on top of the banner alpha.
            DessinerImage(renderer, texture, new Intersect.Client.Framework.GenericClasses.Rectangle(cx - largeur / 2, centreY - haut / 2, largeur, haut), TechniqueArt.Alpha(TechniqueArt.White, alpha * Math.Clamp(age / 200f, 0f, 1f)));
        }

        /// <summary>L'éclat du compteur à sa montée.</summary>
        private static void DessinerEclatDuCompteur(Renderer renderer, Intersect.Client.Framework.GenericClasses.Rectangle chiffre, long age, float alpha, Func<float, int> L)
        {
            // The counter glow lasts 420 ms from the tick at CapsuleMonteMs and fades linearly: at
            // an age of 950 ms, 210 ms in, it is at half strength.
            var dans = age - CapsuleMonteMs;
            if (dans < 0L || dans > 420L)
            {
                return;
            }

            var fort = 1f - dans / 420f;
            TechniqueArt.GlowRect(renderer, new Intersect.Client.Framework.GenericClasses.Rectangle(chiffre.X - L(18f), chiffre.Y - L(8f), chiffre.Width + L(36f), chiffre.Height + L(16f)), TechniqueArt.Alpha(TechniqueArt.Gold, 0.55f * fort * alpha), true, "tech_lueur.png");
        }

        /// <summary>Le large et le haut du rang de losanges — espacés tous les dix.</summary>
        private static (int Largeur, int Haut) MesurerCapsule(Annonce a, Func<float, int> L)
        {
            if (a.Capsule <= 0)
            {
                return (0, 0);
            }

            // Diamonds are grouped by ten with an extra 12 px between groups: 25 capsules make 3
            // groups and a width of 25 × 10 + 2 × 12 = 274 at scale 1. The height is 6 + 10 + 4
            // px.
            var rangees = (a.CapsulesAuTotal + 9) / 10;
            var largeur = a.CapsulesAuTotal * L(10f) + Math.Max(0, rangees - 1) * L(12f);

            return (largeur, L(6f) + L(10f) + L(4f));
        }

        /// <summary>Le rang de losanges: les capsules trouvées en or, celle qui arrive éclate à sa montée.</summary>
        private static void DessinerCapsule(Renderer renderer, Annonce a, int centreX, int y, long age, float alpha, Func<float, int> L)
        {
            var (largeur, _) = MesurerCapsule(a, L);
            var depart = centreX - largeur / 2;
            // Diamond centres sit 11 px below the row top; each takes a 10 px step but is drawn in
            // an 18 px square, so the squares overlap.
            var centreY = y + L(6f) + L(5f);
            const int pas = 10;
            var cote = L(10f);
            for (var i = 1; i <= a.CapsulesAuTotal; i++)
            {
                var c = L(18f);
                // Lower ranks are already found and gold; the current rank and those above start
                // dim.
                var couleur = i < a.Capsule ? TechniqueArt.Gold : LosangeEteint;

                if (i == a.Capsule)
                {
                    // From CapsuleMonteMs the current diamond pulses over 600 ms: a triangle that
                    // peaks at t = 0.5 grows it to 40 px and blends it to white, and at t = 1 it
                    // rests at 18 px in gold.
                    var dans = age - CapsuleMonteMs;
                    if (dans >= 0L)
                    {
                        var t = Math.Clamp(dans / (float)CapsuleEclatMs, 0f, 1f);
                        var eclat3 = 1f - MathF.Abs(t * 2f - 1f);
                        c = L(18f + 22f * eclat3);
                        couleur = TechniqueArt.Mix(TechniqueArt.Gold, TechniqueArt.White, eclat3);
                    }
                }

                var ox = depart + cote / 2;
                TechniqueArt.Image(renderer, "lieu_point.png", new Intersect.Client.Framework.GenericClasses.Rectangle(ox - c / 2, centreY - c / 2, c, c), TechniqueArt.Alpha(couleur, alpha));
                // After every tenth diamond the group gap is added, as in MesurerCapsule, so the
                // row stays centred.
                depart += cote + (i % pas == 0 ? L(12f) : 0);
            }
        }

        /// <summary>
        /// Relève les étapes et les quêtes accomplies depuis la dernière
        /// progression connue.
        /// </summary>
        public static void ObserverQuetes()
        {
            var me = Globals.Me;
            if (me == null)
            {
                return;
            }

            // Un autre personnage du même compte: la ronde recommence, on ne
            // rattrape pas son lot d'hier.
            if (me.Id != _personnage)
            {
                // Lists are cleared and the current progress becomes the baseline, so nothing is
                // announced on this call.
                _personnage = me.Id;
                EtapesFaites.Clear();
                QuetesFaites.Clear();
                GainsAnnonces.Clear();
                Retenir(me.QuestProgress);
                return;
            }

            foreach (var (queteId, progression) in me.QuestProgress)
            {
                // trouvee: the quest was in the last snapshot; heberge: it then had an active
                // task; accomplie: it now reads completed with no current task.
                var trouvee = Connues.TryGetValue(queteId, out var connue);
                var heberge = trouvee && connue.Tache != Guid.Empty;
                var accomplie = progression.Completed && progression.TaskId == Guid.Empty;
                // A completion counts as new when the quest was unknown, was not completed before,
                // or was completed while still pointing at its final task.
                var vue = accomplie && (!trouvee || !connue.Termine || (heberge && EstLaDerniereTache(queteId, connue.Tache)));

                // Une tâche qui avance: on l'a accomplie (le serveur remet l'état à
                // vide à l'accomplissement, puis la suivante apparaît).
                if (heberge && connue.Tache != progression.TaskId)
                {
                    // Moving off a known task records that task as done when a new task replaced
                    // it, or when the quest just completed and the old task was its last; an old
                    // task that was not last and led to no new one is not recorded.
                    if (progression.TaskId != Guid.Empty || (vue && EstLaDerniereTache(queteId, connue.Tache)))
                    {
                        EtapesFaites.Add((queteId, connue.Tache));
                    }
                }

                if (vue)
                {
                    QuetesFaites.Add(queteId);
                }
            }

            // The snapshot is replaced on every call, so the next comparison starts from the
            // current state.
            Retenir(me.QuestProgress);
        }

        private static void Retenir(Dictionary<Guid, QuestProgress> progressions)
        {
            // Rebuilt from scratch, so quests no longer present in the progress are forgotten.
            Connues.Clear();
            foreach (var (queteId, progression) in progressions)
            {
                Connues[queteId] = (progression.TaskId, progression.Completed);
            }
        }

        /// <summary>
        /// La dernière tâche de la quête, lue dans la définition locale.
        /// </summary>
        private static bool EstLaDerniereTache(Guid queteId, Guid tacheId)
        {
            var quete = DatabaseObject<QuestDescriptor>.Get(queteId);
            // False when the definition is missing or has no tasks.
            return quete is { Tasks.Count: > 0 } && quete.Tasks[^1].Id == tacheId;
        }

        private void VerserLesQuetes(long maintenant)
        {
            // Task steps are handled first and each is queued only if it carries rewards, since
            // ComposerEtape returns null otherwise.
            foreach (var (queteId, tacheId) in EtapesFaites)
            {
                var annonce = ComposerEtape(queteId, tacheId, maintenant);
                if (annonce != null)
                {
                    Inserer(annonce);
                }
            }

            // Cleared after the loop, so each recorded step is handled once.
            EtapesFaites.Clear();

            // Le chapitre accompli se raconte avec l'histoire qu'il déclenche, s'il y en a une —
            // pas deux fois.
            Guid tenue = Guid.Empty;
            // A pending story request takes precedence over the plain quest banner for the same
            // quest: its done id is kept in tenue and skipped below.
            if (_histoire is { } demande)
            {
                _histoire = null;
                tenue = demande.Done;
                var histoire = ComposerHistoire(demande);
                histoire.CreeeA = maintenant;
                // Rewards are attached unless a banner with this quest's gains was built in the
                // last 30 s, as recorded in GainsAnnonces.
                var deja = GainsAnnonces.TryGetValue(demande.Done, out var donnees) && maintenant - donnees < 30000L;
                Inserer(deja ? histoire : AvecGains(histoire, demande.Done, maintenant));
            }

            // Each remaining finished quest gets a green banner, with rewards when it has any;
            // quests without a name are dropped.
            foreach (var queteId in QuetesFaites)
            {
                if (queteId == tenue)
                {
                    continue;
                }

                var annonce = ComposerQuete(queteId, maintenant);
                if (annonce != null)
                {
                    Inserer(annonce);
                }
            }

            QuetesFaites.Clear();
        }

        /// <summary>
        /// Place une annonce avant le premier événement arrivé depuis la
        /// dernière passe, sinon au bout de la file.
        /// </summary>
        private void Inserer(Annonce annonce)
        {
            // The target is the first queued event missing from _vues, that is, queued after the
            // previous snapshot; places, story and step banners are never chosen. With [event A
            // seen, event B new], the banner lands between A and B.
            var position = _file.FindIndex(attente => attente.Genre is Genre.Evenement && !_vues.Contains(attente));
            if (position < 0)
            {
                _file.Add(annonce);
            }
            else
            {
                _file.Insert(position, annonce);
            }

            // Adding it to _vues keeps several inserts in one pass in call order, since later ones
            // skip over it.
            _vues.Add(annonce);
        }

        private void RetenirLaFile()
        {
            // Runs after this frame's inserts, so the next pass treats everything now queued as
            // already seen.
            _vues.Clear();
            foreach (var attente in _file)
            {
                _vues.Add(attente);
            }
        }

        private static Annonce? ComposerQuete(Guid queteId, long maintenant)
        {
            var quete = DatabaseObject<QuestDescriptor>.Get(queteId);
            // Null for unknown or unnamed quests, which VerserLesQuetes then skips.
            if (quete == null || string.IsNullOrWhiteSpace(quete.Name))
            {
                return null;
            }

            var finale = new Annonce
            {
                Genre = Genre.Histoire,
                Etiquette = Strings.Story.QuestDoneTag.ToString().ToUpperInvariant(),
                Titre = quete.Name.Trim().ToUpperInvariant(),
                Accent = TechniqueArt.Green,
                Degrade = new TechniqueArt.Stops(TechniqueArt.White, 0.3f, TechniqueArt.Mix(TechniqueArt.Green, TechniqueArt.White, 0.6f), 0.75f, TechniqueArt.Green),
                HoldMs = QueteHoldMs,
                CreeeA = maintenant,
            };

            return AvecGains(finale, queteId, maintenant);
        }

        /// <summary>
        /// Returns the banner unchanged when the quest is unknown or its rewards are empty.
        /// </summary>
        private static Annonce? AvecGains(Annonce annonce, Guid queteId, long maintenant)
        {
            var quete = DatabaseObject<QuestDescriptor>.Get(queteId);
            if (quete == null)
            {
                return annonce;
            }

            var gains = GainsDe(quete.Rewards);
            if (gains.Length == 0)
            {
                return annonce;
            }

            var nom = (quete.Name ?? string.Empty).Trim();
            // When the banner's title is the quest's own name, the heading just says gains; a
            // story banner titled with a chapter gets the variant that names the quest.
            var identique = string.Equals(annonce.Titre, nom.ToUpperInvariant(), StringComparison.Ordinal);
            annonce.Gains = gains;
            annonce.Filet = (identique ? Strings.Banners.QuestGains.ToString() : Strings.Banners.QuestGainsOf.ToString(nom)).ToUpperInvariant();
            // Holds at least 5.2 s so the staggered reward row has time to count up.
            annonce.HoldMs = Math.Max(annonce.HoldMs, GainsHoldMs);
            // Stamped so a story banner for the same quest within 30 s does not repeat these
            // gains.
            GainsAnnonces[queteId] = maintenant;

            return annonce;
        }

        /// <summary>Une tâche accomplie au milieu d'une quête: bas et bref.</summary>
        private static Annonce? ComposerEtape(Guid queteId, Guid tacheId, long maintenant)
        {
            var quete = DatabaseObject<QuestDescriptor>.Get(queteId);
            // No banner for an unknown quest, a task the quest does not contain, or a task without
            // rewards.
            if (quete?.FindTask(tacheId) is not { } tache)
            {
                return null;
            }

            var gains = GainsDe(tache.Rewards);
            if (gains.Length == 0)
            {
                return null;
            }

            // Step banners are small: a plain title from the tracker's objective text, a blue
            // accent, smaller counters and a lower reward row.
            return new Annonce
            {
                Genre = Genre.Histoire,
                Etiquette = Strings.Banners.TaskDoneTag.ToString().ToUpperInvariant(),
                Titre = QuestTrackerPanel.ObjectiveOf(tache),
                TitreSimple = true,
                Accent = BleuEtape,
                Degrade = TechniqueArt.Stops.Solid(TechniqueArt.Text),
                HoldMs = EtapeHoldMs,
                Gains = gains,
                Filet = Strings.Banners.TaskGains.ToString().ToUpperInvariant(),
                Petite = true,
                CreeeA = maintenant,
            };
        }

        /// <summary>Le détail des gains d'une récompense, zénis d'abord — au plafond de la bannière, le reste se résume.</summary>
        private static Gain[] GainsDe(QuestReward? recompense)
        {
            // Null or empty rewards give an empty array, which callers read as "no reward row".
            if (recompense is null or { IsEmpty: true })
            {
                return [];
            }

            var res = new List<Gain>();
            var monnaie = Globals.Me?.CurrencyItemId ?? Guid.Empty;
            // Zeni come first, counted through QuestRewardText for the character's currency; that
            // currency item is skipped in the item loop so it is not listed twice.
            var monnaiePosee = QuestRewardText.ZeniOf(recompense, monnaie);
            if (monnaiePosee > 0L)
            {
                res.Add(new Gain { Genre = GenreDeGain.Zeni, Montant = monnaiePosee, Icone = IconeDeLaMonnaie(monnaie) });
            }

            if (recompense.Experience > 0L)
            {
                res.Add(new Gain { Genre = GenreDeGain.Experience, Montant = recompense.Experience });
            }

            foreach (var item in recompense.Items)
            {
                // Items with no quantity, the currency item itself, or an unknown definition are
                // skipped.
                if (item.Quantity <= 0 || QuestRewardText.IsCurrency(item.ItemId, monnaie) || !DatabaseObject<ItemDescriptor>.TryGet(item.ItemId, out var definition))
                {
                    continue;
                }

                res.Add(new Gain
                {
                    Genre = GenreDeGain.Objet,
                    Montant = item.Quantity,
                    Nom = definition.Name ?? string.Empty,
                    ObjetId = definition.Id,
                    Icone = string.IsNullOrWhiteSpace(definition.Icon) ? null : Globals.ContentManager?.GetTexture(TextureType.Item, definition.Icon),
                    // Un objet sans jet garde la couleur de sa rareté; les autres se
                    // lisent au moment du dessin, dans le sac.
                    Couleur = JetDObjet.Plafond(definition) == 0 ? CouleurDeRarete(definition.Rarity) : null,
                });
            }

            // Spells are listed by name and icon with no amount, in ki colour.
            foreach (var sortId in recompense.Spells)
            {
                if (!DatabaseObject<SpellDescriptor>.TryGet(sortId, out var definition))
                {
                    continue;
                }

                res.Add(new Gain
                {
                    Genre = GenreDeGain.Technique,
                    Nom = definition.Name ?? string.Empty,
                    Icone = string.IsNullOrWhiteSpace(definition.Icon) ? null : Globals.ContentManager?.GetTexture(TextureType.Spell, definition.Icon),
                    Couleur = TechniqueArt.Ki,
                });
            }

            // With 8 gains, the first 5 are kept and a sixth entry with Montant 3 is added.
            if (res.Count > GainsMax)
            {
                var en = res.Count - 5;
                res.RemoveRange(5, en);
                res.Add(new Gain { Genre = GenreDeGain.Reste, Montant = en });
            }

            return res.ToArray();
        }

        /// <summary>L'icône du type de monnaie; sans repère, le Z du cadre.</summary>
        private static IGameTexture? IconeDeLaMonnaie(Guid monnaie)
        {
            // Uses the currency item's own icon when it exists and loads, otherwise the HUD's zeni
            // texture.
            return monnaie != Guid.Empty && DatabaseObject<ItemDescriptor>.TryGet(monnaie, out var definition) && !string.IsNullOrWhiteSpace(definition.Icon) && Globals.ContentManager?.GetTexture(TextureType.Item, definition.Icon) is { } personnalisee ? personnalisee : TechniqueArt.Tex("hud_zeni.png");
        }

        /// <summary>
        /// Rarity colour from the configured palette, or the normal text colour when that rarity
        /// has none.
        /// </summary>
        private static Color CouleurDeRarete(int rarete) => CustomColors.Items.Rarities.TryGetValue(rarete, out var couleur) && couleur != null ? couleur : TechniqueArt.Text;

        /// <summary>
        /// _sac holds the previous inventory per slot; Recus lists items received recently, with
        /// their properties and timestamp, kept 15 s so CouleurDe can colour rewards by their
        /// actual roll.
        /// </summary>
        private static (Guid Objet, int Quantite, ItemProperties? Proprietes)[] _sac = [];
        private static readonly List<(Guid Objet, ItemProperties? Proprietes, long Quand)> Recus = [];

        /// <summary>
        /// Recompte le sac du joueur, image précédente comparée à la nouvelle:
        /// un emplacement plus plein, ou un autre objet à la place du même,
        /// c'est du reçu. Un objet lâché par le joueur lui-même baisse le
        /// compte: pas des "reçus".
        /// </summary>
        private static void ObserverLeSac(long maintenant)
        {
            var joueur = Globals.Me;
            if (joueur == null)
            {
                return;
            }

            var slots = joueur.Inventory;
            // A different character or a changed slot count rebuilds the snapshot and forgets
            // receipts, with nothing recorded this frame.
            if (joueur.Id != _sacDe || _sac.Length != slots.Length)
            {
                _sacDe = joueur.Id;
                _sac = new (Guid, int, ItemProperties?)[slots.Length];
                Recus.Clear();
                for (var i = 0; i < slots.Length; i++)
                {
                    _sac[i] = (slots[i]?.ItemId ?? Guid.Empty, slots[i]?.Quantity ?? 0, slots[i]?.ItemProperties);
                }

                return;
            }

            for (var i = 0; i < slots.Length; i++)
            {
                var objet = slots[i]?.ItemId ?? Guid.Empty;
                var quantite = slots[i]?.Quantity ?? 0;
                var proprietes = slots[i]?.ItemProperties;
                var avant = _sac[i];

                // Plus de stack, un autre type ou d'autres propriétés à la place:
                // c'est du reçu.
                if (objet != Guid.Empty && (objet != avant.Objet || quantite > avant.Quantite || !ReferenceEquals(proprietes, avant.Proprietes)))
                {
                    // Empty slots and smaller stacks never count; properties are compared by
                    // reference, so a replaced property object counts as a receipt even with equal
                    // values.
                    Recus.Add((objet, proprietes, maintenant));
                }

                // The snapshot is updated for every slot, so each change is recorded once.
                _sac[i] = (objet, quantite, proprietes);
            }

            // Receipts older than 15 s are pruned on each pass.
            Recus.RemoveAll(recu => maintenant - recu.Quand > 15000L);
        }

        /// <summary>
        /// La couleur d'un objet gagné DANS la quête: le jet du sac s'il vient
        /// d'arriver, sinon celle de sa rareté.
        /// </summary>
        private static Color CouleurDe(Gain gain, long creeeA, long maintenant)
        {
            // A colour already set, either at creation for items without a roll or cached below,
            // is returned at once.
            if (gain.Couleur is { } mise)
            {
                return mise;
            }

            DatabaseObject<ItemDescriptor>.TryGet(gain.ObjetId, out var definition);

            // Newest receipt first: a matching item received no earlier than 3 s (EtapeHoldMs)
            // before the banner was created gives the rarity read from its properties, which is
            // cached on the gain.
            for (var i = Recus.Count - 1; i >= 0; i--)
            {
                if (Recus[i].Objet == gain.ObjetId && Recus[i].Quand >= creeeA - EtapeHoldMs)
                {
                    var couleur = CouleurDeRarete(JetDObjet.Rarete(definition, Recus[i].Proprietes));
                    gain.Couleur = couleur;
                    return couleur;
                }
            }

            var normale = CouleurDeRarete(definition?.Rarity ?? 0);
            // The rarity fallback is only cached after 2.5 s, so an item that reaches the bag
            // shortly after the banner appears can still recolour it.
            if (maintenant - creeeA > 2500L)
            {
                gain.Couleur = normale;
            }

            return normale;
        }

        private static string Compte(long montant)
        {
            // A "+" sign and the HUD's amount formatting, for zeni and experience counts.
            return "+" + GalvoriaHud.Amount(montant);
        }

        private static string Quantite(long quantite)
        {
            // A "×" sign for item quantities.
            return "×" + GalvoriaHud.Amount(quantite);
        }

        /// <summary>La côte de l'icône d'un gain, en multiple entier de sa taille native.</summary>
        private static int CoteDeLIcone(Gain gain, Func<float, int> L)
        {
            var texture = gain.Icone;
            // Native width, or 32 when unknown; the scaled 32 px target is rounded to a whole
            // multiple, at least 1×. At scale 1 a 16 px icon is drawn at 32 px; at scale 1.2 a 32
            // px icon stays at 32, since 38 / 32 rounds to 1.
            var natif = texture is { Width: > 0 } ? texture.Width : 32;

            return natif * Math.Max(1, (int)MathF.Round((float)L(32f) / natif));
        }

        /// <summary>La case d'un objet ou d'une technique: assez grande pour sa plus grande côte entière.</summary>
        private static int CoteDeLaCase(Gain gain, Func<float, int> L) => Math.Max(L(42f), CoteDeLIcone(gain, L) + L(5f) * 2);

        /// <summary>La côte de la pièce d'un gain en zénis: un multiple entier de sa taille native quand il est proche.</summary>
        private static int CoteDeLaPiece(Gain gain, bool petite, Func<float, int> L)
        {
            // Snaps to a whole multiple only when the ratio is within 0.2 of an integer: a target
            // of 30 with a 16 px coin gives 1.875, so 2 × 16 = 32; a 24 px coin gives 1.25, too
            // far from 1, so 30 is kept and drawn filtered.
            var demande = L(petite ? 24 : 30);
            var texture = gain.Icone;
            var natif = texture is { Width: > 0 } ? texture.Width : demande;
            var entier = Math.Max(1, (int)MathF.Round((float)demande / natif));
            return MathF.Abs((float)demande / natif - entier) <= 0.2f ? natif * entier : demande;
        }

        /// <summary>La hauteur du rang: la case des objets domine.</summary>
        private static int HauteurDuRang(Annonce a, Func<float, int> L)
        {
            // Row height is 34 or 44 px scaled, raised to fit any item or technique slot plus 2
            // px; with such a slot it is never under 44, even in a small banner.
            var haut = L(a.Petite ? 34 : 44);
            foreach (var gain in a.Gains)
            {
                if (gain.Genre is GenreDeGain.Objet or GenreDeGain.Technique)
                {
                    haut = Math.Max(haut, Math.Max(L(44f), CoteDeLaCase(gain, L) + L(2f)));
                }
            }

            return haut;
        }

        /// <summary>Une icône dessinée net à côte entière, filtrée sinon.</summary>
        private static void DessinerImage(Renderer renderer, IGameTexture? texture, Intersect.Client.Framework.GenericClasses.Rectangle zone, Color couleur)
        {
            // Nothing is drawn for a missing or zero-width texture.
            if (texture == null || texture.Width <= 0)
            {
                return;
            }

            // Les côtes brisées demandent le filtrage linéaire, remis en place derrière.
            var gfx = zone.Width % texture.Width == 0 ? null : Intersect.Client.Core.Graphics.Renderer;
            // Linear filtering is switched on only when the target width is not a whole multiple
            // of the texture width, and the previous setting is restored in finally even if
            // drawing throws, so later draws keep their filter mode.
            var avant = gfx?.LinearFiltering ?? false;
            if (gfx != null)
            {
                gfx.LinearFiltering = true;
            }

            try
            {
                GalvoriaHud.Draw(renderer, texture, zone.X, zone.Y, zone.Width, zone.Height, couleur);
            }
            finally
            {
                if (gfx != null)
                {
                    gfx.LinearFiltering = avant;
                }
            }
        }

        /// <summary>
        /// Blue accent of task step banners, orange of experience counts, and dark ink for the
        /// letter on the experience badge.
        /// </summary>
        private static readonly Color BleuEtape = new(255, 120, 176, 255);
        private static readonly Color OrangeExp = new(255, 255, 146, 64);
        private static readonly Color EncrePastille = new(255, 22, 10, 2);
        /// <summary>
        /// Connues is the last quest snapshot, with the task id and completed flag per quest;
        /// EtapesFaites and QuetesFaites are filled by ObserverQuetes and drained by
        /// VerserLesQuetes on the next Update.
        /// </summary>
        private static readonly Dictionary<Guid, (Guid Tache, bool Termine)> Connues = [];
        private static readonly List<(Guid Quete, Guid Tache)> EtapesFaites = [];
        private static readonly List<Guid> QuetesFaites = [];

        /// <summary>Les annonces de gains déjà lancées, pour ne pas les redire dans la passe d'histoire.</summary>
        private static readonly Dictionary<Guid, long> GainsAnnonces = [];

        /// <summary>Les gains de la quête: la mesure du rang, sans animation.</summary>
        private static (int Largeur, int Haut) MesurerGains(Renderer renderer, Annonce a, Func<float, int> L, Func<float, int> Pt)
        {
            // No gains, no row: both sizes are zero and Render skips it.
            if (a.Gains.Length == 0)
            {
                return (0, 0);
            }

            var separation = L(a.Petite ? 22 : 26);
            var largeur = separation * (a.Gains.Length - 1);
            foreach (var gain in a.Gains)
            {
                // Each width is stored on its Gain, and DessinerGains reads it back to lay out the
                // row, so this must run first in the same frame.
                gain.Largeur = LargeurDuGain(renderer, gain, a.Petite, L, Pt);
                largeur += gain.Largeur;
            }

            // The row is also at least as wide as the spaced heading plus a 52 px rule on each
            // side, so those rules keep some length.
            var demande = TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, Pt(11f), a.Filet, L(2f)) + (L(12f) + L(40f)) * 2;
            // Height: 6 px top, 14 px heading band, a 6 or 8 px gap, the row, then 4 px;
            // DessinerGains advances by the same amounts.
            var haut = L(6f) + L(14f) + L(a.Petite ? 6 : 8) + HauteurDuRang(a, L) + L(4f);

            return (Math.Max(largeur, demande), haut);
        }

        private static int LargeurDuGain(Renderer renderer, Gain gain, bool petite, Func<float, int> L, Func<float, int> Pt)
        {
            var tailleCompte = Pt(petite ? ChiffrePetit : Chiffre);
            // Widths follow the draw order in DessinerGain: coin, gap, count, gap, zeni label;
            // badge, gap, count; slot, gap, name, gap, quantity; slot, gap, name; or the "more"
            // text alone. The final amount is measured, so the counting never widens the banner.
            switch (gain.Genre)
            {
                case GenreDeGain.Zeni:
                    return CoteDeLaPiece(gain, petite, L) + L(8f) + TechniqueArt.Measure(renderer, TechniqueArt.Heavy, tailleCompte, Compte(gain.Montant)).X + L(8f)
                        + TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, Pt(11f), Strings.Banners.GainZeni.ToString().ToUpperInvariant(), L(2f));
                case GenreDeGain.Experience:
                    return LargeurDeLaPastille(renderer, L, Pt) + L(8f) + TechniqueArt.Measure(renderer, TechniqueArt.Heavy, tailleCompte, Compte(gain.Montant)).X;
                case GenreDeGain.Objet:
                    return CoteDeLaCase(gain, L) + L(9f) + TechniqueArt.Measure(renderer, TechniqueArt.Label, Pt(15f), gain.Nom).X + L(9f)
                        + TechniqueArt.Measure(renderer, TechniqueArt.Heavy, Pt(20f), Quantite(gain.Montant)).X;
                case GenreDeGain.Technique:
                    return CoteDeLaCase(gain, L) + L(9f) + TechniqueArt.Measure(renderer, TechniqueArt.Label, Pt(15f), gain.Nom).X;
                default:
                    return TechniqueArt.Measure(renderer, TechniqueArt.Label, Pt(15f), Strings.Banners.GainMore.ToString(gain.Montant)).X;
            }
        }

        /// <summary>La largeur de la pastille d'expérience: sa lettre et ses marges.</summary>
        private static int LargeurDeLaPastille(Renderer renderer, Func<float, int> L, Func<float, int> Pt)
        {
            // The badge is its spaced letter plus 6 px of padding on each side.
            return TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, Pt(11f), Strings.Banners.GainExp.ToString().ToUpperInvariant(), L(1.5f)) + L(6f) * 2;
        }

        /// <summary>Le filet puis le rang des gains, chacun entrant à son tour.</summary>
        private static void DessinerGains(Renderer renderer, Annonce a, Intersect.Client.Framework.GenericClasses.Rectangle zone, long age, float alpha, long maintenant, Func<float, int> L, Func<float, int> Pt)
        {
            var centreX = zone.X + zone.Width / 2;
            var y = zone.Y + L(6f);
            var filetY = y + L(7f);
            // The heading is drawn centred, and its returned width sizes the rules on either side.
            var largeurFilet = TechniqueArt.SpacedCenter(renderer, TechniqueArt.Label, Pt(11f), a.Filet, centreX, filetY, L(2f), TechniqueArt.Alpha(TechniqueArt.Dim, alpha));
            // Each rule runs from the zone edge to 12 px short of the heading and brightens
            // towards it; when no room is left they are skipped.
            var cote = (zone.Width - largeurFilet) / 2 - L(12f);
            if (cote > 0)
            {
                TechniqueArt.FillHorizontal(renderer, new Intersect.Client.Framework.GenericClasses.Rectangle(zone.X, filetY, cote, 1), TechniqueArt.Alpha(a.Accent, 0f), TechniqueArt.Alpha(a.Accent, 0.35f * alpha), TechniqueArt.Alpha(a.Accent, 0.7f * alpha));
                TechniqueArt.FillHorizontal(renderer, new Intersect.Client.Framework.GenericClasses.Rectangle(zone.Right - cote, filetY, cote, 1), TechniqueArt.Alpha(a.Accent, 0.7f * alpha), TechniqueArt.Alpha(a.Accent, 0.35f * alpha), TechniqueArt.Alpha(a.Accent, 0f));
            }

            y += L(14f) + L(a.Petite ? 6 : 8);
            var centreY = y + HauteurDuRang(a, L) / 2;

            var separation = L(a.Petite ? 22 : 26);
            // Recomputed from the stored widths and separations, so the row is centred exactly as
            // it was measured.
            var largeurRang = separation * (a.Gains.Length - 1);
            foreach (var gain in a.Gains)
            {
                largeurRang += gain.Largeur;
            }

            var x = centreX - largeurRang / 2;
            for (var i = 0; i < a.Gains.Length; i++)
            {
                // A gain is not drawn before its turn: gain i appears at InMs + 100 + i × 120 ms,
                // and its own clock starts at zero then.
                var depuis = age - (InMs + GainRetardMs + i * GainEcartMs);
                if (depuis >= 0)
                {
                    DessinerGain(renderer, a, a.Gains[i], x, centreY, depuis, alpha, maintenant, L, Pt);
                }

                // x advances even for gains not yet drawn, so later entrances do not shift earlier
                // ones.
                x += a.Gains[i].Largeur + separation;
            }
        }

        private static void DessinerGain(Renderer renderer, Annonce a, Gain gain, int x, int centreY, long depuis, float alpha, long maintenant, Func<float, int> L, Func<float, int> Pt)
        {
            // Une montée rapide (300 ms) amortie: le gain s'installe au compte.
            var entree = Math.Clamp(depuis / (float)GainEntreeMs, 0f, 1f);
            // Cubic ease-out over GainEntreeMs.
            var out2 = 1f - MathF.Pow(1f - entree, 3f);

            // zoom reaches 1 at 60% of the eased entrance and also drives the fade-in and a 7 px
            // rise; scale overshoots from 0.9 to 1.05 by then and settles at 1.0 at the end. Only
            // item and technique slots use scale.
            var zoom = Math.Clamp(out2 / 0.6f, 0f, 1f);
            var scale = out2 < 0.6f ? 0.9f + 0.15f * zoom : 1.05f - 0.05f * ((out2 - 0.6f) / 0.4f);
            alpha *= zoom;
            centreY += (int)MathF.Round(L(7f) * (1f - zoom));

            // Le compte part en coup de fouet (cubique).
            var compte = Math.Clamp((depuis - 80L) / (float)CompteMs, 0f, 1f);
            // The number counts up on a cubic ease over 700 ms after an 80 ms delay: for 100 zeni
            // halfway through, 100 × (1 − 0.5³) = 87.5, which rounds to 88.
            var montant = (long)Math.Round(gain.Montant * (1d - Math.Pow(1f - compte, 3d)));
            var tailleCompte = Pt(a.Petite ? ChiffrePetit : Chiffre);
            switch (gain.Genre)
            {
                case GenreDeGain.Zeni:
                    var cote = CoteDeLaPiece(gain, a.Petite, L);
                    DessinerImage(renderer, gain.Icone, new Intersect.Client.Framework.GenericClasses.Rectangle(x, centreY - cote / 2, cote, cote), TechniqueArt.Alpha(TechniqueArt.White, alpha));
                    x += cote + L(8f);

                    var largeurCompte = TechniqueArt.Measure(renderer, TechniqueArt.Heavy, tailleCompte, Compte(gain.Montant));
                    // The glow is sized on the final amount rather than the counting one, so it
                    // stays still while the number climbs.
                    TechniqueArt.GlowRect(renderer, new Intersect.Client.Framework.GenericClasses.Rectangle(x - L(10f), centreY - largeurCompte.Y / 2 - L(4f), largeurCompte.X + L(20f), largeurCompte.Y + L(8f)), TechniqueArt.Alpha(TechniqueArt.Gold, 0.16f * alpha), true, "tech_lueur.png");
                    x += TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, tailleCompte, Compte(montant), x, centreY, TechniqueArt.Alpha(TechniqueArt.Gold, alpha)) + L(8f);

                    TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(11f), Strings.Banners.GainZeni.ToString().ToUpperInvariant(), x, centreY + L(5f), L(2f), TechniqueArt.Alpha(TechniqueArt.Dim, alpha));
                    break;
                case GenreDeGain.Experience:
                    // La pastille: la lettre posée en son centre.
                    var pastille = new Intersect.Client.Framework.GenericClasses.Rectangle(x, centreY - L(9f), LargeurDeLaPastille(renderer, L, Pt), L(18f));
                    // The badge is a patched bias texture in ki colour, 18 px tall, with the
                    // experience letter centred in dark ink.
                    TechniqueArt.Patch(renderer, "tech_biais4.png", pastille, TechniqueArt.Alpha(TechniqueArt.Ki, alpha), 5);
                    TechniqueArt.SpacedCenter(renderer, TechniqueArt.Label, Pt(11f), Strings.Banners.GainExp.ToString().ToUpperInvariant(), pastille.X + pastille.Width / 2, centreY, L(1.5f), TechniqueArt.Alpha(EncrePastille, alpha));
                    x += pastille.Width + L(8f);

                    var largeurExp = TechniqueArt.Measure(renderer, TechniqueArt.Heavy, tailleCompte, Compte(gain.Montant));
                    TechniqueArt.GlowRect(renderer, new Intersect.Client.Framework.GenericClasses.Rectangle(x - L(10f), centreY - largeurExp.Y / 2 - L(4f), largeurExp.X + L(20f), largeurExp.Y + L(8f)), TechniqueArt.Alpha(TechniqueArt.Ki, 0.16f * alpha), true, "tech_lueur.png");
                    TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, tailleCompte, Compte(montant), x, centreY, TechniqueArt.Alpha(OrangeExp, alpha));
                    break;
                case GenreDeGain.Objet:
                case GenreDeGain.Technique:
                    // Items take their roll or rarity colour from CouleurDe; techniques keep their
                    // preset colour, ki by default.
                    var couleur = gain.Genre == GenreDeGain.Objet ? CouleurDe(gain, a.CreeeA, maintenant) : gain.Couleur ?? TechniqueArt.Ki;
                    var casse = CoteDeLaCase(gain, L);
                    // The slot frame scales around its centre, while the icon and the x advance
                    // use the unscaled size, so neighbours do not move during the pop.
                    var caseCote = (int)MathF.Round(casse * scale);
                    var caseZone = new Intersect.Client.Framework.GenericClasses.Rectangle(x + (casse - caseCote) / 2, centreY - caseCote / 2, caseCote, caseCote);
                    var eclat = depuis < HaloMs ? depuis / (float)HaloMs : 1f;
                    // Glow strength rises linearly to 1 over the first 30% of HaloMs (210 ms) and
                    // falls back to 0 at 700 ms; past HaloMs eclat stays 1, so strength stays 0.
                    var fort = eclat < 0.3f ? eclat / 0.3f : 1f - (eclat - 0.3f) / 0.7f;
                    TechniqueArt.GlowRect(renderer, new Intersect.Client.Framework.GenericClasses.Rectangle(caseZone.X - L(9f), caseZone.Y - L(9f), caseZone.Width + L(18f), caseZone.Height + L(18f)), TechniqueArt.Alpha(couleur, 0.55f * fort * alpha), false, "tech_lueur.png");
                    TechniqueArt.Patch(renderer, "galvoria_slot.png", caseZone, TechniqueArt.Alpha(TechniqueArt.White, alpha), 10);
                    var taille = CoteDeLIcone(gain, L);
                    DessinerImage(renderer, gain.Icone, new Intersect.Client.Framework.GenericClasses.Rectangle(x + (casse - taille) / 2, centreY - taille / 2, taille, taille), TechniqueArt.Alpha(TechniqueArt.White, alpha));
                    // A 2 px bar along the bottom of the slot carries the item's colour.
                    TechniqueArt.Fill(renderer, new Intersect.Client.Framework.GenericClasses.Rectangle(caseZone.X + L(3f), caseZone.Bottom - L(3f), caseZone.Width - L(6f), Math.Max(1, L(2f))), TechniqueArt.Alpha(couleur, alpha));
                    x += casse + L(9f);

                    x += TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, Pt(15f), gain.Nom, x, centreY, TechniqueArt.Alpha(couleur, alpha));
                    if (gain.Genre == GenreDeGain.Objet)
                    {
                        // The quantity follows the name after a 9 px gap; techniques have none.
                        TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(20f), Quantite(gain.Montant), x + L(9f), centreY, TechniqueArt.Alpha(TechniqueArt.Text, alpha));
                    }

                    break;
                default:
                    // The "more" entry shows, in dim text, how many gains GainsDe cut.
                    TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, Pt(15f), Strings.Banners.GainMore.ToString(gain.Montant), x, centreY, TechniqueArt.Alpha(TechniqueArt.Dim, alpha));
                    break;
            }
        }

        /// <summary>
        /// Mutable banner record: AvecGains adds gains, a heading and a longer hold after creation,
        /// and Render reads every field on each frame.
        /// </summary>
        private sealed class Annonce
        {
            /// <summary>
            /// Capsule is the found rank, 0 for any other banner, and turns on the capsule drawing;
            /// CapsulesAuTotal is the size of the full collection.
            /// </summary>
            public int Capsule;
            public int CapsulesAuTotal;
            public Genre Genre;
            public bool TitreSimple;
            public Color Accent;
            public TechniqueArt.Stops Degrade;
            public long HoldMs;
            public bool Decouverte;
            public Color ZoneCouleur;
            /// <summary>
            /// Petite selects the smaller counters and row spacing of task banners.
            /// </summary>
            public bool Petite;
            /// <summary>
            /// CreeeA is the Update timestamp at which the banner was built, and CouleurDe measures
            /// its receipt windows from it; banners from Lieu, Evenement and Serveur leave it at 0.
            /// </summary>
            public long CreeeA;
            public string Etiquette = string.Empty;
            public string Titre = string.Empty;
            public string SousTitre = string.Empty;
            public string Zone = string.Empty;
            public string Heure = string.Empty;
            public Gain[] Gains = [];
            public string Filet = string.Empty;
        }

        /// <summary>
        /// Largeur is filled by MesurerGains before drawing, and Couleur may be filled later by
        /// CouleurDe.
        /// </summary>
        private sealed class Gain
        {
            public GenreDeGain Genre;
            public long Montant;
            public IGameTexture? Icone;
            public Guid ObjetId;
            public Color? Couleur;
            public int Largeur;
            public string Nom = string.Empty;
        }

        /// <summary>
        /// Lieu banners are unique and jump the queue; Inserer places new banners only before
        /// Evenement ones; Histoire covers quest, story and step banners.
        /// </summary>
        private enum Genre
        {
            Lieu = 0,
            Evenement = 1,
            Histoire = 2,
        }

        /// <summary>
        /// Reste is the "more" entry appended by GainsDe; each kind has its own width case and draw
        /// case.
        /// </summary>
        private enum GenreDeGain
        {
            Zeni = 0,
            Experience = 1,
            Objet = 2,
            Technique = 3,
            Reste = 4,
        }
    }
}
