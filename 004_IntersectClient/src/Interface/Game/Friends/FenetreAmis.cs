/*
 * Draws a friends window every frame from the local player's friend list: a filter rail on the
 * left, an add bar, a tool row and a scrolling two-column card grid in the centre, and a detail
 * sheet on the right. Nothing is cached between frames. Dessiner rereads the friends, then
 * DrawCentre and DrawFiche derive the visible set and the selected friend from the shared fields
 * _filtre, _tri, _requete, _scroll and _choisi. Clicks go through AddHit closures that change
 * those fields or send packets to add, invite or remove friends. Two child text boxes, one for
 * adding and one for searching, are repositioned by Update after the window is placed. The mouse
 * wheel scrolls the grid using the area and row count stored by the last draw.
 */
using Intersect.Client.Framework.Entities;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Input;
using Intersect.Client.Framework.Gwen.Renderer;
using Intersect.Client.General;
using Intersect.Client.Interface.Game;
using Intersect.Client.Interface.Game.Techniques;
using Intersect.Client.Localization;
using Intersect.Client.Interface.Game.Clan;
using Intersect.Client.Interface.Game.Housing;
using Intersect.Client.Interface.Game.EntityPanel;
using Intersect.Client.Interface.Game.Dungeons;
using Intersect.Client.Interface.Game.Personnage;
using Intersect.Client.Interface.Shared;
using Intersect.Client.Networking;
using Color = Intersect.Color;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.GenericClasses;

namespace Intersect.Client.Interface.Game.Friends;

/// <summary>
/// Liste d'amis, sur la charte de la fenêtre des techniques : un rail de
/// filtres (tous, en ligne, hors ligne), une grille de cartes, la fiche du
/// choisi et un ajout. Tout se relit à chaque image, rien n'est mis en cache.
/// </summary>
internal sealed class FenetreAmis : FenetreCharte
{
    // Dessin sur 1280×768, à l'échelle.
    private const float Largeur = 1240;
    /// <summary>
    /// Place uses these two sizes, cast to int, as the window's width and height.
    /// </summary>
    private const float Hauteur = 748;

    // Colonnes du cadre, à l'échelle :
    //   rail de filtres              14 → 238
    //   liste des amis              248 → 948
    //   fiche du choisi             958 → 1226
    private const float BodyTop = 58;
    /// <summary>
    /// The three panels share this vertical band, from 58 down to 734 (58 + 676); the rail's help
    /// text is anchored at 722, just inside its bottom.
    /// </summary>
    private const float BodyHeight = 676;

    private const float RailLeft = 14;
    private const float RailWidth = 224;
    private const float CenterLeft = 248;
    private const float CenterWidth = 700;
    /// <summary>
    /// Marge pads the centre and right panels on both sides. The grid is CenterWidth − 2 × Marge =
    /// 668 wide, and the detail sheet's text column is FicheWidth − 2 × Marge = 236 wide, the same
    /// width as its action buttons.
    /// </summary>
    private const float Marge = 16;
    private const float FicheLeft = 958;
    private const float FicheWidth = 268;

    // Barre d'ajout et outils.
    private const float AddTop = 74;
    /// <summary>
    /// AddHeight also sets the height of each rail filter row and of each detail-sheet button.
    /// </summary>
    private const float AddHeight = 36;
    private const float ToolsTop = 124;
    private const float ToolsHeight = 34;
    /// <summary>
    /// The tool row spans 124 to 158, and the grid starts 12 units below it, at 170.
    /// </summary>
    private const float GridTop = 170;

    // Deux colonnes, cinq rangées — la grille défile à la molette.
    private const float CardWidth = 329;
    /// <summary>
    /// Two cards plus one gap fill the grid exactly: 2 × 329 + 10 = 668. Each row advances
    /// CardHeight + CardGap = 102, so five rows take 5 × 102 − 10 = 500 units, ending at 670.
    /// </summary>
    private const float CardHeight = 92;
    private const float CardGap = 10;
    /// <summary>
    /// VisibleRows caps both the cards drawn at once (ten) and the scroll range: the highest
    /// _scroll is _rangees − VisibleRows, never below zero.
    /// </summary>
    private const int VisibleRows = 5;

    /// <summary>
    /// Filter index: 0 shows everyone, 1 only online friends, any other value only offline ones.
    /// The rail writes 0, 1 or 2.
    /// </summary>
    private int _filtre;
    /// <summary>
    /// Sort index, cycled 0 → 1 → 2 → 0 by the sort button: by name, by level, then by time since
    /// last seen. Online friends always come first.
    /// </summary>
    private int _tri;
    /// <summary>
    /// _scroll counts rows, not pixels. DrawCentre re-clamps it each frame because the list can
    /// shrink between wheel events.
    /// </summary>
    private int _scroll;
    /// <summary>
    /// Row count from the last DrawCentre. It is set to zero whenever no grid is drawn, which pins
    /// wheel scrolling at row zero.
    /// </summary>
    private int _rangees;
    /// <summary>
    /// Name of the selected friend. An empty string matches no friend, so Choisi falls back to a
    /// default, which DrawFiche then stores here.
    /// </summary>
    private string _choisi = string.Empty;
    /// <summary>
    /// Search query after PersonnageScreen.Normaliser; an empty query means no text filter.
    /// </summary>
    private string _requete = string.Empty;
    /// <summary>
    /// Grid area from the last frame, reset to default at the start of each DrawCentre.
    /// OnMouseWheeled only scrolls when the mouse is inside it.
    /// </summary>
    private Intersect.Client.Framework.GenericClasses.Rectangle _grille;
    private TextBox _ajout;
    private TextBox _recherche;
    /// <summary>
    /// True while the search box is open; the tool row then draws the search field instead of the
    /// title and count.
    /// </summary>
    private bool _cherche;

    // Largeurs de la barre d'ajout et du champ de recherche.
    private const float AjoutLargeur = 532;
    /// <summary>
    /// AjoutLargeur is the add bar's width, and minus 44 it is the add text box's width.
    /// ChampLargeur caps the search field, which shrinks further when the tool buttons leave less
    /// room.
    /// </summary>
    private const float ChampLargeur = 292;

    // Couleurs locales, hors charte.
    private static readonly Color BodyLight = new(255, 196, 204, 220);
    private static readonly Color GreyFrame = new(255, 70, 78, 96);
    private static readonly Color Rouge = new(255, 255, 120, 110);

    public FenetreAmis(Canvas gameCanvas) : base(gameCanvas, "FenetreAmis")
    {
        // The text boxes are created once here; every later frame only moves and resizes them.
        BuildInputs();
    }

    protected override Intersect.Client.Framework.GenericClasses.Rectangle Place =>
        new(180, 76, (int)Largeur, (int)Hauteur);

