using System.Globalization;
using Intersect.Client.Framework.Gwen;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.General;
using Intersect.Framework.Core;
using Rectangle = Intersect.Client.Framework.GenericClasses.Rectangle;

namespace Intersect.Client.Interface.Game
{
    /// <summary>
    /// L'agencement de la fenêtre de jeu, à la demande et par pièce : mode édition, réglages mémorisés.
    /// </summary>
    public static class Disposition
    {
        /// <summary>Pièce de l'interface que le joueur peut placer à sa guise.</summary>
        public enum Piece
        {
            VieEtKi,
            Cible,
            Raccourcis,
            Menus,
            Tchat,
            MiniCarte,
            Suivi,
            Police,
            Effets,
            Groupe,
        }

        /// <summary>Ce qui a été décidé pour une pièce.</summary>
        public sealed class Reglage
        {
            /// <summary>Faux : sa place de base, calée conformément à l'écran.</summary>
            public bool Deplacee;

            /// <summary>Ancre de la pièce sur l'écran, entre 0 et 1, horizontale.</summary>
            public float Fx;

            /// <summary>Ancre de la pièce sur l'écran, entre 0 et 1, verticale.</summary>
            public float Fy;

            /// <summary>Décalage du coin d'en haut à gauche par rapport à l'ancre.</summary>
            public int Dx;

            public int Dy;

            public bool Masquee;

            /// <summary>Proportionnel de la pièce, sans effet pour celles qu'on ne redimensionne pas.</summary>
            public float Taille = 1f;
        }

        /// <summary>Où se trouve en ce moment une pièce de la fenêtre de jeu.</summary>
        public sealed class Vue
        {
            /// <summary>Dernières bornes à l'écran.</summary>
            public Rectangle Bornes;

            /// <summary>Ses emplacements de construction, qui font sa place de base.</summary>
            public Rectangle Origine;

            /// <summary>Moment où les bornes ont été relevées.</summary>
            public long VueA;

            public bool Presente;

            /// <summary>Étendue que la pièce occupe réellement à l'écran.</summary>
            public Rectangle Zone;

            /// <summary>Moment où la zone a été relevée.</summary>
            public long ZoneA;
        }

        /// <summary>
        /// Bounds and zones older than 400 ms are ignored. A piece not laid out again within that
        /// time counts as gone from the screen.
        /// </summary>
        const int FraicheurMs = 400;

        public const float TailleMin = 0.7f;

        public const float TailleMax = 1.4f;

        static readonly Dictionary<Piece, Reglage> Reglages = new();

        static readonly Dictionary<Piece, Vue> Vues = new();

        /// <summary>
        /// Holds only the pieces this class hid itself, so it never unhides a control that other
        /// code hid.
        /// </summary>
        static readonly HashSet<Piece> MasqueesIci = new();

        public static readonly Piece[] Pieces = Enum.GetValues<Piece>();

        const string Cle = "DispositionInterface";

        static bool _lue;

        /// <summary>
        /// Mode édition de l'agencement.
        /// </summary>
        public static bool EnEdition { get; internal set; }

        /// <summary>
        /// Les pièces dont on peut changer la taille.
        /// </summary>
        public static bool Redimensionnable(Piece piece)
        {
            return piece is Piece.VieEtKi or Piece.Cible;
        }

        public static Reglage De(Piece piece)
        {
            Lire();

            // Null means nothing was decided for the piece, which keeps its base place.
            return Reglages.GetValueOrDefault(piece);
        }

        public static bool Masquee(Piece piece)
        {
            var reglage = De(piece);

            return reglage != null && reglage.Masquee;
        }

        public static float Taille(Piece piece)
        {
            if (!Redimensionnable(piece))
            {
                return 1;
            }

            var reglage = De(piece);

            // Clamped again on read, because Reglage.Taille is a public field that can hold any
            // value.
            return reglage == null ? 1 : Math.Clamp(reglage.Taille, TailleMin, TailleMax);
        }

        public static Vue VueDe(Piece piece)
        {
            if (!Vues.TryGetValue(piece, out var vue))
            {
                Vues[piece] = vue = new Vue();
            }

            return vue;
        }

