using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Input;
using Intersect.Client.General;
using Intersect.Framework.Core;
using Microsoft.Extensions.Logging;

namespace Intersect.Client.Entities;

/// <summary>
/// Ce que les Arts de bataille ajoutent au dessin du jeu, bande par bande. Chaque forme a
/// sa bande, que ce monde dessine image par image, tournee selon le sens du coup ou non.
///
/// Ce monde ne suit que ce qui vient de chez soi. Ce qui s'affiche se regle cote client,
/// dans les reglages de <c>HeritageOptions</c>.
/// </summary>
internal static partial class Heritage
{
    /// <summary>
    /// Chaque bande : son nom, la taille d'une image, son ancre, le nombre de ses images et
    /// leur duree.
    /// </summary>
    /// <remarks>
    /// La planche d'une bande met ses images cote a cote sur deux rangees de la hauteur de la
    /// bande : la place d'une image est la largeur de la bande fois son rang. La seconde
    /// rangee sert au sens oppose.
    ///
    /// La duree d'une image est propre a chaque bande -- <see cref="Bande.MsParImage"/>.
    /// </remarks>
    internal static class Bandes
    {
        /// <summary>La chaine d'un seul bloc.</summary>
        internal const string Direct = "direct";

        /// <summary>La chaine qui se brise et ondule.</summary>
        internal const string Crochet = "crochet";

        /// <summary>Ce qui s'abat.</summary>
        internal const string Pied = "pied";

        /// <summary>Ce qui s'etire, en souffle.</summary>
        internal const string Souffle = "souffle";

        /// <summary>La coupe qui fauche.</summary>
        internal const string Fauche = "fauche";

        /// <summary>Ce qui se dresse : langues de feu et braises.</summary>
        internal const string Langues = "langues";

        /// <summary>Ce qui tombe en couronne.</summary>
        internal const string Couronne = "couronne";

        /// <summary>Le mur d'ecorce.</summary>
        internal const string MurEcorce = "mur_ecorce";

        /// <summary>Le mur de pierre.</summary>
        internal const string MurPierre = "mur_pierre";

        /// <summary>Le mur de roche.</summary>
        internal const string MurRoche = "mur_roche";

        /// <summary>La boule : la trainee d'energie qui suit un projectile.</summary>
        internal const string BouleTrainee = "boule_trainee";

        /// <summary>Le Kiai a l'horizontale.</summary>
        internal const string Kiai = "kiai";

        /// <summary>Le Kiai en vertical.</summary>
        internal const string KiaiV = "kiai_v";

        /// <summary>La trace du Kiai au sol et a l'horizontale.</summary>
        internal const string KiaiSol = "kiai_sol";

        /// <summary>La trace du Kiai au sol et en vertical.</summary>
        internal const string KiaiSolV = "kiai_sol_v";

        /// <summary>L'onde a l'horizontale.</summary>
        internal const string OndeLangue = "onde_langue";

        /// <summary>L'onde en vertical.</summary>
        internal const string OndeLangueV = "onde_langue_v";

        /// <summary>La charge : sa trainee, de fond.</summary>
        internal const string ChargeFond = "charge_fond";

        /// <summary>La charge : devant.</summary>
        internal const string ChargeDevant = "charge_devant";

        /// <summary>La charge, second degre : de fond.</summary>
        internal const string ChargeFond2 = "charge_fond_2";

        /// <summary>La charge, second degre : devant.</summary>
        internal const string ChargeDevant2 = "charge_devant_2";

        /// <summary>La charge, troisieme degre : de fond.</summary>
        internal const string ChargeFond3 = "charge_fond_3";

        /// <summary>La charge, troisieme degre : devant.</summary>
        internal const string ChargeDevant3 = "charge_devant_3";

        /// <summary>Le dessin tel que les images l'ont fait.</summary>
        internal const float EchelleSimple = 1f;

        /// <summary>Une fois et demie.</summary>
        internal const float EchelleForte = 1.5f;

        /// <summary>Deux fois.</summary>
        internal const float EchelleDouble = 2f;

        /// <summary>Combien de bandes se font signaler, pas une de plus.</summary>
        private const int SignaleesMax = 32;

