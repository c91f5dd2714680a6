/*
 * Turns each gamepad reading into what a keyboard and mouse would have produced: a Sortie of keys
 * to press, left and right clicks, wheel notches and reticle motion. Lire is the entry point. It
 * applies the dead zone to the sticks and works out the current situation. It locks buttons still
 * held across a situation change, then lets an open menu wheel take all input or hands off to
 * LireJeu, LireFenetre or the dialogue and chat branches. Game commands go through Commande, which
 * replays the player's effective mapping. Sprint, the locked stick direction, the lock set and the
 * last wheel time are static and persist between calls until Reinitialiser clears them; Nommer
 * sets the Style that Glyphe reads.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Input;
using Intersect.Client.Framework.Input;
using Intersect.Client.General;
using Intersect.Client.Interface;
using Intersect.Client.Interface.Game;
using Intersect.Client.Interface.Game.Dungeons;
using Intersect.Client.Interface.Game.Housing;
using Intersect.Client.Interface.Shared;
using Intersect.Framework.Core;

using Keys = Intersect.Client.Framework.GenericClasses.Keys;
using MouseButton = Intersect.Client.Framework.Input.MouseButton;

namespace Intersect.Client.Core.Controls
{

    /// <summary>Manette virtuelle pour Intersect.</summary>
    public static class Manette
    {
        /// <summary>
        /// Sticks shorter than 0.22 read as zero in Stick. Once a direction is locked,
        /// DirectionDuStick keeps it down to this length.
        /// </summary>
        private const float ZoneMorte = 0.22f;

        /// <summary>
        /// Starting from rest needs a longer tilt than keeping a direction does. A stick at length
        /// 0.3 therefore never starts movement, but it keeps an ongoing one alive, so the character
        /// does not flicker on and off near the edge.
        /// </summary>
        private const float SeuilDepart = 0.35f;

        /// <summary>
        /// Half-width in degrees of each cardinal sector: angles within 25° of 0, 90, 180 or 270
        /// give a cardinal direction, and the 40° left between two cardinals give the diagonal.
        /// </summary>
        private const float DemiDroite = 25f;

        /// <summary>
        /// Extra degrees a locked direction tolerates before it yields to a different raw
        /// direction.
        /// </summary>
        private const float Hysteresis = 12f;

        /// <summary>
        /// Trigger value above which LT and RT count as held; LT past it in game also arms
        /// techniques.
        /// </summary>
        private const float SeuilGachette = 0.45f;

        /// <summary>
        /// Auto-sprint is dropped once the left stick has been idle for more than 350 ms.
        /// </summary>
        private const long SprintLacheMs = 350L;

        /// <summary>
        /// Minimum gap in milliseconds between two emitted wheel notches.
        /// </summary>
        private const long MoletteMs = 110L;

        /// <summary>
        /// Logical buttons, read from GamePadState by Tenu; the last four are the D-pad.
        /// </summary>
        public enum Bouton
        {
            A, B, X, Y, LB, RB, LT, RT, Vue, Menu, StickGauche, StickDroit, Haut, Bas, Gauche, Droite,
        }

        public enum Genre
        {
            Xbox,
            PlayStation,
        }

        /// <summary>
        /// Famille de la manette, qui décide de l'habillage des pictogrammes.
        /// </summary>
        public static Genre Style { get; private set; } = Genre.Xbox;

        /// <summary>
        /// Reconnaît PlayStation au nom de la manette
        /// (« Wireless Controller », « DualSense »…) ; à défaut, l'agencement Xbox.
        /// </summary>
        public static void Nommer(string? nom)
        {
            // A null or blank name leaves Style as it was.
            if (string.IsNullOrWhiteSpace(nom))
            {
                return;
            }

            // Case-insensitive substring match: "DualSense Edge" gives PlayStation, while any name
            // without one of these words switches Style back to Xbox.
            string[] mots = ["PS3", "PS4", "PS5", "Sony", "DualShock", "DualSense", "PlayStation"];
            Style = mots.Any(mot => nom.Contains(mot, StringComparison.OrdinalIgnoreCase))
                ? Genre.PlayStation
                : Genre.Xbox;
        }

        /// <summary>
        /// Pictogramme du bouton, habillé selon la famille de la manette.
        /// </summary>
        public static string Glyphe(Bouton bouton)
        {
            // Face, shoulder, trigger, stick and system buttons differ by family; D-pad glyphs are
            // shared, and the default arm serves Droite.
            bool sony = Style == Genre.PlayStation;
            return bouton switch
            {
                Bouton.A => sony ? "manette_ps_croix.png" : "manette_xbox_a.png",
                Bouton.B => sony ? "manette_ps_rond.png" : "manette_xbox_b.png",
                Bouton.X => sony ? "manette_ps_carre.png" : "manette_xbox_x.png",
                Bouton.Y => sony ? "manette_ps_triangle.png" : "manette_xbox_y.png",
                Bouton.LB => sony ? "manette_ps_l1.png" : "manette_xbox_lb.png",
                Bouton.RB => sony ? "manette_ps_r1.png" : "manette_xbox_rb.png",
                Bouton.LT => sony ? "manette_ps_l2.png" : "manette_xbox_lt.png",
                Bouton.RT => sony ? "manette_ps_r2.png" : "manette_xbox_rt.png",
                Bouton.Vue => sony ? "manette_ps_share.png" : "manette_xbox_view.png",
                Bouton.Menu => sony ? "manette_ps_options.png" : "manette_xbox_menu.png",
                Bouton.StickGauche => sony ? "manette_ps_l3.png" : "manette_xbox_ls.png",
                Bouton.StickDroit => sony ? "manette_ps_r3.png" : "manette_xbox_rs.png",
                Bouton.Haut => "manette_croix_haut.png",
                Bouton.Bas => "manette_croix_bas.png",
                Bouton.Gauche => "manette_croix_gauche.png",
                _ => "manette_croix_droite.png",
            };
        }

        /// <summary>
        /// Bouton direct d'une case de la barre rapide (X, Y) — les deux premières cases seulement.
        /// </summary>
        public static Bouton? BoutonDirectDeCase(int slot) => slot switch
        {
            0 => Bouton.X,
            1 => Bouton.Y,
            _ => null,
        };

        /// <summary>Bouton manette natif d'une case de la barre rapide.</summary>
        public static Bouton? BoutonDeCase(int slot) => slot switch
        {
            0 => Bouton.A,
            1 => Bouton.B,
            2 => Bouton.X,
            3 => Bouton.Y,
            4 => Bouton.Haut,
            5 => Bouton.Droite,
            6 => Bouton.Bas,
            7 => Bouton.Gauche,
            8 => Bouton.LB,
            9 => Bouton.RB,
            _ => null,
        };

        /// <summary><c>true</c> tant que la dernière entrée est venue de la manette (réticule, voyants).</summary>
        public static bool EnUsage { get; private set; }

        /// <summary><c>true</c> tant que le seuil de la gâchette maîtresse est franchi — techniques armées.</summary>
        public static bool TechniquesArmees { get; private set; }

        /// <summary>La souris reprend la main : la manette attend.</summary>
        public static void ClavierOuSouris()
        {
            // Also disarms techniques, so a trigger still half-pulled does not keep them armed
            // while the mouse is in use; sprint and locks stay as they are.
            EnUsage = false;
            TechniquesArmees = false;
        }

        /// <summary>
        /// Remet toute la manette au neutre et referme la roue des menus.
        /// </summary>
        public static void Reinitialiser()
        {
            // Stick values and EnUsage are left untouched.
            TechniquesArmees = false;
            _sprint = false;
            _direction = -1;
            // An empty key never equals a real "situation:wheel:trigger" key, so the next Lire
            // takes it as a situation change and locks every button still held.
            _situationAvant = string.Empty;
            Verrous.Clear();

            // The wheel is closed only if one exists and is open.
            var roue = Interface.Game.RoueDesMenus.Courante;
            if (roue?.EstOuverte == true)
            {
                roue.Fermer();
            }
        }

        /// <summary>
        /// Stick values after the dead zone, as last read by Lire; a disconnected pad sets all four
        /// to zero.
        /// </summary>
        public static float StickDroitX { get; private set; }

        public static float StickDroitY { get; private set; }

        public static float StickGaucheX { get; private set; }

        public static float StickGaucheY { get; private set; }

        /// <summary>
        /// Tout ce que la manette apporte à l'entrée de la trame.
        /// </summary>
        public sealed class Sortie
        {
            /// <summary>
            /// Keys to press this call, in order. Commande may put a modifier just before its key.
            /// </summary>
            public readonly List<Keys> Touches = [];

            /// <summary>
            /// Left button held this call; it is set again on each call, so consumers see press and
            /// release through successive Sorties.
            /// </summary>
            public bool Gauche;

            public bool Droit;

            /// <summary>Crans de molette joués ce tour.</summary>
            public int Molette;

            /// <summary>Déplacement du réticule d'interface, en pixels de l'écran.</summary>
            public float CurseurX;

            /// <summary>
            /// Built from the negated stick Y, so pushing the stick up moves the reticle toward the
            /// top of the screen.
            /// </summary>
            public float CurseurY;

            /// <summary>
            /// True when either stick is outside the dead zone or any button is held.
            /// </summary>
            public bool Active;
        }

        /// <summary>
        /// Les boutons déjà maintenus à l'ouverture d'une situation d'entrée sont verrouillés
        /// jusqu'à ce qu'ils soient lâchés : sinon un B ou un A tenu à la main traverserait la
        /// transition comme si la couche de la situation les attendait depuis des trames.
        /// </summary>
        private static readonly HashSet<Bouton> Verrous = [];

        /// <summary>
        /// Key of the previous call's situation, wheel state and master trigger; when it changes,
        /// the buttons held at that moment are locked.
        /// </summary>
        private static string _situationAvant = string.Empty;

        /// <summary>
        /// Course auto, basculée au clic du stick gauche.
        /// </summary>
        private static bool _sprint;

        /// <summary>Dernier instant où le stick gauche dépassait la zone morte ; course auto lâchée après 0,35 s.</summary>
        private static long _immobileDepuis;

        /// <summary>Dernier cran de molette joué : 110 ms entre deux crans.</summary>
        private static long _derniereMolette;

        /// <summary>Orientation verrouillée du stick gauche : 0 = droite, sens antihoraire par crans de 45°.</summary>
        private static int _direction = -1;

        /// <summary>
        /// Order matters: locks are updated before any button is read, and the open wheel returns
        /// before cursor or commands are produced, so nothing reaches the game while it is open.
        /// </summary>
        public static Sortie Lire(GamePadState etat, GamePadState avant, TimeSpan ecoule)
        {
            var sortie = new Sortie();

            // Level test: true on every call while the button is held and not locked, so commands
            // built on it repeat every call.
            bool cliquable(Bouton bouton) => Tenu(etat, bouton) && !Verrous.Contains(bouton);

            // Edge test: true only on the call where the button went from released in avant to
            // held in etat.
            bool presse(Bouton bouton) => cliquable(bouton) && !Tenu(avant, bouton);

            // A disconnected pad returns an inactive, empty Sortie and resets all shared state;
            // EnUsage is not cleared here.
            if (!etat.IsConnected)
            {
                StickDroitX = 0;
                StickDroitY = 0;
                StickGaucheX = 0;
                StickGaucheY = 0;
                Reinitialiser();

                return sortie;
            }

            // The dead zone zeroes the whole vector but does not rescale what passes: (0.1, 0.15),
            // length about 0.18, becomes zero, while (0.3, 0) is kept unchanged.
            var gauche = Stick(etat.ThumbSticks.Left);
            var droit = Stick(etat.ThumbSticks.Right);
            StickDroitX = droit.X;
            StickDroitY = droit.Y;
            StickGaucheX = gauche.X;
            StickGaucheY = gauche.Y;

            sortie.Active = gauche != Vector2.Zero || droit != Vector2.Zero || TousLesBoutons.Any(b => Tenu(etat, b));

            if (sortie.Active)
            {
                // Only this line sets EnUsage; ClavierOuSouris clears it.
                EnUsage = true;
            }

            var maintenant = Timing.Global.Milliseconds;
            var situation = SituationActuelle();
            var roue = Interface.Game.RoueDesMenus.Courante;
            var roueOuverte = roue?.EstOuverte is true;

            // La gâchette gauche arme les techniques en jeu, roue fermée
            var gachetteMaitresse = !roueOuverte
                && situation == Situation.Jeu
                && etat.Triggers.Left > SeuilGachette;

            // For example, pulling LT in game turns "Jeu:False:False" into "Jeu:False:True". X
            // held at that instant gets locked, so it does not fire its armed hotkey slot until it
            // is released and pressed again.
            var cleSituation = $"{situation}:{roueOuverte}:{gachetteMaitresse}";
            if (cleSituation != _situationAvant)
            {
                foreach (var bouton in TousLesBoutons)
                {
                    if (Tenu(etat, bouton))
                    {
                        Verrous.Add(bouton);
                    }
                }

                _situationAvant = cleSituation;
            }

            // A lock lasts only while the button stays held; releasing it makes the button usable
            // again.
            Verrous.RemoveWhere(bouton => !Tenu(etat, bouton));

            if (situation != Situation.Jeu)
            {
                // Leaving gameplay drops sprint and the locked direction, so coming back does not
                // resume movement.
                _sprint = false;
                _direction = -1;
            }

            // La roue tient toute l'entrée pour elle : aucune commande ne passe pendant qu'elle est ouverte
            if (roueOuverte)
            {
                TechniquesArmees = false;
                // The wheel is aimed by the stick tilted further; on a tie, the right stick.
                var visee = gauche.LengthSquared() > droit.LengthSquared() ? gauche : droit;
                roue!.Viser(visee.X, visee.Y);

                // The release edge of Vue uses the raw states and ignores locks. A Vue held since
                // it opened the wheel (and locked by the situation change) still triggers Relacher
                // when let go. The else-if chain allows one wheel action per call.
                if (!Tenu(etat, Bouton.Vue) && Tenu(avant, Bouton.Vue))
                {
                    roue.Relacher();
                }
                else if (presse(Bouton.A))
                {
                    roue.Valider();
                }
                else if (presse(Bouton.B))
                {
                    roue.Retour();
                }
                else if (presse(Bouton.Menu))
                {
                    roue.Fermer();
                }

                return sortie;
            }

            // Le réticule d'interface suit le stick droit ; en fenêtre et au chat, le plus incliné des deux.
            var stickReticule = situation is Situation.Fenetre or Situation.Chat
                ? (gauche.LengthSquared() > droit.LengthSquared() ? gauche : droit)
                : droit;
            // Speed is 260 + 1500 × m² px/s, with the magnitude m capped at 1, applied along the
            // unit direction. At m = 0.5 that is 635 px/s, about 10.6 px per call at 1/60 s. Full
            // tilt gives 1760 px/s. The vector is non-zero here, so dividing by grandeur is
            // defined.
            if (stickReticule != Vector2.Zero)
            {
                var grandeur = stickReticule.Length();
                var vitesse = 260 + 1500 * MathF.Min(1, grandeur) * MathF.Min(1, grandeur);
                var pas = (float)ecoule.TotalSeconds;
                sortie.CurseurX = stickReticule.X / grandeur * vitesse * pas;
                sortie.CurseurY = -stickReticule.Y / grandeur * vitesse * pas;
            }

            switch (situation)
            {
                case Situation.Jeu:
                    TechniquesArmees = gachetteMaitresse;
                    LireJeu(sortie, etat, gauche, maintenant, presse, cliquable);

                    break;

                case Situation.Dialogue:
                    {
                        TechniquesArmees = false;
                        // Dialogue buttons use the level test, so their keys repeat on every call
                        // while held.
                        if (cliquable(Bouton.B))
                        {
                            Commande(sortie, Control.Cancel);
                        }

                        // A sends Enter only when there is no first dialog, no options list, or
                        // every option is empty. The D-pad sends the digit keys Haut 1, Droite 2,
                        // Bas 3, Gauche 4.
                        var sansReponse = Globals.EventDialogs.FirstOrDefault()?.Options?.All(string.IsNullOrEmpty) ?? true;
                        if (sansReponse && cliquable(Bouton.A))
                        {
                            sortie.Touches.Add(Keys.Enter);
                        }

                        Touche(sortie, cliquable(Bouton.Haut), Keys.D1);
                        Touche(sortie, cliquable(Bouton.Droite), Keys.D2);
                        Touche(sortie, cliquable(Bouton.Bas), Keys.D3);
                        Touche(sortie, cliquable(Bouton.Gauche), Keys.D4);

                        if (cliquable(Bouton.Menu))
                        {
                            Commande(sortie, Control.OpenMenu);
                        }

                        break;
                    }

                case Situation.Fenetre:
                    TechniquesArmees = false;
                    LireFenetre(sortie, etat, maintenant, presse, cliquable);

                    break;

                // Chat, whose only commands are B or Menu giving OpenMenu; the reticle still moves
                // above.
                default:
                    TechniquesArmees = false;

                    if (cliquable(Bouton.B) || cliquable(Bouton.Menu))
                    {
                        Commande(sortie, Control.OpenMenu);
                    }

                    break;
            }

            return sortie;
        }

        /// <summary>
        /// tient receives the level test from Lire, so every command below repeats while its button
        /// stays held and unlocked.
        /// </summary>
        private static void LireJeu(Sortie sortie, GamePadState etat, Vector2 gauche, long maintenant, Func<Bouton, bool> presse, Func<Bouton, bool> tient)
        {
            // Index 0 is right and counts counter-clockwise. Diagonals send two commands: 1 sends
            // MoveRight and MoveUp, 5 sends MoveLeft and MoveDown.
            _direction = DirectionDuStick(gauche, _direction);
            var bouge = _direction >= 0;

            if (bouge)
            {
                switch (_direction)
                {
                    case 0:
                    case 1:
                    case 7:
                        Commande(sortie, Control.MoveRight);

                        break;

                    case 3:
                    case 4:
                    case 5:
                        Commande(sortie, Control.MoveLeft);

                        break;
                }

                switch (_direction)
                {
                    case 1:
                    case 2:
                    case 3:
                        Commande(sortie, Control.MoveUp);

                        break;

                    case 5:
                    case 6:
                    case 7:
                        Commande(sortie, Control.MoveDown);

                        break;
                }
            }

            var direction = presse(Bouton.StickGauche);
            if (direction)
            {
                _sprint = !_sprint;
                // Restarting the idle timer lets a sprint toggled while standing still survive 350
                // ms before the idle rule drops it.
                _immobileDepuis = maintenant;
            }

            if (bouge)
            {
                // For example, if the stick is released at t = 1000 and stays idle, sprint turns
                // off on the first call after t = 1350; moving again before then keeps it.
                _immobileDepuis = maintenant;
            }
            else if (maintenant - _immobileDepuis > SprintLacheMs)
            {
                _sprint = false;
            }

            // Sprint is only sent while moving, even though the toggle persists.
            if (_sprint && bouge)
            {
                Commande(sortie, Control.Sprint);
            }

            // Vue : confirme la carte demandée s'il y en a une, sinon ouvre la roue des menus
            if (RequestCardWindow.Current is not null && presse(Bouton.Vue))
            {
                sortie.Touches.Add(Keys.Enter);
            }
            else if (presse(Bouton.Vue))
            {
                Interface.Interface.GameUi?.RoueDesMenus.Ouvrir();
            }

            // Armées, les cases de la barre rapide répondent à leur bouton natif
            if (TechniquesArmees)
            {
                // Slot n sends HotkeyOffset + n + 1 when its native button is held: D-pad Bas is
                // slot 6, giving HotkeyOffset + 7. The unarmed uses of these buttons are skipped
                // meanwhile.
                for (var slot = 0; slot < 10; slot++)
                {
                    if (BoutonDeCase(slot) is { } boutonCase && tient(boutonCase))
                    {
                        Commande(sortie, Control.HotkeyOffset + slot + 1);
                    }
                }
            }
            else
            {
                if (tient(Bouton.B))
                {
                    Commande(sortie, Control.Cancel);
                }

                if (tient(Bouton.A))
                {
                    Commande(sortie, Control.Jump);
                }

                if (tient(Bouton.X))
                {
                    Commande(sortie, Control.Hotkey1);
                }

                if (tient(Bouton.Y))
                {
                    Commande(sortie, Control.Hotkey2);
                }

                if (tient(Bouton.RB))
                {
                    Commande(sortie, Control.AttackInteractModifier);
                }

                if (tient(Bouton.LB))
                {
                    Commande(sortie, Control.HealSelf);
                }

                if (tient(Bouton.Haut))
                {
                    Commande(sortie, Control.OpenMap);
                }

                if (tient(Bouton.Gauche))
                {
                    Commande(sortie, Control.OpenQuests);
                }

                if (tient(Bouton.Droite))
                {
                    Commande(sortie, Control.OpenCharacterInfo);
                }

                if (tient(Bouton.Bas))
                {
                    Commande(sortie, Control.OpenInventory);
                }

                if (tient(Bouton.StickDroit))
                {
                    Commande(sortie, Control.TurnAround);
                }
            }

            // RT and Menu act the same whether techniques are armed or not.
            if (tient(Bouton.RT))
            {
                Commande(sortie, Control.AttackInteract);
            }

            if (tient(Bouton.Menu))
            {
                Commande(sortie, Control.OpenMenu);
            }
        }

        private static void LireFenetre(Sortie sortie, GamePadState etat, long maintenant, Func<Bouton, bool> presse, Func<Bouton, bool> tient)
        {
            // A est le clic gauche, sauf devant une carte qui attend sa confirmation au clavier
            if (CarteOuverte())
            {
                // Here A becomes Enter and no left click is produced.
                Touche(sortie, tient(Bouton.A), Keys.Enter);
            }
            else
            {
                sortie.Gauche = tient(Bouton.A);
            }
            // X is the right click and Y holds Shift, both on the level test.
            sortie.Droit = tient(Bouton.X);
            Touche(sortie, tient(Bouton.Y), Keys.Shift);

            // B quitte le champ de saisie qui a le focus et consomme la trame au passage
            if (InputHandler.KeyboardFocus is TextBox saisie && saisie.IsVisibleInTree && presse(Bouton.B))
            {
                saisie.Blur();
                // Locking B after the blur stops the same held press from reaching OpenMenu on the
                // following calls.
                Verrous.Add(Bouton.B);
            }
            else if (tient(Bouton.B) || tient(Bouton.Menu))
            {
                Commande(sortie, Control.OpenMenu);
            }

            // LT/RT jouent un cran de molette, au plus un toutes les 110 ms
            if (maintenant - _derniereMolette >= MoletteMs)
            {
                // LT wins over RT: LT gives +1 and RT gives -1. Holding RT yields notches at t,
                // t+110, t+220 ms and so on, about nine per second.
                if (tient(Bouton.LT))
                {
                    sortie.Molette = 1;
                    _derniereMolette = maintenant;
                }
                else if (tient(Bouton.RT))
                {
                    sortie.Molette = -1;
                    _derniereMolette = maintenant;
                }
            }

            // Outside the game, Vue does nothing in windows.
            if (Globals.GameState == GameStates.InGame && presse(Bouton.Vue))
            {
                Interface.Interface.GameUi?.RoueDesMenus.Ouvrir();
            }
        }

        /// <summary>
        /// Une carte ou une boîte de saisie attend sa confirmation au clavier plutôt qu'un clic.
        /// </summary>
        private static bool CarteOuverte()
        {
            // True as soon as any of these windows has a current instance; otherwise a visible
            // input-blocking house purchase, dungeon entry or input box counts.
            if (QuantityWindow.Current is not null || ConfirmCardWindow.Current is not null
                || HellBailWindow.Current is not null || TrackingRadarWindow.Current is not null
                || WantedBoardWindow.Current is not null || WantedTurnInWindow.Current is not null
                || RubanRougeWindow.Current is not null)
            {
                return true;
            }

            return Interface.Interface.InputBlockingComponents.Any(composant => composant.IsVisibleInTree
                && composant is HouseBuyWindow or DungeonEntryWindow or InputBox);
        }

        private static Situation SituationActuelle()
        {
            // Outside the game, or with no game UI, everything counts as a window, so menus get
            // the reticle and clicks.
            var interfaceEnJeu = Interface.Interface.HasInGameUI ? Interface.Interface.GameUi : null;

            if (Globals.GameState != GameStates.InGame || interfaceEnJeu is null)
            {
                return Situation.Fenetre;
            }

            // Priority: chat focus, then a visible event dialog with pending dialogs, then any
            // open window, then gameplay.
            if (interfaceEnJeu.ChatFocussed)
            {
                return Situation.Chat;
            }

            if (EventWindow.Current is { IsHidden: false } && Globals.EventDialogs.Count > 0)
            {
                return Situation.Dialogue;
            }

            return interfaceEnJeu.HasOpenWindows() ? Situation.Fenetre : Situation.Jeu;
        }

        /// <summary>
        /// Joue une commande du jeu par ses mappages effectifs (mappages utilisateur compris) :
        /// le clavier d'abord, le bouton de souris du mappage en repli.
        /// </summary>
        private static void Commande(Sortie sortie, Control control)
        {
            // A control with no mapping produces nothing.
            if (!Controls.ActiveControls.TryGetMappingFor(control, out var mapping))
            {
                return;
            }

            ControlBinding? boutonSouris = null;
            // The first keyboard binding with a key wins, its modifier added before the key. A
            // mouse binding is used only when no keyboard binding exists; the first one found is
            // kept, and only left and right buttons are honoured.
            foreach (var liaison in mapping.Bindings)
            {
                if (liaison.Key == Keys.None)
                {
                    continue;
                }

                if (liaison.IsMouseKey)
                {
                    boutonSouris ??= liaison;

                    continue;
                }

                if (liaison.Modifier != Keys.None)
                {
                    sortie.Touches.Add(liaison.Modifier);
                }

                sortie.Touches.Add(liaison.Key);

                return;
            }

            if (boutonSouris is not null && boutonSouris.Key.TryGetMouseButton(out var bouton))
            {
                if (bouton == MouseButton.Left)
                {
                    sortie.Gauche = true;

                    return;
                }

                if (bouton == MouseButton.Right)
                {
                    sortie.Droit = true;
                }
            }
        }

        private static void Touche(Sortie sortie, bool tenue, Keys touche)
        {
            if (tenue)
            {
                sortie.Touches.Add(touche);
            }
        }

        private static int DirectionDuStick(Vector2 stick, int actuelle)
        {
            // Returns -1 below the threshold; the threshold is SeuilDepart from rest and ZoneMorte
            // while a direction is locked.
            if (stick.Length() < (actuelle < 0 ? SeuilDepart : ZoneMorte))
            {
                return -1;
            }

            // Angle in degrees, brought into [0, 360).
            var degres = MathF.Atan2(stick.Y, stick.X) * 180 / MathF.PI;
            if (degres < 0)
            {
                degres += 360;
            }

            var brute = DirectionBrute(degres);
            // From rest, or when the raw sector agrees, the raw direction is taken as is.
            if (actuelle < 0 || brute == actuelle)
            {
                return brute;
            }

            // Hystérésis : l'orientation en cours tient tant que l'écart reste dans sa tolérance
            var ecart = MathF.Abs((((degres - actuelle * 45f) % 360) + 540) % 360 - 180);
            // ecart is the angle between the stick and the centre of the locked direction, folded
            // into [0, 180]. Tolerance is 25° for cardinals and 20° for diagonals, plus 12. Locked
            // right (0) with the stick at 30°: the raw sector is 1, but ecart 30 ≤ 37 keeps 0. At
            // 40°, ecart > 37, so it switches to 1.
            var permis = actuelle % 2 == 0 ? DemiDroite : 20f;

            return ecart <= permis + Hysteresis ? actuelle : brute;
        }

        private static int DirectionBrute(float degres)
        {
            // The nearest multiple of 90 is tested first. 100° is 10° from 90, giving 2. 60° is
            // 30° from 90, so floor(60/90)·2+1 gives 1. 350° rounds to 360, and % 8 turns index 8
            // into 0. 330° is 30° from 360, giving 3·2+1 = 7.
            var cran = MathF.Round(degres / 90) * 90;

            return MathF.Abs(degres - cran) <= DemiDroite
                ? (int)(cran / 45) % 8
                : ((int)MathF.Floor(degres / 90) * 2 + 1) % 8;
        }

        private static Vector2 Stick(Vector2 valeur) => valeur.Length() < ZoneMorte ? Vector2.Zero : valeur;

        /// <summary>
        /// Triggers count as held past SeuilGachette, like buttons; the default arm is the D-pad
        /// right.
        /// </summary>
        private static bool Tenu(GamePadState etat, Bouton bouton) => bouton switch
        {
            Bouton.A => etat.Buttons.A == ButtonState.Pressed,
            Bouton.B => etat.Buttons.B == ButtonState.Pressed,
            Bouton.X => etat.Buttons.X == ButtonState.Pressed,
            Bouton.Y => etat.Buttons.Y == ButtonState.Pressed,
            Bouton.LB => etat.Buttons.LeftShoulder == ButtonState.Pressed,
            Bouton.RB => etat.Buttons.RightShoulder == ButtonState.Pressed,
            Bouton.LT => etat.Triggers.Left > SeuilGachette,
            Bouton.RT => etat.Triggers.Right > SeuilGachette,
            Bouton.Vue => etat.Buttons.Back == ButtonState.Pressed,
            Bouton.Menu => etat.Buttons.Start == ButtonState.Pressed,
            Bouton.StickGauche => etat.Buttons.LeftStick == ButtonState.Pressed,
            Bouton.StickDroit => etat.Buttons.RightStick == ButtonState.Pressed,
            Bouton.Haut => etat.DPad.Up == ButtonState.Pressed,
            Bouton.Bas => etat.DPad.Down == ButtonState.Pressed,
            Bouton.Gauche => etat.DPad.Left == ButtonState.Pressed,
            _ => etat.DPad.Right == ButtonState.Pressed,
        };

        /// <summary>
        /// Every Bouton value, used for the Active test and for locking on a situation change.
        /// </summary>
        private static readonly Bouton[] TousLesBoutons = Enum.GetValues<Bouton>();

        /// <summary>
        /// Decided by SituationActuelle on each Lire; only Jeu lets the master trigger arm
        /// techniques.
        /// </summary>
        private enum Situation
        {
            Jeu,

            Dialogue,

            Fenetre,

            Chat,
        }
    }
}