        /// <summary>
        /// Enregistre la vue d'une pièce et rend son coin d'en haut à gauche, d'origine ou mémorisé :
        /// c'est à l'appelant de caler son contrôle en conséquence, présent ou pas.
        /// </summary>
        public static Point Poser(
            Piece piece,
            int largeur,
            int hauteur,
            int origineX,
            int origineY,
            Base ecran,
            bool presente = true
        )
        {
            var vue = VueDe(piece);
            vue.Origine = new Rectangle(origineX, origineY, largeur, hauteur);

            var sommet = new Point(origineX, origineY);
            // A screen with no size yet gives no basis for a remembered place, so the build origin
            // is returned.
            if (ecran is { Width: > 0, Height: > 0 })
            {
                var reglage = De(piece);
                if (reglage is { Deplacee: true })
                {
                    sommet = Lieu(reglage, largeur, hauteur, ecran.Width, ecran.Height);
                }
            }

            vue.Bornes = new Rectangle(sommet.X, sommet.Y, largeur, hauteur);
            vue.VueA = Timing.Global.MillisecondsUtc;
            vue.Presente = presente;

            return sommet;
        }

        /// <summary>
        /// Le haut de base d'une pièce posée en bas de l'écran, remontée au-dessus des pièces
        /// affichées qu'elle couvrirait : sur un écran étroit, le tchat et les menus montent
        /// au-dessus des raccourcis et de la vie.
        /// </summary>
        public static int AuDessusDe(int x, int largeur, int y, int hauteur, params Piece[] pieces)
        {
            foreach (var piece in pieces)
            {
                var vue = VueDe(piece);
                if (vue.Presente && vue.Bornes.IntersectsWith(new Rectangle(x, y, largeur, hauteur)))
                {
                    y = vue.Bornes.Y - hauteur - 6;
                }
            }

            return y;
        }

        /// <summary>
        /// Ajuste le contrôle : sa taille, ses alignements d'origine ou sa position mémorisée.
        /// </summary>
        public static void Aligner(
            Piece piece,
            Base controle,
            Alignments[] alignement,
            int vueHaut = 0,
            int vueHauteur = 0
        )
        {
            var parent = controle.Parent;
            if (parent is not { Width: > 0, Height: > 0 })
            {
                // L'écran n'a pas encore de taille : les alignements ne feraient que poser le contrôle
                // au point de départ de sa construction, pour rien.
                return;
            }

            if (Masquee(piece))
            {
                if (!controle.IsHidden)
                {
                    controle.IsHidden = true;
                    MasqueesIci.Add(piece);
                }
            }
            else if (MasqueesIci.Remove(piece))
            {
                controle.IsHidden = false;
            }

            // La vue peut couper le contrôle : ce qu'une main déplace est mesuré sur ce qu'on en voit.
            var largeur = controle.Width;
            // Without a view height, the whole control counts as seen.
            var hauteurVue = vueHauteur > 0 ? vueHauteur : controle.Height;

            var vue = VueDe(piece);
            var reglage = De(piece);
            if (reglage is { Deplacee: true })
            {
                // Les alignements nomment des bords et des centres : repris d'une seconde posée au
                // changement d'écran, ils ne caleraient plus la place mémorisée.
                if (controle.Alignment.Length > 0)
                {
                    controle.Alignment = Array.Empty<Alignments>();
                }

                var lieu = Lieu(reglage, largeur, hauteurVue, parent.Width, parent.Height);

                // La position mémorisée est celle de la partie vue : le contrôle est posé d'autant
                // plus haut, sans sortir de l'écran.
                var y = Math.Max(0, lieu.Y - vueHaut);

                if (controle.X != lieu.X || controle.Y != y)
                {
                    controle.SetPosition(lieu.X, y);
                }

                vue.Bornes = new Rectangle(lieu.X, y + vueHaut, largeur, hauteurVue);
            }
            else
            {
                // Alignments are restored only when none are set. This also brings them back once
                // after a piece is reset.
                if (controle.Alignment.Length == 0)
                {
                    controle.Alignment = alignement;
                    controle.ProcessAlignments();
                }

                vue.Bornes = new Rectangle(
                    controle.X,
                    controle.Y + vueHaut,
                    largeur,
                    hauteurVue
                );

                // While not moved, the current place is the base place, so Origine follows screen
                // changes.
                vue.Origine = vue.Bornes;
            }

            vue.VueA = Timing.Global.MillisecondsUtc;
            vue.Presente = !controle.IsHidden;
        }