        internal static readonly Bande[] Table =
        [
            new(Direct, Largeur:104, Hauteur: 52, AncreX:18, AncreY:26, Images:6, MsParImage:42, SeTourne:true),
            new(Crochet, Largeur: 72, Hauteur:120, AncreX:24, AncreY:60, Images:6, MsParImage:42, SeTourne:true),
            new(Pied, Largeur:132, Hauteur:156, AncreX:18, AncreY:78, Images:6, MsParImage:56, SeTourne:true),
            new(Souffle, Largeur:156, Hauteur:114, AncreX: 6, AncreY:57, Images:6, MsParImage:50, SeTourne:true),
            new(Fauche, Largeur:176, Hauteur:100, AncreX:88, AncreY:68, Images:6, MsParImage:50, SeTourne:false),
            new(Langues, Largeur: 72, Hauteur: 96, AncreX:36, AncreY:90, Images:6, MsParImage:60, SeTourne:false),
            new(Couronne, Largeur:112, Hauteur: 52, AncreX:56, AncreY:38, Images:6, MsParImage:50, SeTourne:false),
            new(MurEcorce, Largeur: 96, Hauteur: 96, AncreX:72, AncreY:48, Images:6, MsParImage:55, SeTourne:true),
            new(MurPierre, Largeur: 96, Hauteur: 96, AncreX:72, AncreY:48, Images:6, MsParImage:55, SeTourne:true),
            new(MurRoche, Largeur: 96, Hauteur: 96, AncreX:72, AncreY:48, Images:6, MsParImage:55, SeTourne:true),
            new(BouleTrainee, Largeur: 96, Hauteur: 26, AncreX:94, AncreY:13, Images:4, MsParImage:60, SeTourne:true),
            new(Kiai, Largeur:200, Hauteur: 80, AncreX: 6, AncreY:58, Images:9, MsParImage:50, SeTourne:false),
            new(KiaiV, Largeur: 96, Hauteur:220, AncreX:48, AncreY:10, Images:9, MsParImage:50, SeTourne:false, Verticale:true),
            new(KiaiSol, Largeur:152, Hauteur: 40, AncreX: 4, AncreY:18, Images:9, MsParImage:50, SeTourne:false),
            new(KiaiSolV, Largeur: 56, Hauteur:152, AncreX:28, AncreY: 4, Images:9, MsParImage:50, SeTourne:false, Verticale:true),
            new(OndeLangue, Largeur: 44, Hauteur: 48, AncreX:12, AncreY:46, Images:6, MsParImage:50, SeTourne:false),
            new(OndeLangueV, Largeur: 32, Hauteur: 48, AncreX:12, AncreY:46, Images:6, MsParImage:50, SeTourne:false),
            new(ChargeFond, Largeur: 56, Hauteur: 52, AncreX:28, AncreY:42, Images:4, MsParImage:60, SeTourne:false),
            new(ChargeDevant, Largeur: 56, Hauteur: 52, AncreX:28, AncreY:42, Images:4, MsParImage:60, SeTourne:false),
            new(ChargeFond2, Largeur: 56, Hauteur: 52, AncreX:28, AncreY:42, Images:4, MsParImage:60, SeTourne:false),
            new(ChargeDevant2, Largeur: 56, Hauteur: 52, AncreX:28, AncreY:42, Images:4, MsParImage:60, SeTourne:false),
            new(ChargeFond3, Largeur: 56, Hauteur: 52, AncreX:28, AncreY:42, Images:4, MsParImage:60, SeTourne:false),
            new(ChargeDevant3, Largeur: 56, Hauteur: 52, AncreX:28, AncreY:42, Images:4, MsParImage:60, SeTourne:false),
        ];

        /// <summary>
        /// Les bandes par leur nom. Une bande que ce monde ne connait pas se lit absente, et
        /// le trait en est dit -- une seule fois.
        /// </summary>
        private static readonly Dictionary<string, Bande> ParNom = Table.ToDictionary(bande => bande.Nom, StringComparer.Ordinal);

        /// <summary>Les bandes deja signalees, pour ne dire chacune qu'une fois.</summary>
        private static readonly HashSet<string> Signalees = new(StringComparer.Ordinal);

        /// <summary>
        /// Le trait qui se dit au journal, une fois par bande et non a chaque dessin, et pas
        /// au-dela de <see cref="SignaleesMax"/>.
        /// </summary>
        private static void Signaler(string quoi, string faute)
        {
            // Add returns false for a name already reported, so each name is logged once. After 32
            // distinct names nothing more is recorded or logged until Oublier clears the set.
            if (Signalees.Count >= SignaleesMax || !Signalees.Add(quoi))
            {
                return;
            }

            // With no application context the warning is not logged, but the name still counts as
            // reported and will not be reported again.
            Intersect.Core.ApplicationContext.Context.Value?.Logger.LogWarning("Heritage : la bande {Bande} {Faute} : son effet ne sera pas dessine", quoi, faute);
        }

