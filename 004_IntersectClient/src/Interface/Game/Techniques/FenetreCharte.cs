/*
 * Provides the base window for the large game panels: a subclass supplies its design-size
 * rectangle (Place) and its drawing (Dessiner), and this class handles placement, scaling, the
 * opening fade, dragging by the title band, hover and click hit-testing, delayed labels and
 * tooltip bubbles. Each Render pass does these steps in order. It works out the hovered zone key
 * from the zones of the previous pass, clears the current zone list, lets Dessiner draw and
 * register zones through AddHit, flushes textures queued with Lisser under linear filtering, and
 * swaps the two zone lists. Mouse handlers read the swapped list, so clicks and hover always test
 * what was last drawn. Tooltip bubbles go through one layout routine twice: once to measure their
 * height and once to draw at the chosen position. A static held key lets any instance keep
 * keyboard shortcuts captured while that key stays pressed.
 */
using Intersect.Client.Core;
using Intersect.Client.Core.Controls;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Input;
using Intersect.Client.Framework.Gwen.Input;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Interface.Game.EntityPanel;
using Intersect.Client.Interface.Game.Hotbar;
using Renderer = Intersect.Client.Framework.Gwen.Renderer.Base;
using TPoint = Intersect.Point;
using TColor = Intersect.Color;
using TTimingGlobal = Intersect.Framework.Core.Timing.Global;

namespace Intersect.Client.Interface.Game.Techniques;

/// <summary>
/// Fenêtre « charte » commune aux grandes surfaces du jeu : bandeau déplaçable, fond, cadre,
/// bulles d'information et zones cliquables.
/// </summary>
internal abstract class FenetreCharte : Base
{
    /// <summary>
    /// Key of the zone under the mouse, resolved at the start of each Render from the previous
    /// pass's zones; null when the window is not hovered or hovering is suspended, so IsHot returns
    /// false for every key.
    /// </summary>
    private string? _cleChaude;
    /// <summary>
    /// Time of the last Show; Render measures the 160 ms opening fade from it.
    /// </summary>
    private long _ouverteA;

    // Une touche retenue garde les raccourcis tant qu'elle reste enfoncée.
    private static Framework.Input.Control? _touchePosee;

    // La fenêtre se déplace par son bandeau ; le décalage est compté depuis la position centrée.
    private TPoint _decalage;
    /// <summary>
    /// Grab point in window-local coordinates, set by a left press in the title band; non-null
    /// means a drag is in progress, and OnMouseMoved positions the window so this point stays under
    /// the cursor.
    /// </summary>
    private TPoint? _prise;
    /// <summary>
    /// Set once the pointer has moved at least 4 pixels during a grab; OnMouseClicked checks it so
    /// that releasing after a drag does not also trigger a click.
    /// </summary>
    private bool _deplacee;

    /// <summary>Délai avant l'affichage de l'étiquette d'une puce survolée, en millisecondes.</summary>
    private const long DelaiEtiquette = 350;
    /// <summary>
    /// Key of the zone whose label is pending or shown; Render resets it to null when a pass makes
    /// no Etiqueter call, which restarts the display delay the next time something is hovered.
    /// </summary>
    private string? _etiquetteCle;
    private Rectangle _etiquetteRect;
    /// <summary>
    /// Time at which the current label key was first announced; DessinerEtiquette shows the label
    /// only once DelaiEtiquette has elapsed since then.
    /// </summary>
    private long _etiquetteDepuis;
    private string _etiquetteTexte = string.Empty;
    /// <summary>
    /// Cleared at the start of each Render and set by Etiqueter, so the label survives only while
    /// it is announced on every pass.
    /// </summary>
    private bool _etiquetteVue;

    /// <summary>Largeur d'une bulle, avant mise à l'échelle.</summary>
    private const float LargeurBulle = 268;

    /// <summary>
    /// Letter spacings, in em of an 11-point font, that Capitales tries from widest to none; the
    /// first spacing whose width fits is used.
    /// </summary>
    private static readonly float[] Espacements = [0.14f, 0.06f, 0f];

    /// <summary>
    /// Colour of the empty background of each gauge notch, drawn before the filled part.
    /// </summary>
    private static readonly TColor JaugeEteinte = new(255, 34, 43, 67);

    /// <summary>
    /// Hit zones of the last completed render pass, searched by ZoneSous for hover, drag grabs and
    /// clicks.
    /// </summary>
    private List<Zone> _zones = [];

    /// <summary>
    /// Zones registered during the current pass; Render clears this list before Dessiner and swaps
    /// it with _zones afterwards, so the two lists are reused pass after pass.
    /// </summary>
    private List<Zone> _zonesEnCours = [];

    /// <summary>
    /// Layout rectangle at scale 1; Placer scales its width and height into the control size, and
    /// DessinerBarre uses its width to place the close button.
    /// </summary>
    protected abstract Rectangle Place { get; }

    /// <summary>
    /// Subclass drawing, called by Render after the zone list is cleared and before queued lisses
    /// are flushed; clickable areas must be registered with AddHit on every pass, because zones
    /// last only one pass.
    /// </summary>
    protected abstract void Dessiner(Renderer renderer, long now);

    /// <summary>
    /// La mise à l'échelle de la fenêtre, recalculée à chaque placement.
    /// </summary>
    protected CharteScreen.Design _d = new(1, 0, 0);

    /// <summary>Le fondu d'ouverture, de 0 à 1.</summary>
    protected float _fade = 1;

    /// <summary>Textures dessinées en filtrage linéaire à la fin de chaque passe de rendu.</summary>
    private readonly List<Lisse> _lisses = [];

    /// <summary>
    /// Starts hidden, so the window gets its size and position only when Show calls Placer.
    /// </summary>
    protected FenetreCharte(Framework.Gwen.Control.Canvas gameCanvas, string name) : base(gameCanvas, name)
    {
        // Mouse input is enabled so the control receives the press, move, release and click events
        // that drive dragging and the hit zones.
        MouseInputEnabled = true;
        IsHidden = true;
    }

    /// <summary>
    /// One queued textured draw, recorded by Lisser and replayed by ViderLisses with the rectangle,
    /// tint and texture coordinates it was given.
    /// </summary>
    private readonly record struct Lisse(
        Framework.Graphics.IGameTexture texture,
        Rectangle rect,
        Color couleur,
        float u1,
        float v1,
        float u2,
        float v2
    )
    {
        public Framework.Graphics.IGameTexture Texture { get; init; } = texture;

        public Rectangle Rect { get; init; } = rect;

        public Color Couleur { get; init; } = couleur;

        public float U1 { get; init; } = u1;

        public float V1 { get; init; } = v1;

        public float U2 { get; init; } = u2;

        public float V2 { get; init; } = v2;
    }

    /// <summary>
    /// A clickable rectangle with its key; a null Son plays the default click sound and an empty
    /// Son plays none, as OnMouseClicked shows.
    /// </summary>
    private readonly record struct Zone(Rectangle Rect, string Cle, Action? Action, string? Son = null);

    /// <summary>
    /// One stat row of a bubble: when TexteEcart is set it is drawn at the right edge in green with
    /// an up triangle if Ecart is above zero, and in red with a down triangle otherwise.
    /// </summary>
    protected internal readonly record struct LigneBulle(string Nom, string Valeur, long Ecart, string? TexteEcart = null);

    /// <summary>
    /// One button in a DessinerPuces row: Glyphe draws the icon into the rectangle and tint it is
    /// handed, Choisir becomes the click action, and Teinte, when set, replaces the text colour for
    /// the glyph.
    /// </summary>
    protected readonly record struct Puce(
        string Cle,
        string Nom,
        string Compte,
        bool Active,
        Action Choisir,
        Action<Rectangle, TColor> Glyphe,
        TColor? Teinte = null
    );

