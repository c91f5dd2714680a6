using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Gwen;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Input;
using Intersect.Client.Interface.Game.EntityPanel;
using Intersect.Client.Interface.Game.Techniques;
using Intersect.Client.Localization;
using Intersect.Framework.Core;
using MouseButton = Intersect.Client.Framework.Input.MouseButton;
using Renderer = Intersect.Client.Framework.Gwen.Renderer.Base;
using Skin = Intersect.Client.Framework.Gwen.Skin.Base;

namespace Intersect.Client.Interface.Game;

/// <summary>
/// L'éditeur de disposition.
/// </summary>
/// <remarks>
/// <para>
/// Il assombrit le jeu, montre chaque pièce là où elle est affichée, ou son gabarit quand
/// elle ne l'est pas, et permet de la saisir pour la déplacer.
/// </para>
/// <para>
/// Une pièce saisie garde son écart à la prise ; elle s'aimante aux bords et au milieu de
/// l'écran comme aux autres pièces, et des lignes guides disent où. Un bandeau permet de
/// masquer ou d'afficher les pièces, de tout remettre et de terminer.
/// </para>
/// </remarks>
public sealed class DispositionEditeur : Base
{
    private const int Seuil = 7;

    public DispositionEditeur(Canvas canvas) : base(canvas, nameof(DispositionEditeur))
    {
        MouseInputEnabled = true;
        IsHidden = true;

        _fond = new Quadrille(canvas);
        // The editor is registered once, and it blocks game input only while it is shown, through
        // IsBlockingInput.
        Interface.InputBlockingComponents.Add(this);
    }

    public override bool IsBlockingInput => !IsHidden;

    protected override bool ShouldClip => false;

    /// <summary>
    /// Ouvre l'éditeur par-dessus le jeu.
    /// </summary>
    public void Ouvrir()
    {
        // Each opening starts with nothing selected or grabbed.
        _choisie = default;
        _prise = default;
        // EnEdition is set before the first Update, so the game knows it is being edited from the
        // first frame.
        Disposition.EnEdition = true;

        IsHidden = false;
        _fond.IsHidden = false;

        Update();
    }

    /// <summary>
    /// Referme l'éditeur et garde la disposition.
    /// </summary>
    public void Fermer()
    {
        _prise = default;
        // Clearing the guides keeps stale snap lines from showing on the next opening.
        _guideX = _guideY = null;
        Disposition.EnEdition = false;

        IsHidden = true;
        _fond.IsHidden = true;

        // Closing always saves, whether or not anything moved.
        Disposition.Garder();
    }

    public void Update()
    {
        if (IsHidden)
        {
            return;
        }

        // Bounds are reset only when they differ, so the editor and its background always cover
        // the parent exactly from (0, 0).
        if (Parent is { } parent && (Width != parent.Width || Height != parent.Height || X != 0 || Y != 0))
        {
            SetBounds(0, 0, parent.Width, parent.Height);
            _fond.SetBounds(0, 0, parent.Width, parent.Height);
        }

        // The background goes behind everything and the editor in front, so the grid dims the game
        // but stays under the outlines and the band.
        _fond.SendToBack();
        BringToFront();
    }

    private static string Nom(Disposition.Piece piece)
    {
        // Any panel not listed here, Groupe included, gets the group name.
        return piece switch
        {
            Disposition.Piece.VieEtKi => Strings.Disposition.VieEtKi,
            Disposition.Piece.Cible => Strings.Disposition.Cible,
            Disposition.Piece.Raccourcis => Strings.Disposition.Raccourcis,
            Disposition.Piece.Menus => Strings.Disposition.Menus,
            Disposition.Piece.Tchat => Strings.Disposition.Tchat,
            Disposition.Piece.MiniCarte => Strings.Disposition.MiniCarte,
            Disposition.Piece.Suivi => Strings.Disposition.Suivi,
            Disposition.Piece.Police => Strings.Disposition.Police,
            Disposition.Piece.Effets => Strings.Disposition.Effets,
            _ => Strings.Disposition.Groupe
        };
    }

    private static string Quand(Disposition.Piece piece)
    {
        // Panels that are always shown get no "when" text. An empty string keeps the detail line
        // from being drawn.
        return piece switch
        {
            Disposition.Piece.Cible => Strings.Disposition.QuandCible,
            Disposition.Piece.Suivi => Strings.Disposition.QuandSuivi,
            Disposition.Piece.Police => Strings.Disposition.QuandPolice,
            Disposition.Piece.Effets => Strings.Disposition.QuandEffets,
            Disposition.Piece.Groupe => Strings.Disposition.QuandGroupe,
            _ => string.Empty
        };
    }