        /// <summary>Combien de bandes se sont dites absentes, depuis le dernier <see cref="Oublier"/>.</summary>
        internal static int Signalements => Signalees.Count;

        /// <summary>La bande qui porte ce nom, sauf si ce monde ne la connait pas.</summary>
        internal static bool Trouver(string nom, out Bande bande)
        {
            if (nom != null && ParNom.TryGetValue(nom, out bande))
            {
                return true;
            }

            bande = default;
            // A null name is reported under the empty string, so every null lookup shares a single
            // warning.
            Signaler(nom ?? string.Empty, "n'est pas dans la table des bandes");
            return false;
        }

        /// <summary>
        /// La planche d'une bande, sur ses deux rangees. <c>null</c> si elle est absente ou n'a
        /// pas cette taille, et l'avertissement le dit.
        /// </summary>
        internal static Framework.Graphics.IGameTexture Planche(in Bande bande)
        {
            // With no content manager the sheet reads as missing and takes the same warning path
            // as a missing file.
            var planche = Globals.ContentManager?.GetTexture(Framework.Content.TextureType.Misc, bande.Fichier);
            if (planche == null)
            {
                Signaler(bande.Fichier, "est absente de resources\\misc");
                return null;
            }

            // The sheet must be exactly Images frames wide and two rows high. Direct expects 6 *
            // 104 by 2 * 52, that is 624 x 104. Any other size is refused rather than cut wrongly.
            if (planche.Width != bande.Images * bande.Largeur || planche.Height != 2 * bande.Hauteur)
            {
                Signaler(bande.Fichier, $"ne fait pas {bande.Images * bande.Largeur} x {2 * bande.Hauteur}");
                return null;
            }

            return planche;
        }

        /// <summary>Remet la liste a zero : les bandes se disent a nouveau.</summary>
        internal static void Oublier() => Signalees.Clear();

        /// <summary>
        /// Le grossissement que recevra une bande : la demande ramenee au palier le plus
        /// proche, 1, 1,5 ou 2.
        /// </summary>
        internal static float Echelle(float demandee)
        {
            // The thresholds sit halfway between the steps: 1.3 gives 1.5 and 1.8 gives 2.
            // Anything below 1.25, including zero or negative values, gives 1, so a strip is never
            // drawn smaller than its art.
            if (demandee >= 1.75f)
            {
                return EchelleDouble;
            }

            if (demandee >= 1.25f)
            {
                return EchelleForte;
            }

            return EchelleSimple;
        }

        /// <summary>L'image d'une bande a l'age dit, ou -1.</summary>
        /// <remarks>
        /// Un age negatif, un temps d'image nul ou un age au-dela de la derniere image ne
        /// tracent rien.
        /// </remarks>
        internal static int Image(in Bande bande, long age)
        {
            if (age < 0 || bande.MsParImage <= 0)
            {
                return -1;
            }

            long image = age / bande.MsParImage;
            // The last frame ends at Images * MsParImage, the same value as DureeMs. For Direct
            // that is 252 ms: age 251 gives frame 5, and age 252 gives -1.
            return image < bande.Images ? (int)image : -1;
        }

        /// <summary>
        /// L'image en cours de la bande, qui <b>boucle</b> jusqu'a <paramref name="finMs"/> -- a la
        /// difference de <see cref="Image"/> qui, elle, s'arrete a la derniere.
        /// </summary>
        internal static int ImageEnBoucle(in Bande bande, long age, long finMs = long.MaxValue)
        {
            if (age < 0 || age >= finMs || bande.MsParImage <= 0 || bande.Images <= 0)
            {
                return -1;
            }

            // The age in frames wraps by the frame count. For Direct (42 ms, 6 frames), age 300
            // gives 7 % 6 = 1. A frame count of 0 returns -1 before the modulo, which avoids a
            // division by zero.
            return (int)(age / bande.MsParImage % bande.Images);
        }