    public override void Hide()
    {
        // Both text boxes are blurred before hiding. CloseSearch also empties the query, so the
        // list reopens unfiltered at its first row.
        _ajout.Blur();
        CloseSearch();
        base.Hide();
    }

    /// <summary>La liste se redessine à chaque image depuis les amis du joueur.</summary>
    public void UpdateList()
    {
    }

    public void Update()
    {
        if (IsHidden)
        {
            return;
        }

        // Placer runs first, then PlacerChamps sizes the text boxes inside the placed window.
        Placer();
        PlacerChamps();
    }

    protected override bool OnMouseWheeled(int delta)
    {
        var souris = LocalMouse();
        if (!IsHidden && _grille.Contains((int)souris.X, (int)souris.Y))
        {
            // A positive delta moves up one row and a negative one moves down one. Example: 13
            // visible friends give _rangees = 7, so _scroll stays within 0..2; with no grid drawn,
            // _rangees is 0 and the range is 0..0.
            _scroll = Math.Clamp(_scroll + (delta > 0 ? -1 : 1), 0, Math.Max(0, _rangees - VisibleRows));
            return true;
        }
        // Outside the grid, or while hidden, the event goes to the base handler instead.
        return base.OnMouseWheeled(delta);
    }

    private void BuildInputs()
    {
        // MaximumLength 32 bounds the name typed into the add box. Ajouter separately requires at
        // least three characters after trimming.
        _ajout = new TextBox(this, "Ajout")
        {
            Font = TechniqueArt.Body,
            FontSize = 11,
            ShouldDrawBackground = false,
            MaximumLength = 32,
        };
        _ajout.SetTextColor(TechniqueArt.Text, ComponentState.Normal);
        // Pressing submit in the add box takes the same path as the add button.
        _ajout.SubmitPressed += (_, _) => Ajouter();
        Interface.FocusComponents.Add(_ajout);

        // The search box starts hidden; BasculerRecherche shows it and CloseSearch hides it again.
        _recherche = new TextBox(this, "Recherche")
        {
            Font = TechniqueArt.Body,
            FontSize = 11,
            ShouldDrawBackground = false,
            MaximumLength = 32,
            IsHidden = true,
        };
        _recherche.SetTextColor(TechniqueArt.Text, ComponentState.Normal);
        _recherche.TextChanged += (_, _) =>
        {
            // Every edit renormalises the query and returns to the first row, since the old scroll
            // row may not exist in the filtered list.
            _requete = PersonnageScreen.Normaliser(_recherche.Text);
            _scroll = 0;
        };
        Interface.FocusComponents.Add(_recherche);
    }

    private void PlacerChamps()
    {
        // Poser only writes the font size and bounds when they differ from the current ones, so
        // calling it every frame leaves an unchanged text box untouched.
        void Poser(TextBox champ, Intersect.Client.Framework.GenericClasses.Rectangle zone)
        {
            if (champ.FontSize != Pt(13.5f))
            {
                champ.FontSize = Pt(13.5f);
            }

            if (champ.X != zone.X || champ.Y != zone.Y || champ.Width != zone.Width || champ.Height != zone.Height)
            {
                champ.SetBounds(zone.X, zone.Y, zone.Width, zone.Height);
            }
        }

        // The add box sits inside the add bar drawn by DrawCentre. It starts at 298, to the right
        // of the bar's icon, and is 44 units narrower than the bar.
        Poser(_ajout, _d.R(298, 78, AjoutLargeur - 44, 28));

        // The search box is only positioned while search is open; when closed it is hidden and
        // keeps its last bounds.
        if (_cherche)
        {
            Poser(_recherche, _d.R(296, 127, 162, 28));
        }
    }

    private void Ajouter()
    {
        // Null text stays null here. Null and names under three characters, such as "Al", are
        // ignored without sending anything.
        var pseudo = _ajout.Text?.Trim();
        if (pseudo == null || pseudo.Length < 3)
        {
            return;
        }

        PacketSender.SendAddFriend(pseudo);
        // The box is emptied only after sending, which brings back the hint drawn over an empty
        // box.
        _ajout.SetText(string.Empty, true);
    }

    private void BasculerRecherche()
    {
        // The loupe button calls this, so a second click closes the search.
        if (_cherche)
        {
            CloseSearch();
            return;
        }

        _cherche = true;
        _recherche.IsHidden = false;
        // Positioning before Focus gives the box its bounds in the same frame it is shown, rather
        // than on the next Update.
        PlacerChamps();
        _recherche.Focus(false);
    }

    private void CloseSearch()
    {
        // Closing twice does nothing, so Hide can call this whether or not search is open.
        if (!_cherche)
        {
            return;
        }

        _cherche = false;
        _recherche.Blur();
        _recherche.Text = string.Empty;
        _recherche.IsHidden = true;
        // The query and scroll are cleared explicitly so the full list shows again from its first
        // row.
        _requete = string.Empty;
        _scroll = 0;
    }

    /// <summary>
    /// Builds a fresh list on each call. With no player the list is empty, and null entries are
    /// dropped so later lambdas can read members without checks.
    /// </summary>
    private static List<IFriendInstance> Amis() =>
        (Globals.Me?.Friends ?? new List<IFriendInstance>()).Where(ami => ami != null).ToList();

    private List<IFriendInstance> Visibles(List<IFriendInstance> amis)
    {
        // With _filtre 1 only Online friends pass, with 2 only offline ones; 0 lets every friend
        // through.
        var res = amis.Where(ami => _filtre == 0 || (_filtre == 1 ? ami.Online : !ami.Online));
        if (_requete.Length > 0)
        {
            // The query is split on spaces, and every word must occur, by ordinal match, in the
            // normalised text of name plus map. Example: "ali port" keeps a friend only if both
            // "ali" and "port" occur in that combined text; a null map counts as empty.
            var mots = _requete.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            res = res.Where(ami => mots.All(mot => PersonnageScreen.Normaliser(ami.Name + " " + (ami.Map ?? string.Empty)).Contains(mot, StringComparison.Ordinal)));
        }

        var comparateur = StringComparer.CurrentCultureIgnoreCase;
        // This first key always puts online friends before offline ones; _tri only picks the
        // tie-breakers.
        var d = res.OrderByDescending(ami => ami.Online);
        // Sort 1 puts higher levels first, then sorts by name. Sort 2 ranks online friends as 0
        // and a negative LastSeenMinutes as int.MaxValue, so unknown times come last; the rest go
        // by minutes ascending, so a friend seen 5 minutes ago precedes one seen 300 minutes ago.
        // Names compare case-insensitively in the current culture.
        var ordonne = _tri switch
        {
            1 => d.ThenByDescending(ami => ami.Level).ThenBy(ami => ami.Name, comparateur),
            2 => d.ThenBy(ami => ami.Online ? 0 : ami.LastSeenMinutes < 0 ? int.MaxValue : ami.LastSeenMinutes).ThenBy(ami => ami.Name, comparateur),
            _ => d.ThenBy(ami => ami.Name, comparateur),
        };
        return ordonne.ToList();
    }