        /// <summary>
        /// Garde à jour l'étendue qu'une pièce occupe à l'écran.
        /// </summary>
        public static void Occuper(Piece piece, Rectangle zone)
        {
            var vue = VueDe(piece);
            vue.Zone = zone;
            vue.ZoneA = Timing.Global.MillisecondsUtc;
        }

        /// <summary>
        /// Recopie les zones occupées, en en oubliant celles qui ne l'ont pas été depuis longtemps.
        /// </summary>
        public static void Occupees(List<Rectangle> zones)
        {
            zones.Clear();

            var maintenant = Timing.Global.MillisecondsUtc;

            foreach (var piece in Pieces)
            {
                // Pieces that are missing, absent, stale or hidden report no area.
                if (!Vues.TryGetValue(piece, out var vue) ||
                    !vue.Presente ||
                    maintenant - vue.VueA > FraicheurMs ||
                    Masquee(piece))
                {
                    continue;
                }

                // The measured zone wins over the bounds only while it is fresh. A stale zone
                // falls back to the last bounds.
                var équipement = vue.Zone.Width > 0 && maintenant - vue.ZoneA <= FraicheurMs
                    ? vue.Zone
                    : vue.Bornes;

                if (équipement.Width > 0 && équipement.Height > 0)
                {
                    zones.Add(équipement);
                }
            }
        }

        /// <summary>
        /// Le coin d'en haut à gauche d'un réglage, pour une pièce de cette taille.
        /// </summary>
        public static Point Lieu(Reglage reglage, int largeur, int hauteur, int ecranL, int ecranH)
        {
            // The anchor keeps the distance to the same edge across screen sizes. With Fx 1, a
            // screen 1920 wide, Dx -10 and width 200, x is 1710, so the right edge stays 10 pixels
            // inside the screen.
            var x = (int)MathF.Round(reglage.Fx * ecranL + reglage.Dx - reglage.Fx * largeur);
            var y = (int)MathF.Round(reglage.Fy * ecranH + reglage.Dy - reglage.Fy * hauteur);

            // Math.Max prevents an inverted range when the piece is larger than the screen. In
            // that case the piece is pinned at 0.
            return new Point(
                Math.Clamp(x, 0, Math.Max(0, ecranL - largeur)),
                Math.Clamp(y, 0, Math.Max(0, ecranH - hauteur))
            );
        }

        /// <summary>
        /// L'ancre d'une pièce, qui suit sa place sur chaque axe : début, milieu ou fin.
        /// </summary>
        public static (float fx, float fy) Ancre(Rectangle bornes, int ecranL, int ecranH)
        {
            var x = bornes.X + bornes.Width / 2f;
            var y = bornes.Y + bornes.Height / 2f;

            float Axe(float centre, float longueur)
            {
                // Screen thirds decide the anchor. With a width of 1920, a centre below 640 gives
                // 0, a centre above 1280 gives 1, and anything else gives 0.5.
                return centre < longueur / 3 ? 0 : centre > 2 * longueur / 3 ? 1 : 0.5f;
            }

            return (Axe(x, ecranL), Axe(y, ecranH));
        }

        static Reglage Avoir(Piece piece)
        {
            Lire();

            if (!Reglages.TryGetValue(piece, out var reglage))
            {
                Reglages[piece] = reglage = new Reglage();
            }

            return reglage;
        }