    /// <summary>Le contenu d'une bulle d'information.</summary>
    protected internal sealed class Bulle
    {
        /// <summary>
        /// Drawn in a framed square of 40 design units to the left of the name, and moves the title
        /// text to the right of that square.
        /// </summary>
        public Framework.Graphics.IGameTexture? Icone;

        /// <summary>
        /// Coloured line of up to two wrapped lines placed right after the header.
        /// </summary>
        public (string Texte, TColor Couleur)? Exigence;

        public string? Texte;

        /// <summary>
        /// When true, stat values end 52 design units before the right edge to leave room for the
        /// difference column.
        /// </summary>
        public bool Ecarts;

        /// <summary>
        /// Label of the gauge row; the row is laid out only when Crans also holds at least one
        /// value.
        /// </summary>
        public string? Jauge;

        /// <summary>
        /// Fill of each gauge notch, clamped to 0..1 by Jauge.
        /// </summary>
        public float[]? Crans;

        /// <summary>
        /// Count text drawn right-aligned on the gauge row; the gauge then ends 8 units to its
        /// left.
        /// </summary>
        public string? Compte;

        /// <summary>
        /// Switches the gauge label to the label font in gold and narrows each notch from 20 to 16
        /// design units.
        /// </summary>
        public bool JaugePleine;

        /// <summary>
        /// Single gold line; only the first line Wrap returns with a one-line limit is drawn.
        /// </summary>
        public string? Annonce;

        public string? Description;

        public TColor Teinte = TechniqueArt.White;

        public string Nom = string.Empty;

        /// <summary>
        /// Accent colour of the 3-unit strip on the bubble's left edge and of the filled gauge
        /// notches.
        /// </summary>
        public TColor Couleur = TechniqueArt.Line2;

        public TColor CouleurNom = TechniqueArt.Text;

        /// <summary>
        /// Subtitle drawn in spaced capitals under the name through Capitales.
        /// </summary>
        public string Sorte = string.Empty;

        public readonly List<LigneBulle> Lignes = [];

        /// <summary>
        /// Coloured paragraphs of up to three lines each, laid out after the announcement.
        /// </summary>
        public readonly List<(string Texte, TColor Couleur)> Paliers = [];

        /// <summary>
        /// Coloured text runs laid out together by TexteColore, under their own separator line.
        /// </summary>
        public readonly List<(string Texte, TColor Couleur)> Verdict = [];

        /// <summary>
        /// Paragraphs of up to two lines after the description, separated from each other and from
        /// the description by 6 units.
        /// </summary>
        public readonly List<string> Notes = [];

        /// <summary>
        /// Dim paragraphs of up to three lines at the very end of the bubble.
        /// </summary>
        public readonly List<string> Aides = [];
    }

    public virtual bool TientUnObjet => false;

    public virtual bool ObjetEnVol => false;

    public virtual TColor CouleurEnVol => TechniqueArt.Soft;

    /// <summary>
    /// Queues the draw instead of drawing it now, so the texture lands on top of everything drawn
    /// directly in the same Render or RenderOver pass; a null texture, an empty rectangle or a
    /// fully transparent colour queues nothing.
    /// </summary>
    protected void Lisser(
        Framework.Graphics.IGameTexture? texture,
        Rectangle rect,
        Color couleur,
        float u1 = 0,
        float v1 = 0,
        float u2 = 1,
        float v2 = 1
    )
    {
        if (texture == null || rect.Width <= 0 || rect.Height <= 0 || couleur.A <= 0)
        {
            return;
        }

        _lisses.Add(new Lisse(texture, rect, couleur, u1, v1, u2, v2));
    }

    /// <summary>
    /// Looks the texture up by name through TechniqueArt.Tex, then applies the same filtering as
    /// the main overload.
    /// </summary>
    protected void Lisser(string texture, Rectangle rect, Color couleur) =>
        Lisser(TechniqueArt.Tex(texture), rect, couleur);

    /// <summary>
    /// L'icône à un multiple entier de sa taille source, selon l'échelle de la fenêtre.
    /// </summary>
    protected int TailleIcone(int origine = 32) => origine * Math.Max(1, (int)MathF.Floor(_d.S + 0.25f));

    /// <summary>Taille de police mise à l'échelle, jamais sous 9.</summary>
    protected int Pt(float cssPixels) => Math.Max(9, _d.Pt(cssPixels));

    // ==== Bulles ====

    /// <summary>
    /// Bulle posée à gauche de la fenêtre, ou sous la cible quand la place manque à gauche.
    /// </summary>
    protected void DessinerBulle(Renderer renderer, Bulle bulle, Rectangle cible)
    {
        // The bubble is first laid out at 0,0 without drawing, only to get its height for the
        // placement checks that follow.
        int largeur = _d.L(LargeurBulle);
        int hauteur = PoserBulle(renderer, bulle, 0, 0, false);
        int largeurParent = Parent?.Width ?? Width;
        int hauteurParent = Parent?.Height ?? Height;
        // Coordinates are local to the window, so a negative x puts the bubble outside the window
        // on its left, 10 units from its edge.
        int x = -largeur - _d.L(10);
        // Aligns the top 8 units above the target, clamped so the bubble keeps 8 pixels of margin
        // inside the parent; 8 - Y is the parent's top edge plus that margin, expressed in local
        // coordinates.
        int y = Math.Max(8 - Y, Math.Min(hauteurParent - Y - hauteur - 8, cible.Y - _d.L(8)));
        // The left position is dropped when it would start less than 4 pixels from the parent's
        // left edge; for example, with the window at X = 100 and a bubble 300 wide, X + x is about
        // -210, so the bubble moves under the target, centred on it and clamped horizontally.
        if (X + x < 4)
        {
            x = Math.Max(8 - X, Math.Min(largeurParent - X - largeur - 8, cible.X + cible.Width / 2 - largeur / 2));
            y = cible.Bottom + _d.L(8);
            // If the bubble would run past the parent's bottom edge, it goes above the target
            // instead, but never higher than 4 pixels below the parent's top.
            if (Y + y + hauteur > hauteurParent - 4)
            {
                y = Math.Max(4 - Y, cible.Y - hauteur - _d.L(8));
            }
        }

        Rectangle cadre = new(x, y, largeur, hauteur);
        // Drawing order is shadow, then background, then border, then the accent strip, and the
        // content last, so each layer covers the one before.
        Ombre(renderer, cadre, _d.L(14), _d.L(6), 0.34f);
        TechniqueArt.Fill(renderer, cadre, A(new TColor(250, 8, 11, 19)));
        TechniqueArt.Outline(renderer, cadre, A(TechniqueArt.Line2), 1);
        TechniqueArt.Fill(renderer, new Rectangle(x, y, _d.L(3), hauteur), A(bulle.Couleur));
        // The second layout pass uses the same code as the measuring pass, so the drawn height
        // equals the height used for placement.
        PoserBulle(renderer, bulle, x, y, true);
    }

    /// <summary>
    /// Returns the scaled size of the first candidate whose measured text fits in the width; if
    /// none fits it returns the last, smallest one, so callers must pass at least one size.
    /// </summary>
    private int TailleQuiTient(
        Renderer renderer,
        Framework.Graphics.IFont police,
        string texte,
        int largeur,
        params float[] tailles
    )
    {
        foreach (float taille in tailles)
        {
            if (TechniqueArt.Measure(renderer, police, Pt(taille), texte).X <= largeur)
            {
                return Pt(taille);
            }
        }

        return Pt(tailles[^1]);
    }