        /// <summary>
        /// Le decoupage d'une image de bande (sa zone dans la planche), son point de pose a
        /// l'ecran, et l'angle a y tracer en plus.
        /// </summary>
        /// <remarks>
        /// Une bande verticale prend sa seconde rangee vers le haut ; une bande horizontale la
        /// prend vers la gauche. Une bande qui se tourne, frappee vers le haut ou le bas, est
        /// tracee d'un quart de tour autour de son ancre ; celle qui ne se tourne pas garde le
        /// sens de la premiere rangee.
        /// </remarks>
        internal static (FloatRect Source, FloatRect Cible, float angle) Rectangle(
            in Bande bande,
            float x,
            float y,
            float sensX,
            float sensY,
            float echelle,
            int image = 0)
        {
            var facteur = Echelle(echelle);
            var largeur = MathF.Round(bande.Largeur * facteur);
            var hauteur = MathF.Round(bande.Hauteur * facteur);
            // The clamp keeps an out-of-range frame on the first or last image. Math.Max protects
            // the upper bound when Images is 0.
            var indice = Math.Clamp(image, 0, Math.Max(0, bande.Images - 1));
            var source = indice * bande.Largeur;

            if (bande.Verticale)
            {
                // A vertical strip uses its second row and measures its anchor from the bottom
                // when sensY is negative. In that case it is never rotated.
                var versBas = sensY < 0;
                var ecart = versBas ? bande.Hauteur - bande.AncreY : bande.AncreY;

                return (new FloatRect(source, versBas ? bande.Hauteur : 0, bande.Largeur, bande.Hauteur), new FloatRect(MathF.Round(x - (bande.AncreX * facteur)), MathF.Round(y - (ecart * facteur)), largeur, hauteur), 0);
            }

            // Ties, including a zero direction, count as horizontal.
            var versAvant = MathF.Abs(sensX) >= MathF.Abs(sensY);

            if (versAvant || !bande.SeTourne)
            {
                // A strip that does not turn and is hit vertically reaches this branch with
                // versAvant false, so it keeps the first row and the left anchor.
                var versLaGauche = versAvant && sensX < 0;
                var ecart = versLaGauche ? bande.Largeur - bande.AncreX : bande.AncreX;

                return (new FloatRect(source, versLaGauche ? bande.Hauteur : 0, bande.Largeur, bande.Hauteur), new FloatRect(MathF.Round(x - (ecart * facteur)), MathF.Round(y - (bande.AncreY * facteur)), largeur, hauteur), 0);
            }

            var versLeBas = sensY > 0;
            // When a strip that turns is hit up or down, the quarter turn swaps its on-screen
            // footprint, so the placement uses the scaled height along X and the scaled width
            // along Y. For Direct at scale 1 hit downward, poseGauche is x - 52 + 26 = x - 26 and
            // poseTop is y - 18.
            var poseGauche = MathF.Round(versLeBas ? x - hauteur + (bande.AncreY * facteur) : x - (bande.AncreY * facteur));
            var poseTop = MathF.Round(versLeBas ? y - (bande.AncreX * facteur) : y + (bande.AncreX * facteur) - largeur);
            // The target keeps the unrotated width and height but is shifted by half their
            // difference so that turning it about its centre lands it on the pose. For Direct hit
            // downward the left becomes x - 26 + (52 - 104) / 2 = x - 52 and the top becomes y -
            // 18 + 26 = y + 8. Only the first row is used here; the angle gives the direction.
            return (new FloatRect(indice * bande.Largeur, 0, bande.Largeur, bande.Hauteur), new FloatRect(poseGauche + ((hauteur - largeur) / 2f), poseTop + ((largeur - hauteur) / 2f), largeur, hauteur), versLeBas ? 90 : -90);
        }

