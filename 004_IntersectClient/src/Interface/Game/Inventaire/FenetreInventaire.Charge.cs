/*
 * Draws the lower parts of the inventory window and handles its small interface sounds.
 * DessinerCharge draws the carry bar: a state label, the right-aligned weight, a gauge and a mark
 * at 90 %. DessinerSurcharge and DessinerPanoplie both draw into the same 28-unit-high strip at y
 * 488. DessinerObjetTenu draws the held item under the cursor. The sound helpers keep timing state
 * in _montee, _monteeA, _survolSon and _survolSonA between calls, and CasePoints is a digits-only
 * text box that reports focus gain, focus loss and Escape back to its owning window.
 */
using Intersect.Client.Core;
using Intersect.Client.Entities;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Gwen.Renderer;
using Intersect.Client.General;
using Intersect.Client.Interface.Game.EntityPanel;
using Intersect.Client.Interface.Game.Techniques;
using Intersect.Client.Localization;
using Intersect.Enums;
using Intersect.Framework.Core;
using Intersect.Framework.Core.GameObjects.Items;
using TextBox = Intersect.Client.Framework.Gwen.Control.TextBox;

namespace Intersect.Client.Interface.Game.Inventaire;

/// <summary>
///     Sac à dos (O) : les objets du perso répartis en grille de cases.
/// </summary>
internal sealed partial class FenetreInventaire : FenetreCharte
{
    /// <summary>
    ///     Position de chaque emplacement d'équipement, par clé d'emplacement.
    /// </summary>
    private static readonly Dictionary<string, (float X, float Y)> PlacesEmplacements = new()
    {
        ["tete"] = (0, 10), ["tenue"] = (0, 78), ["haut"] = (0, 78), ["pantalon"] = (0, 146), ["bottes"] = (0, 214),
        ["dos"] = (204, 10), ["gants"] = (204, 78), ["aura"] = (204, 146), ["noyau"] = (204, 214),
    };

    /// <summary>
    /// Permutation of the four indexes 0–3; TourDroite is its inverse, so applying one and then the
    /// other returns every index to itself (for example, 0 goes to 1 here and 1 goes back to 0
    /// there).
    /// </summary>
    private static readonly int[] TourGauche = [1, 3, 0, 2];

    private static readonly int[] TourDroite = [2, 0, 3, 1];

    /// Couleur quand la pièce est manquante : gris bleuté assourdi.
    private static readonly Color BordVide = new(255, 43, 55, 83);

    /// <summary>
    /// Shown as opaque, with the same leading 255 as BordVide.
    /// </summary>
    private static readonly Color DessinVide = new(255, 77, 93, 130);

    private static readonly Color Rouge = new(255, 255, 90, 110);

    private static readonly Color RougePale = new(255, 255, 154, 165);