    /// <summary>
    /// Mesure la bulle et, si <paramref name="dessiner"/>, la dessine ; renvoie sa hauteur.
    /// </summary>
    private int PoserBulle(Renderer renderer, Bulle bulle, int x, int y, bool dessiner)
    {
        // Left edge: the 3-unit accent strip plus 15 units of padding. Right edge: the bubble
        // width minus its 1-pixel border and 14 units of padding.
        int gauche = x + _d.L(3) + _d.L(15);
        int droite = x + _d.L(LargeurBulle) - 1 - _d.L(14);
        int largeur = droite - gauche;
        // Running vertical position; each section adds its gap and height, whether or not it
        // draws, which keeps the measuring and drawing passes identical.
        int curseur = y + 1 + _d.L(12);
        int icone = _d.L(40);
        int texteX = bulle.Icone != null ? gauche + icone + _d.L(10) : gauche;
        // The name wraps into at most two lines within the width left of the icon, or within the
        // full width when there is no icon.
        List<string> lignesNom = TechniqueArt.Wrap(renderer, TechniqueArt.Heavy, Pt(19), bulle.Nom, droite - texteX, 2);
        int interligneNom = _d.L(20.5f);
        int hauteurSorte = _d.L(16.5f);
        int hauteurTitre = lignesNom.Count * interligneNom + _d.L(3) + hauteurSorte;
        // With an icon, the header is as tall as the larger of the icon square and the title
        // block, and the smaller of the two is centred in it.
        int hauteurEntete = bulle.Icone != null ? Math.Max(icone, hauteurTitre) : hauteurTitre;

        if (dessiner)
        {
            if (bulle.Icone is { } texture)
            {
                Rectangle cadre = new(gauche, curseur + (hauteurEntete - icone) / 2, icone, icone);
                TechniqueArt.Fill(renderer, cadre, A(new TColor(255, 7, 10, 18)));
                TechniqueArt.Outline(renderer, cadre, A(TechniqueArt.Line), 1);
                int taille = TailleIcone(texture.Width);
                GalvoriaHud.Draw(
                    renderer,
                    texture,
                    cadre.X + (icone - taille) / 2,
                    cadre.Y + (icone - taille) / 2,
                    taille,
                    taille,
                    A(bulle.Teinte),
                    0,
                    0,
                    1,
                    1
                );
            }

            // Centres the name lines and the subtitle vertically within the header.
            int ligneY = curseur + (hauteurEntete - hauteurTitre) / 2;
            foreach (string ligne in lignesNom)
            {
                TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(19), ligne, texteX, ligneY + interligneNom / 2, A(bulle.CouleurNom));
                ligneY += interligneNom;
            }

            Capitales(renderer, bulle.Sorte, texteX, ligneY + _d.L(3) + hauteurSorte / 2, droite - texteX, A(TechniqueArt.Soft));
        }

        curseur += hauteurEntete;

        if (bulle.Exigence is { } exigence)
        {
            curseur += _d.L(8);
            curseur += Paragraphe(renderer, exigence.Texte, TechniqueArt.Label, Pt(13), gauche, curseur, largeur, _d.L(19.5f), 2, A(exigence.Couleur), dessiner);
        }

        if (!string.IsNullOrEmpty(bulle.Texte))
        {
            curseur += _d.L(9);
            curseur += Paragraphe(renderer, bulle.Texte, TechniqueArt.Body, Pt(13), gauche, curseur, largeur, _d.L(19), 6, A(new TColor(255, 195, 203, 220)), dessiner);
        }