        /// <summary>
        /// Une bande tracee le long du cap du tir, tournee de l'angle de ce cap autour de son
        /// ancre, posee en (<paramref name="x"/>, <paramref name="y"/>).
        /// <para>
        /// <paramref name="image"/> est l'image en cours, et <paramref name="visiblePx"/> la
        /// longueur de la bande montree derriere l'ancre : le reste de la planche, cote
        /// depart, est rogne.
        /// </para>
        /// </summary>
        internal static (FloatRect Source, FloatRect Cible, float angle) AuCap(
            in Bande bande,
            float x,
            float y,
            float capX,
            float capY,
            int image,
            float visiblePx)
        {
            var source = Math.Clamp(image, 0, Math.Max(0, bande.Images - 1)) * bande.Largeur;
            // This is how many pixels are cut from the start of the frame, kept between 0 and
            // AncreX. For BouleTrainee (AncreX 94, width 96) with visiblePx 30, 64 pixels are cut,
            // leaving 32 pixels: 30 behind the anchor and 2 ahead of it.
            var visible = Math.Clamp((int)MathF.Round(bande.AncreX - visiblePx, MidpointRounding.AwayFromZero), 0, bande.AncreX);
            var largeur = bande.Largeur - visible;
            var hauteur = bande.Hauteur;
            var angle = MathF.Atan2(capY, capX);

            // Atan2 of a NaN heading gives NaN; the angle falls back to 0 so the strip is drawn
            // unrotated instead of not at all.
            if (!float.IsFinite(angle))
            {
                angle = 0;
            }

            // This is the vector from the centre of the cropped frame to the anchor, before
            // rotation. Rotating it by the heading and subtracting it from the rounded (x, y) puts
            // the rotated anchor exactly on the pose, so the draw can turn about the rectangle's
            // centre.
            float centreX = bande.AncreX - visible - (largeur / 2f);
            float centreY = bande.AncreY - (hauteur / 2f);
            float cos = MathF.Cos(angle);
            float sin = MathF.Sin(angle);
            float centerX = MathF.Round(x) - ((centreX * cos) - (centreY * sin));
            float centerY = MathF.Round(y) - ((centreX * sin) + (centreY * cos));
            return (new FloatRect(source + visible, 0, largeur, hauteur), new FloatRect(centerX - (largeur / 2f), centerY - (hauteur / 2f), largeur, hauteur), angle * 180f / MathF.PI);
        }

        /// <summary>Une ligne de la table : la planche, son format au dessin, et son temps.</summary>
        /// <param name="Nom">Le nom de la bande, qui donne celui de sa planche.</param>
        /// <param name="Largeur">La largeur d'une image.</param>
        /// <param name="Hauteur">La hauteur d'une rangee.</param>
        /// <param name="AncreX">L'ancre, en largeur.</param>
        /// <param name="AncreY">L'ancre, en hauteur.</param>
        /// <param name="Images">Le nombre d'images.</param>
        /// <param name="MsParImage">La duree d'une image, en millisecondes.</param>
        /// <param name="SeTourne"><see langword="true"/> la tourne d'un quart vers le cap, <see langword="false"/> la garde a l'horizontale.</param>
        /// <param name="Verticale">Si sa longueur est verticale dans la planche.</param>
        internal readonly record struct Bande(
            string Nom,
            int Largeur,
            int Hauteur,
            int AncreX,
            int AncreY,
            int Images,
            int MsParImage,
            bool SeTourne,
            bool Verticale = false)
        {
            /// <summary>Sa planche, que le client de jeu charge dans les images diverses.</summary>
            public string Fichier { get; } = $"heritage_{Nom}.png";

            /// <summary>La duree de toutes ses images.</summary>
            public int DureeMs => Images * MsParImage;
        }
    }

    /// <summary>
    /// Ce que la boule ajoute au dessin d'un projectile : la trainee qui le suit, tant qu'il
    /// vole, pour les projectiles tires par un joueur.
    /// </summary>
    internal static partial class Boule
    {
        /// <summary>Combien de boules en vol on suit, pour leur tracer une trainee.</summary>
        internal const int EnVolMax = 64;

        /// <summary>Combien de relaches retenues au plus.</summary>
        internal const int RetenuesMax = 16;

        /// <summary>Combien d'eclats se tracent a la fois.</summary>
        internal const int EclatsMax = 8;

        /// <summary>Combien de passes un projectile reste suivi sans nouvelles.</summary>
        internal const int PassesSansNouvelles = 2;

        /// <summary>La meme boule, a cet ecart pres.</summary>
        internal const float MemeBoulePx = 48f;

        /// <summary>
        /// Son premier trait : un trait qui naitrait au point meme de la boule ne se verrait
        /// pas.
        /// </summary>
        internal const int TraineeNaitPx = 12;

        /// <summary>Ce que la trainee gagne a chaque milliseconde.</summary>
        internal const float TraineePoussePxParMs = 0.5f;

        /// <summary>La longueur de trainee qu'on ajoute au plus.</summary>
        internal const int TraineeLongPx = 47;

        /// <summary>Le bout qui s'ajoute toujours a la trainee.</summary>
        internal const int TraineeRetraitPx = 6;

        /// <summary>L'ecart derriere le bord de la cible.</summary>
        internal const float DerriereLeBordPx = 13f;

        /// <summary>Le temps d'apres le choc.</summary>
        internal const int ApresLeChocMs = 40;

        /// <summary>Le plus long qu'une relache reste retenue.</summary>
        internal const int RetenueMaxMs = 600;