    /// <summary>
    /// Où la pièce est réellement affichée, si sa mesure est fraîche ; sinon, où elle le
    /// serait, d'après sa place d'origine et son réglage.
    /// </summary>
    private Rectangle Bornes(Disposition.Piece piece, out bool presente)
    {
        var vue = Disposition.VueDe(piece);
        if (Timing.Global.MillisecondsUtc - vue.VueA < 400 && vue.Bornes.Width > 0)
        {
            presente = vue.Presente;
            return vue.Bornes;
        }

        presente = false;

        var ancree = Origine(piece);
        var reglage = Disposition.De(piece);

        // Only a moved panel takes its place from the setting. Disposition.Lieu gets the default
        // size and the editor's size, so a moved outline keeps its default size.
        if (reglage is { Deplacee: true })
        {
            var lieu = Disposition.Lieu(reglage, ancree.Width, ancree.Height, Width, Height);
            return new Rectangle(lieu.X, lieu.Y, ancree.Width, ancree.Height);
        }

        return ancree;
    }

    /// <summary>
    /// Les zones où le jeu pose chaque pièce sans réglage.
    /// </summary>
    private Rectangle Origine(Disposition.Piece piece)
    {
        switch (piece)
        {
            case Disposition.Piece.Cible:
                {
                    // The scale is the smaller of the width and height ratios to 1920×1080, never
                    // below 0.6958333, times the panel's own size. At 1920×1080 with size 1, k is
                    // 1 and the zone is at (720, 14), 485×130.
                    var k = Math.Max(Math.Min(Width / 1920f, Height / 1080f), 0.6958333f) * Disposition.Taille(Disposition.Piece.Cible);
                    var large = (int)MathF.Round(485 * k);

                    return new Rectangle(Math.Max(0, (Width - (int)MathF.Round(480 * k)) / 2), (int)MathF.Round(14 * k), large, (int)MathF.Round(130 * k));
                }

            case Disposition.Piece.Police:
                return new Rectangle(12, 12, 262, 74);

            case Disposition.Piece.Groupe:
                return new Rectangle(4, 98, 210, 184);

            case Disposition.Piece.Effets:
                {
                    // Effets and Suivi are placed relative to VieEtKi and MiniCarte through
                    // Bornes. This recursion ends only because those two cases never call Bornes
                    // themselves.
                    var vie = Bornes(Disposition.Piece.VieEtKi, out _);
                    return new Rectangle(vie.X, Math.Max(0, vie.Y - 48), 289, 44);
                }

            case Disposition.Piece.Suivi:
                {
                    var carte = Bornes(Disposition.Piece.MiniCarte, out _);
                    return new Rectangle(carte.Right - 268, carte.Bottom + 12, 268, 65);
                }

            case Disposition.Piece.VieEtKi:
                // This sits 166 px above the bottom, so its 86 px height ends where Raccourcis
                // begins. At a height of 1080 it starts at y 914.
                return new Rectangle((Width - 562) / 2, Height - 80 - 5 - 81, 562, 86);

            case Disposition.Piece.Raccourcis:
                return new Rectangle((Width - 562) / 2, Height - 80, 562, 70);

            case Disposition.Piece.Menus:
                return new Rectangle(Width - 470, Height - 80, 466, 70);

            case Disposition.Piece.Tchat:
                return new Rectangle(4, Height - 110, 560, 100);

            default: // la carte
                return new Rectangle(Width - 232 - 4, 4, 232, 320);
        }
    }

    /// <summary>
    /// L'ancre où la pièce est retenue, en mots.
    /// </summary>
    private string NomDeLAncre(Rectangle bornes)
    {
        var (horizontale, verticale) = Disposition.Ancre(bornes, Width, Height);

        // An anchor of 0 or below means top or left, and 1 or above means bottom or right.
        // Anything in between counts as middle or centre.
        var haut = verticale <= 0 ? Strings.Disposition.Haut : verticale >= 1 ? Strings.Disposition.Bas : Strings.Disposition.Milieu;
        var gauche = horizontale <= 0 ? Strings.Disposition.Gauche : horizontale >= 1 ? Strings.Disposition.Droite : Strings.Disposition.Centre;

        return $"{haut} {gauche}";
    }