        // Each stat row takes 20 units plus a 3-unit gap; the gap added after the last row is
        // taken back once the loop ends.
        if (bulle.Lignes.Count > 0)
        {
            curseur += _d.L(10);
            int hauteurLigne = _d.L(20);
            int ecart = _d.L(3);
            foreach (LigneBulle ligne in bulle.Lignes)
            {
                if (dessiner)
                {
                    int milieu = curseur + hauteurLigne / 2;
                    int bordValeur = bulle.Ecarts ? droite - _d.L(52) : droite;
                    int largeurValeur = TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(17), ligne.Valeur, bordValeur, milieu, A(TechniqueArt.Text));
                    // The row name tries 13.5, 12.5 and then 11.5 points to fit between the left
                    // edge and the value, keeping 10 units of gap.
                    int tailleNom = TailleQuiTient(renderer, TechniqueArt.Body, ligne.Nom, bordValeur - largeurValeur - _d.L(10) - gauche, 13.5f, 12.5f, 11.5f);
                    TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, tailleNom, ligne.Nom, gauche, milieu, A(TechniqueArt.Soft));
                    if (ligne.TexteEcart != null)
                    {
                        TColor couleurEcart = A(ligne.Ecart > 0 ? TechniqueArt.Green : TechniqueArt.Red);
                        int largeurEcart = TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(14), ligne.TexteEcart, droite, milieu, couleurEcart);
                        // The triangle sits left of the difference text with a 4-unit gap, is 8
                        // units wide and points up only when Ecart is above zero.
                        Triangle(renderer, droite - largeurEcart - _d.L(4) - _d.L(8), milieu, _d.L(8), _d.L(6), ligne.Ecart > 0, couleurEcart);
                    }
                }

                curseur += hauteurLigne + ecart;
            }

            curseur -= ecart;
        }

        // The gauge row needs both a label and at least one notch; a separator line comes first,
        // then 8 units of space.
        if (bulle.Jauge != null && bulle.Crans is { Length: > 0 } crans)
        {
            curseur += _d.L(9);
            if (dessiner)
            {
                TechniqueArt.Fill(renderer, new Rectangle(gauche, curseur, largeur, 1), A(TechniqueArt.White, 0.07f));
            }

            curseur += 1 + _d.L(8);
            int hauteurJauge = _d.L(20);
            if (dessiner)
            {
                int milieu = curseur + hauteurJauge / 2;
                TechniqueArt.TextMiddle(
                    renderer,
                    bulle.JaugePleine ? TechniqueArt.Label : TechniqueArt.Body,
                    Pt(13.5f),
                    bulle.Jauge,
                    gauche,
                    milieu,
                    A(bulle.JaugePleine ? TechniqueArt.Gold : TechniqueArt.Soft)
                );
                // The notch run is right-aligned: it ends at the right edge, or 8 units left of
                // the count text when a count is shown.
                int finJauge = droite;
                if (bulle.Compte != null)
                {
                    finJauge -= TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(15), bulle.Compte, droite, milieu, A(TechniqueArt.Text)) + _d.L(8);
                }

                int largeurCran = _d.L(bulle.JaugePleine ? 16 : 20);
                // Notch thickness is never below 3 pixels, whatever the scale.
                int epaisseur = Math.Max(3, _d.L(5));
                Jauge(renderer, finJauge - LargeurJauge(largeurCran, crans.Length), milieu - epaisseur / 2, largeurCran, epaisseur, crans, bulle.Couleur);
            }

            curseur += hauteurJauge;
        }

        // The announcement and the tiers share one 8-unit gap and have no separator line.
        if (bulle.Annonce != null || bulle.Paliers.Count > 0)
        {
            curseur += _d.L(8);
            if (bulle.Annonce != null)
            {
                int hauteurAnnonce = _d.L(19.5f);
                if (dessiner)
                {
                    List<string> annonce = TechniqueArt.Wrap(renderer, TechniqueArt.Label, Pt(13), bulle.Annonce, largeur, 1);
                    TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, Pt(13), annonce.Count > 0 ? annonce[0] : bulle.Annonce, gauche, curseur + hauteurAnnonce / 2, A(TechniqueArt.Gold));
                }

                curseur += hauteurAnnonce;
            }

            foreach ((string texte, TColor couleur) in bulle.Paliers)
            {
                curseur += Paragraphe(renderer, texte, TechniqueArt.Body, Pt(12), gauche, curseur, largeur, _d.L(18), 3, A(couleur), dessiner);
            }
        }

        if (bulle.Verdict.Count > 0)
        {
            curseur += _d.L(9);
            if (dessiner)
            {
                TechniqueArt.Fill(renderer, new Rectangle(gauche, curseur, largeur, 1), A(TechniqueArt.White, 0.07f));
            }

            curseur += 1 + _d.L(8);
            curseur += TexteColore(renderer, bulle.Verdict, TechniqueArt.Label, Pt(13), gauche, curseur, largeur, _d.L(19.5f), dessiner);
        }

        if (bulle.Description != null || bulle.Notes.Count > 0)
        {
            curseur += _d.L(9);
            if (dessiner)
            {
                TechniqueArt.Fill(renderer, new Rectangle(gauche, curseur, largeur, 1), A(TechniqueArt.White, 0.07f));
            }

            curseur += 1 + _d.L(8);
            bool premiere = true;
            if (bulle.Description != null)
            {
                int interligne = _d.L(17.5f);
                // The height of "Hg" covers both ascender and descender, so each italic line is
                // centred in its 17.5-unit slot; the description wraps to at most 8 lines.
                int hauteurTexte = TechniqueArt.Measure(renderer, TechniqueArt.Body, Pt(12.5f), "Hg").Y;
                foreach (string ligne in TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12.5f), bulle.Description, largeur, 8))
                {
                    if (dessiner)
                    {
                        TechniqueArt.Italic(renderer, TechniqueArt.Body, Pt(12.5f), ligne, gauche, curseur + (interligne - hauteurTexte) / 2, A(new TColor(255, 195, 203, 220)));
                    }

                    curseur += interligne;
                }

                premiere = false;
            }

            // The first note follows the description directly after its separator; every later
            // block is preceded by a 6-unit gap.
            foreach (string note in bulle.Notes)
            {
                if (!premiere)
                {
                    curseur += _d.L(6);
                }

                premiere = false;
                curseur += Paragraphe(renderer, note, TechniqueArt.Body, Pt(12.5f), gauche, curseur, largeur, _d.L(17.5f), 2, A(TechniqueArt.Soft), dessiner);
            }
        }

        for (int i = 0; i < bulle.Aides.Count; i++)
        {
            // The first help paragraph is set 9 units below the content above it, and the later
            // ones only 1 unit apart.
            curseur += i == 0 ? _d.L(9) : _d.L(1);
            curseur += Paragraphe(renderer, bulle.Aides[i], TechniqueArt.Body, Pt(12), gauche, curseur, largeur, _d.L(18), 3, A(TechniqueArt.Dim), dessiner);
        }

        // Adds the 12-unit bottom padding and the 1-pixel border, then subtracts y, so measuring
        // at 0 and drawing at any y give the same height.
        return curseur + _d.L(12) + 1 - y;
    }

    /// <summary>Un paragraphe coupé en lignes ; renvoie la hauteur occupée.</summary>
    protected static int Paragraphe(
        Renderer renderer,
        string texte,
        Framework.Graphics.IFont police,
        int taille,
        int x,
        int y,
        int largeur,
        int interligne,
        int maximum,
        TColor couleur,
        bool dessiner
    )
    {
        // Wraps to at most maximum lines; the returned height counts the wrapped lines even when
        // nothing is drawn, which is what lets PoserBulle measure.
        List<string> lignes = TechniqueArt.Wrap(renderer, police, taille, texte, largeur, maximum);
        if (dessiner)
        {
            for (int i = 0; i < lignes.Count; i++)
            {
                // Each line is centred vertically in its own interligne slot, so line i sits at y
                // + i * interligne + interligne / 2.
                TechniqueArt.TextMiddle(renderer, police, taille, lignes[i], x, y + i * interligne + interligne / 2, couleur);
            }
        }

        return lignes.Count * interligne;
    }

    /// <summary>
    /// Texte fait de morceaux colorés, coupé aux espaces ; un mot collé entre deux morceaux reste
    /// sur la même ligne. Renvoie la hauteur occupée.
    /// </summary>
    protected int TexteColore(
        Renderer renderer,
        List<(string Texte, TColor Couleur)> morceaux,
        Framework.Graphics.IFont police,
        int taille,
        int x,
        int y,
        int largeur,
        int interligne,
        bool dessiner
    )
    {
        // The width of a space is measured as "a a" minus "aa" and kept at least 1, so that words
        // can be placed one after another.
        int espace = Math.Max(1, TechniqueArt.Measure(renderer, police, taille, "a a").X - TechniqueArt.Measure(renderer, police, taille, "aa").X);
        // The height of "Hg" vertically centres every written word within its line slot.
        int hauteurTexte = TechniqueArt.Measure(renderer, police, taille, "Hg").Y;
        // Cluster of words not yet separated by a space; a word split across two runs, such as
        // "+12" in one colour followed by "%" in another, stays together and is placed as one
        // block.
        List<(string Mot, TColor Couleur, int Largeur)> grappe = [];
        int largeurGrappe = 0;
        int avance = 0;
        int ligne = 0;
        bool ecrit = false;

        // Places the pending cluster. If the line already holds something and the cluster plus its
        // leading space would overflow, it moves to a new line without the space. A cluster wider
        // than the whole width is still placed at the start of its line.
        void Poser(bool espaceAvant)
        {
            if (grappe.Count == 0)
            {
                return;
            }

            // The space is added only when a space came before this cluster and the line is not
            // empty.
            int blanc = espaceAvant && avance > 0 ? espace : 0;
            if (avance > 0 && avance + blanc + largeurGrappe > largeur)
            {
                ligne++;
                avance = 0;
                blanc = 0;
            }

            avance += blanc;
            foreach ((string mot, TColor couleurMot, int largeurMot) in grappe)
            {
                if (dessiner)
                {
                    TechniqueArt.Write(renderer, police, taille, mot, x + avance, y + ligne * interligne + (interligne - hauteurTexte) / 2, A(couleurMot));
                }

                avance += largeurMot;
            }

            ecrit = true;
            grappe.Clear();
            largeurGrappe = 0;
        }

        bool apresEspace = false;
        foreach ((string texte, TColor couleur) in morceaux)
        {
            int debut = 0;
            // The loop runs one step past the end so the last word of each run is collected; the
            // end of a run does not call Poser, so a word can continue into the next run.
            for (int i = 0; i <= texte.Length; i++)
            {
                bool fin = i == texte.Length;
                if (!fin && texte[i] != ' ')
                {
                    continue;
                }

                // Consecutive spaces give empty slices, which are skipped; the Poser call that
                // follows then finds an empty cluster and returns at once.
                if (i > debut)
                {
                    string mot = texte[debut..i];
                    int largeurMot = TechniqueArt.Measure(renderer, police, taille, mot).X;
                    grappe.Add((mot, couleur, largeurMot));
                    largeurGrappe += largeurMot;
                }

                if (!fin)
                {
                    Poser(apresEspace);
                    apresEspace = true;
                }

                debut = i + 1;
            }
        }

        // Places the last pending cluster; nothing else would write it.
        Poser(apresEspace);
        // Returns 0 when no word was written, and otherwise the number of lines used times the
        // line height.
        return ecrit ? (ligne + 1) * interligne : 0;
    }

    /// <summary>Texte en capitales espacées, resserré puis tronqué s'il ne tient pas.</summary>
    protected void Capitales(Renderer renderer, string texte, int x, int centre, int largeur, TColor couleur)
    {
        // Upper-casing uses the invariant culture, so the result does not depend on the player's
        // locale.
        string capitales = texte.ToUpperInvariant();
        foreach (float espacement in Espacements)
        {
            if (TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, Pt(11), capitales, _d.Em(espacement, 11)) <= largeur)
            {
                TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(11), capitales, x, centre, _d.Em(espacement, 11), couleur);
                return;
            }
        }

        // When even zero spacing does not fit, only the first line that Wrap returns with a
        // one-line limit is drawn.
        List<string> lignes = TechniqueArt.Wrap(renderer, TechniqueArt.Label, Pt(11), capitales, largeur, 1);
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, Pt(11), lignes.Count > 0 ? lignes[0] : capitales, x, centre, couleur);
    }

    // ==== Surface ====

    /// <summary>
    /// Ombre portée sous la fenêtre, dessinée avant son contenu.
    /// </summary>
    protected sealed override void RenderUnder(Framework.Gwen.Skin.Base skin)
    {
        base.RenderUnder(skin);
        // The shadow covers the whole control, is shifted 8 units down with a 24-unit fade radius,
        // and is drawn before the panel so it stays underneath.
        Ombre(skin.Renderer, new Rectangle(0, 0, Width, Height), _d.L(24), _d.L(8), 0.30f);
    }

    protected sealed override void Render(Framework.Gwen.Skin.Base skin)
    {
        base.Render(skin);
        Renderer renderer = skin.Renderer;
        long now = TTimingGlobal.MillisecondsUtc;

        // The opening progress goes from 0 to 1 over 160 ms after Show; the fade then eases out
        // quadratically, so at 80 ms the progress is 0.5 and the fade is 1 - 0.25 = 0.75.
        float ouverture = Math.Clamp((now - _ouverteA) / 160f, 0f, 1f);
        _fade = 1 - (1 - ouverture) * (1 - ouverture); // un départ franc qui se pose

        // The hovered key must come from the previous pass's zones before the current list is
        // cleared, because the zones of this pass do not exist yet.
        _cleChaude = Survolee ? ZoneSous(LocalMouse())?.Cle : null;
        _zonesEnCours.Clear();
        _etiquetteVue = false;

        Dessiner(renderer, now);

        // When Dessiner announced no label during this pass, the pending label is dropped, and its
        // delay starts again on the next hover.
        if (!_etiquetteVue)
        {
            _etiquetteCle = null;
        }

        // Flushed after Dessiner, so queued textures appear above the content drawn directly
        // during the same pass.
        ViderLisses(renderer);
        (_zones, _zonesEnCours) = (_zonesEnCours, _zones);
    }

    protected sealed override void RenderOver(Framework.Gwen.Skin.Base skin)
    {
        base.RenderOver(skin);
        Renderer renderer = skin.Renderer;
        // Hook for drawing above the child controls; textures queued through Lisser here are
        // flushed right after it.
        DessinerDessus(renderer, TTimingGlobal.MillisecondsUtc);
        ViderLisses(renderer);
    }

    protected virtual void DessinerDessus(Renderer renderer, long now)
    {
    }

    /// <summary>
    /// Draws all queued textures with linear filtering turned on, then puts the filtering setting
    /// back.
    /// </summary>
    private void ViderLisses(Renderer renderer)
    {
        if (_lisses.Count == 0)
        {
            return;
        }

        // Les lisses passent en filtrage linéaire, puis le réglage précédent est rétabli.
        Framework.Graphics.GameRenderer? rendu = Core.Graphics.Renderer;
        // Remembers the previous filtering setting, treating a missing renderer as off, so the
        // setting can be restored afterwards.
        bool lineaire = rendu?.LinearFiltering ?? false;
        if (rendu != null)
        {
            rendu.LinearFiltering = true;
        }

        try
        {
            foreach (Lisse lisse in _lisses)
            {
                GalvoriaHud.Draw(
                    renderer,
                    lisse.Texture,
                    lisse.Rect.X,
                    lisse.Rect.Y,
                    lisse.Rect.Width,
                    lisse.Rect.Height,
                    lisse.Couleur,
                    lisse.U1,
                    lisse.V1,
                    lisse.U2,
                    lisse.V2
                );
            }
        }
        finally
        {
            // The finally block restores the filtering and empties the queue even if a draw
            // throws, so neither the setting nor stale entries carry over to the next pass.
            if (rendu != null)
            {
                rendu.LinearFiltering = lineaire;
            }

            _lisses.Clear();
        }
    }

    /// <summary>
    /// Ombre portée dure : le rectangle décalé vers le bas, élargi par anneaux qui s'estompent
    /// vers l'extérieur.
    /// </summary>
    protected void Ombre(Renderer renderer, Rectangle cadre, int rayon, int bas, float force)
    {
        // Solid base of the shadow, the size of the frame and moved down by bas.
        TechniqueArt.Fill(renderer, new Rectangle(cadre.X, cadre.Y + bas, cadre.Width, cadre.Height), A(TechniqueArt.Black, force));
        // One ring every 2 pixels, each a 2-pixel outline growing outward. Opacity falls off
        // quadratically: with rayon 24, the ring at k = 12 has decrois 0.5 and is drawn at force *
        // 0.25.
        for (int k = 0; k < rayon; k += 2)
        {
            float decrois = 1 - (float)k / rayon;
            Rectangle anneau = new(
                cadre.X - k - 2,
                cadre.Y + bas - k - 2,
                cadre.Width + (k + 2) * 2,
                cadre.Height + (k + 2) * 2
            );
            TechniqueArt.Outline(renderer, anneau, A(TechniqueArt.Black, force * decrois * decrois), 2);
        }
    }

    /// <summary>
    /// Fond, panneau et liseré du cadre, en neuf-patchs.
    /// </summary>
    protected void DessinerCadre(Renderer renderer)
    {
        // Three nine-patches fill the whole control in this order: the dark chamfered base, the
        // panel texture, and the border line, each drawn over the one before.
        Rectangle cadre = new(0, 0, Width, Height);
        TechniqueArt.Patch(renderer, "tech_chanfrein10.png", cadre, A(new TColor(255, 10, 14, 24)), 12);
        TechniqueArt.Patch(renderer, "tech_panneau.png", cadre, A(TechniqueArt.White), 12);
        TechniqueArt.Patch(renderer, "tech_chanfrein10_bord.png", cadre, A(TechniqueArt.Line2), 12);
    }

    // ==== Bandeau ====

    /// <summary>
    /// Titre en capitales et bouton de fermeture ; renvoie le bord gauche du bouton.
    /// </summary>
    protected int DessinerBarre(Renderer renderer, string titre)
    {
        // The close button is placed from the width of Place at scale 1 and then scaled by _d.R,
        // so it follows the window size.
        Rectangle place = Place;
        int milieu = _d.Y(23);
        // Separator line at design height 45, the default height of the title band that
        // OnMouseDown uses for grabbing.
        TechniqueArt.Fill(renderer, new Rectangle(1, _d.Y(45), Width - 2, 1), A(TechniqueArt.White, 0.07f));
        string version = titre.ToUpperInvariant();
        TPoint size = TechniqueArt.Measure(renderer, TechniqueArt.Display, Pt(24), version);
        TechniqueArt.Styled(
            renderer,
            TechniqueArt.Display,
            Pt(24),
            version,
            _d.X(21),
            milieu - size.Y / 2,
            new TechniqueArt.Stops(TechniqueArt.White, 0.35f, new TColor(255, 255, 194, 122), 0.8f, TechniqueArt.Ki),
            _fade,
            true
        );

        // A 30-unit square, 8 units from the top and 11 units from the right edge of the design
        // width.
        Rectangle fermer = _d.R(place.Width - 41, 8, 30, 30);
        // Hover is read from the previous pass's zones, and the "fermer" zone is registered again
        // below so it keeps working on the next pass.
        bool chaude = IsHot("fermer");
        if (chaude)
        {
            TechniqueArt.Outline(renderer, fermer, A(TechniqueArt.Line2), 1);
        }
        int x = _d.L(14);
        // The cross is queued through Lisser, so it is drawn at the end of the pass with linear
        // filtering, 14 units square and centred in the button.
        Lisser(
            "tech_croix.png",
            new Rectangle(
                fermer.X + (fermer.Width - x) / 2,
                fermer.Y + (fermer.Height - x) / 2,
                x,
                x
            ),
            A(chaude ? TechniqueArt.White : TechniqueArt.Soft)
        );
        // Registered after the title, so a press on the button finds a zone with an action and
        // does not start a drag.
        AddHit(fermer, "fermer", Fermer);
        return fermer.X;
    }

    // ==== Touches et raccourcis ====

    /// <summary>
    /// Une touche de clavier : un cadre avec son nom centré. Renvoie sa largeur.
    /// </summary>
    protected int Touche(Renderer renderer, string texte, int x, int centreY)
    {
        // Width is the measured label plus 12 units of padding, and height is fixed at 19 units; a
        // 2-pixel line along the bottom edge adds depth.
        int largeur = LargeurTouche(renderer, texte);
        int hauteur = _d.L(19);
        Rectangle rect = new(x, centreY - hauteur / 2, largeur, hauteur);
        TechniqueArt.Fill(renderer, rect, A(new TColor(255, 17, 24, 39)));
        TechniqueArt.Outline(renderer, rect, A(TechniqueArt.Line2), 1);
        TechniqueArt.Fill(renderer, new Rectangle(rect.X, rect.Bottom - 2, rect.Width, 2), A(TechniqueArt.Line2));
        TechniqueArt.TextCenter(renderer, TechniqueArt.Label, Pt(11), texte, rect.X + rect.Width / 2, rect.Y + (rect.Height - 1) / 2,
            A(TechniqueArt.Soft));
        return largeur;
    }

    /// <summary>
    /// Uses the same font, size and padding as Touche, so callers can reserve space before drawing.
    /// </summary>
    protected int LargeurTouche(Renderer renderer, string texte) =>
        TechniqueArt.Measure(renderer, TechniqueArt.Label, Pt(11), texte).X + _d.L(12);

    /// <summary>
    /// Dégradé vertical du rect, en <paramref name="bandes"/> bandes pleines.
    /// </summary>
    protected static void Degrade(Renderer renderer, Rectangle rect, TColor haut, TColor bas, int bandes)
    {
        // The band count is clamped between 1 and the rectangle height, so no band is thinner than
        // a pixel.
        bandes = Math.Clamp(bandes, 1, Math.Max(1, rect.Height));
        for (int i = 0; i < bandes; i++)
        {
            // Band edges come from integer division over the whole height, so the bands tile with
            // no gap or overlap: a height of 10 in 4 bands gives edges 0, 2, 5, 7 and 10.
            int y0 = rect.Height * i / bandes;
            int y1 = rect.Height * (i + 1) / bandes;
            // Each band takes the colour at its middle: with 4 bands, t is 0.125, 0.375, 0.625 and
            // 0.875.
            TechniqueArt.Fill(
                renderer,
                new Rectangle(rect.X, rect.Y + y0, rect.Width, y1 - y0),
                GalvoriaHud.Lerp(haut, bas, (i + 0.5f) / bandes)
            );
        }
    }

    /// <summary>Un triangle plein, pointe vers le haut ou vers le bas, tracé ligne à ligne.</summary>
    protected static void Triangle(Renderer renderer, int gauche, int centreY, int largeur, int hauteur, bool versLeHaut, TColor couleur)
    {
        int haut = centreY - hauteur / 2;
        for (int i = 0; i < hauteur; i++)
        {
            // Rows are filled top to bottom; for an upward triangle the row index grows downward,
            // so the narrowest row is on top.
            int rang = versLeHaut ? i : hauteur - 1 - i;
            // Row width grows linearly and is at least 1: with width 8 and height 6, row 0 is
            // round(8/6) = 1 pixel and row 5 is 8 pixels, each row centred on the width.
            int ligne = Math.Max(1, (int)MathF.Round((float)(largeur * (rang + 1)) / hauteur));
            TechniqueArt.Fill(renderer, new Rectangle(gauche + (largeur - ligne) / 2, haut + i, ligne, 1), couleur);
        }
    }

    /// <summary>Un hexagone bordé, avec son icône centrée.</summary>
    protected void Hexagone(
        Renderer renderer,
        Rectangle hex,
        TColor couleur,
        Framework.Graphics.IGameTexture? icone,
        TColor teinte,
        bool vide
    )
    {
        // The border image fills the whole rectangle; when the hexagon is not empty its colour is
        // first mixed with white.
        TechniqueArt.Image(renderer, "tech_hexa_bord.png", hex, A(vide ? couleur : TechniqueArt.Mix(couleur, TechniqueArt.White, 0.95f)));
        // The interior is inset by a border of 2 design units, at least 1 pixel, so the border
        // image shows around it.
        int bord = Math.Max(1, _d.L(2));
        Rectangle interieur = new(hex.X + bord, hex.Y + bord, hex.Width - bord * 2, hex.Height - bord * 2);
        TechniqueArt.Image(renderer, "tech_hexa.png", interieur, A(new TColor(255, 8, 12, 21)));
        // The radial glow is drawn only for a filled hexagon.
        if (!vide)
        {
            TechniqueArt.Image(renderer, "tech_hexa_radial.png", interieur, A(TechniqueArt.Mix(couleur, new TColor(255, 24, 32, 51), 0.22f)));
        }

        if (icone != null)
        {
            // The icon is scaled to a whole multiple of its own width and centred in the full
            // hexagon.
            int taille = TailleIcone(icone.Width);
            GalvoriaHud.Draw(
                renderer,
                icone,
                hex.X + (hex.Width - taille) / 2,
                hex.Y + (hex.Height - taille) / 2,
                taille,
                taille,
                A(teinte),
                0,
                0,
                1,
                1
            );
        }
    }

    /// <summary>Une jauge en crans, chacun rempli de 0 à 1.</summary>
    protected void Jauge(Renderer renderer, int x, int y, int largeurCran, int hauteur, ReadOnlySpan<float> crans, TColor couleur)
    {
        // The gap between notches is 2 design units and never below 1 pixel; LargeurJauge uses the
        // same formula, so a computed width matches the drawn one.
        int ecart = Math.Max(1, _d.L(2));
        for (int i = 0; i < crans.Length; i++)
        {
            Rectangle cran = new(x + i * (largeurCran + ecart), y, largeurCran, hauteur);
            TechniqueArt.Fill(renderer, cran, A(JaugeEteinte));
            // The fill is rounded to whole pixels: a notch 20 wide at 0.33 fills round(6.6) = 7
            // pixels, and values outside 0..1 are clamped first.
            int rempli = (int)MathF.Round(largeurCran * Math.Clamp(crans[i], 0f, 1f));
            if (rempli > 0)
            {
                TechniqueArt.Fill(renderer, new Rectangle(cran.X, cran.Y, rempli, hauteur), A(couleur));
            }
        }
    }

    /// <summary>
    /// The total width of n notches and n - 1 gaps: 3 notches of 20 with a 2-pixel gap give 64.
    /// </summary>
    protected int LargeurJauge(int largeurCran, int crans) =>
        crans * largeurCran + (crans - 1) * Math.Max(1, _d.L(2));

    /// <summary>
    /// Une rangée de puces cliquables ; la puce active montre son nom quand la place le permet,
    /// et les puces se resserrent quand elles ne tiennent pas.
    /// </summary>
    protected void DessinerPuces(Renderer renderer, Rectangle zone, IReadOnlyList<Puce> puces)
    {
        if (puces.Count == 0)
        {
            return;
        }

        int marge = _d.L(9);
        int glyphe = _d.L(15);
        int ecart = _d.L(5);
        int entre = _d.L(4);
        float espacement = _d.Em(0.1f, 11);
        // Natural width of the row: every chip's padding, glyph, gap and count, plus the gaps
        // between chips. The active chip's capitalised name is measured separately.
        int naturelle = entre * (puces.Count - 1);
        string nomActif = string.Empty;
        foreach (Puce puce in puces)
        {
            naturelle += marge * 2 + glyphe + ecart + TechniqueArt.Measure(renderer, TechniqueArt.Heavy, Pt(14), puce.Compte).X;
            if (puce.Active)
            {
                nomActif = puce.Nom.ToUpperInvariant();
            }
        }

        int largeurNom = TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, Pt(11), nomActif, espacement) + ecart;
        // Three layouts follow. The active name is shown only if it fits together with the natural
        // widths. If even the natural widths overflow, every chip shrinks to an equal share.
        // Otherwise chips keep their natural widths. For example, in a 300-wide zone with natural
        // width 260 and name width 60, 320 is over 300, so the name is hidden, while 260 fits, so
        // the chips keep their natural widths.
        bool avecNom = naturelle + largeurNom <= zone.Width;
        bool serre = !avecNom && naturelle > zone.Width;
        // In the shrunk layout each chip gets the zone width minus the gaps between chips, divided
        // evenly.
        int largeurSerree = serre ? (zone.Width - entre * (puces.Count - 1)) / puces.Count : 0;
        int gauche = zone.X;
        foreach (Puce puce in puces)
        {
            int largeurCompte = TechniqueArt.Measure(renderer, TechniqueArt.Heavy, Pt(14), puce.Compte).X;
            int contenu = glyphe + ecart + largeurCompte + (puce.Active && avecNom ? largeurNom : 0);
            int largeur = serre ? largeurSerree : contenu + marge * 2;
            Rectangle rect = new(gauche, zone.Y, largeur, zone.Height);
            bool chaude = IsHot(puce.Cle);
            if (puce.Active)
            {
                TechniqueArt.FillVertical(renderer, rect, A(TechniqueArt.Ki, 0.3f), A(new TColor(230, 12, 17, 28)));
            }
            else
            {
                TechniqueArt.Fill(renderer, rect, A(new TColor(255, 10, 14, 24)));
            }

            TechniqueArt.Outline(
                renderer,
                rect,
                A(puce.Active ? TechniqueArt.Alpha(TechniqueArt.Ki, 0.75f) : chaude ? TechniqueArt.Line2 : TechniqueArt.Line),
                1
            );
            TColor texte = A(puce.Active ? TechniqueArt.White : chaude ? TechniqueArt.Text : TechniqueArt.Dim);
            // Content is centred in the chip, so in the shrunk layout it may run past the chip's
            // edges.
            int curseurX = rect.X + (rect.Width - contenu) / 2;
            int milieu = rect.Y + rect.Height / 2;
            // A chip's own tint is used as is when it is active or hovered, and is mixed toward a
            // grey-blue otherwise; without a tint, the glyph takes the text colour.
            TColor teinte = puce.Teinte is { } propre
                ? A(puce.Active || chaude ? propre : TechniqueArt.Mix(propre, new TColor(255, 95, 106, 130), 0.7f))
                : texte;
            puce.Glyphe(new Rectangle(curseurX, milieu - glyphe / 2, glyphe, glyphe), teinte);
            curseurX += glyphe + ecart;
            if (puce.Active && avecNom)
            {
                curseurX += TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(11), nomActif, curseurX, milieu, espacement, texte) + ecart;
            }

            TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(14), puce.Compte, curseurX, milieu, texte);
            // A hovered chip announces its label only when its name is not already written inside
            // it.
            if (chaude && !(puce.Active && avecNom))
            {
                Etiqueter(puce.Cle, rect, puce.Nom);
            }

            // Each chip registers its rectangle under its key, which is what makes IsHot work for
            // it on the next pass.
            AddHit(rect, puce.Cle, puce.Choisir);
            gauche += largeur + entre;
        }
    }

    /// <summary>Annonce l'étiquette de la zone survolée pour cette passe de rendu.</summary>
    protected void Etiqueter(string cle, Rectangle rect, string texte)
    {
        _etiquetteVue = true;
        // The timestamp is reset only when the key changes, so hovering the same zone across
        // passes keeps counting toward the delay.
        if (_etiquetteCle != cle)
        {
            _etiquetteCle = cle;
            _etiquetteDepuis = TTimingGlobal.MillisecondsUtc;
        }

        // Rectangle and text are refreshed on every call, so the label follows the zone if it
        // moves.
        _etiquetteRect = rect;
        _etiquetteTexte = texte;
    }

    /// <summary>L'étiquette, sous sa zone, une fois le délai écoulé.</summary>
    protected void DessinerEtiquette(Renderer renderer, long now)
    {
        // Nothing is drawn until the label has been announced continuously for at least 350 ms;
        // subclasses have to call this themselves, since Render does not.
        if (_etiquetteCle == null || now - _etiquetteDepuis < DelaiEtiquette)
        {
            return;
        }

        int largeur = TechniqueArt.Measure(renderer, TechniqueArt.Body, Pt(12), _etiquetteTexte).X + _d.L(16);
        int hauteur = _d.L(24);
        // The label is centred under its zone, 6 units below it, and clamped horizontally to stay
        // 4 units inside the window.
        int x = Math.Max(_d.L(4), Math.Min(Width - largeur - _d.L(4), _etiquetteRect.X + _etiquetteRect.Width / 2 - largeur / 2));
        Rectangle cadre = new(x, _etiquetteRect.Bottom + _d.L(6), largeur, hauteur);
        TechniqueArt.Fill(renderer, cadre, A(new TColor(250, 8, 11, 19)));
        TechniqueArt.Outline(renderer, cadre, A(TechniqueArt.Line2), 1);
        TechniqueArt.TextCenter(renderer, TechniqueArt.Body, Pt(12), _etiquetteTexte, cadre.X + cadre.Width / 2, cadre.Y + cadre.Height / 2, A(TechniqueArt.Text));
    }

    /// <summary>
    /// L'emplacement de la barre de raccourcis sous le curseur, s'il y en a un.
    /// </summary>
    protected static int? RaccourciSousLeCurseur()
    {
        // Walks up the parents of the control under the cursor and returns the slot index of the
        // first hotbar item it meets, or null if there is none.
        for (Base? controle = Interface.FindComponentUnderCursor(default(NodeFilter)); controle != null; controle = controle.Parent)
        {
            if (controle is HotbarItem slot)
            {
                return slot.SlotIndex;
            }
        }

        return null;
    }

    /// <summary>
    /// Visibility reported as the negation of IsHidden.
    /// </summary>
    public bool IsVisible() => !IsHidden;

    /// <summary>
    /// Keyboard hook for subclasses; the default handles no key and returns false.
    /// </summary>
    internal virtual bool HandleKey(Keys modifier, Keys key) => false;

    protected virtual bool PrendLesRaccourcis => false;

    /// <summary>
    /// Records a key that keeps shortcuts captured for as long as it is held; the field is static,
    /// so it is shared by every window of this kind.
    /// </summary>
    protected static void RetenirLaTouche(Framework.Input.Control touche) => _touchePosee = touche;

    public static bool RetientLesRaccourcis
    {
        get
        {
            // While the recorded key is pressed, the result is true. Once it is released, the
            // record is cleared on the first read and the hover rule applies.
            if (_touchePosee is { } touche)
            {
                if (Controls.IsControlPressed(touche))
                {
                    return true;
                }

                _touchePosee = null;
            }

            Base? sousLeCurseur = InputHandler.HoveredControl;
            // Otherwise shortcuts are captured only when the hovered control is a visible window
            // of this kind that asks for them; the check applies to the hovered control itself,
            // not to its parents.
            return sousLeCurseur is FenetreCharte { IsHidden: false } charte && charte.PrendLesRaccourcis;
        }
    }

    /// <summary>
    /// A hidden window opens centred again; a window that is already shown keeps its offset but is
    /// placed again, fades in again and comes to the front.
    /// </summary>
    public override void Show()
    {
        // Une fenêtre rouverte revient au centre.
        if (IsHidden)
        {
            _decalage = default;
        }

        // Any grab left over from before is dropped, so reopening never continues a drag.
        _prise = null;
        _deplacee = false;
        Placer();
        // Restarting the timestamp makes Render run the 160 ms fade again from zero.
        _ouverteA = TTimingGlobal.MillisecondsUtc;
        base.Show();
        BringToFront();
        Audio.AddGameSound(SonOuverture, false);
    }

    /// <summary>
    /// Sound played by Show; subclasses can choose another.
    /// </summary>
    protected virtual string SonOuverture => "menu_open.wav";

    /// <summary>
    /// Action of the close button in the title band; the default only hides the window.
    /// </summary>
    protected virtual void Fermer()
    {
        Hide();
    }

    /// <summary>
    /// Sizes the window from Place at the scale chosen for the parent's size, centres it, adds the
    /// drag offset and keeps it on screen. Without a parent it does nothing.
    /// </summary>
    protected void Placer()
    {
        Base? parent = Parent;
        if (parent == null)
        {
            return;
        }

        // Only the scale of the design is kept; the origin is set to zero, so _d measures from the
        // window's own top-left corner.
        CharteScreen.Design design = CharteScreen.Design.For(parent.Width, parent.Height);
        Rectangle place = Place;
        _d = new CharteScreen.Design(design.S, 0, 0);
        int largeur = _d.L(place.Width);
        int hauteur = _d.L(place.Height);
        (int x, int y) = Borner(parent, (parent.Width - largeur) / 2 + _decalage.X, (parent.Height - hauteur) / 2 + _decalage.Y, largeur, hauteur);
        // SetBounds is called only when position or size actually changes.
        if (X != x || Y != y || Width != largeur || Height != hauteur)
        {
            SetBounds(x, y, largeur, hauteur);
        }
    }

    /// <summary>Le rectangle du contrôle reste dans l'écran, quoi que fasse le joueur du bandeau.</summary>
    private static (int x, int y) Borner(Base parent, int x, int y, int largeur, int hauteur) =>
        (Math.Clamp(x, 0, Math.Max(0, parent.Width - largeur)), Math.Clamp(y, 0, Math.Max(0, parent.Height - hauteur)));

    /// <summary>Le bandeau : hauteur à la taille 1.0, avant mise à l'échelle par <see cref="_d"/>.</summary>
    protected virtual int HauteurBarre => 45;

    /// <summary>
    /// True from a left press in the title band until the button is released.
    /// </summary>
    public bool EnDeplacement => _prise.HasValue;

    /// <summary>
    /// Un clic gauche dans le bandeau, hors d'une zone active, saisit la fenêtre pour la déplacer.
    /// </summary>
    protected override void OnMouseDown(MouseButton mouseButton, TPoint mousePosition, bool userAction = true)
    {
        base.OnMouseDown(mouseButton, mousePosition, userAction);
        // Any earlier grab is dropped first, so only a left press can start a new one.
        _prise = null;
        _deplacee = false;
        if (!InputHandler.IsLeftMouseDown)
        {
            return;
        }

        // The test point is local to the window; presses at or below the scaled band height never
        // grab.
        TPoint local = CanvasPosToLocal(mousePosition);
        if (local.Y < 0 || local.Y >= _d.L(HauteurBarre))
        {
            return;
        }

        // A press on a zone with an action, such as the close button, is left for the click, so
        // that zone does not start a drag.
        if (ZoneSous(local) is { Action: not null })
        {
            return;
        }

        _prise = local;
    }

    protected override void OnMouseMoved(int x, int y, int dx, int dy)
    {
        base.OnMouseMoved(x, y, dx, dy);
        if (_prise is not { } prise || Parent is not { } parent)
        {
            return;
        }

        // Le bouton lâché hors fenêtre n'est plus reçu : au retour dans le cadre le mouvement
        // recommencerait un glissement jamais refermé.
        if (!InputHandler.IsLeftMouseDown)
        {
            _prise = null;
            return;
        }

        // The new top-left is the mouse position in parent coordinates minus the grab point,
        // clamped to the parent.
        TPoint canvas = parent.CanvasPosToLocal(new TPoint(x, y));
        (int posX, int posY) = Borner(parent, canvas.X - prise.X, canvas.Y - prise.Y, Width, Height);
        // Movement is Manhattan distance from the current position: a shift of 2 by 1 pixels
        // totals 3, which is under 4, so nothing moves yet.
        if (!_deplacee && Math.Abs(posX - X) + Math.Abs(posY - Y) < 4)
        {
            return; // un clic qui ne bouge pas reste un clic
        }

        _deplacee = true;
        // The position is stored as an offset from the centred position; Placer rebuilds the
        // bounds from it, so the window keeps the same offset whenever Placer runs again.
        _decalage = new TPoint(posX - (parent.Width - Width) / 2, posY - (parent.Height - Height) / 2);
        Placer();
    }

    protected override void OnMouseUp(MouseButton mouseButton, TPoint mousePosition, bool userAction = true)
    {
        base.OnMouseUp(mouseButton, mousePosition, userAction);
        // Releasing ends the grab and clears the moved flag; OnMouseClicked reads that flag, so
        // its result depends on whether the release reaches this handler before the click does.
        _prise = null;
        _deplacee = false;
    }

    /// <summary><see cref="TechniqueArt.Alpha"/> au fondu de l'ouverture.</summary>
    protected TColor A(TColor color) => TechniqueArt.Alpha(color, _fade);

    /// <summary>Une couleur à opacité propre, au fondu de l'ouverture près.</summary>
    protected TColor A(TColor color, float alpha) => TechniqueArt.Alpha(color, alpha * _fade);

    // ==== Zones cliquables ====

    protected void AddHit(Rectangle rect, string cle, Action action) =>
        _zonesEnCours.Add(new Zone(rect, cle, action));

    /// <summary>
    /// Une zone avec son propre son de clic ; une chaîne vide n'en joue aucun.
    /// </summary>
    protected void AddHit(Rectangle rect, string cle, Action action, string? son) =>
        _zonesEnCours.Add(new Zone(rect, cle, action, son));

    /// <summary>
    /// Mouse position converted from canvas to window coordinates.
    /// </summary>
    protected TPoint LocalMouse() => CanvasPosToLocal(InputHandler.MousePosition);

    /// <summary>
    /// Hover counts only when a subclass is not suspending it; when it is suspended, no zone is
    /// hot.
    /// </summary>
    protected bool Survolee => IsHovered && !SurvolSuspendu;

    protected virtual bool SurvolSuspendu => false;

    /// <summary>
    /// Compares against the key resolved at the start of the pass, which comes from the previous
    /// pass's zones.
    /// </summary>
    protected bool IsHot(string cle) => _cleChaude == cle;

    private Zone? ZoneSous(TPoint local)
    {
        // Scans from the last zone registered to the first, so a zone drawn later over another
        // wins.
        for (int i = _zones.Count - 1; i >= 0; i--)
        {
            if (_zones[i].Rect.Contains(local.X, local.Y))
            {
                return _zones[i];
            }
        }

        return null;
    }

    /// <summary>
    /// Hook for clicks with buttons other than left, and for left clicks outside any zone with an
    /// action.
    /// </summary>
    protected virtual void OnEmptyClick(MouseButton mouseButton, TPoint local)
    {
    }

    protected override void OnMouseClicked(MouseButton mouseButton, TPoint mousePosition, bool userAction = true)
    {
        base.OnMouseClicked(mouseButton, mousePosition, userAction);
        // A click that ends a drag is ignored.
        if (_deplacee)
        {
            return;
        }

        TPoint local = CanvasPosToLocal(mousePosition);
        if (mouseButton == MouseButton.Left && ZoneSous(local) is { Action: { } action } zone)
        {
            // An empty sound string silences the click, while null plays the default click sound.
            if (zone.Son != "")
            {
                Audio.AddGameSound(zone.Son ?? "menu_click.wav", false);
            }

            action();
            return;
        }

        // Every other click goes to the subclass, along with its window-local point.
        OnEmptyClick(mouseButton, local);
    }
}