        /// <summary>Combien de temps avant qu'un suivi perime.</summary>
        internal const int PerimeMs = 2000;

        /// <summary>Le nombre d'etincelles.</summary>
        internal const int Etincelles = 8;

        /// <summary>Le retard attendu du chiffre du degat sur le coup qui le porte.</summary>
        internal const int ChiffreAttenduMs = 300;

        internal const string PlancheDuJeu = "boule_energie.png";
        internal const int PlancheDuJeuImages = 4;
        internal const int PlancheDuJeuMs = 60;
        internal const float PlancheVersLeHautDegres = 90f;
        internal const int EclatImageMs = 60;

        private static int _volantes;
        private static int _retenues;
        private static int _eclats;
        private static int _passe;

        private static bool _enRappel;
        private static float _rappelCapX;
        private static float _rappelCapY;
        private static Guid _rappelTireur;

        /// <summary>Les boules qu'on suit en ce moment.</summary>
        internal static int EnVolSuivies => _volantes;

        /// <summary>Les relaches encore retenues.</summary>
        internal static int Retenues => _retenues;

        /// <summary>Ce que ce monde sait dessiner, toutes retenues comprises.</summary>
        internal static int Nombre => _volantes + _retenues + _eclats;

        /// <summary>
        /// Faut-il tracer la boule : seulement si les reglages montrent les techniques et
        /// leur allure.
        /// </summary>
        private static bool Vues
        {
            get
            {
                var reglages = Options.Instance.Combat.Heritage;
                // Both settings must be on; either one off hides the ball.
                return reglages.TechniquesVu.Actif && reglages.Allure.Actif;
            }
        }

        /// <summary>Note, a la mise a jour du projectile, ou celui-ci en est.</summary>
        internal static void EnVol(object boule, float x, float y, float capX, float capY, Guid tireurId) =>
            NoterEnVol(boule, x, y, capX, capY, tireurId, Timing.Global.Milliseconds);

        internal static void NoterEnVol(object boule, float x, float y, float capX, float capY, Guid tireurId, long maintenant)
        {
            // A null key or disabled display records nothing, so nothing is tracked while the
            // effect is hidden.
            if (boule == null || !Vues)
            {
                return;
            }

            // A projectile is matched by reference, not by position. An update only refreshes its
            // place, heading and pass, and keeps its birth time and origin.
            for (var i = 0; i < _volantes; i++)
            {
                if (!ReferenceEquals(LesVolantes[i].Cle, boule))
                {
                    continue;
                }

                LesVolantes[i].X = x;
                LesVolantes[i].Y = y;
                LesVolantes[i].CapX = capX;
                LesVolantes[i].CapY = capY;
                LesVolantes[i].Passe = _passe;
                return;
            }

            // Les joueurs seulement.
            if (!EstUnJoueur(tireurId))
            {
                return;
            }

            // When the table is full, the entry at index 0 is removed first so that the new one
            // can be appended at the end.
            if (_volantes == EnVolMax)
            {
                RetirerLaVolante(0);
            }

            LesVolantes[_volantes++] = new Volante
            {
                Cle = boule,
                X = x,
                Y = y,
                CapX = capX,
                CapY = capY,
                Tireur = tireurId,
                NeeA = maintenant,
                NeeX = x,
                NeeY = y,
                Passe = _passe,
                Dessin = DessinDe(boule),
            };
        }

        /// <summary>
        /// Le dessin d'un projectile : celui de son animation s'il en a une, sinon la planche
        /// du jeu.
        /// </summary>
        internal static Dessin DessinDe(object boule)
        {
            if (boule is not Projectiles.ProjectileSpawns spawn
                || spawn.Anim is not { } anim || anim.Descriptor is not { } descriptor)
            {
                return DessinDuJeu;
            }

            // The upper layer is used when it has a sprite, otherwise the lower one. A layer
            // without a sprite or with a zero grid falls back to the game's own sheet.
            var couche = !string.IsNullOrEmpty(descriptor.Upper?.Sprite) ? descriptor.Upper : descriptor.Lower;
            if (couche == null || string.IsNullOrEmpty(couche.Sprite)
                || couche.XFrames <= 0 || couche.YFrames <= 0)
            {
                return DessinDuJeu;
            }

            // The frame count is kept between 1 and the grid size, and the speed is kept at least
            // 1, so frame arithmetic never divides by zero or reads past the sheet.
            return new Dessin(couche.Sprite, couche.XFrames, couche.YFrames, Math.Clamp(couche.FrameCount, 1, couche.XFrames * couche.YFrames), Math.Max(1, couche.FrameSpeed));
        }