    private readonly Quadrille _fond;

    private readonly List<Bouton> _boutons = [];

    private Rectangle _bandeau;

    private Disposition.Piece? _choisie;

    private Disposition.Piece? _prise;

    private Point _appui;
    private Point _ecartDePrise;
    private bool _bouge;
    private int? _guideX;
    private int? _guideY;
    private Point _souris;

    // ─── Dessin ──────────────────────────────────────────────────────────────

    protected override void Render(Skin skin)
    {
        base.Render(skin);
        Renderer renderer = skin.Renderer;

        // The buttons are rebuilt on every draw, so a click hits the zones from the last frame
        // drawn. Their order follows the drawing order: band first, then the chosen panel's tools,
        // which end up on top.
        _boutons.Clear();

        foreach (var piece in Disposition.Pieces)
        {
            if (piece != _choisie && !Disposition.Masquee(piece))
            {
                DessinerPiece(renderer, piece, choisie: false);
            }
        }

        // Les guides d'aimantation, par-dessus les autres pièces.
        if (_guideX is { } gx)
        {
            HudShapes.Fill(renderer, Math.Min(Width - 1, gx), 0, 1, Height, Guide);
        }

        if (_guideY is { } gy)
        {
            HudShapes.Fill(renderer, 0, Math.Min(Height - 1, gy), Width, 1, Guide);
        }

        DessinerBandeau(renderer);

        // La pièce choisie est dessinée la dernière, par-dessus tout.
        if (_choisie is { } choisie && !Disposition.Masquee(choisie))
        {
            DessinerPiece(renderer, choisie, choisie: true);
        }
    }

    /// <summary>
    /// Dessine une pièce : son gabarit si elle n'est pas affichée, son cadre et son nom.
    /// </summary>
    private void DessinerPiece(Renderer renderer, Disposition.Piece piece, bool choisie)
    {
        // Despite its name, presente is the panel's rectangle, and presente_ says whether the
        // panel is actually shown.
        var presente = Bornes(piece, out var presente_);
        var nom = Nom(piece).ToUpperInvariant();

        if (!presente_)
        {
            // La pièce n'est pas affichée : son gabarit, en aplat bordé de tirets.
            TechniqueArt.Fill(renderer, presente, Fantome);
            Tirets(renderer, presente, Pointilles);

            // Sous le nom, quand la pièce s'affiche, si cela tient dans le gabarit.
            var y = presente.Y + (presente.Height / 2);
            var quand = Quand(piece);
            // The "when" text is shown only when it exists, the outline is at least 44 px tall,
            // and the text plus 12 px of padding fits the width. Otherwise the name stays centred
            // alone.
            var detaille = quand.Length > 0 && presente.Height >= 44 && GalvoriaHud.Measure(renderer, TechniqueArt.Label, 10, quand).X + 12 <= presente.Width;

            var largeur = TechniqueArt.SpacedWidth(renderer, GalvoriaHud.NameFont, 12, nom, 1.6f);
            // With the detail line, the name moves up 8 px to make room below it.
            TechniqueArt.Spaced(renderer, GalvoriaHud.NameFont, 12, nom, presente.X + ((presente.Width - largeur) / 2), detaille ? y - 8 : y, 1.6f, Texte);

            if (detaille)
            {
                GalvoriaHud.TextCenter(renderer, TechniqueArt.Label, 10, quand, presente.X, y + 2, presente.Width, 18, Doux, false);
            }
        }

        if (choisie)
        {
            // La pièce choisie : un cadre blanc et ses réglages.
            Cadre(renderer, Gonfler(presente, 4), 2, Blanc);
            DessinerOutils(renderer, piece, presente, nom);

            return;
        }

        // Les autres pièces : un simple contour.
        Cadre(renderer, Gonfler(presente, 3), 1, Contour);

        if (presente_)
        {
            // Affichée, la pièce porte son nom sur une étiquette.
            var large = TechniqueArt.SpacedWidth(renderer, GalvoriaHud.NameFont, 10, nom, 1f);
            TechniqueArt.Fill(renderer, new Rectangle(presente.X, presente.Y, large + 14, 20), Etiquette);
            TechniqueArt.Spaced(renderer, GalvoriaHud.NameFont, 10, nom, presente.X + 7, presente.Y + 10, 1, Encre);
        }
    }