    /// <summary>
    /// Looks the selection up among all friends, not only the visible ones, so the sheet can show a
    /// friend the current filter hides. When the stored name matches nobody, it picks the first
    /// online friend by name, else the first offline one; an empty list gives null.
    /// </summary>
    private IFriendInstance Choisi(List<IFriendInstance> amis) =>
        amis.FirstOrDefault(ami => ami.Name == _choisi) ??
        amis.OrderByDescending(ami => ami.Online).ThenBy(ami => ami.Name, StringComparer.CurrentCultureIgnoreCase).FirstOrDefault();

    /// <summary>
    /// Label of the current sort, shown on the sort button; values other than 1 and 2 fall back to
    /// the name label.
    /// </summary>
    private string NomDuTri => _tri switch
    {
        1 => Strings.Friends.SortLevel.ToString(),
        2 => Strings.Friends.SortSeen.ToString(),
        _ => Strings.Friends.SortName.ToString(),
    };

    private static string VuDepuis(IFriendInstance ami)
    {
        // Online friends have no last-seen text; the cards and the sheet show their location
        // instead.
        if (ami.Online)
        {
            return string.Empty;
        }

        var minutes = ami.LastSeenMinutes;
        // A negative count means the time is unknown and shows the plain offline label.
        if (minutes < 0)
        {
            return Strings.Friends.Offline;
        }

        // Bands in minutes: under 2 is just now, under 60 counts minutes, under 1440 counts whole
        // hours, under 2880 is yesterday, under 86400 counts whole days, and beyond that is long
        // ago. Example: 150 gives 150 / 60 = 2 hours; 3000 gives 3000 / 1440 = 2 days.
        return minutes switch
        {
            < 2 => Strings.Friends.SeenJustNow,
            < 60 => Strings.Friends.SeenMinutes.ToString(minutes),
            < 1440 => Strings.Friends.SeenHours.ToString(minutes / 60),
            < 2880 => Strings.Friends.SeenYesterday,
            < 1440 * 60 => Strings.Friends.SeenDays.ToString(minutes / 1440),
            _ => Strings.Friends.SeenLongAgo,
        };
    }

    /// <summary>
    /// A blank map name falls back to the online section label; any other map name goes through
    /// Localization.Traduction.Contenu.
    /// </summary>
    private static string Lieu(IFriendInstance ami) =>
        string.IsNullOrWhiteSpace(ami.Map) ? Strings.Friends.SectionOnline.ToString() : Localization.Traduction.Contenu(ami.Map);

    private static void DemanderRetrait(string nom)
    {
        // Removal goes through a confirmation card. SendRemoveFriend only runs from the confirm
        // callback, with the name passed in here.
        ConfirmCardWindow.Open(
            new ConfirmCardRequest
            {
                Title = Strings.ConfirmCard.RemoveFriendTitle,
                Icon = "galvoria_carte_icone_ami.png",
                Heading = nom,
                Prompt = Strings.ConfirmCard.RemoveFriendPrompt,
                ConfirmLabel = Strings.ConfirmCard.Remove,
                Danger = true,
                PlayerName = nom,
            },
            () => PacketSender.SendRemoveFriend(nom),
            null);
    }