        /// <summary>
        /// Combien la trainee est longue a l'age dit : elle part de <see cref="TraineeNaitPx"/>
        /// et pousse jusqu'a <see cref="TraineeLongPx"/>, plus <see cref="TraineeRetraitPx"/>.
        /// </summary>
        internal static float TraineeVisible(long age)
            => TraineeRetraitPx + Math.Min(TraineeLongPx, TraineeNaitPx + (Math.Max(0L, age) * TraineePoussePxParMs));

        /// <summary>
        /// La meme trainee, plafonnee au chemin deja fait : sans ce plafond, un tir court en
        /// etirerait autant qu'un long.
        /// </summary>
        internal static float TraineeVisible(long age, float parcouru)
            => parcouru > 0f ? Math.Min(TraineeVisible(age), parcouru) : 0f;

        /// <summary>
        /// Le trajet fait depuis le depart, le long du cap : la projection du chemin parcouru
        /// sur le sens du tir.
        /// </summary>
        internal static float Parcouru(float x, float y, float neeX, float neeY, float capX, float capY)
            => ((x - neeX) * capX) + ((y - neeY) * capY);

        /// <summary>
        /// L'angle a donner a la planche de la boule, qui regarde le haut, pour qu'elle suive le
        /// cap de tir.
        /// </summary>
        internal static float Tournee(float capX, float capY)
            => (MathF.Atan2(capY, capX) * 180f / MathF.PI) + PlancheVersLeHautDegres;
    }

    /// <summary>
    /// Les appuis : les cases de la barre tenues, le raccourci relache et ce qui s'en retient
    /// d'un monde a l'autre.
    /// </summary>
    internal static partial class Appuis
    {
        /// <summary>
        /// Both arrays hold four entries; Vider walks _presseA's length and indexes _tenues with
        /// it, so their sizes must stay equal.
        /// </summary>
        private static readonly long[] _presseA = { Jamais, Jamais, Jamais, Jamais };
        private static readonly bool[] _tenues = new bool[4];
        private static long _coupRelacheA = Jamais;
        private static long _relacheAvaleA = Jamais;
        private static long _dernierPassageA = Jamais;
        private static int _raccourciTenu = -1;
        private static int _raccourciPasEncoreVu = -1;
        private static int _raccourciAvale = -1;
        private static long _raccourciRelacheA = Jamais;

        internal static long CoupPresseA { get; private set; } = Jamais;

        /// <summary>
        /// La case de la barre tenue, ou <c>-1</c>. La barre en a autant que les options en
        /// disent.
        /// <para>
        /// Plusieurs cases a la fois se departagent par <see cref="CaseRetenue"/>.
        /// </para>
        /// </summary>
        internal static int CaseTenueDeLaBarre()
        {
            var cases = Options.Instance.Player.HotbarSlotCount;
            var derniereTenue = -1;
            var tenues = 0;
            for (var i = 0; i < cases; i++)
            {
                // Hotbar controls start one after HotkeyOffset, so slot i maps to HotkeyOffset + i
                // + 1.
                if (!Client.Core.Controls.Controls.IsControlPressed(Control.HotkeyOffset + i + 1))
                {
                    continue;
                }

                derniereTenue = i;
                tenues++;
            }

            // With zero or one slot held, the first pass already has the answer and no list is
            // built.
            if (tenues <= 1)
            {
                return derniereTenue;
            }

            var touches = new List<(int Slot, Framework.GenericClasses.Keys Modifier, Framework.GenericClasses.Keys Key)>(tenues);
            for (var i = 0; i < cases; i++)
            {
                if (Client.Core.Controls.Controls.IsControlPressed(Control.HotkeyOffset + i + 1, out _, out var touche))
                {
                    touches.Add((i, touche.Modifier, touche.Key));
                }
            }

            return CaseRetenue(touches);
        }

        /// <summary>
        /// La case a ramener entre plusieurs tenues : rangees par modificateur, du plus haut au
        /// plus bas, puis groupees par touche ; la premiere du dernier groupe l'emporte, et
        /// <c>-1</c> s'il n'y en a aucune.
        /// </summary>
        internal static int CaseRetenue(IEnumerable<(int Slot, Framework.GenericClasses.Keys Modifier, Framework.GenericClasses.Keys Key)> tenues)
        {
            var case_ = -1;
            // The groups follow the first appearance of each key in the descending modifier order.
            // The loop keeps overwriting, so the first slot of the last group wins. An empty input
            // returns -1.
            foreach (var groupe in tenues.OrderByDescending(tenue => tenue.Modifier).GroupBy(tenue => tenue.Key))
            {
                case_ = groupe.First().Slot;
            }

            return case_;
        }