    /// Barre de port sous la fenêtre : largeur, poids avec libellé remis en couleur en surcharge.
    private void DessinerCharge(Base renderer, Player me, Player.Charge charge)
    {
        // The bar is 364 by 18 design units, drawn at the bottom of the bag; cy is its vertical
        // middle and serves as the baseline for every centred element below.
        var rect = _d.R(GrilleX, BasDuSacY, 364, 18);
        var cy = rect.Y + rect.Height / 2;
        var surcharge = charge.Surcharge;
        var presquePleine = charge.PresquePleine;
        // Overload takes priority over almost-full, and the label chosen next follows the same
        // order.
        var couleur = surcharge ? new Color(255, 255, 138, 150) :
            presquePleine ? TechniqueArt.Gold : TechniqueArt.Soft;
        var etiquette = (surcharge
            ? Strings.Inventaire.ChargeOverloaded
            : presquePleine ? Strings.Inventaire.ChargeAlmostFull
            : Strings.Inventaire.ChargeLabel).ToString().ToUpperInvariant();
        var gapEtiquette = _d.Em(0.16f, 11);
        TechniqueArt.Spaced(
            renderer, TechniqueArt.Label, Pt(11), etiquette, rect.X, cy, gapEtiquette, A(couleur)
        );
        // The gauge starts after the spaced label's measured width plus 10 units, so a longer
        // localized label shortens the gauge rather than overlapping it.
        var jauge = rect.X + TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, Pt(11), etiquette, gapEtiquette) + _d.L(10);
        var droite = rect.Right;
        var valeurPoids = Strings.Inventaire.ChargeAmount.ToString(
            GalvoriaHud.Amount(charge.Porte), GalvoriaHud.Amount(charge.Capacite)
        );
        var valeurEntiere = GalvoriaHud.Amount(charge.Porte);
        // When the formatted text begins with the carried amount, for example "12 / 50" starting
        // with "12", the rest (" / 50") is drawn dim and "12" is drawn in the state colour. Each
        // TextRight draws leftward from droite, and its returned width is subtracted, so the right
        // edge keeps moving left.
        var suffixe = valeurPoids.StartsWith(valeurEntiere, StringComparison.Ordinal) ? valeurPoids[valeurEntiere.Length..] : null;
        if (suffixe != null)
        {
            droite -= TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(15), suffixe, droite, cy, A(TechniqueArt.Dim));
            droite -= TechniqueArt.TextRight(
                renderer, TechniqueArt.Heavy, Pt(15), valeurEntiere, droite, cy, A(surcharge ? couleur : presquePleine ? TechniqueArt.Gold : TechniqueArt.Text)
            );
        }
        else
        {
            // Fallback for a format that does not start with the amount: the whole string is drawn
            // in one colour.
            droite -= TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(15), valeurPoids, droite, cy, A(surcharge ? couleur : TechniqueArt.Text));
        }

        // The track runs from the gauge start to 10 units before the weight text, is never
        // narrower than 20 units, and is 10 units tall, centred on cy.
        var piste = new Rectangle(jauge, cy - _d.L(5), Math.Max(_d.L(20), droite - _d.L(10) - jauge), _d.L(10));
        TechniqueArt.Fill(renderer, piste, A(new Color(255, 7, 10, 18)));
        var dedans = new Rectangle(piste.X + 1, piste.Y + 1, piste.Width - 2, piste.Height - 2);
        // A capacity of zero or less fills the whole gauge, and the ratio is capped at 1. Example:
        // an inner width of 200 with 45 carried out of 50 gives 0.9, so 180 pixels are filled.
        var rempli = charge.Capacite <= 0 ? dedans.Width : (int)(dedans.Width * Math.Min(1d, charge.Porte / (double)charge.Capacite));
        if (rempli > 0)
        {
            var remplie = new Rectangle(dedans.X, dedans.Y, rempli, dedans.Height);
            if (surcharge)
            {
                TechniqueArt.GlowRect(
                    renderer, new Rectangle(piste.X - _d.L(4), piste.Y - _d.L(4), piste.Width + _d.L(8), piste.Height + _d.L(8)),
                    A(new Color(255, 255, 100, 116), 0.45f), false
                );
                TechniqueArt.Fill(renderer, remplie, A(new Color(255, 194, 50, 70)));
                // Overload stripes are pas wide with a gap of the same width. With pas 6, the
                // fills are at x+0, x+12 and so on, and Math.Min clips the last stripe to the
                // filled area.
                var pas = Math.Max(2, _d.L(6));
                for (var x = remplie.X; x < remplie.Right; x += pas * 2)
                    TechniqueArt.Fill(renderer, new Rectangle(x, remplie.Y, Math.Min(pas, remplie.Right - x), remplie.Height), A(new Color(255, 255, 100, 116)));
            }
            else if (presquePleine)
            {
                TechniqueArt.FillHorizontal(
                    renderer, remplie, A(new Color(255, 184, 97, 15)), A(TechniqueArt.Ki),
                    A(TechniqueArt.Gold)
                );
            }
            else
            {
                TechniqueArt.FillHorizontal(
                    renderer, remplie, A(new Color(255, 31, 95, 158)), A(new Color(255, 90, 168, 255)),
                    A(new Color(255, 159, 216, 255))
                );
            }
        }

        // The outline is drawn after the fill so that the fill never covers it.
        TechniqueArt.Outline(
            renderer, piste, A(surcharge ? new Color(179, 255, 100, 116) : TechniqueArt.Line), 1
        );

        // repère du seuil d'alerte (0,9)
        var seuil = dedans.X + dedans.Width * 9 / 10;
        TechniqueArt.Fill(
            renderer, new Rectangle(seuil, piste.Y - _d.L(3), 1, piste.Height + _d.L(6)),
            A(TechniqueArt.Gold, 0.55f)
        );

        // The tooltip content is passed as a lambda, so BulleCharge runs only when BulleSur calls
        // it.
        BulleSur(rect, "charge", () => BulleCharge(me));
    }

    /// <summary>
    ///     Bandeau d'alerte en surcharge : le poids porté en trop.
    /// </summary>
    private void DessinerSurcharge(Base renderer, Player.Charge charge)
    {
        var rect = _d.R(GrilleX, 488, 364, 28);
        TechniqueArt.Fill(renderer, rect, A(new Color(31, 255, 70, 90)));
        TechniqueArt.Outline(renderer, rect, A(new Color(115, 255, 100, 116)), 1);
        var x = rect.X + _d.L(10);
        // The shown excess is at least 1, so the alert never reads zero when the carried weight
        // equals the capacity.
        var texte = Strings.Inventaire.ChargeOverloadedAlert.ToString(
            GalvoriaHud.Amount(Math.Max(1, charge.Porte - charge.Capacite))
        );
        // The text is wrapped to the banner width with a limit of one line, and only that first
        // line is drawn.
        var lignes = TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12), texte, rect.Right - _d.L(10) - x, 1);
        if (lignes.Count > 0)
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12), lignes[0], x, rect.Y + rect.Height / 2, A(new Color(255, 255, 179, 187)));
        }
    }

    /// <summary>
    ///     Panoplie la plus engagée : compte, losanges à remplir et nom.
    /// </summary>
    private void DessinerPanoplie(Base renderer)
    {
        // With no worn set, nothing is drawn or recorded.
        if (_panopliesPortees.Count == 0)
            return;

        // Only the first entry is shown, so the ordering of _panopliesPortees decides which set
        // appears.
        var (panoplie, compte, taille) = _panopliesPortees[0];
        var rect = _d.R(GrilleX, 488, 364, 28);
        // The row rectangle and its set are added to _lignesPanoplies on every draw.
        _lignesPanoplies.Add((rect, panoplie));
        var en = LocalMouse();
        var survole = Survolee && rect.Contains(en.X, en.Y);
        // The set counts as complete once the worn count reaches its size, and the count then
        // turns gold.
        var pleine = compte >= taille;
        TechniqueArt.Fill(renderer, rect, A(new Color(179, 7, 10, 18)));
        TechniqueArt.Outline(renderer, rect, A(survole ? TechniqueArt.Line2 : TechniqueArt.Line), 1);
        var cy = rect.Y + rect.Height / 2;
        var bord = rect.Right - _d.L(10);
        bord -= TechniqueArt.TextRight(
            renderer, TechniqueArt.Heavy, Pt(14), $"{compte} / {taille}", bord, cy,
            A(pleine ? TechniqueArt.Gold : TechniqueArt.Soft)
        );
        bord -= _d.L(8);
        var tailleCase = _d.L(11);
        var pas = tailleCase + _d.L(2);
        // At most 8 diamonds are drawn. bord moves left by their total width without the trailing
        // gap. For example, with tailleCase 11 and pas 13, five diamonds take 5×13−2 = 63 units.
        var portees = Math.Min(taille, 8);
        bord -= portees * pas - _d.L(2);
        for (var i = 0; i < portees; i++)
        {
            // Each diamond is centred within its step, and the first compte diamonds are filled
            // gold while the rest are outlines only.
            Losange(
                renderer, bord + i * pas + tailleCase / 2, cy, tailleCase,
                i < compte ? A(TechniqueArt.Gold) : A(TechniqueArt.Line2), i < compte
            );
        }

        bord -= _d.L(8);
        var gauche = rect.X + _d.L(10);
        // The name fills what is left between the left margin and the diamonds, and is cut to one
        // line.
        var lignes = TechniqueArt.Wrap(renderer, TechniqueArt.Heavy, Pt(15), NomCourt(panoplie.Name), bord - gauche, 1);
        if (lignes.Count > 0)
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(15), lignes[0], gauche, cy, A(TechniqueArt.Text));
        }
    }

    /// Nom nu : "Druidique", plus « Panoplie du Druidique ».
    private static string NomCourt(string nom)
    {
        // Order matters: the specific prefixes are tested before "Panoplie d'" and the bare
        // "Panoplie ", so "Panoplie du Loup" loses "Panoplie du " and not just "Panoplie ". Both
        // straight and curly apostrophes are covered, and the match ignores case.
        string[] prefixes = ["Panoplie du ", "Panoplie de la ", "Panoplie de l'", "Panoplie de l’", "Panoplie des ", "Panoplie d'", "Panoplie d’", "Panoplie "];
        foreach (var prefixe in prefixes)
        {
            // The length check keeps reste non-empty, so reste[0] exists. A name equal to a prefix
            // alone is returned unchanged.
            if (nom.StartsWith(prefixe, StringComparison.OrdinalIgnoreCase) && nom.Length > prefixe.Length)
            {
                var reste = nom[prefixe.Length..];
                return char.ToUpperInvariant(reste[0]) + reste[1..];
            }
        }

        // Names without a known prefix come back as they are.
        return nom;
    }

    /// <summary>
    ///     Petit losange aux bords nets, tracé en traits horizontaux d'un pixel : plein, ou seulement son contour.
    /// </summary>
    private static void Losange(Base renderer, int cx, int cy, int taille, Color couleur, bool plein)
    {
        // Rows run from −demi to +demi, and each row's half-width shrinks by one per row away from
        // the centre. Taille 11 gives demi 5 and 11 rows, the widest 11 pixels; taille 10 also
        // gives demi 5, so even sizes draw like the next odd one.
        var demi = taille / 2;
        for (var dy = -demi; dy <= demi; dy++)
        {
            var demiLargeur = demi - Math.Abs(dy);
            // The one-pixel tips are drawn as a single fill even in outline mode, so the same
            // pixel is not filled twice.
            if (plein || demiLargeur == 0)
                TechniqueArt.Fill(renderer, new Rectangle(cx - demiLargeur, cy + dy, demiLargeur * 2 + 1, 1), couleur);
            else
            {
                TechniqueArt.Fill(renderer, new Rectangle(cx - demiLargeur, cy + dy, 1, 1), couleur);
                TechniqueArt.Fill(renderer, new Rectangle(cx + demiLargeur, cy + dy, 1, 1), couleur);
            }
        }
    }

    /// <summary>
    ///     L'objet qu'on a en main, suivi du curseur, posé sur une case entourée d'une lueur dorée.
    /// </summary>
    private void DessinerObjetTenu(Base renderer, Player me)
    {
        // Nothing is drawn when no item is held or its icon texture cannot be found.
        var objet = ObjetTenu(me);
        if (objet is null || Globals.ContentManager.GetTexture(Intersect.Client.Framework.Content.TextureType.Item, objet.Icon) is not { } indice)
            return;
        var en = LocalMouse();
        // The slot is 46 units square and centred on the cursor, with a gold glow extending 10
        // units on every side.
        var zone = new Rectangle(en.X - _d.L(23), en.Y - _d.L(23), _d.L(46), _d.L(46));
        TechniqueArt.GlowRect(renderer, new Rectangle(zone.X - _d.L(10), zone.Y - _d.L(10), zone.Width + _d.L(20), zone.Height + _d.L(20)), A(TechniqueArt.Gold, 0.35f), false);
        TechniqueArt.Fill(renderer, zone, A(new Color(224, 8, 11, 19)));
        TechniqueArt.Outline(renderer, zone, A(TechniqueArt.Gold), 1);
        var taille = TailleIcone(indice.Width);
        // The icon is centred on the cursor at the size TailleIcone derives from the texture
        // width, tinted with the item colour at 0.95 alpha.
        GalvoriaHud.Draw(renderer, indice, en.X - taille / 2, en.Y - taille / 2, taille, taille, TechniqueArt.Alpha(objet.Color, 0.95f));
    }

    /// <summary>
    ///     Fichier du son d'interface joué pour un geste.
    /// </summary>
    private static string FichierSon(string geste) => $"ui_{geste}.wav";

    /// <summary>
    /// Pitch is set only when a sound was created and hauteur is non-zero, and it is clamped to
    /// −1…1.
    /// </summary>
    private static void Son(string geste, float hauteur = 0f)
    {
        var son = Audio.AddGameSound(FichierSon(geste), false);
        if (son is not null && hauteur != 0f)
            son.Pitch = Math.Clamp(hauteur, -1f, 1f);
    }

    private void SonDuPoint()
    {
        var maintenant = Timing.Global.MillisecondsUtc;
        // Clicks less than 450 ms apart raise the step up to 18, and a slower click resets it to
        // 0. The pitch is log2(1 + 0.025 × step): step 0 gives 0, so no pitch is set, and step 18
        // gives log2(1.45) ≈ 0.54.
        _montee = maintenant - _monteeA < 450 ? Math.Min(_montee + 1, 18) : 0;
        _monteeA = maintenant;
        Son("point", MathF.Log2(1f + _montee * 0.025f));
    }

    /// <summary>
    ///     Repère la case occupée ou l'emplacement sous le curseur et sonne une seule fois à l'entrée dans chacun.
    /// </summary>
    private void SonnerLeSurvol()
    {
        // Occupied cells (those with an entry in _parCase) are checked before equipment slots and
        // win when both contain the cursor. Zone keys are prefixed "c" or "e" so a cell and a slot
        // with the same index stay distinct.
        string zone = null;
        if (Survolee)
        {
            var en = LocalMouse();
            foreach (var (rect, i) in _cases)
            {
                if (rect.Contains(en.X, en.Y) && _parCase.ContainsKey(i))
                {
                    zone = $"c{i}";
                    break;
                }
            }

            if (zone is null)
            {
                foreach (var (rect, i) in _hexagones)
                {
                    if (rect.Contains(en.X, en.Y))
                    {
                        zone = $"e{i}";
                        break;
                    }
                }
            }
        }

        // Staying in the same zone plays nothing, so the sound fires only on entry. Leaving to
        // empty space stores null silently.
        if (zone == _survolSon)
            return;
        _survolSon = zone;
        var maintenant = Timing.Global.MillisecondsUtc;

        // au plus un son toutes les 45 ms
        if (zone is not null && maintenant - _survolSonA > 45)
        {
            // When a zone is entered within 45 ms of the last sound, it is still stored but no
            // sound plays, so it will not sound until it is left and entered again.
            _survolSonA = maintenant;
            Son("survol");
        }
    }

    /// <summary>Pas successifs : 1, 10, puis tout.</summary>
    private static readonly int[] Pas = [1, 10, int.MaxValue];

    /// <summary>
    /// Each filter chip pairs a category with its text key, in display order.
    /// </summary>
    private static readonly (Categorie Filtre, string Cle)[] Puces =
    [
        (Categorie.Tout, "tout"),
        (Categorie.Equipement, "equipement"),
        (Categorie.Consommables, "consommable"),
        (Categorie.Ressources, "ressource"),
        (Categorie.Sacs, "sac"),
        (Categorie.Quete, "quete"),
        (Categorie.Techniques, "technique"),
    ];

    private readonly record struct Parure(
        Guid Id,
        string Nom,
        Color Couleur,
        string Description,
        string Dossier,
        bool Debloque,
        bool Porte,
        int Niveau
    );

    /// <summary>
    ///     Case de saisie des points d'une caractéristique : chiffres seuls.
    /// </summary>
    private sealed class CasePoints : TextBox
    {
        private readonly FenetreInventaire _fenetre;

        /// <summary>
        /// The control name carries the stat's integer value, giving each stat's box its own name.
        /// </summary>
        public CasePoints(FenetreInventaire fenetre, Stat stat) : base(fenetre, $"CasePoints{(int)stat}")
        {
            _fenetre = fenetre;
            Stat = stat;
        }

        public Stat Stat { get; }

        /// <summary>
        /// Only non-empty text made entirely of ASCII digits reaches the base check, and anything
        /// else is refused.
        /// </summary>
        protected override bool IsTextAllowed(string text, int position)
        {
            if (!string.IsNullOrEmpty(text) && text.All(char.IsAsciiDigit))
                return base.IsTextAllowed(text, position);

            return false;
        }

        /// <summary>
        /// The window is told which box now holds focus, and CaseLachee below reports the loss.
        /// </summary>
        protected override void OnKeyboardFocus()
        {
            base.OnKeyboardFocus();
            _fenetre.CaseEnMain(this);
        }

        protected override void OnLostKeyboardFocus()
        {
            base.OnLostKeyboardFocus();
            _fenetre.CaseLachee(this);
        }

        /// <summary>
        /// Return blurs on key release and is consumed on both press and release.
        /// </summary>
        protected override bool OnKeyReturn(bool down)
        {
            if (!down)
                Blur();
            return true;
        }

        /// <summary>
        /// On press, CaseEchappee runs before Blur, so the window learns of the escape before any
        /// focus-loss callback that Blur triggers.
        /// </summary>
        protected override bool OnKeyEscape(bool down)
        {
            if (down)
            {
                _fenetre.CaseEchappee(this);
                Blur();
            }

            return true;
        }
    }

    private readonly partial record struct Entree(
        int Case,
        ItemDescriptor Objet,
        int Quantite,
        int Rarete,
        Categorie Categorie,
        bool Meilleur,
        int NiveauRequis
    );
}