        public static void Deplacer(Piece piece, Rectangle bornes, int ecranL, int ecranH)
        {
            var reglage = Avoir(piece);
            var (fx, fy) = Ancre(bornes, ecranL, ecranH);

            reglage.Deplacee = true;
            reglage.Fx = fx;
            reglage.Fy = fy;
            // This is the inverse of Lieu. Feeding these values back with the same screen returns
            // bornes.X before clamping.
            reglage.Dx = (int)MathF.Round(bornes.X + fx * bornes.Width - fx * ecranL);
            reglage.Dy = (int)MathF.Round(bornes.Y + fy * bornes.Height - fy * ecranH);
            VueDe(piece).Bornes = bornes;
        }

        public static void Tailler(Piece piece, float taille)
        {
            if (Redimensionnable(piece))
            {
                // Rounded to steps of 0.05. For example, 1.23 becomes 24.6, then 25, then 1.25.
                Avoir(piece).Taille = Math.Clamp(MathF.Round(taille * 20) / 20, TailleMin, TailleMax);
            }
        }

        public static void Masquer(Piece piece, bool masquee)
        {
            Avoir(piece).Masquee = masquee;
        }

        public static void Remettre(Piece piece)
        {
            // Loading first matters: a later first load would otherwise bring back the entry
            // removed here.
            Lire();
            Reglages.Remove(piece);
        }

        public static void ToutRemettre()
        {
            // Loading first keeps a later first load from restoring what was just cleared.
            Lire();
            Reglages.Clear();
        }

        /// <summary>
        /// Enregistre les réglages qui s'écartent de la place de base.
        /// </summary>
        public static void Garder()
        {
            // Ce qui tiendrait au réglage minimal n'a pas à se relire au lancement.
            var reglages = Reglages
                .Where(paire =>
                    paire.Value.Deplacee ||
                    paire.Value.Masquee ||
                    MathF.Abs(paire.Value.Taille - 1) > 0.001f
                )
                .Select(paire =>
                    string.Join(
                        ';',
                        paire.Key,
                        paire.Value.Deplacee ? 1 : 0,
                        paire.Value.Fx.ToString(CultureInfo.InvariantCulture),
                        paire.Value.Fy.ToString(CultureInfo.InvariantCulture),
                        paire.Value.Dx,
                        paire.Value.Dy,
                        paire.Value.Taille.ToString(CultureInfo.InvariantCulture),
                        paire.Value.Masquee ? 1 : 0
                    )
                );

            try
            {
                // A failed save is swallowed, and the stored preference stays as it was.
                Globals.Database?.SavePreference(Cle, string.Join('|', reglages));
            }
            catch (Exception)
            {
            }
        }

        static void Lire()
        {
            if (_lue)
            {
                return;
            }

            // Set before loading, so a missing or failing read is not retried. The session then
            // keeps defaults.
            _lue = true;

            string texte;
            try
            {
                texte = Globals.Database?.LoadPreference(Cle);
            }
            catch (Exception)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(texte))
            {
                return;
            }

            foreach (var réglage in texte.Split('|', StringSplitOptions.RemoveEmptyEntries))
            {
                var morceaux = réglage.Split(';');
                // Malformed entries are skipped one by one. A later entry for the same piece
                // overwrites an earlier one.
                if (morceaux.Length < 8 ||
                    !Enum.TryParse(morceaux[0], out Piece piece) ||
                    !float.TryParse(morceaux[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var fx) ||
                    !float.TryParse(morceaux[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var fy) ||
                    !int.TryParse(morceaux[4], out var dx) ||
                    !int.TryParse(morceaux[5], out var dy) ||
                    !float.TryParse(morceaux[6], NumberStyles.Float, CultureInfo.InvariantCulture, out var taille))
                {
                    continue;
                }

                // Stored values are brought back into range, since the preference text can hold
                // anything.
                Reglages[piece] = new Reglage
                {
                    Deplacee = morceaux[1] == "1",
                    Fx = Math.Clamp(fx, 0, 1),
                    Fy = Math.Clamp(fy, 0, 1),
                    Dx = dx,
                    Dy = dy,
                    Taille = Math.Clamp(taille, TailleMin, TailleMax),
                    Masquee = morceaux[7] == "1",
                };
            }
        }
    }
}