    /// <summary>
    /// Les réglages de la pièce choisie : sa fiche et ses boutons, au-dessus d'elle ou,
    /// tout en haut de l'écran, en dessous.
    /// </summary>
    private void DessinerOutils(Renderer renderer, Disposition.Piece piece, Rectangle bornes, string nom)
    {
        // The size is shown as a rounded percentage, for example 1.05 becomes 105.
        var taille = (int)MathF.Round(Disposition.Taille(piece) * 100);
        var fiche = Strings.Disposition.Fiche.ToString(nom, taille, NomDeLAncre(bornes)).ToUpperInvariant();

        List<(string Texte, Action Geste)> outils = [];

        if (Disposition.Redimensionnable(piece))
        {
            // Each step changes the size by 0.05, or 5 points in the percentage shown on the card.
            outils.Add(("–", () => Tailler(piece, -0.05f)));
            outils.Add(("+", () => Tailler(piece, 0.05f)));
        }

        outils.Add((Strings.Disposition.SaPlace.ToString().ToUpperInvariant(), () =>
        {
            Disposition.Remettre(piece);
            Disposition.Garder();
        }));

        outils.Add((Strings.Disposition.Masquer.ToString().ToUpperInvariant(), () =>
        {
            Disposition.Masquer(piece, true);
            Disposition.Garder();
            // Deselected so the tools of a hidden panel are no longer drawn or clickable.
            _choisie = default;
        }));

        var fiche_large = TechniqueArt.SpacedWidth(renderer, GalvoriaHud.NameFont, 11, fiche, 1.1f) + 18;
        // Every tool is at least 24 px wide, so the one-character "–" and "+" stay clickable.
        var largeurs = outils.Select(outil => Math.Max(24, TechniqueArt.SpacedWidth(renderer, GalvoriaHud.NameFont, 11, outil.Texte, 1 / 1.25f) + 14)).ToList();
        var total = fiche_large + largeurs.Sum() + (2 * outils.Count);

        // Alignée sur le bord de la pièce le plus proche du bord de l'écran.
        var apres_droite = bornes.X + (bornes.Width / 2) > Width / 2;
        var x = apres_droite ? bornes.Right + 4 - total : bornes.X - 4;
        // Math.Max keeps the upper bound at least 2, so Math.Clamp gets a valid range even when
        // the tool row is wider than the screen.
        x = Math.Clamp(x, 2, Math.Max(2, Width - total - 2));

        // For a panel whose top is within 35 px of the screen top, there is no room above it, so
        // the tools go 10 px below it instead.
        var y = bornes.Y < 35 ? bornes.Bottom + 10 : bornes.Y - 10 - 23;
        y = Math.Clamp(y, 2, Math.Max(2, Height - 23 - 2));

        // La fiche, sur fond clair.
        TechniqueArt.Fill(renderer, new Rectangle(x, y, fiche_large, 23), Blanc);
        TechniqueArt.Spaced(renderer, GalvoriaHud.NameFont, 11, fiche, x + 9, y + 11, 1.1f, Encre);
        x += fiche_large + 2;

        for (var i = 0; i < outils.Count; i++)
        {
            var zone = new Rectangle(x, y, largeurs[i], 23);
            DessinerBouton(renderer, zone, outils[i].Texte, 11, plein: false);
            _boutons.Add(new Bouton(zone, outils[i].Geste));

            x += largeurs[i] + 2;
        }
    }