        /// <summary>
        /// Note la case de la barre tenue a cet instant, a appeler par manche. Une case
        /// relachee, apres avoir ete vue tenue, devient le raccourci avale.
        /// </summary>
        internal static void NoterLeRaccourci(long maintenant, int caseTenue)
        {
            // An unchanged slot, including -1 held across rounds, changes nothing, so a long press
            // is recorded once.
            if (caseTenue == _raccourciTenu)
            {
                return;
            }

            // A slot becomes swallowed only when it was held and is now changing, which covers
            // release and also moving to another slot. The time of that change is stored.
            if (_raccourciTenu >= 0 && _raccourciTenu == _raccourciPasEncoreVu)
            {
                _raccourciAvale = _raccourciTenu;
                _raccourciRelacheA = maintenant;
                _raccourciPasEncoreVu = -1;
            }

            if (caseTenue >= 0)
            {
                _raccourciPasEncoreVu = caseTenue;
            }

            _raccourciTenu = caseTenue;
        }

        /// <summary>
        /// Le raccourci relache dans les dernieres 250 millisecondes, ou <c>-1</c>. Le lire le
        /// consomme.
        /// </summary>
        internal static int RaccourciAvale() => RaccourciAvale(DeplacementLibre.MaintenantLocal);

        /// <summary>Le raccourci relache, a l'instant dit ; le lire le consomme.</summary>
        internal static int RaccourciAvale(long maintenant)
        {
            // The window is inclusive: a release exactly 250 ms old still counts.
            var rendu = _raccourciAvale >= 0 && maintenant - _raccourciRelacheA <= 250
                ? _raccourciAvale
                : -1;

            // Reading always clears, even when the value was too old, so a single release is never
            // returned twice.
            OublierLeRaccourciAvale();
            return rendu;
        }

        /// <summary>Efface le raccourci avale et celui pas encore vu.</summary>
        private static void OublierLeRaccourciAvale()
        {
            _raccourciAvale = -1;
            _raccourciPasEncoreVu = -1;
        }

        /// <summary>
        /// Vide ce que les appuis ont appris d'un monde : les pressions des cases, le coup
        /// tenu et relache, les relaches avalees et le raccourci tenu.
        /// </summary>
        internal static void Vider()
        {
            for (var i = 0; i < _presseA.Length; i++)
            {
                _presseA[i] = Jamais;
                _tenues[i] = false;
            }

            _coupTenu = false;
            CoupPresseA = Jamais;
            _coupRelacheA = Jamais;
            OublierLAppuiAvale();
            _relacheAvaleA = Jamais;
            _dernierPassageA = Jamais;
            OublierLeRelacheAvale();
            _raccourciTenu = -1;
            _raccourciRelacheA = Jamais;
            OublierLeRaccourciAvale();
        }

        /// <summary>
        /// La boule ne bute que sur ce qui est DEVANT elle, dans le sens de son vol et assez
        /// pres de sa droite, a <see cref="GlisseMax"/> pres, et a portee de
        /// <paramref name="contact"/>.
        /// </summary>
        internal static bool ButeSurCeCorps(float ecartX, float ecartY, float versX, float versY, float contact)
        {
            float norme = MathF.Sqrt((versX * versX) + (versY * versY));
            float corps = MathF.Sqrt((ecartX * ecartX) + (ecartY * ecartY));
            // A zero direction never collides. The contact range gets 2 px of slack.
            if (norme < 0.001f || corps > contact + 2f)
            {
                return false;
            }

            // Bodies that overlap the ball almost exactly count as hit, since no direction can be
            // computed between them.
            if (corps < 0.01f)
            {
                return true;
            }

            // This is the cosine between the flight and the body, and the absolute sine of the
            // angle to the side. The body must lie ahead (cosine above 0) and within GlisseMax of
            // the flight line.
            float colineaire = ((versX * ecartX) + (versY * ecartY)) / (norme * corps);
            float transversal = MathF.Abs((versX * ecartY) - (versY * ecartX)) / (norme * corps);
            return colineaire > 0 && transversal < GlisseMax;
        }
    }
}