    protected override void Dessiner(Framework.Gwen.Renderer.Base renderer, long now)
    {
        // The frame and title bar are drawn first, then the three panels, whose hit zones are
        // added in rail, centre, sheet order.
        DessinerCadre(renderer);

        // Titre : les comptes à droite, le total puis ceux en ligne, teintés
        // selon qu'il y en a.
        var titre = DessinerBarre(renderer, Strings.Friends.Title);
        // The friend list is read once per frame and shared by the title counts and all three
        // panels.
        var amis = Amis();
        var enLigne = amis.Count(ami => ami.Online);
        var centre = _d.Y(23);
        var droite = titre - _d.L(18);
        // Pairs are laid out right to left from droite. Each value is right-aligned, its spaced
        // upper-case label goes to its left, then droite moves past both plus a gap. The total
        // ends up rightmost with the online count to its left, and the online count is green only
        // when at least one friend is online.
        foreach (var (label, valeur, teinte) in new[]
                 {
                     (Strings.Friends.Title.ToString(), $"{amis.Count}", TechniqueArt.Text),
                     (Strings.Friends.SectionOnline.ToString(), $"{enLigne}", enLigne > 0 ? TechniqueArt.Green : TechniqueArt.Soft),
                 })
        {
            var w = TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(16), valeur, droite, centre, A(teinte));
            droite -= w + _d.L(8);
            var lw = TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, Pt(10), label.ToUpperInvariant(), _d.Em(0.16f, 10));
            TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(10), label.ToUpperInvariant(), droite - lw, centre + _d.L(1), _d.Em(0.16f, 10), A(TechniqueArt.Dim));
            droite -= lw + _d.L(22);
        }

        // DrawCentre stores _grille and _rangees for the wheel handler. DrawFiche runs after the
        // cards and may write _choisi, so a newly defaulted selection is highlighted on a card
        // from the next frame.
        DrawRail(renderer, amis, enLigne);
        DrawCentre(renderer, amis);
        DrawFiche(renderer, amis);
    }

    protected override void DessinerDessus(Framework.Gwen.Renderer.Base renderer, long now) => DessinerEtiquette(renderer, now);

    // -------------------------------------------------------------- panneau --

    private void Panel(Framework.Gwen.Renderer.Base renderer, Intersect.Client.Framework.GenericClasses.Rectangle rect) =>
        TechniqueArt.Patch(renderer, "tech_panneau.png", rect, A(TechniqueArt.White), 12);

    // ------------------------------------------------------------- portrait --

    /// <summary>Le cadre hexagonal, puis le visage ou la tête du personnage de son sprite.</summary>
    private void Portrait(Framework.Gwen.Renderer.Base renderer, IFriendInstance ami, Intersect.Client.Framework.GenericClasses.Rectangle hex, Color accent)
    {
        // Offline friends get the hexagon's last flag set, and their image below is tinted
        // blue-grey.
        Hexagone(renderer, hex, accent, null, TechniqueArt.White, !ami.Online);

        // The image area is inset by twice the margin on each side, with a margin of at least 2.
        // Example: with a 54-unit hexagon and a margin of 5, the image is 34 wide, offset by 10.
        var marge = Math.Max(2, _d.L(5));
        var cercle = new Intersect.Client.Framework.GenericClasses.Rectangle(hex.X + marge * 2, hex.Y + marge * 2, hex.Width - marge * 4, hex.Height - marge * 4);
        // Hors ligne, l'image se voile d'un gris bleuté.
        var teinte = ami.Online ? TechniqueArt.White : new Color(255, 196, 202, 214);

        // A face texture wins. When it is missing or cannot be loaded, the code falls through to
        // the sprite head, and with neither only the hexagon shows.
        if (!string.IsNullOrWhiteSpace(ami.Face))
        {
            var portrait = Globals.ContentManager?.GetTexture(TextureType.Face, ami.Face);
            if (portrait != null)
            {
                Lisser(portrait, cercle, A(teinte));
                return;
            }
        }

        if (!string.IsNullOrWhiteSpace(ami.Sprite) &&
            DungeonEntryWindow.StandingFrame(ami.Sprite) is { } frame)
        {
            // Tete gives the texture plus the head's corner and size. x and y are passed as they
            // are, while the size is divided by the texture's width and height to form the far
            // corner.
            var (tex, x, y, taille) = FenetreClan.Tete(ami.Sprite, frame);
            GalvoriaHud.Draw(renderer, tex, cercle.X, cercle.Y, cercle.Width, cercle.Height, A(teinte),
                x, y, x + taille / tex.Width, y + taille / tex.Height);
        }
    }

    /// <summary>Une silhouette entière debout, ancrée par les pieds.</summary>
    private void Debout(Framework.Gwen.Renderer.Base renderer, string sprite, int centreX, int piedsY, int hauteur, Color teinte)
    {
        if (string.IsNullOrWhiteSpace(sprite) || DungeonEntryWindow.StandingFrame(sprite) is not { } frame)
        {
            return;
        }

        var (tex, x, y, w, h) = frame;
        // The scale is a whole number, at least 1, rounded from the target height over the frame
        // height. Example: a 48-pixel frame with a target of 150 gives 150 / 48 ≈ 3.1, rounded to
        // 3, so the figure is 144 high.
        var echelle = Math.Max(1, (int)MathF.Round(hauteur / h));
        var w2 = (int)(w * echelle);
        var h2 = (int)(h * echelle);
        // The figure is centred on centreX with its feet on piedsY. The frame's pixel rectangle is
        // divided by the texture size to get texture coordinates.
        GalvoriaHud.Draw(renderer, tex, centreX - w2 / 2, piedsY - h2, w2, h2, A(teinte),
            x / tex.Width, y / tex.Height, (x + w) / tex.Width, (y + h) / tex.Height);
    }

    // ----------------------------------------------------------------- rail --

    /// <summary>Les filtres et leurs totaux : un rail de verre à gauche, les
    /// filtres sur des lignes de 38 px marquées d'un losange, puis l'aide en bas.</summary>
    private void DrawRail(Framework.Gwen.Renderer.Base renderer, List<IFriendInstance> amis, int enLigne)
    {
        Panel(renderer, _d.R(RailLeft, BodyTop, RailWidth, BodyHeight));

        // Filter rows start at 70 and step 38 down, so the three rows sit at 70, 108 and 146, each
        // 36 high with a 2-unit gap.
        var sommet = 70f;
        foreach (var (nom, nombre, teinte, choix) in new[]
                 {
                     (Strings.Friends.FilterAll.ToString(), amis.Count, TechniqueArt.Text, 0),
                     (Strings.Friends.FilterOnline.ToString(), enLigne, TechniqueArt.Green, 1),
                     (Strings.Friends.FilterOffline.ToString(), amis.Count - enLigne, TechniqueArt.Dim, 2),
                 })
        {
            var rrel = _d.R(22, sommet, 208, AddHeight);
            // The active filter gets a gold gradient, an outline and a left bar; a hovered
            // inactive one only gets a faint fill and an outline.
            var chaud = _filtre == choix;
            var cle = $"rail-{choix}";
            if (chaud)
            {
                TechniqueArt.FillHorizontal(renderer, rrel, A(TechniqueArt.Ki, 0.18f), A(TechniqueArt.Ki, 0.08f), A(TechniqueArt.Ki, 0.02f));
                TechniqueArt.Outline(renderer, rrel, A(TechniqueArt.Ki, 0.45f));
                TechniqueArt.Fill(renderer, new Intersect.Client.Framework.GenericClasses.Rectangle(rrel.X, rrel.Y, _d.L(3), rrel.Height), A(TechniqueArt.Ki));
            }
            else if (IsHot(cle))
            {
                TechniqueArt.Fill(renderer, rrel, A(TechniqueArt.White, 0.04f));
                TechniqueArt.Outline(renderer, rrel, A(TechniqueArt.Line));
            }
            var centreY = rrel.Y + rrel.Height / 2;
            DungeonHud.Diamond(renderer, rrel.X + _d.L(12), centreY, _d.L(7), A(teinte, 0.9f));
            // The count is right-aligned first so its returned width can limit the label, which is
            // cut to one line fitting between x + 26 and 18 units left of the count.
            var droite = TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(RailLeft), $"{nombre}", rrel.Right - _d.L(CardGap), centreY,
                A(chaud ? TechniqueArt.Text : TechniqueArt.Dim));
            var filtre = TechniqueArt.Wrap(renderer, TechniqueArt.Label, Pt(13), nom, rrel.Right - _d.L(18) - droite - (rrel.X + _d.L(26)), 1).FirstOrDefault() ?? string.Empty;
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, Pt(13), filtre, rrel.X + _d.L(26), centreY, A(chaud ? TechniqueArt.Text : BodyLight));
            var choisi = choix;
            // Choosing a filter also returns the grid to its first row.
            AddHit(rrel, cle, () => { _filtre = choisi; _scroll = 0; });
            sommet += 38;
        }

        // The tip wraps to at most three lines of 200 units.
        var aide = TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(11.5f), Strings.Friends.Tip, _d.L(200), 3);
        // L'aide se cale en bas du panneau, ligne par ligne en remontant.
        var bas = _d.Y(722);
        // Lines are drawn from the last one upward, 14 apart, each centred 7 above the running
        // bottom, so the last line stays anchored at 722 whatever the line count.
        for (var n = aide.Count - 1; n >= 0; n--)
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(11.5f), aide[n], _d.X(26), bas - _d.L(7), A(TechniqueArt.Dim));
            bas -= _d.L(14);
        }
    }

    // --------------------------------------------------------------- centre --

    private void DrawCentre(Framework.Gwen.Renderer.Base renderer, List<IFriendInstance> amis)
    {
        Panel(renderer, _d.R(CenterLeft, BodyTop, CenterWidth, BodyHeight));

        // cx is the left edge of the centre panel's content, CenterLeft + Marge.
        var cx = 264f;

        // La barre d'ajout : son champ et son bouton.
        _grille = default;
        // Both are cleared before any early return, so a frame without a grid leaves the wheel
        // nothing to scroll.
        _rangees = 0;
        var rec = _d.R(cx, AddTop, AjoutLargeur, AddHeight);
        TechniqueArt.Fill(renderer, rec, A(new Color(255, 7, 10, 18)));
        // The bar's outline turns gold while the add box holds the keyboard.
        TechniqueArt.Outline(renderer, rec, A(InputHandlerAjout() ? TechniqueArt.Ki : TechniqueArt.Line2));
        var tailleIcone = _d.L(RailLeft);
        Lisser("galvoria_amis_icone_ajout.png",
            new Intersect.Client.Framework.GenericClasses.Rectangle(rec.X + _d.L(CardGap), rec.Y + (rec.Height - tailleIcone) / 2, tailleIcone, tailleIcone),
            A(TechniqueArt.Soft));
        // The hint is drawn under the empty box as a placeholder and vanishes once anything is
        // typed.
        if (string.IsNullOrEmpty(_ajout.Text))
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(13.5f), Strings.Friends.AddHint, rec.X + _d.L(34), rec.Y + rec.Height / 2, A(TechniqueArt.Dim));
        }

        // The button sits 8 units right of the bar, from 804 to 932, the same right edge the tool
        // row uses.
        var bouton = _d.R(cx + AjoutLargeur + 8, AddTop, 128, AddHeight);
        // The button looks enabled at three or more trimmed characters, the same threshold Ajouter
        // checks. The click zone is added either way, and Ajouter itself ignores short names.
        var ouvert = (_ajout.Text?.Trim().Length ?? 0) >= 3;
        HouseArt.Cta(renderer, _d, bouton, Strings.Friends.AddButton.ToString(), ouvert, ouvert && IsHot("ajouter"), _fade);
        AddHit(bouton, "ajouter", Ajouter);

        // Les outils : le compte, le tri, la loupe.
        var visibles = Visibles(amis);
        // With a query, the title becomes a count of the visible friends. The footer count always
        // uses the whole list: FooterOne with the online count for exactly one friend, FooterMany
        // with the total and online count otherwise.
        var titre = _requete.Length > 0 ? Strings.Friends.Results.ToString(visibles.Count) : Strings.Friends.Title.ToString();
        DessinerOutils(renderer, titre, amis.Count == 1 ? Strings.Friends.FooterOne.ToString(amis.Count(ami => ami.Online)) : Strings.Friends.FooterMany.ToString(amis.Count, amis.Count(ami => ami.Online)));

        // An empty friend list stops before the grid, leaving _grille at its default and _rangees
        // at zero.
        if (amis.Count == 0)
        {
            TechniqueArt.TextCenter(renderer, TechniqueArt.Label, Pt(RailLeft), Strings.Friends.Empty, _d.X(cx + (CenterWidth - Marge * 2) / 2), _d.Y(270), A(TechniqueArt.Soft));
            return;
        }

        if (visibles.Count == 0)
        {
            // A query takes precedence for the message. Without one, an empty result can only come
            // from the online or offline filter, since the all filter shows every friend.
            var motif = _requete.Length > 0 ? Strings.Friends.NoResult :
                _filtre == 1 ? Strings.Friends.NoneOnline : Strings.Friends.NothingHere;
            TechniqueArt.TextCenter(renderer, TechniqueArt.Label, Pt(RailLeft), motif, _d.X(cx + (CenterWidth - Marge * 2) / 2), _d.Y(270), A(TechniqueArt.Soft));
            return;
        }

        // Deux colonnes, rangées de 102 px.
        _rangees = (visibles.Count + 1) / 2;
        // Re-clamping here handles a list that shrank since the last wheel event, such as a friend
        // going offline under the online filter.
        _scroll = Math.Clamp(_scroll, 0, Math.Max(0, _rangees - VisibleRows));
        _grille = _d.R(cx, GridTop, CenterWidth - Marge * 2, VisibleRows * (CardHeight + CardGap) - CardGap);
        // Drawing is clipped to the grid area, and the previous clip is restored afterwards.
        var ancien = TechniqueArt.BeginClip(renderer, _grille);
        // Only a window of at most ten cards, starting at index _scroll × 2, is drawn. Example:
        // with _scroll 2 and 13 friends, indexes 4 to 12 are drawn, which is nine cards.
        for (var n = _scroll * 2; n < visibles.Count && n - _scroll * 2 < VisibleRows * 2; n++)
        {
            // rangee is the slot within the window: slot % 2 picks the column and slot / 2 the
            // row. Slot 3 lands at x = 264 + 339, y = 170 + 102.
            var rangee = n - _scroll * 2;
            DrawCarte(renderer, visibles[n], cx + (rangee % 2) * (CardWidth + CardGap), GridTop + (rangee / 2) * (CardHeight + CardGap));
        }
        TechniqueArt.EndClip(renderer, ancien);

        // The scrollbar only appears with more than five rows.
        if (_rangees > VisibleRows)
        {
            // La barre de défilement longe la grille à droite ; le pouce suit
            // la rangée en cours.
            var voie = new Intersect.Client.Framework.GenericClasses.Rectangle(_grille.Right + _d.L(5), _grille.Y, _d.L(3), _grille.Height);
            TechniqueArt.Fill(renderer, voie, A(TechniqueArt.White, 0.05f));
            // The thumb is VisibleRows / _rangees of the track, at least 24 units long, and moves
            // by the track's spare height × _scroll / max scroll. Example: 7 rows give a thumb 5/7
            // of the track that reaches the bottom at _scroll 2.
            var hauteur = Math.Max(_d.L(24), voie.Height * VisibleRows / _rangees);
            var y = voie.Y + (voie.Height - hauteur) * _scroll / Math.Max(1, _rangees - VisibleRows);
            TechniqueArt.Fill(renderer, new Intersect.Client.Framework.GenericClasses.Rectangle(voie.X, y, voie.Width, hauteur), A(TechniqueArt.Line2));
        }
    }

    /// <summary>Le champ d'ajout a-t-il le clavier ?</summary>
    private bool InputHandlerAjout() => InputHandler.KeyboardFocus == _ajout;

    private void DessinerOutils(Framework.Gwen.Renderer.Base renderer, string titre, string compte)
    {
        // Buttons are laid out right to left from 932, each taking space off droite. The title and
        // count, or the search field, fill whatever remains on the left from 264.
        var centre = _d.Y(ToolsTop + ToolsHeight / 2);
        var gauche = _d.X(264);
        var droite = _d.X(932);
        var hauteur = _d.L(ToolsHeight);
        var haut = _d.Y(ToolsTop);

        // Le tri : un bouton à droite dont la flèche passe à l'or au survol.
        var etiquette = $"{Strings.Friends.SortTool} : {NomDuTri}";
        // The sort button is the label's measured width plus ToolsHeight, leaving room for the
        // arrow drawn 18 units from its right edge.
        var largeurTri = TechniqueArt.Measure(renderer, TechniqueArt.Label, Pt(12), etiquette).X + _d.L(ToolsHeight);
        var boutonTri = new Intersect.Client.Framework.GenericClasses.Rectangle(droite - largeurTri, haut + (hauteur - _d.L(28)) / 2, largeurTri, _d.L(28));
        var cleTri = "outil:tri";
        var chaudTri = IsHot(cleTri);
        TechniqueArt.Fill(renderer, boutonTri, A(new Color(255, 10, 14, 24)));
        TechniqueArt.Outline(renderer, boutonTri, A(chaudTri ? TechniqueArt.Line2 : TechniqueArt.Line));
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, Pt(12), etiquette, boutonTri.X + _d.L(CardGap), centre, A(chaudTri ? TechniqueArt.Text : TechniqueArt.Soft));
        Triangle(renderer, boutonTri.Right - _d.L(18), centre, _d.L(9), _d.L(5), false, A(chaudTri ? TechniqueArt.Ki : TechniqueArt.Soft));
        if (chaudTri)
        {
            Etiqueter(cleTri, boutonTri, Strings.Friends.SortHint);
        }
        // Each click moves to the next of the three sorts and resets the grid to its first row.
        AddHit(boutonTri, cleTri, () => { _tri = (_tri + 1) % 3; _scroll = 0; });
        droite -= (int)largeurTri + _d.L(7);

        // La loupe — un carré de 30 px, sombre au repos, dégradé or quand la
        // recherche est ouverte.
        var boutonLoupe = new Intersect.Client.Framework.GenericClasses.Rectangle(droite - _d.L(30), haut + (hauteur - _d.L(30)) / 2, _d.L(30), _d.L(30));
        var cleLoupe = "outil:loupe";
        var chaudLoupe = IsHot(cleLoupe);
        // While search is open, the loupe is drawn gold and shows the close cross, and its tooltip
        // switches to the close-search text.
        if (_cherche)
        {
            TechniqueArt.FillVertical(renderer, boutonLoupe, A(new Color(255, 255, 194, 122)), A(new Color(255, 224, 117, 26)));
            TechniqueArt.Outline(renderer, boutonLoupe, A(new Color(255, 255, 194, 122)));
        }
        else
        {
            TechniqueArt.Fill(renderer, boutonLoupe, A(new Color(255, 10, 14, 24)));
            TechniqueArt.Outline(renderer, boutonLoupe, A(chaudLoupe ? TechniqueArt.Line2 : TechniqueArt.Line));
        }
        var glyphe = A(_cherche ? new Color(255, 23, 11, 2) : chaudLoupe ? TechniqueArt.White : TechniqueArt.Soft);
        var tailleIcone = _d.L(RailLeft);
        Lisser(_cherche ? "tech_croix.png" : "inv_loupe.png", new Intersect.Client.Framework.GenericClasses.Rectangle(boutonLoupe.X + (boutonLoupe.Width - tailleIcone) / 2, boutonLoupe.Y + (boutonLoupe.Height - tailleIcone) / 2, tailleIcone, tailleIcone), glyphe);
        if (chaudLoupe)
        {
            Etiqueter(cleLoupe, boutonLoupe, _cherche ? Strings.Inventaire.CloseSearch : Strings.Friends.SearchTool);
        }
        // The same button toggles search on and off.
        AddHit(boutonLoupe, cleLoupe, BasculerRecherche);
        droite -= _d.L(30) + _d.L(CardGap);

        if (_cherche)
        {
            // Le champ de recherche prend la place du titre.
            var champ = new Intersect.Client.Framework.GenericClasses.Rectangle(gauche, haut, Math.Min(_d.L(ChampLargeur), droite - gauche), hauteur);
            // The field is at most ChampLargeur wide and never reaches the buttons on its right;
            // the search text box placed by PlacerChamps sits over it.
            TechniqueArt.Fill(renderer, champ, A(new Color(255, 7, 10, 18)));
            TechniqueArt.Outline(renderer, champ, A(TechniqueArt.Ki));
            Lisser("inv_loupe.png", new Intersect.Client.Framework.GenericClasses.Rectangle(champ.X + _d.L(CardGap), champ.Y + (champ.Height - tailleIcone) / 2, tailleIcone, tailleIcone), A(TechniqueArt.Soft));
            if (string.IsNullOrEmpty(_recherche.Text))
            {
                TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(13.5f), Strings.Friends.SearchPlaceholder, champ.X + _d.L(32), centre, A(TechniqueArt.Dim));
            }
            // During a search, the result count appears at the field's right end, and the method
            // returns before drawing the title and friend count.
            if (_requete.Length > 0)
            {
                TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(12), titre, champ.Right - _d.L(CardGap), centre, A(TechniqueArt.Ki));
            }
            return;
        }

        DungeonHud.Diamond(renderer, gauche + _d.L(6), centre, _d.L(CardGap), A(TechniqueArt.Green));
        var fin = TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(22), titre.ToUpperInvariant(), gauche + _d.L(20), centre, A(TechniqueArt.Text));
        // The count is cut to one line in the space between 12 units after the title and the loupe
        // button.
        var compteTronque = TechniqueArt.Wrap(renderer, TechniqueArt.Heavy, Pt(13), compte, droite - (gauche + _d.L(20) + fin + _d.L(12)), 1).FirstOrDefault() ?? string.Empty;
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(13), compteTronque, gauche + _d.L(20) + fin + _d.L(12), centre + _d.L(2), A(TechniqueArt.Dim));
    }

    private void DrawCarte(Framework.Gwen.Renderer.Base renderer, IFriendInstance ami, float x, float y)
    {
        // x and y are the design coordinates of the card's top-left corner; every rectangle on the
        // card is derived from rec or from them.
        var rec = _d.R(x, y, CardWidth, CardHeight);
        var choisi = ami.Name == _choisi;
        var cle = "carte-" + ami.Name;
        // The card counts as hovered when the pointer is over the card or any of its buttons, so
        // moving onto a button keeps the hover look and the framed buttons.
        var chaud = IsHot(cle) || IsHot(cle + ":message") || IsHot(cle + ":groupe") || IsHot(cle + ":retirer");
        // Selection outranks status: a selected card is gold whatever its online state. Otherwise
        // online cards get a green gradient and offline ones a faint white fill.
        if (choisi)
        {
            TechniqueArt.FillHorizontal(renderer, rec, A(TechniqueArt.Ki, 0.14f), A(TechniqueArt.Ki, 0.06f), A(TechniqueArt.Ki, 0.02f));
            TechniqueArt.Outline(renderer, rec, A(TechniqueArt.Ki));
            TechniqueArt.Fill(renderer, new Intersect.Client.Framework.GenericClasses.Rectangle(rec.X, rec.Y, _d.L(3), rec.Height), A(TechniqueArt.Ki));
        }
        else if (ami.Online)
        {
            TechniqueArt.FillHorizontal(renderer, rec, A(TechniqueArt.Green, chaud ? 0.12f : 0.07f), A(TechniqueArt.Green, 0.03f), A(TechniqueArt.Green, 0.01f));
            TechniqueArt.Outline(renderer, rec, A(chaud ? TechniqueArt.Line2 : TechniqueArt.Line));
        }
        else
        {
            TechniqueArt.Fill(renderer, rec, A(TechniqueArt.White, chaud ? 0.05f : 0.025f));
            TechniqueArt.Outline(renderer, rec, A(chaud ? TechniqueArt.Line2 : TechniqueArt.Line));
        }

        // Le portrait de gauche : 54 px quelle que soit la personne.
        Portrait(renderer, ami, _d.R(x + CardGap, y + 19, 54, 54), ami.Online ? TechniqueArt.Ki : GreyFrame);

        // Son point d'état, lié au médaillon.
        var point = _d.L(CardGap);
        // The status dot overlaps the portrait's lower right. Its inner square is inset 2 units
        // and shows green online, dim offline.
        var statut = new Intersect.Client.Framework.GenericClasses.Rectangle(rec.X + _d.L(52), rec.Y + _d.L(60), point, point);
        TechniqueArt.Fill(renderer, statut, A(new Color(255, 10, 14, 24)));
        TechniqueArt.Fill(renderer, new Intersect.Client.Framework.GenericClasses.Rectangle(statut.X + 2, statut.Y + 2, point - 4, point - 4), A(ami.Online ? TechniqueArt.Green : TechniqueArt.Dim));

        // Le nom, coupé sur la place qui reste ; l'étiquette de niveau à sa droite.
        var colonneX = rec.X + _d.L(AddTop);
        var ligneY = rec.Y + _d.L(22);
        var lvLargeur = 0;
        // The level tag is skipped for a level of zero or less. When drawn, its width plus a
        // 10-unit gap is taken off the name's space.
        if (ami.Level > 0)
        {
            var lv = Strings.Friends.Level.ToString(ami.Level).ToUpperInvariant();
            lvLargeur = TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, Pt(CardGap), lv, _d.Em(0.1f, CardGap)) + _d.L(12);
            var bouton = new Intersect.Client.Framework.GenericClasses.Rectangle(rec.Right - _d.L(12) - lvLargeur, ligneY - _d.L(9), lvLargeur, _d.L(18));
            TechniqueArt.Fill(renderer, bouton, A(new Color(178, 6, 8, 14)));
            TechniqueArt.Outline(renderer, bouton, A(ami.Online ? TechniqueArt.Gold : TechniqueArt.Line2, 0.6f));
            TechniqueArt.SpacedCenter(renderer, TechniqueArt.Label, Pt(CardGap), lv, bouton.X + bouton.Width / 2, bouton.Y + bouton.Height / 2, _d.Em(0.1f, CardGap),
                A(ami.Online ? TechniqueArt.Gold : TechniqueArt.Dim));
            lvLargeur += _d.L(CardGap);
        }
        // The name's space runs from the text column, 74 units in, to 12 short of the right edge,
        // less the tag; the name is cut to one line.
        var nomLargeur = rec.Right - _d.L(12) - lvLargeur - colonneX;
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(16.5f), TechniqueArt.Wrap(renderer, TechniqueArt.Heavy, Pt(16.5f), ami.Name, nomLargeur, 1).FirstOrDefault() ?? string.Empty,
            colonneX, ligneY, A(ami.Online ? TechniqueArt.Text : BodyLight));

        // Sous le nom : en ligne, l'emplacement ; sinon depuis quand il est parti.
        var ligneMediane = rec.Y + _d.L(45);
        if (ami.Online)
        {
            // Le marqueur de lieu, de 11 px, juste avant le nom de la carte.
            var marqueur = _d.L(11);
            Lisser("galvoria_amis_icone_lieu.png", new Intersect.Client.Framework.GenericClasses.Rectangle(colonneX, ligneMediane - marqueur / 2, marqueur, marqueur), A(TechniqueArt.Green));
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(11.5f),
                TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(11.5f), Lieu(ami), rec.Right - _d.L(12) - colonneX - _d.L(Marge), 1).FirstOrDefault() ?? string.Empty,
                colonneX + marqueur + _d.L(5), ligneMediane, A(TechniqueArt.Soft));
        }
        else
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(11.5f), TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(11.5f), VuDepuis(ami), rec.Right - _d.L(12) - colonneX, 1).FirstOrDefault() ?? string.Empty,
                colonneX, ligneMediane, A(TechniqueArt.Dim));
        }

        // Les actions ne se cadrent qu'au survol de la carte ; sinon leurs
        // icônes restent voilées.
        var actions = new List<(string cle, string icone, string libelle, Color ton, Action clic)>();
        var nom = ami.Name;
        // Offline friends only get the remove action; message and party invite need the friend
        // online. The message action prefills the chat box with "/pm " and the name.
        if (ami.Online)
        {
            actions.Add((cle + ":message", "galvoria_amis_icone_message.png", Strings.Friends.MessageTip, TechniqueArt.Gold, () => Interface.GameUi?.SetChatboxText("/pm " + nom + " ")));
            actions.Add((cle + ":groupe", "galvoria_amis_icone_groupe.png", Strings.Friends.PartyTip, TechniqueArt.Gold, () => PacketSender.SendPartyInvite(nom)));
        }
        actions.Add((cle + ":retirer", "galvoria_amis_icone_retirer.png", Strings.Friends.RemoveFriend, Rouge, () => DemanderRetrait(nom)));

        // The whole-card hit only sets the selection; it is added before the buttons, since the
        // zone added last wins where zones overlap.
        AddHit(rec, cle, () => _choisi = nom);

        // Le retrait tient au bord droit de sa carte.
        var action = rec.Right - _d.L(12);
        // The list is walked in reverse so the remove button, added last, is placed rightmost
        // against the card's right edge, with each earlier action 32 units further left.
        foreach (var (ac, icone, libelle, ton, clic) in actions.AsEnumerable().Reverse())
        {
            var bouton = new Intersect.Client.Framework.GenericClasses.Rectangle(action - _d.L(26), rec.Bottom - _d.L(12) - _d.L(26), _d.L(26), _d.L(26));
            var survole = IsHot(ac);
            // Button frames only appear while the card is hovered; otherwise only the icon shows,
            // at 60% alpha.
            if (chaud)
            {
                TechniqueArt.Fill(renderer, bouton, A(new Color(255, 10, 14, 24)));
                TechniqueArt.Outline(renderer, bouton, A(survole ? ton : TechniqueArt.Line2));
            }
            var tailleAction = _d.L(RailLeft);
            Lisser(icone, new Intersect.Client.Framework.GenericClasses.Rectangle(bouton.X + (bouton.Width - tailleAction) / 2, bouton.Y + (bouton.Height - tailleAction) / 2, tailleAction, tailleAction), A(survole ? ton : chaud ? TechniqueArt.Soft : TechniqueArt.Dim, chaud ? 1f : 0.6f));
            if (survole)
            {
                Etiqueter(ac, bouton, libelle);
            }
            // Clicking an action also selects its friend before running it.
            AddHit(bouton, ac, () => { _choisi = nom; clic(); });
            action -= _d.L(26) + _d.L(6);
        }
    }

    // ------------------------------------------------------------------ fiche --

    private void DrawFiche(Framework.Gwen.Renderer.Base renderer, List<IFriendInstance> amis)
    {
        Panel(renderer, _d.R(FicheLeft, BodyTop, FicheWidth, BodyHeight));

        // The sheet's text starts at 974, FicheLeft + Marge, and wraps to 236 units.
        var cx = _d.X(974);
        var largeur = _d.L(FicheWidth - Marge * 2);
        var ami = Choisi(amis);
        if (ami == null)
        {
            var indication = amis.Count == 0 ? Strings.Friends.Empty.ToString() : Strings.Friends.PickHint.ToString();
            var haut = 98f;
            // The hint wraps to at most six lines, 16 units apart, going down from 98.
            foreach (var ligne in TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12.5f), indication, largeur, 6))
            {
                TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12.5f), ligne, cx, _d.Y(haut), A(BodyLight));
                haut += Marge;
            }
            return;
        }

        // Storing the name makes a fallback choice stick: the card grid highlights it, and it
        // stays selected when other friends come online and change the default order.
        _choisi = ami.Name;
        var teinte = ami.Online ? TechniqueArt.Green : GreyFrame;

        // La vitrine : le personnage debout, ou son portrait faute de sprite.
        var vitrine = _d.R(970, 70, 244, 196);
        // The showcase is a 244 × 196 box at 970,70, lit from below in the status colour.
        TechniqueArt.FillVertical(renderer, vitrine, A(new Color(255, 10, 18, 32)), A(new Color(255, 13, 21, 36)));
        TechniqueArt.Glow(renderer, vitrine.X + vitrine.Width / 2f, vitrine.Bottom - _d.L(50), _d.L(96), A(teinte, 0.3f), true);
        TechniqueArt.Outline(renderer, vitrine, A(TechniqueArt.Line));
        // The standing figure's feet rest 12 units above the showcase bottom, and it is scaled
        // toward a height of 150 units; offline it is tinted grey.
        Debout(renderer, ami.Sprite, vitrine.X + vitrine.Width / 2, vitrine.Bottom - _d.L(12),
            _d.L(150), ami.Online ? TechniqueArt.White : new Color(255, 150, 156, 168));
        // The portrait only replaces the figure when no sprite is set; a sprite without a standing
        // frame leaves the showcase with no figure.
        if (string.IsNullOrWhiteSpace(ami.Sprite))
        {
            Portrait(renderer, ami, new Intersect.Client.Framework.GenericClasses.Rectangle(vitrine.X + (vitrine.Width - _d.L(CardHeight)) / 2, vitrine.Y + (vitrine.Height - _d.L(CardHeight)) / 2,
                _d.L(CardHeight), _d.L(CardHeight)), teinte);
        }

        // La pastille d'état, dans le coin.
        var etat = (ami.Online ? Strings.Friends.SectionOnline : Strings.Friends.SectionOffline).ToString().ToUpperInvariant();
        // The pill fits its spaced upper-case text plus 12 units. Online it is solid green with
        // dark text; offline it is dark with an outline.
        var pastilleLargeur = TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, Pt(CardGap), etat, _d.Em(0.14f, CardGap)) + _d.L(12);
        var pastille = new Intersect.Client.Framework.GenericClasses.Rectangle(vitrine.X + _d.L(8), vitrine.Y + _d.L(8), pastilleLargeur, _d.L(20));
        if (ami.Online)
        {
            TechniqueArt.Fill(renderer, pastille, A(TechniqueArt.Green));
        }
        else
        {
            TechniqueArt.Fill(renderer, pastille, A(new Color(217, 6, 8, 14)));
            TechniqueArt.Outline(renderer, pastille, A(TechniqueArt.Line2));
        }
        TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(CardGap), etat, pastille.X + _d.L(6), pastille.Y + pastille.Height / 2, _d.Em(0.14f, CardGap),
            A(ami.Online ? HouseArt.Dark : TechniqueArt.Text));

        // Le nom, son niveau et son état.
        var y = 288f;
        // The layout flows down from 288: the name, then 22 lower the level if above zero, then 17
        // more. After 8 units of spacing come the label and up to two 16-unit lines of location or
        // last-seen text.
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(23), TechniqueArt.Wrap(renderer, TechniqueArt.Heavy, Pt(23), ami.Name, largeur, 1).FirstOrDefault() ?? string.Empty, cx, _d.Y(y), A(TechniqueArt.Text));
        y += 22;
        if (ami.Level > 0)
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12.5f), Strings.Friends.Level.ToString(ami.Level), cx, _d.Y(y), A(TechniqueArt.Gold));
            y += 17;
        }
        y += 8;
        TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(10.5f), (ami.Online ? Strings.Friends.Where : Strings.Friends.LastSeenLabel).ToString().ToUpperInvariant(), cx, _d.Y(y), _d.Em(0.14f, 10.5f), A(TechniqueArt.Dim));
        y += Marge;
        foreach (var ligne in TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12.5f), ami.Online ? Lieu(ami) : VuDepuis(ami), largeur, 2))
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12.5f), ligne, cx, _d.Y(y), A(ami.Online ? TechniqueArt.Text : BodyLight));
            y += Marge;
        }

        // Les actions sur le bord bas.
        var nom = ami.Name;
        // Offline friends get only the remove button. A null colour leaves a button in its default
        // tone, so only remove is tinted red.
        var actions = new List<(string cle, string libelle, Color? ton, Action clic)>();
        if (ami.Online)
        {
            actions.Add(("fiche:message", Strings.Friends.MessageButton.ToString(), null, () => Interface.GameUi?.SetChatboxText("/pm " + nom + " ")));
            actions.Add(("fiche:groupe", Strings.Friends.InviteButton.ToString(), null, () => PacketSender.SendPartyInvite(nom)));
        }
        actions.Add(("fiche:retirer", Strings.Friends.RemoveButton.ToString(), Rouge, () => DemanderRetrait(nom)));
        var fondBas = 722f; // Les boutons s'empilent en remontant depuis le bas du panneau.
        // Reversed so remove sits lowest, from 686 to 722, with invite and message above it in
        // 42-unit steps: 644 to 680 and 602 to 638.
        foreach (var (cle, libelle, ton, clic) in actions.AsEnumerable().Reverse())
        {
            var bouton = _d.R(974, fondBas - AddHeight, 236, AddHeight);
            HouseArt.Hollow(renderer, _d, bouton, libelle, IsHot(cle), _fade, ton);
            AddHit(bouton, cle, clic);
            fondBas -= 42;
        }
    }
}