    /// <summary>
    /// Le bandeau : ce que l'éditeur permet, les pièces affichées ou masquées, et comment en sortir.
    /// </summary>
    private void DessinerBandeau(Renderer renderer)
    {
        var titre = Strings.Disposition.Titre.ToString().ToUpperInvariant();
        var aide = Strings.Disposition.Aide.ToString();
        var menu = Strings.Disposition.PiecesAffichees.ToString().ToUpperInvariant();
        var raz = Strings.Disposition.ToutRemettre.ToString().ToUpperInvariant();
        var fin = Strings.Disposition.Terminer.ToString().ToUpperInvariant();

        // Les pièces, en puces, par lignes qui tiennent dans le bandeau.
        var visible = Math.Min(Width - 60, 780);

        var puces = Disposition.Pieces
            .Select(piece => (piece, Nom: Nom(piece), Largeur: GalvoriaHud.Measure(renderer, TechniqueArt.Label, 10, Nom(piece)).X + 20))
            .ToList();
        var lignes = new List<List<(Disposition.Piece Piece, string Nom, int Largeur)>> { new() };
        var largeur = 0;
        foreach (var puce in puces)
        {
            // The first chip on a line is always placed, even when it is wider than the visible
            // width, so no line is ever empty except the starting one when there are no panels.
            if (largeur > 0 && largeur + puce.Largeur > visible)
            {
                lignes.Add([]);
                largeur = 0;
            }

            lignes[^1].Add(puce);
            largeur += puce.Largeur + 6;
        }

        var titre_large = GalvoriaHud.Measure(renderer, GalvoriaHud.NameFont, 18, titre).X + 10;
        var aide_large = GalvoriaHud.Measure(renderer, TechniqueArt.Label, 10, aide).X;
        // Each chip counts its 6 px gap, so the trailing gap is taken off.
        var menus_large = lignes.Max(ligne => ligne.Sum(puce => puce.Largeur + 6) - 6);
        var raz_large = TechniqueArt.SpacedWidth(renderer, GalvoriaHud.NameFont, 11, raz, 1.1f) + 28;
        var fin_large = TechniqueArt.SpacedWidth(renderer, GalvoriaHud.NameFont, 11, fin, 1.1f) + 28;

        var large = Math.Max(Math.Max(titre_large, aide_large), Math.Max(menus_large, raz_large + fin_large + 8)) + 36;
        // The band height is a fixed 90 for the title and help text, 30 per chip line, 8 of
        // spacing, 30 for the buttons and 14 of margin. With two chip lines this gives 202.
        var haute = 90 + (lignes.Count * 30) + 8 + 30 + 14;

        // The band sits at y 190, or higher on short screens, but never above 4.
        var bandeau = _bandeau = new Rectangle((Width - large) / 2, Math.Clamp(190, 4, Math.Max(4, Height - haute - 4)), large, haute);

        TechniqueArt.Fill(renderer, bandeau, Bandeau);
        Cadre(renderer, bandeau, 1, Bord);
        HudShapes.Fill(renderer, bandeau.X, bandeau.Y, bandeau.Width, 2, Orange);

        var y = bandeau.Y + 12;
        TechniqueArt.Styled(renderer, GalvoriaHud.NameFont, 18, titre, bandeau.X + ((bandeau.Width - titre_large) / 2), y, TechniqueArt.Stops.Solid(Texte), 1f, italic: true);
        y += 28;

        GalvoriaHud.TextCenter(renderer, TechniqueArt.Label, 10, aide, bandeau.X, y, bandeau.Width, 20, Doux, false);
        y += 34;

        var titreLigne = TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, 8, menu, 1.6f);
        TechniqueArt.Spaced(renderer, TechniqueArt.Label, 8, menu, bandeau.X + ((bandeau.Width - titreLigne) / 2), y + 6, 1.6f, Doux);
        y += 16;

        foreach (var ligne in lignes)
        {
            var somme = ligne.Sum(puce => puce.Largeur + 6) - 6;
            var x = bandeau.X + ((bandeau.Width - somme) / 2);

            foreach (var puce in ligne)
            {
                var zone = new Rectangle(x, y, puce.Largeur, 24);
                var afficheePuce = !Disposition.Masquee(puce.Piece);
                var pointe = zone.Contains(_souris.X, _souris.Y);

                if (afficheePuce)
                {
                    // La puce allumée : un soupçon plus clair que le bandeau.
                    TechniqueArt.Fill(renderer, zone, FondReleve);
                }

                Cadre(renderer, zone, 1, pointe ? Blanc : afficheePuce ? Bord : BordEteint);
                GalvoriaHud.TextCenter(renderer, TechniqueArt.Label, 10, puce.Nom, zone.X, zone.Y, zone.Width, zone.Height, afficheePuce ? Texte : Doux, false);

                var piece = puce.Piece;
                // afficheePuce is captured when the band is drawn, so the click toggles the state
                // shown on screen. Hiding the chosen panel also deselects it, so no tools are left
                // for a hidden panel.
                var geste = () =>
                {
                    Disposition.Masquer(piece, afficheePuce);
                    Disposition.Garder();

                    if (afficheePuce && _choisie == piece)
                    {
                        _choisie = default;
                    }
                };

                _boutons.Add(new Bouton(zone, geste));

                x += puce.Largeur + 6;
            }

            y += 30;
        }

        y += 8;

