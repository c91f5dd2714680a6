using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Input;
using Intersect.Client.Interface.Shared;

namespace Intersect.Client.Interface.Game
{
    /// <summary>
    /// Les fenêtres se tirent par leur bandeau du haut, depuis n'importe où dessus, pourvu
    /// qu'on ne tombe pas sur un objet qu'on peut utiliser. Les boutons, les champs de saisie, les
    /// glissières, les cases à cocher et les listes font ce qu'on leur demande et rien d'autre.
    /// </summary>
    internal static class DeplacementDesFenetres
    {
        /// <summary>
        /// Only a press within the first 50 pixels below the window's top edge can start a drag
        /// from outside the title bar. Presses lower down belong to the window's content.
        /// </summary>
        const int HauteurEnTete = 50;

        static WindowControl _fenetre;

        static Point _prise;

        /// <summary>Vrai dès le premier mouvement, qui fait seul une position mémorisée.</summary>
        static bool _deplacee;

        /// <summary>Position d'avant le déplacement, par fenêtre, pour la remettre telle quelle.</summary>
        static readonly Dictionary<WindowControl, Point> Origines = new();

        /// <summary>
        /// Button state from the previous frame, so a drag can begin only on the frame the button
        /// goes down.
        /// </summary>
        static bool _tenu;

        public static bool EnCours => _fenetre != null;

        public static void Update()
        {
            var tenu = InputHandler.IsLeftMouseDown;

            // A button held since an earlier frame never picks up a new window. Only the press
            // itself does.
            if (tenu && !_tenu)
            {
                Prendre();
            }
            else if (!tenu)
            {
                // Releasing ends the drag but keeps the recorded origin, so RendreLesPlaces can
                // still put the window back later.
                _fenetre = null;
            }

            if (tenu && _fenetre != null)
            {
                Suivre();
            }

            _tenu = tenu;

            // This runs every frame, even with no drag, so a window closed at any time gets its
            // place back.
            RendreLesPlaces();
        }

        static void Prendre()
        {
            // Reset first: each early return below leaves no window held and no stale move flag.
            _fenetre = null;
            _deplacee = false;

            var cible = InputHandler.HoveredControl;
            var fenetre = cible != null ? FenetreDe(cible) : null;
            if (fenetre == null || !Deplacable(fenetre))
            {
                return;
            }

            // TryAdd keeps the place from the first drag, so after several drags the window
            // returns to where it stood before any of them.
            if (Dans(cible, fenetre.Titlebar))
            {
                // Le bandeau se tire déjà de lui-même : on note seulement la place d'origine.
                Origines.TryAdd(fenetre, new Point(fenetre.X, fenetre.Y));
                return;
            }

            // The grab offset is kept in window coordinates, so the point under the cursor stays
            // under it while the window follows.
            var dansWindow = fenetre.CanvasPosToLocal(InputHandler.MousePosition);
            if (dansWindow.Y < 0 || dansWindow.Y >= HauteurEnTete || !Passif(cible, fenetre))
            {
                return;
            }

            _fenetre = fenetre;
            _prise = dansWindow;
        }

        static void Suivre()
        {
            // A window hidden or detached during the drag is let go instead of being moved.
            if (_fenetre is not { IsHidden: false } || _fenetre.Parent is not { } parent)
            {
                _fenetre = null;

                return;
            }

            var dansParent = parent.CanvasPosToLocal(InputHandler.MousePosition);
            // Math.Max keeps the upper bound at zero or above when the window is larger than its
            // parent, since Math.Clamp throws when min exceeds max. With a parent 800 wide and a
            // window 300 wide, x stays within 0 to 500.
            var x = Math.Clamp(
                dansParent.X - _prise.X,
                0,
                Math.Max(0, parent.Width - _fenetre.Width)
            );

            var y = Math.Clamp(
                dansParent.Y - _prise.Y,
                0,
                Math.Max(0, parent.Height - _fenetre.Height)
            );

            // A 4-pixel dead zone, measured as x plus y distance. A shift of 2 right and 1 down
            // (3) leaves a plain click with no move and no recorded origin.
            if (!_deplacee && Math.Abs(x - _fenetre.X) + Math.Abs(y - _fenetre.Y) < 4)
            {
                return;
            }

            if (!_deplacee)
            {
                _deplacee = true;
                // The origin is taken before the first SetPosition, while X and Y still hold the
                // old place.
                Origines.TryAdd(_fenetre, new Point(_fenetre.X, _fenetre.Y));
            }

            if (x != _fenetre.X || y != _fenetre.Y)
            {
                _fenetre.SetPosition(x, y);
            }
        }

        /// <summary>
        /// Une fenêtre fermée ou détachée reprend la place qu'elle avait avant d'être tirée :
        /// on l'y remet et on l'oublie.
        /// </summary>
        static void RendreLesPlaces()
        {
            if (Origines.Count == 0)
            {
                return;
            }

            // Removals are collected and applied after the loop, because removing from a
            // Dictionary while enumerating it throws.
            List<WindowControl> oubliees;
            oubliees = null;
            foreach (var (fenetre, place) in Origines)
            {
                // The window being dragged is never restored under the cursor.
                if (fenetre == _fenetre)
                {
                    continue;
                }

                if (!fenetre.IsHidden && fenetre.Parent != null)
                {
                    continue;
                }

                // A detached window is only forgotten. There is nothing left to position it in.
                if (fenetre.Parent != null)
                {
                    fenetre.SetPosition(place.X, place.Y);
                }

                (oubliees ??= new List<WindowControl>()).Add(fenetre);
            }

            if (oubliees != null)
            {
                foreach (var fenetre in oubliees)
                {
                    Origines.Remove(fenetre);
                }
            }
        }

        static WindowControl FenetreDe(Base controle)
        {
            for (var cycle = controle; cycle != null; cycle = cycle.Parent)
            {
                if (cycle is WindowControl window)
                {
                    return window;
                }
            }

            return null;
        }

        /// <summary>
        /// Une fenêtre visible dont le bandeau prend la souris, hors carte de confirmation, carte de
        /// demande et carte du monde.
        /// </summary>
        static bool Deplacable(WindowControl fenetre)
        {
            return !fenetre.IsHidden &&
                   fenetre.Titlebar.MouseInputEnabled &&
                   fenetre is not ConfirmCardWindow and not WorldMapWindow;
        }

        static bool Dans(Base controle, Base ancetre)
        {
            for (var cycle = controle;
                 cycle != null;
                 cycle = cycle.Parent)
            {
                if (cycle == ancetre)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Du contrôle visé jusqu'à la fenêtre : là où l'on peut s'en servir directement, on ne
        /// tire pas la fenêtre.
        /// </summary>
        static bool Passif(Base cible, WindowControl fenetre)
        {
            // The walk stops at the window, so controls above it never block the drag.
            for (var cycle = cible; cycle != null && cycle != fenetre; cycle = cycle.Parent)
            {
                if (cycle is Button or
                    TextBox or
                    ScrollBar or
                    Slider or
                    LabeledCheckBox or
                    ListBox or
                    ListBoxRow or
                    TreeNode or
                    Intersect.Client.Framework.Gwen.ControlInternal.Dragger)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