        // Remettre tout, puis terminer.
        var gauche = bandeau.X + ((bandeau.Width - (raz_large + 8 + fin_large)) / 2);
        var razZone = new Rectangle(gauche, y, raz_large, 30);
        DessinerBouton(renderer, razZone, raz, 11, plein: false);
        _boutons.Add(new Bouton(razZone, () =>
        {
            Disposition.ToutRemettre();
            Disposition.Garder();
            _choisie = default;
        }));

        var finZone = new Rectangle(gauche + raz_large + 8, y, fin_large, 30);
        DessinerBouton(renderer, finZone, fin, 11, plein: true);
        _boutons.Add(new Bouton(finZone, Fermer));
    }

    private void DessinerBouton(Renderer renderer, Rectangle zone, string texte, int corps, bool plein)
    {
        var pointe = zone.Contains(_souris.X, _souris.Y);

        TechniqueArt.Fill(renderer, zone, plein ? Orange : Fond);
        Cadre(renderer, zone, 1, pointe ? Blanc : plein ? Orange : Bord);

        var large = TechniqueArt.SpacedWidth(renderer, GalvoriaHud.NameFont, corps, texte, 0.8f);
        TechniqueArt.Spaced(renderer, GalvoriaHud.NameFont, corps, texte, zone.X + ((zone.Width - large) / 2), zone.Y + (zone.Height / 2), 0.8f, plein ? Encre : Texte);
    }

    // ─── Dessin et outils ────────────────────────────────────────────────────

    private static Rectangle Gonfler(Rectangle bornes, int marge)
    {
        return new Rectangle(bornes.X - marge, bornes.Y - marge, bornes.Width + (2 * marge), bornes.Height + (2 * marge));
    }

    /// <summary>
    /// Un cadre plein de l'épaisseur donnée, à l'intérieur de la zone.
    /// </summary>
    private static void Cadre(Renderer renderer, Rectangle zone, int epaisseur, Color couleur)
    {
        HudShapes.Fill(renderer, zone.X, zone.Y, zone.Width, epaisseur, couleur);
        HudShapes.Fill(renderer, zone.X, zone.Bottom - epaisseur, zone.Width, epaisseur, couleur);
        // The side strips start and end inside the top and bottom strips, so the corners are not
        // painted twice, which matters for translucent colours.
        HudShapes.Fill(renderer, zone.X, zone.Y + epaisseur, epaisseur, zone.Height - (2 * epaisseur), couleur);
        HudShapes.Fill(renderer, zone.Right - epaisseur, zone.Y + epaisseur, epaisseur, zone.Height - (2 * epaisseur), couleur);
    }

    /// <summary>
    /// Un cadre en tirets de quatre pixels, tous les huit pixels.
    /// </summary>
    private static void Tirets(Renderer renderer, Rectangle zone, Color couleur)
    {
        for (var x = zone.X; x < zone.Right; x += 8)
        {
            // The last dash on each side is cut short so it never goes past the zone.
            var tiret = Math.Min(4, zone.Right - x);
            HudShapes.Fill(renderer, x, zone.Y, tiret, 1, couleur);
            HudShapes.Fill(renderer, x, zone.Bottom - 1, tiret, 1, couleur);
        }

        for (var y = zone.Y; y < zone.Bottom; y += 8)
        {
            var tiret = Math.Min(4, zone.Bottom - y);
            HudShapes.Fill(renderer, zone.X, y, 1, tiret, couleur);
            HudShapes.Fill(renderer, zone.Right - 1, y, 1, tiret, couleur);
        }
    }

    // Le voile, le quadrillage, les axes et les contours des pièces.
    private static readonly Color Voile = new(107, 4, 7, 14);
    private static readonly Color Quadrillage = new(18, 255, 255, 255);
    private static readonly Color Axe = new(140, 255, 172, 82);
    private static readonly Color Contour = new(191, 255, 172, 82);
    private static readonly Color Etiquette = new(240, 255, 122, 26);

    // Les encres du dessin, communes au bandeau, aux boutons et aux gabarits.
    private static readonly Color Encre = new(255, 20, 10, 2);
    private static readonly Color Blanc = new(255, 255, 255, 255);
    private static readonly Color Texte = new(255, 233, 237, 246);
    private static readonly Color Doux = new(255, 147, 160, 186);
    private static readonly Color Bord = new(255, 86, 98, 126);
    private static readonly Color BordEteint = new(255, 44, 53, 72);
    private static readonly Color Fond = new(255, 11, 15, 26);
    private static readonly Color FondReleve = new(255, 23, 29, 46);

    // Le bandeau, l'orange, les guides et les gabarits.
    private static readonly Color Bandeau = new(235, 7, 10, 18);
    private static readonly Color Orange = new(255, 255, 122, 26);
    private static readonly Color Guide = new(255, 90, 240, 255);
    private static readonly Color Fantome = new(153, 16, 22, 38);
    private static readonly Color Pointilles = new(140, 255, 255, 255);

    /// <summary>
    /// Le calage le plus proche : l'écart entre une ligne et le début, le milieu ou la fin
    /// du segment, dans la limite du seuil, et cette ligne.
    /// </summary>
    /// <param name="taille">
    /// La longueur du segment à aimanter, largeur ou hauteur.
    /// </param>
    internal static (int Origine, int Aligne)? Caler(List<int> lignes, int debut, int taille)
    {
        (int Origine, int Aligne)? mieux = default;

        foreach (var ligne in lignes)
        {
            // Each line is tried against the segment's start, middle and end. For an odd size, the
            // middle rounds down.
            foreach (var visee in new[] { debut, debut + (taille / 2), debut + taille })
            {
                var ecart = ligne - visee;
                // A line wins only when strictly closer than the best so far. On a tie, the first
                // line and target met are kept. With a threshold of 7, line 100, start 95 and size
                // 20, the targets 95, 105 and 115 give gaps 5, -5 and -15, so the result is (5,
                // 100).
                if (Math.Abs(ecart) <= Seuil && (mieux is null || Math.Abs(ecart) < Math.Abs(mieux.Value.Origine)))
                {
                    mieux = (ecart, ligne);
                }
            }
        }

        return mieux;
    }

    /// <summary>
    /// Agrandit ou réduit la pièce d'un pas, et garde le réglage.
    /// </summary>
    private void Tailler(Disposition.Piece piece, float pas)
    {
        Disposition.Tailler(piece, Disposition.Taille(piece) + pas);
        Disposition.Garder();
    }

    private Disposition.Piece? PieceSous(Point point)
    {
        Disposition.Piece? piece = default;
        var surface = long.MaxValue;

        foreach (var candidate in Disposition.Pieces)
        {
            // Hidden panels can be neither grabbed nor snapped to.
            if (Disposition.Masquee(candidate))
            {
                continue;
            }

            var bornes = Bornes(candidate, out _);
            if (!bornes.Contains(point.X, point.Y))
            {
                continue;
            }

            // La plus petite sous le pointeur : un grand panneau ne doit pas recouvrir ce
            // que l'on prend.
            if ((long)bornes.Width * bornes.Height >= surface)
            {
                continue;
            }

            piece = candidate;
            surface = (long)bornes.Width * bornes.Height;
        }

        return piece;
    }

    protected override void OnMouseDown(MouseButton mouseButton, Point mousePosition, bool userAction = true)
    {
        base.OnMouseDown(mouseButton, mousePosition, userAction);

        if (mouseButton != MouseButton.Left)
        {
            return;
        }

        var point = CanvasPosToLocal(mousePosition);
        _souris = point;

        // Du dernier au premier : les boutons ajoutés en dernier sont au-dessus.
        for (var i = _boutons.Count - 1; i >= 0; i--)
        {
            var bouton = _boutons[i];

            if (bouton.Zone.Contains(point.X, point.Y))
            {
                bouton.Geste();

                return;
            }
        }

        // A click on the band outside any button must not select or grab the panel underneath it.
        if (_bandeau.Contains(point.X, point.Y))
        {
            return;
        }

        _choisie = PieceSous(point);
        _prise = _choisie;
        _bouge = false;

        if (_choisie is { } piece)
        {
            var bornes = Bornes(piece, out _);
            _appui = point;
            // The grip offset keeps the same point of the panel under the pointer for the whole
            // drag.
            _ecartDePrise = new Point(point.X - bornes.X, point.Y - bornes.Y);
        }
    }

    protected override void OnMouseMoved(int x, int y, int dx, int dy)
    {
        base.OnMouseMoved(x, y, dx, dy);

        _souris = CanvasPosToLocal(InputHandler.MousePosition);

        if (_prise is not { } piece)
        {
            return;
        }

        // Sous quatre pixels depuis l'appui, ce n'est qu'un clic.
        if (!_bouge && Math.Abs(_souris.X - _appui.X) + Math.Abs(_souris.Y - _appui.Y) < 4)
        {
            return;
        }

        _bouge = true;

        var bornes = Bornes(piece, out _);
        // Size is read again from Bornes on every move, so a panel resized mid-drag is placed with
        // its current size.
        var visee = Aimanter(piece, _souris.X - _ecartDePrise.X, _souris.Y - _ecartDePrise.Y, bornes.Width, bornes.Height);

        Disposition.Deplacer(piece, new Rectangle(visee.X, visee.Y, bornes.Width, bornes.Height), Width, Height);
    }

    protected override void OnMouseUp(MouseButton mouseButton, Point mousePosition, bool userAction = true)
    {
        base.OnMouseUp(mouseButton, mousePosition, userAction);

        if (mouseButton != MouseButton.Left)
        {
            return;
        }

        // A plain click selects without saving. Only a real drag writes the layout.
        if (_prise is { } piece && _bouge)
        {
            Disposition.Garder();
        }

        _prise = default;
        _bouge = false;
        _guideX = _guideY = null;
    }

    /// <summary>
    /// Cale la position voulue de la pièce sur la ligne la plus proche — bords, marges et
    /// milieu de l'écran, bords et milieux des autres pièces —, retient les guides à tracer
    /// et garde la pièce dans l'écran.
    /// </summary>
    private Point Aimanter(Disposition.Piece piece, int x, int y, int largeur, int hauteur)
    {
        // Les bords, les marges et le milieu de l'écran.
        List<int> lignes_x = [0, 2 * 4, Width / 2, Width - (2 * 4), Width];
        List<int> lignes_y = [0, 10, Height / 2, Height - 10, Height];

        // Les lignes de toutes les autres pièces, telles qu'elles sont affichées.
        foreach (var autre in Disposition.Pieces)
        {
            if (autre == piece || Disposition.Masquee(autre))
            {
                continue;
            }

            var bornes = Bornes(autre, out _);

            // Other panels offer their start, middle and end, from their shown bounds when fresh
            // and from their computed outline otherwise.
            lignes_x.AddRange([bornes.X, bornes.X + (bornes.Width / 2), bornes.Right]);
            lignes_y.AddRange([bornes.Y, bornes.Y + (bornes.Height / 2), bornes.Bottom]);
        }

        // Both axes are snapped on their own, so a panel can lock to a vertical line and a
        // horizontal line from different sources.
        var calage = Caler(lignes_x, x, largeur);
        var calage_y = Caler(lignes_y, y, hauteur);

        x += calage?.Origine ?? 0;
        y += calage_y?.Origine ?? 0;

        _guideX = calage?.Aligne;
        _guideY = calage_y?.Aligne;

        // Clamping comes after snapping, so a guide can still be drawn while the panel is held
        // against the screen edge. Math.Max keeps the upper bound at 0 or above when the panel is
        // larger than the screen, because Math.Clamp throws when min exceeds max.
        return new Point(
            Math.Clamp(x, 0, Math.Max(0, Width - largeur)),
            Math.Clamp(y, 0, Math.Max(0, Height - hauteur)));
    }

    /// <summary>
    /// Une zone du bandeau ou d'une fiche et le geste du joueur dessus.
    /// </summary>
    private readonly record struct Bouton(Rectangle Zone, Action Geste);

    /// <summary>
    /// Voile assombri, quadrillage et axes centraux : le décor de l'éditeur, posé sur le jeu.
    /// </summary>
    private sealed class Quadrille : Base
    {
        public Quadrille(Canvas canvas) : base(canvas, "DispositionVoile")
        {
            // The grid never takes the mouse, so clicks reach the editor above it.
            MouseInputEnabled = false;
            IsHidden = true;
        }

        protected override void Render(Skin skin)
        {
            base.Render(skin);
            Renderer renderer = skin.Renderer;

            TechniqueArt.Fill(renderer, new Rectangle(0, 0, Width, Height), Voile);

            // The grid lines are 50 px apart, starting at the top-left corner. The two axes are
            // drawn on top at the screen middle.
            for (var x = 0; x < Width; x += 50)
            {
                HudShapes.Fill(renderer, x, 0, 1, Height, Quadrillage);
            }

            for (var y = 0; y < Height; y += 50)
            {
                HudShapes.Fill(renderer, 0, y, Width, 1, Quadrillage);
            }

            HudShapes.Fill(renderer, Width / 2, 0, 1, Height, Axe);
            HudShapes.Fill(renderer, 0, Height / 2, Width, 1, Axe);
        }
    }
}
