/*
 * Builds and draws the professions window: a rail of nine professions on the left, a central grid
 * of what the chosen profession works with, and a detail sheet on the right. Each frame, Dessiner
 * draws the frame and the level total, then DrawRail, DrawCentre and DrawFiche in that order.
 * Every clickable area is registered through AddHit while it is drawn. The list comes from the
 * game databases through Entrees, which caches it per profession, and FiltrerEtTrier applies the
 * filter, the search words and the sort before the grid is laid out. The chosen profession,
 * filter, sort, selected entry id, first visible row and search query persist between frames, and
 * changing profession through Ouvrir resets the selection, the scroll and the search.
 */
using Intersect.Client.Entities;
using Intersect.Client.General;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.Graphics;

using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Control.EventArguments;

using Intersect.Client.Interface.Game.Personnage;
using Intersect.Client.Interface.Game.Techniques;
using Intersect.Client.Localization;
using Intersect.Framework.Core.GameObjects.Crafting;
using Intersect.Framework.Core.GameObjects.Items;
using Intersect.Framework.Core.GameObjects.NPCs;
using Intersect.Framework.Core.GameObjects.Resources;
using Intersect.Models;
using Color = Intersect.Color;
using Point = Intersect.Point;
using Rectangle = Intersect.Client.Framework.GenericClasses.Rectangle;
using Renderer = Intersect.Client.Framework.Gwen.Renderer;

namespace Intersect.Client.Interface.Game.Metiers;

/// <summary>
/// La fenêtre des métiers.
///
/// Les 9 métiers à gauche, chacun avec son niveau et la barre de son expérience. Au centre, ce que le
/// métier choisi permet de travailler, avec des filtres, un tri et une recherche. À droite, la fiche de
/// l'entrée qu'on regarde.
/// </summary>
internal sealed class FenetreMetiers : FenetreCharte
{
    /// <summary>
    /// Width and height of the window, which Place casts to int for its rectangle at 180, 76.
    /// </summary>
    private const float Largeur = 1240;

    private const float Hauteur = 748;

    // ------------------------------------------------------------------------
    // La mise en page, en pixels écran. Comme toutes les fenêtres de ce jeu parlent en pixels écran.
    // ------------------------------------------------------------------------

    private const float BodyTop = 58;

    /// <summary>
    /// The body ends at 58 + 676 = 734, leaving 14 below it inside the 748-high window, the same 14
    /// as RailLeft on the left side.
    /// </summary>
    private const float BodyHeight = 676;

    private const float RailLeft = 14;

    /// <summary>
    /// The rail spans 14 to 238, and the centre panel starts at 248, so there is a gap of 10
    /// between them.
    /// </summary>
    private const float RailWidth = 224;

    private const float CenterLeft = 248;

    /// <summary>
    /// The centre panel spans 248 to 948, and the sheet starts at 958, again 10 further.
    /// </summary>
    private const float CenterWidth = 700;

    private const float Marge = 16;

    private const float FicheLeft = 958;

    /// <summary>
    /// The sheet spans 958 to 1226, ending 14 before the 1240 window edge. Marge is taken off both
    /// sides for its text width: 268 - 2 * 16 = 236.
    /// </summary>
    private const float FicheWidth = 268;

    private const float HeaderHeight = 100;

    private const float BonusTop = 186;

    private const float BonusHeight = 56;

    private const float ToolsTop = 256;

    private const float ToolsHeight = 34;

    private const float GridTop = 302;

    /// <summary>
    /// Two cards plus one gap fill the 668-wide grid: 329 * 2 + 10 = 668. Four rows of 92 with
    /// three gaps of 10 give the 398 grid height used in DrawCentre.
    /// </summary>
    private const float CardWidth = 329;

    private const float CardHeight = 92;

    private const float CardGap = 10;

    /// <summary>
    /// Number of card rows shown at once. The scroll range is the row count minus this value, never
    /// below zero.
    /// </summary>
    private const int VisibleRows = 4;

    /// <summary>
    /// Professions 0 to 4 are gathering and 5 to 8 are crafting, and the rail draws them in these
    /// two ranges under separate titles.
    /// </summary>
    private const int NombreDeMetiers = 9;

    private const int NombreDeRecoltes = 5;

    /// <summary>
    /// Index of the hunting profession, the last gathering one. Entrees, the titles, the counts and
    /// the messages switch on it because its entries come from NPCs instead of resources.
    /// </summary>
    private const int Chasseur = 4;

    private static readonly Color BodyLight = new(255, 196, 204, 220);

    /// <summary>
    /// Index of the profession shown in the centre and the sheet. It changes only through Ouvrir.
    /// </summary>
    private int _metier;

    /// <summary>
    /// Read by FiltrerEtTrier: 0 shows all entries, 1 only unlocked ones, and any other value only
    /// locked ones. The filter boxes set it to their own index.
    /// </summary>
    private int _filtre;

    private int _tri; // 0 = niveau, 1 = nom.

    /// <summary>
    /// Id of the entry picked in the grid, such as "recette:" followed by the recipe id. When it is
    /// empty or matches nothing, Choisie falls back to the lowest-level entry.
    /// </summary>
    private string _choisie = string.Empty;

    /// <summary>
    /// First visible row of the grid, counted in rows, not pixels. It returns to 0 whenever the
    /// filter, sort, query or profession changes, and DrawCentre clamps it again on each draw.
    /// </summary>
    private int _scroll;

    /// <summary>
    /// Row count of the last drawn grid, at two entries per row. It stays 0 when no card was drawn,
    /// which caps the wheel scroll at 0.
    /// </summary>
    private int _rangees;

    /// <summary>
    /// Area of the card grid from the last draw. The wheel handler scrolls only while the mouse is
    /// inside it.
    /// </summary>
    private Rectangle _grille;

    /// <summary>
    /// Cache key for _entrees, built in Entrees from the profession and the database counts.
    /// </summary>
    private string _signature = string.Empty;

    private List<Entree> _entrees = [];

    private TextBox? _recherche;

    /// <summary>
    /// True while the search field is open. BasculerRecherche and FermerRecherche keep the text box
    /// visibility in step with it.
    /// </summary>
    private bool _cherche;

    /// <summary>
    /// Normalised search text. The grid is filtered by it only when it is not empty.
    /// </summary>
    private string _requete = string.Empty;

    /// <summary>
    /// Widest the open search field may be. DessinerOutils shrinks it when the tool boxes leave
    /// less room.
    /// </summary>
    private const float ChampLargeur = 292;

    /// <summary>
    /// The hidden search text box is created once here and is only shown, hidden and repositioned
    /// afterwards.
    /// </summary>
    public FenetreMetiers(Canvas gameCanvas) : base(gameCanvas, "FenetreMetiers")
    {
        ConstruireRecherche();
    }

    /// <summary>
    /// Fixed position and size of the window, returned to the base class.
    /// </summary>
    protected override Rectangle Place => new(180, 76, (int)Largeur, (int)Hauteur);

    public bool IsOpen => !IsHidden;

    public void Toggle()
    {
        if (IsHidden)
        {
            Show();
        }
        else
        {
            Hide();
        }
    }

    /// <summary>
    /// Goes through the overridden Hide, so closing the window also closes the search.
    /// </summary>
    public void Close() => Hide();

    /// <summary>
    /// Search is closed before hiding, so a reopened window starts with no query and the text box
    /// has lost focus.
    /// </summary>
    public override void Hide()
    {
        FermerRecherche();
        base.Hide();
    }

    /// <summary>
    /// Does nothing while hidden. While visible, it places the window and, when search is open, the
    /// text box.
    /// </summary>
    public void Update()
    {
        if (IsHidden)
        {
            return;
        }

        Placer();
        PlacerRecherche();
    }

    /// <summary>
    /// One wheel notch over the grid moves one row: a positive delta decrements _scroll and a
    /// negative one increments it, clamped to 0 and _rangees - VisibleRows. With 11 entries there
    /// are 6 rows, so the scroll stays within 0..2. The event is consumed only over the grid;
    /// anywhere else it goes to the base handler.
    /// </summary>
    protected override bool OnMouseWheeled(int delta)
    {
        var p = LocalMouse();

        if (!IsHidden && _grille.Contains(p.X, p.Y))
        {
            _scroll = Math.Clamp(_scroll + (delta > 0 ? -1 : 1), 0, Math.Max(0, _rangees - VisibleRows));
            return true;
        }

        return base.OnMouseWheeled(delta);
    }

    /// <summary>
    /// The box draws no background of its own, because DessinerOutils paints the field behind it.
    /// It stays hidden until the magnifier opens it.
    /// </summary>
    private void ConstruireRecherche()
    {
        _recherche = new TextBox(this, "Recherche")
        {
            Font = TechniqueArt.Body,
            FontSize = 11,
            ShouldDrawBackground = false,
            MaximumLength = 40,
            IsHidden = true,
        };

        _recherche.SetTextColor(TechniqueArt.Text, ComponentState.Normal);

        // Each edit normalises the text with the same function used for Entree.Cherchable, so the
        // search words and the entries compare in the same form. Each edit also returns the grid
        // to its first row.
        _recherche.TextChanged += (_, _) =>
        {
            _requete = PersonnageScreen.Normaliser(_recherche?.Text);
            _scroll = 0;
        };

        // Registered among the interface focus components.
        Interface.FocusComponents.Add(_recherche);
    }

    /// <summary>
    /// Runs only while search is open. The font size and bounds are assigned only when they differ
    /// from the wanted ones, so calling this every frame leaves an already placed box untouched.
    /// </summary>
    private void PlacerRecherche()
    {
        if (!_cherche || _recherche == null)
        {
            return;
        }

        // This box sits inside the field that DessinerOutils draws, after the magnifier icon
        // painted at its left.
        var r = _d.R(296, 259, 162, 28);

        if (_recherche.FontSize != Pt(13.5f))
        {
            _recherche.FontSize = Pt(13.5f);
        }

        if (_recherche.X != r.X || _recherche.Y != r.Y || _recherche.Width != r.Width || _recherche.Height != r.Height)
        {
            _recherche.SetBounds(r.X, r.Y, r.Width, r.Height);
        }
    }

    /// <summary>
    /// A first call opens the search, then shows, places and focuses the box. A second call closes
    /// the search through FermerRecherche.
    /// </summary>
    private void BasculerRecherche()
    {
        if (_cherche)
        {
            FermerRecherche();

            return;
        }

        _cherche = true;

        if (_recherche != null)
        {
            _recherche.IsHidden = false;
            PlacerRecherche();
            _recherche.Focus();
        }
    }

    /// <summary>
    /// Returns at once when search is already closed, so Hide and Ouvrir can call this without
    /// checking. Otherwise it blurs, empties and hides the box, clears the query and resets the
    /// scroll.
    /// </summary>
    private void FermerRecherche()
    {
        if (!_cherche)
        {
            return;
        }

        _cherche = false;

        if (_recherche != null)
        {
            _recherche.Blur();
            _recherche.Text = string.Empty;
            _recherche.IsHidden = true;
        }

        // Cleared here directly as well, so the query is empty after closing whether or not
        // emptying the box raised TextChanged.
        _requete = string.Empty;
        _scroll = 0;
    }

    /// <summary>
    /// One line of the centre grid: a recipe, a game NPC or a resource. Entrees sets exactly one of
    /// Ressource, Recette or Gibier, and DrawFiche and DrawCarte choose their layout by which one
    /// is set.
    /// </summary>
    private sealed class Entree
    {
        /// <summary>
        /// Prefixed by the kind of entry, so a recipe and a resource that share a database id still
        /// differ. It is used for the selection and for the hover keys of the cards.
        /// </summary>
        public string Id = string.Empty;

        public string Nom = string.Empty;

        public string Icone = string.Empty;

        /// <summary>
        /// Entrees always stores at least 1 here.
        /// </summary>
        public int NiveauRequis = 1;

        /// <summary>
        /// Text joined with " · ": the ingredients of a recipe, or the names of the items dropped.
        /// </summary>
        public string Detail = string.Empty;

        // Le descripteur dont vient la ligne, pour la fiche à droite.
        public ResourceDescriptor? Ressource;

        public CraftingRecipeDescriptor? Recette;

        public NPCDescriptor? Gibier;

        /// <summary>
        /// Computed on first read and kept, since Entrees does not change Nom or Detail after
        /// filling them.
        /// </summary>
        private string? _cherchable;

        /// <summary>
        /// Search matches the name and the detail together, so a word can hit either one; an
        /// ingredient name finds every recipe that uses it.
        /// </summary>
        public string Cherchable => _cherchable ??= PersonnageScreen.Normaliser(Nom + " " + Detail);

        /// <summary>
        /// The entry is unlocked when the level reaches the requirement: level 5 opens an entry
        /// that needs 5, but not one that needs 6.
        /// </summary>
        public bool Ouverte(int niveau) => NiveauRequis <= niveau;
    }

    // Texte traduit. Le nom d'un objet ou d'une ressource arrive en clé, comme partout dans le jeu.
    private static string Texte(string? contenu) => Traduction.Contenu(contenu ?? string.Empty);

    /// <summary>
    /// Amounts are formatted the same way as in the market window.
    /// </summary>
    private static string Nombre(long valeur) => MarketWindow.FormatAmount(valeur);

    // Où en est-il de son niveau, de 0 à 1.
    private static double Ratio(Player me, int metier)
    {
        // Experience threshold of the next level for this profession.
        var suivant = me.ProfessionNextLevel[metier];

        // A threshold of 0 or less counts as a full bar and returns 1. Otherwise the result is
        // experience divided by the threshold, clamped: 150 of 300 gives 0.5, and a value above
        // the threshold still gives 1.
        return suivant > 0 ? Math.Clamp((double)me.ProfessionExperience[metier] / suivant, 0, 1) : 1;
    }

    // Ce qu'il en a dans son sac.
    private static int DansLeSac(Player me, Guid objet)
    {
        // Adds the quantities of every inventory slot that holds this item, so split stacks count
        // together. Empty slots never match the id.
        return me.Inventory.Where(item => item?.ItemId == objet).Sum(item => item.Quantity);
    }

    /// <summary>
    /// Resolves the item ids of the drops to descriptors, leaves out ids with no descriptor, and
    /// removes duplicates, so an item listed by two drops appears once.
    /// </summary>
    private static IEnumerable<ItemDescriptor> ObjetsDe(IEnumerable<Drop> drops)
    {
        return drops.Select(drop => DatabaseObject<ItemDescriptor>.TryGet(drop.ItemId, out var item) ? item : null).OfType<ItemDescriptor>().Distinct();
    }

    // La liste de ce qu'on travaille avec ce métier. Recalculée seulement si les données du jeu ont changé.
    private List<Entree> Entrees()
    {
        // The key combines the profession with the counts of resources, NPCs, recipes and items.
        // The list is rebuilt when the profession changes or one of those counts differs; a change
        // that keeps every count equal reuses the cached list.
        var signature = $"{_metier}:{DatabaseObject<ResourceDescriptor>.Lookup.Count}:{DatabaseObject<NPCDescriptor>.Lookup.Count}:{DatabaseObject<CraftingRecipeDescriptor>.Lookup.Count}:{DatabaseObject<ItemDescriptor>.Lookup.Count}";
        if (signature == _signature)
        {
            return _entrees;
        }

        _signature = signature;

        var liste = new List<Entree>();

        // There are three sources. Crafting professions list the recipes assigned to them, the
        // hunting profession lists NPCs marked as game, and the other gathering professions list
        // the resources mapped to them.
        if (Professions.IsCrafting(_metier))
        {
            foreach (var recette in DatabaseObject<CraftingRecipeDescriptor>.Lookup.Values.OfType<CraftingRecipeDescriptor>().Where(recette => recette.Profession == _metier))
            {
                // A recipe is shown by the name and icon of the item it produces. When that item
                // is missing, it falls back to the recipe name and the profession icon.
                var objet = DatabaseObject<ItemDescriptor>.Get(recette.ItemId);

                liste.Add(new Entree
                {
                    Id = "recette:" + recette.Id,
                    Nom = Texte(objet?.Name ?? recette.Name),
                    Icone = objet?.Icon ?? Professions.Icon(_metier),
                    NiveauRequis = Math.Max(1, recette.ProfessionLevel),
                    Detail = string.Join(" · ", recette.Ingredients.Select(ingredient =>
                    {
                        // Ingredients whose item no longer exists become null and are removed by
                        // OfType, so they leave no empty segment between the separators.
                        var matiere = DatabaseObject<ItemDescriptor>.Get(ingredient.ItemId);

                        return matiere == null ? null : $"{ingredient.Quantity} {Texte(matiere.Name)}";
                    }).OfType<string>()),
                    Recette = recette,
                });
            }
        }
        else if (_metier == Chasseur)
        {
            foreach (var gibier in DatabaseObject<NPCDescriptor>.Lookup.Values.OfType<NPCDescriptor>().Where(npc => npc.IsGame))
            {
                // Un drop hors chasse n'est pas une récolte : on ne les mélange pas.
                var drops = gibier.Drops.Where(drop => drop.Hunting).ToList();
                // An NPC with no hunting drop shows all its drops instead, so its card is not left
                // empty. Its icon is the first resolved item, or the hunting icon when there is
                // none.
                var objets = ObjetsDe(drops.Count > 0 ? drops : gibier.Drops).ToList();

                liste.Add(new Entree
                {
                    Id = "gibier:" + gibier.Id,
                    Nom = Texte(gibier.Name),
                    Icone = objets.FirstOrDefault()?.Icon ?? Professions.Icon(Chasseur),
                    NiveauRequis = Math.Max(1, gibier.HunterLevel),
                    Detail = string.Join(" · ", objets.Select(item => Texte(item.Name))),
                    Gibier = gibier,
                });
            }
        }
        else
        {
            // Which profession a resource belongs to comes from Professions.Of.
            foreach (var ressource in DatabaseObject<ResourceDescriptor>.Lookup.Values.OfType<ResourceDescriptor>().Where(ressource => Professions.Of(ressource) == _metier))
            {
                var objets = ObjetsDe(ressource.Drops).ToList();

                liste.Add(new Entree
                {
                    Id = "ressource:" + ressource.Id,
                    Nom = Texte(ressource.Name),
                    Icone = objets.FirstOrDefault()?.Icon ?? Professions.Icon(_metier),
                    NiveauRequis = Math.Max(1, ressource.ProfessionLevel),
                    Detail = string.Join(" · ", objets.Select(item => Texte(item.Name))),
                    Ressource = ressource,
                });
            }
        }

        // Stores the new list as the cache and returns it.
        return _entrees = liste;
    }

    private List<Entree> FiltrerEtTrier(IEnumerable<Entree> entrees, int niveau)
    {
        // With _filtre 0 every entry is kept, with 1 only those unlocked at the given level, and
        // with any other value only the locked ones.
        var liste = entrees.Where(entree => _filtre == 0 || (_filtre == 1 ? entree.Ouverte(niveau) : !entree.Ouverte(niveau)));

        if (_requete.Length > 0)
        {
            // Each space-separated word must appear in Cherchable, in any order, compared
            // ordinally on text that is already normalised. A query such as "a b" keeps only the
            // entries that contain both words.
            var mots = _requete.Split(' ', StringSplitOptions.RemoveEmptyEntries);

            liste = liste.Where(entree => mots.All(mot => entree.Cherchable.Contains(mot, StringComparison.Ordinal)));
        }

        var comparateur = StringComparer.CurrentCultureIgnoreCase;

        // Sort 1 orders by name, ignoring case in the current culture. Sort 0 orders by required
        // level, then by name for equal levels. ToList builds the result once per draw.
        return _tri == 1 ? liste.OrderBy(entree => entree.Nom, comparateur).ToList() : liste.OrderBy(entree => entree.NiveauRequis).ThenBy(entree => entree.Nom, comparateur).ToList();
    }

    // L'entrée montrée dans la fiche. Sinon la première de la liste.
    private Entree? Choisie()
    {
        // Looks in the full list, not the filtered one, so the sheet keeps showing an entry even
        // when the filter or the search hides its card.
        var entrees = Entrees();

        // When no id matches, it takes the lowest required level; OrderBy is stable, so ties keep
        // the list order. The result is null only when the profession has no entries at all.
        return entrees.FirstOrDefault(entree => entree.Id == _choisie) ?? entrees.OrderBy(entree => entree.NiveauRequis).FirstOrDefault();
    }

    private void Ouvrir(int metier)
    {
        // Clicking the current profession keeps its selection, scroll and search.
        if (metier == _metier)
        {
            return;
        }

        _metier = metier;
        _choisie = string.Empty;
        _scroll = 0;
        FermerRecherche();
    }

    /// <summary>
    /// Label of the current sort, shown inside the sort box.
    /// </summary>
    private string NomDuTri => _tri == 1 ? Strings.Professions.SortName.ToString() : Strings.Professions.SortLevel.ToString();

    /// <summary>
    /// Heading of the grid: recipes, game or resources, depending on the profession.
    /// </summary>
    private string TitreDeLaListe => (Professions.IsCrafting(_metier) ? Strings.Professions.Recipes : _metier == Chasseur ? Strings.Professions.Game : Strings.Professions.Resources).ToString();

    /// <summary>
    /// Names of the crafting tables mapped to this profession, translated and sorted. The list is
    /// rebuilt on every call, and both DrawBonus and DrawFiche call it each frame.
    /// </summary>
    private static List<string> Ateliers(int metier)
    {
        return DatabaseObject<CraftingTableDescriptor>.Lookup.Values.OfType<CraftingTableDescriptor>()
            .Where(atelier => MetiersArtisanat.MetierDeLAtelier(atelier) == metier)
            .Select(atelier => Texte(atelier.Name))
            .OrderBy(nom => nom, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    // ------------------------------------------------------------------------
    // Dessin.
    // ------------------------------------------------------------------------

    protected override void Dessiner(Renderer.Base renderer, long now)
    {
        // The frame and the title bar are drawn even without a local player; everything after the
        // check needs one.
        DessinerCadre(renderer);

        var top = DessinerBarre(renderer, Strings.Professions.Title);

        if (Globals.Me is not { } me)
        {
            return;
        }

        // Le total des niveaux, à gauche de l'onglet.
        var base1 = _d.Y(23);

        // Sums ProfessionLevel over indices 0 to 8. The cap drawn beside it is nine times the
        // maximum level, so a maximum of 9 gives 81.
        var total = Enumerable.Range(0, NombreDeMetiers).Sum(me.ProfessionLevel);

        // Text is placed right to left from here. Each TextRight call returns its width, which is
        // taken off before the next piece: 5 between the cap and the total, then 8 before the
        // title.
        var droite = top - _d.L(18);

        // D'abord le plafond, pour qu'il soit posé contre la limite et que le total occupe la même
        // ligne de base. Mesurer les deux au même endroit et les superposer laissait "49 / 81"
        // chevaucher les barres, pas même un blanc entre les deux.
        var largeurPlafond = TechniqueArt.TextRight(renderer, TechniqueArt.Body, Pt(12), $"/ {NombreDeMetiers * me.ProfessionMaximumLevel}",
            droite, base1 + _d.L(1), A(TechniqueArt.Dim));

        droite -= largeurPlafond + _d.L(5);

        var largeurTotal = TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(Marge), $"{total}", droite, base1, A(TechniqueArt.Gold));

        droite -= largeurTotal + _d.L(8);

        // Le titre, mesuré comme le reste, et posé juste devant le total.
        var titre = Strings.Professions.TotalLevel.ToString().ToUpperInvariant();
        // The title is measured first because Spaced draws from its left edge, so that edge is
        // droite minus the width. The value 10 of CardGap serves as the font size here.
        var largeur = TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, Pt(CardGap), titre, _d.Em(0.16f, CardGap));

        TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(CardGap), titre, droite - largeur, base1 + _d.L(1), _d.Em(0.16f, CardGap), A(TechniqueArt.Dim));

        // DrawCentre refreshes _grille and _rangees on each draw, and the wheel handler reads them
        // between frames.
        DrawRail(renderer, me);
        DrawCentre(renderer, me);
        DrawFiche(renderer, me);
    }

    protected override void DessinerDessus(Renderer.Base renderer, long now)
    {
        DessinerEtiquette(renderer, now);
    }

    // ------------------------------------------------------------------------
    // Les métiers, à gauche.
    // ------------------------------------------------------------------------

    private void Panel(Renderer.Base renderer, Rectangle rect)
    {
        TechniqueArt.Patch(renderer, "tech_panneau.png", rect, A(TechniqueArt.White), 12);
    }

    // Une barre sobre : le rail derrière, le remplissage par dessus, le long du flanc lumineux.
    private void Jauge(Renderer.Base renderer, Rectangle rect, float part, Color clair, Color sombre)
    {
        // A rectangle with zero or negative size draws nothing.
        if (rect.Width <= 0 || rect.Height <= 0)
        {
            return;
        }

        TechniqueArt.Fill(renderer, rect, A(TechniqueArt.White, 0.07f));

        // The filled width is the clamped ratio times the width, rounded: a ratio of 0.333 on 200
        // fills 67. When the rounded width is 0, only the track is drawn.
        var rempli = (int)MathF.Round(rect.Width * Math.Clamp(part, 0, 1));

        if (rempli > 0)
        {
            // The fill goes from the dark colour on the left to the light one on the right, with
            // their midpoint in between.
            TechniqueArt.FillHorizontal(renderer, new Rectangle(rect.X, rect.Y, rempli, rect.Height), A(sombre), A(TechniqueArt.Mix(clair, sombre, 0.5f)), A(clair));
        }
    }

    private IGameTexture? IconeDe(string icone)
    {
        // Looks the name up among item textures; the result is null when there is no content
        // manager.
        return Globals.ContentManager?.GetTexture(TextureType.Item, icone);
    }

    private void Icone(Renderer.Base renderer, string icone, Rectangle carre, float alpha = 1)
    {
        var texture = IconeDe(icone);
        if (texture == null)
        {
            return;
        }

        // A missing texture draws nothing. The icon is drawn square, no wider than the box, and
        // centred on both axes.
        var taille = Math.Min(carre.Width, TailleIcone(texture.Width));

        EntityPanel.GalvoriaHud.Draw(renderer, texture, carre.X + (carre.Width - taille) / 2, carre.Y + (carre.Height - taille) / 2, taille, taille, A(TechniqueArt.White, alpha), 0, 0, 1, 1);
    }

    private void DrawRail(Renderer.Base renderer, Player me)
    {
        Panel(renderer, _d.R(RailLeft, BodyTop, RailWidth, BodyHeight));

        // La récolte et l'artisanat, deux familles, deux titres : sans eux le rail est une liste de neuf,
        // on ne sait pas laquelle sert à quoi.
        var y = 70f;

        // The y values start at 70. A section title adds 22 and each profession adds 52, so the
        // gathering rows end at 92 + 5 * 52 = 352. After the gap of 8 and the second title, the
        // crafting rows fill 382 to 590.
        y = SectionDuRail(renderer, y, (string)Strings.Professions.TabGathering);

        for (var metier = 0; metier < NombreDeRecoltes; metier++)
        {
            y = EntreeDuRail(renderer, y, metier, me);
        }

        y += 8;
        y = SectionDuRail(renderer, y, (string)Strings.Professions.TabCrafting);

        for (var metier = NombreDeRecoltes; metier < NombreDeMetiers; metier++)
        {
            y = EntreeDuRail(renderer, y, metier, me);
        }

        // En bas.
        var lignes = TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(11.5f), (string)Strings.Professions.RailHint, _d.L(200), 3);

        var base1 = _d.Y(722);

        // Hint lines are drawn from the last one upward, starting at the bottom baseline, so the
        // block stays anchored to the bottom whether it wraps to one, two or three lines.
        for (var i = lignes.Count - 1; i >= 0; i--)
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(11.5f), lignes[i], _d.X(26), base1 - _d.L(7), A(TechniqueArt.Dim));

            base1 -= _d.L(RailLeft);
        }
    }

    // Le titre d'une famille de métiers, suivi d'un filet jusqu'au bord du rail.
    private float SectionDuRail(Renderer.Base renderer, float y, string titre)
    {
        // The rule starts after the spaced title and runs to the inner edge of the rail, using the
        // width the title returned.
        var base1 = _d.Y(y + 8);

        var largeur = TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(11), titre.ToUpperInvariant(), _d.X(30), base1, _d.Em(0.18f, 11),
            A(TechniqueArt.Dim));

        TechniqueArt.Fill(renderer, new Rectangle(_d.X(38f) + largeur, base1, _d.X(226f) - _d.X(38f) - largeur, 1), A(TechniqueArt.Line));

        // Next free y, 22 below the start of the title.
        return y + 22;
    }

    private float EntreeDuRail(Renderer.Base renderer, float y, int metier, Player me)
    {
        // Row box of 208 by 50. The method returns y + 52, leaving 2 between rows.
        var carre = _d.R(22, y, 208, 50);
        var actif = metier == _metier;
        var survol = $"rail-{metier}";
        var teinte = Professions.Tint(metier);

        // The active row gets a gradient, an outline and a bar 3 wide on its left. A hovered
        // inactive row gets a faint fill instead.
        if (actif)
        {
            TechniqueArt.FillHorizontal(renderer, carre, A(TechniqueArt.Ki, 0.18f), A(TechniqueArt.Ki, 0.08f), A(TechniqueArt.Ki, 0.02f));
            TechniqueArt.Outline(renderer, carre, A(TechniqueArt.Ki, 0.45f));
            TechniqueArt.Fill(renderer, new Rectangle(carre.X, carre.Y, _d.L(3), carre.Height), A(TechniqueArt.Ki));
        }
        else if (IsHot(survol))
        {
            TechniqueArt.Fill(renderer, carre, A(TechniqueArt.White, 0.04f));
            TechniqueArt.Outline(renderer, carre, A(TechniqueArt.Line));
        }

        // L'icône du métier, propre à celui-là.
        var icone = _d.L(30);

        Icone(renderer, Professions.Icon(metier), new Rectangle(carre.X + _d.L(9), carre.Y + (carre.Height - icone) / 2 - _d.L(3), icone, icone));

        // Le niveau à droite, le nom à gauche.
        var titreY = carre.Y + _d.L(17);

        var niveau = Strings.Professions.Level.ToString(me.ProfessionLevel(metier));
        // The level is placed first, at the right. Its returned width limits the name, which is
        // cut to one line in the space between the icon and the level.
        var largeurNiveau = TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(12.5f), niveau, carre.Right - _d.L(CardGap), titreY, A(actif ? TechniqueArt.Text : teinte));

        var nom = TechniqueArt.Wrap(renderer, TechniqueArt.Label, Pt(13), Professions.Name(metier), carre.Right - _d.L(Marge) - largeurNiveau - (carre.X + _d.L(46)), 1).FirstOrDefault();

        TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, Pt(13), nom ?? string.Empty, carre.X + _d.L(46), titreY, A(actif ? TechniqueArt.Text : BodyLight));

        // Sous le nom, et contre le bord du carton, la jauge de son expérience.
        Jauge(renderer, new Rectangle(carre.X + _d.L(46), carre.Y + _d.L(32), carre.Width - _d.L(56), _d.L(4)), (float)Ratio(me, metier), TechniqueArt.Mix(teinte, TechniqueArt.White, 0.8f), TechniqueArt.Mix(teinte, TechniqueArt.Black, 0.7f));

        var choix = metier;

        // Clicking the row opens this profession through Ouvrir, which ignores the profession
        // already shown.
        AddHit(carre, survol, () => Ouvrir(choix));

        return y + 50 + 2;
    }

    // ------------------------------------------------------------------------
    // Les recettes, au centre.
    // ------------------------------------------------------------------------

    private void DrawCentre(Renderer.Base renderer, Player me)
    {
        Panel(renderer, _d.R(CenterLeft, BodyTop, CenterWidth, BodyHeight));

        var gauche = 264f;

        // Reset before any early return, so after an empty list the wheel finds no rows and no
        // grid area left from a previous frame.
        _grille = default;
        _rangees = 0;

        DrawHeader(renderer, me, gauche);
        DrawBonus(renderer, me, gauche);

        var niveau = me.ProfessionLevel(_metier);

        var toutes = Entrees();
        var liste = FiltrerEtTrier(toutes, niveau);

        // Counts the unlocked entries among all entries, ignoring the filter and the search, for
        // the unlocked-of-total label.
        var ouvertes = toutes.Count(entree => entree.Ouverte(niveau));
        var compte = (_metier == Chasseur ? Strings.Professions.GameUnlockedCount : Strings.Professions.UnlockedCount).ToString(ouvertes, toutes.Count);

        // While a query is active, the heading becomes the number of results in the filtered list.
        DessinerOutils(renderer, _requete.Length > 0 ? Strings.Professions.Results.ToString(liste.Count) : TitreDeLaListe, compte, Professions.Tint(_metier));

        // Pas de métier sans rien qui s'y rattache : un métier toujours fermé, c'est trompeur.
        if (toutes.Count == 0)
        {
            var message = (Professions.IsCrafting(_metier) ? Strings.Professions.NoRecipe : _metier == Chasseur ? Strings.Professions.NoGame : Strings.Professions.NoResource).ToString();

            var lignes = TechniqueArt.Wrap(renderer, TechniqueArt.Label, Pt(13.5f), message, _d.L(668), 3);

            foreach (var (ligne, i) in lignes.Select((ligne, index) => (ligne, index)))
            {
                TechniqueArt.TextCenter(renderer, TechniqueArt.Label, Pt(13.5f), ligne, _d.X(598), _d.Y(392 + i * 18), A(TechniqueArt.Soft));
            }

            return;
        }

        // Entries exist but the filter or the search removed them all. The message depends on
        // whether a query is active.
        if (liste.Count == 0)
        {
            TechniqueArt.TextCenter(renderer, TechniqueArt.Label, Pt(14), (string)(_requete.Length > 0 ? Strings.Professions.NoResult : Strings.Professions.NothingHere), _d.X(598), _d.Y(392), A(TechniqueArt.Soft));

            return;
        }

        // Two cards per row, rounded up: 7 entries make 4 rows.
        _rangees = (liste.Count + 1) / 2;

        // Clamped again on each draw, because the list can shrink after a filter or a search
        // changes it.
        _scroll = Math.Clamp(_scroll, 0, Math.Max(0, _rangees - VisibleRows));

        _grille = _d.R(gauche, GridTop, 668, 398);

        // Cards are clipped to the grid area, and the clip opened here is closed after the loop.
        var masque = TechniqueArt.BeginClip(renderer, _grille);

        // Draws at most 8 cards, starting at index _scroll * 2. With _scroll 1 and 11 entries, it
        // draws indices 2 to 9. rangee % 2 gives the column and rangee / 2 the row.
        for (var i = _scroll * 2; i < liste.Count && i - (_scroll * 2) < 2 * VisibleRows; i++)
        {
            var rangee = i - (_scroll * 2);

            // Cards step 329 + 10 across and 92 + 10 down.
            DrawCarte(renderer, liste[i], gauche + (rangee % 2) * (CardWidth + CardGap), GridTop + (rangee / 2) * (CardHeight + 10), niveau);
        }

        TechniqueArt.EndClip(renderer, masque);

        // La piste, à droite de la grille, seulement s'il y a de quoi défiler.
        if (_rangees > VisibleRows)
        {
            // Track 3 wide, 5 to the right of the grid, as tall as the grid.
            var piste = new Rectangle(_grille.Right + _d.L(5), _grille.Y, _d.L(3), _grille.Height);

            TechniqueArt.Fill(renderer, piste, A(TechniqueArt.White, 0.05f));

            // Thumb height is the visible share of rows, at least _d.L(24): 4 of 8 rows give half
            // the track. Its top moves over the remaining track in proportion to _scroll /
            // (_rangees - 4), so scroll 2 out of 4 puts it halfway.
            var hauteur = Math.Max(_d.L(24), piste.Height * VisibleRows / _rangees);
            var haut = piste.Y + ((piste.Height - hauteur) * _scroll / Math.Max(1, _rangees - VisibleRows));

            TechniqueArt.Fill(renderer, new Rectangle(piste.X, haut, piste.Width, hauteur), A(TechniqueArt.Line2));
        }
    }

    private void DrawHeader(Renderer.Base renderer, Player me, float gauche)
    {
        // Header band 668 wide from the grid's left edge, tinted with the colour of the
        // profession.
        var entete = _d.R(gauche, 74, 668, HeaderHeight);
        var teinte = Professions.Tint(_metier);

        TechniqueArt.FillHorizontal(renderer, entete, A(teinte, 0.14f), A(teinte, 0.05f), A(teinte, 0.02f));
        TechniqueArt.Outline(renderer, entete, A(teinte, 0.3f));

        // L'icône du métier, à gauche.
        var carre = _d.R(gauche + RailLeft, 86, BonusHeight, BonusHeight);

        Hexagone(renderer, carre, teinte, IconeDe(Professions.Icon(_metier)), TechniqueArt.White, false);

        var texteGauche = _d.X(gauche + 84);

        TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(24), Professions.Name(_metier).ToUpperInvariant(), texteGauche, _d.Y(HeaderHeight), A(TechniqueArt.Text));

        TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12), Professions.Subtitle(_metier), texteGauche, _d.Y(122), A(TechniqueArt.Soft));

        // Son niveau, et l'expérience qui reste avant le suivant.
        var niveau = me.ProfessionLevel(_metier);

        // On pose le chiffre à droite, et l'étiquette ajustée juste devant lui. Dans l'ordre inverse,
        // son espacement la traversait et la faisait recouvrir le chiffre.
        var droite = entete.Right - _d.L(Marge);

        TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(30), $"{niveau}", droite, _d.Y(110), A(TechniqueArt.Gold));

        // Measured after drawing, so the spaced label can end 10 before the number.
        var largeurChiffre = TechniqueArt.Measure(renderer, TechniqueArt.Heavy, Pt(30), $"{niveau}").X;

        TechniqueArt.SpacedRight(renderer, TechniqueArt.Label, Pt(CardGap), Strings.Professions.LevelCaps.ToString().ToUpperInvariant(), droite - largeurChiffre - _d.L(CardGap), _d.Y(112), _d.Em(0.16f, CardGap), A(TechniqueArt.Dim));

        var experience = me.ProfessionExperience[_metier];
        var suivant = me.ProfessionNextLevel[_metier];

        var barre = _d.Y(158);

        Jauge(renderer, new Rectangle(entete.X + _d.L(RailLeft), barre, entete.Width - _d.L(28), _d.L(7)), (float)Ratio(me, _metier), TechniqueArt.Mix(teinte, TechniqueArt.White, 0.7f), TechniqueArt.Mix(teinte, TechniqueArt.Black, 0.6f));

        // Remaining experience is the threshold minus the current experience, shown with the next
        // level number. A threshold of 0 or less shows the maximum-level text and hides the value
        // on the right.
        var reste = suivant > 0 ? Strings.Professions.ExperienceLeft.ToString(Nombre(suivant - experience), niveau + 1) : Strings.Professions.MaximumLevel.ToString();

        TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(11.5f), reste, entete.X + _d.L(RailLeft), barre - _d.L(11), A(BodyLight));

        if (suivant > 0)
        {
            TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(12), Strings.Professions.ExperienceValue.ToString(Nombre(experience), Nombre(suivant)), entete.Right - _d.L(RailLeft), barre - _d.L(11), A(TechniqueArt.Text));
        }
    }

    // Les caractéristiques de la spécialisation, avec leur valeur réelle à ce niveau.
    private void DrawBonus(Renderer.Base renderer, Player me, float gauche)
    {
        var carre = _d.R(gauche, BonusTop, 668, BonusHeight);

        TechniqueArt.Fill(renderer, carre, A(TechniqueArt.White, 0.025f));
        TechniqueArt.Outline(renderer, carre, A(TechniqueArt.Line));

        var niveau = me.ProfessionLevel(_metier);

        List<(string Libelle, string Valeur)> caracteristiques;
        // Gathering shows two bonuses that grow linearly with level: level 12 at 0.5 per level
        // passes 6 to Professions.Percent. Crafting shows the precise chance and the count of
        // unlocked recipes.
        if (!Professions.IsCrafting(_metier))
        {
            caracteristiques =
            [
                (Professions.SpeedLabel(_metier), Strings.Professions.Bonus.ToString(Professions.Percent(niveau * me.ProfessionFirstBonusPerLevel(_metier)))),
                (Strings.Professions.RareChance.ToString(), Strings.Professions.Bonus.ToString(Professions.Percent(niveau * me.ProfessionRarityPerLevel))),
            ];
        }
        else
        {
            var toutes = Entrees();

            caracteristiques =
            [
                (Professions.SpeedLabel(_metier), $"{Professions.Percent(me.PreciseChance(_metier))} %"),
                (Strings.Professions.RecipesUnlocked.ToString(), Strings.Professions.Ratio.ToString(toutes.Count(entree => entree.Ouverte(niveau)), toutes.Count)),
            ];
        }

        // This is the same list object, not a copy, and the workshop item is appended to it.
        var caracteristiques2 = caracteristiques;

        // Workshops are added only for crafting professions with at least one table, giving a
        // third column. The label is plural when there is more than one table.
        if (Professions.IsCrafting(_metier) && Ateliers(_metier) is { Count: > 0 } ateliers)
        {
            caracteristiques2.Add(((ateliers.Count > 1 ? Strings.Professions.Workshops : Strings.Professions.Workshop).ToString(), string.Join(", ", ateliers)));
        }

        TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(CardGap), Strings.Professions.WhatYourLevelGives.ToString().ToUpperInvariant(), carre.X + _d.L(RailLeft), carre.Y + _d.L(RailLeft), _d.Em(0.16f, CardGap), A(TechniqueArt.Dim));

        // The columns share the width minus 28 equally, two or three of them.
        var colonne = (carre.Width - _d.L(28)) / caracteristiques2.Count;

        for (var i = 0; i < caracteristiques2.Count; i++)
        {
            var (libelle, valeur) = caracteristiques2[i];

            var x = carre.X + _d.L(RailLeft) + (i * colonne);

            // The value is drawn first and cut to one line. The label takes what is left of the
            // column and is skipped when that is under _d.L(40).
            var largeurValeur = TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(15), TechniqueArt.Wrap(renderer, TechniqueArt.Heavy, Pt(15), valeur, colonne - _d.L(16), 1).FirstOrDefault(), x, carre.Y + _d.L(37), A(i == 0 ? TechniqueArt.Gold : TechniqueArt.Text));

            var largeurLibelle = colonne - largeurValeur - _d.L(24);
            if (largeurLibelle > _d.L(40))
            {
                TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(11.5f), TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(11.5f), libelle, largeurLibelle, 1).FirstOrDefault(), x + largeurValeur + _d.L(8), carre.Y + _d.L(38), A(BodyLight));
            }

            // Separators go before every column except the first.
            if (i > 0)
            {
                TechniqueArt.Fill(renderer, new Rectangle(x - _d.L(CardGap), carre.Y + _d.L(10), 1, carre.Height - _d.L(20)), A(TechniqueArt.Line));
            }
        }
    }

    private void DessinerOutils(Renderer.Base renderer, string titre, string compte, Color teinte)
    {
        var base1 = _d.Y(273);
        var gauche = _d.X(264);
        var droite = _d.X(932);
        var hauteur = _d.L(ToolsHeight);
        var haut = _d.Y(ToolsTop);

        // Les filtres, à droite, du dernier au premier — ainsi chaque caisse commence là où la
        // suivante s'arrête, sans qu'on ait à connaître les largeurs d'avance.
        string[] filtres = [Strings.Professions.FilterAll.ToString(), Strings.Professions.FilterUnlocked.ToString(), Strings.Professions.FilterLocked.ToString()];

        for (var i = filtres.Length - 1; i >= 0; i--)
        {
            // Each filter box is its text width plus 20, and 5 separates the boxes.
            var largeur = TechniqueArt.Measure(renderer, TechniqueArt.Label, Pt(12), filtres[i]).X + _d.L(20);
            var caisse = new Rectangle(droite - largeur, haut + ((hauteur - _d.L(28)) / 2), largeur, _d.L(28));
            var actif = _filtre == i;
            var survol = $"filtre-{i}";

            TechniqueArt.Fill(renderer, caisse, actif ? A(TechniqueArt.Gold, 0.12f) : A(TechniqueArt.White, 0.03f));
            TechniqueArt.Outline(renderer, caisse, A(actif ? TechniqueArt.Gold : IsHot(survol) ? TechniqueArt.Line2 : TechniqueArt.Line));
            TechniqueArt.TextCenter(renderer, TechniqueArt.Label, Pt(12), filtres[i], caisse.X + caisse.Width / 2, base1, A(actif || IsHot(survol) ? TechniqueArt.Text : TechniqueArt.Soft));

            // A for-loop variable is shared across iterations in C#, so the lambda captures this
            // copy; capturing i would see the value it holds after the loop.
            var choix = i;

            // Changing the filter returns the grid to its first row.
            AddHit(caisse, survol, () => { _filtre = choix; _scroll = 0; });

            droite -= largeur + _d.L(5);
        }

        // L'outil de tri, un filtre à part, qui change au clic.
        droite -= _d.L(7);

        var tri = $"{Strings.Professions.SortTool} : {NomDuTri}";

        // The sort box adds 34 to its text width, room for the padding and the arrow drawn near
        // its right edge.
        var largeurTri = TechniqueArt.Measure(renderer, TechniqueArt.Label, Pt(12), tri).X + _d.L(ToolsHeight);
        var caisseTri = new Rectangle(droite - largeurTri, haut + ((hauteur - _d.L(28)) / 2), largeurTri, _d.L(28));

        var survolTri = IsHot("outil:tri");

        TechniqueArt.Fill(renderer, caisseTri, A(new Color(255, 10, 14, 24)));
        TechniqueArt.Outline(renderer, caisseTri, A(survolTri ? TechniqueArt.Line2 : TechniqueArt.Line));
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, Pt(12), tri, caisseTri.X + _d.L(CardGap), base1, A(survolTri ? TechniqueArt.Text : TechniqueArt.Soft));
        Triangle(renderer, caisseTri.Right - _d.L(18), base1, _d.L(9), _d.L(5), false, A(survolTri ? TechniqueArt.Ki : TechniqueArt.Soft));

        if (survolTri)
        {
            Etiqueter("outil:tri", caisseTri, Strings.Professions.SortHint);
        }

        // The sort alternates 0, 1, 0 on each click and returns the grid to its first row.
        AddHit(caisseTri, "outil:tri", () => { _tri = (_tri + 1) % 2; _scroll = 0; });

        // Et la loupe ouvre le champ, là où il était.
        droite -= largeurTri + _d.L(7);

        var caisseLoupe = new Rectangle(droite - _d.L(30), haut + ((hauteur - _d.L(30)) / 2), _d.L(30), _d.L(30));
        var survolLoupe = IsHot("outil:loupe");

        // While searching, the magnifier box is lit and shows a cross that closes the search;
        // otherwise it shows a magnifier that opens it.
        if (_cherche)
        {
            TechniqueArt.FillVertical(renderer, caisseLoupe, A(new Color(255, 255, 194, 122)), A(new Color(255, 224, 117, 26)));
            TechniqueArt.Outline(renderer, caisseLoupe, A(new Color(255, 255, 194, 122)));
        }
        else
        {
            TechniqueArt.Fill(renderer, caisseLoupe, A(new Color(255, 10, 14, 24)));
            TechniqueArt.Outline(renderer, caisseLoupe, A(survolLoupe ? TechniqueArt.Line2 : TechniqueArt.Line));
        }

        var couleurLoupe = A(_cherche ? new Color(255, 23, 11, 2) : survolLoupe ? TechniqueArt.White : TechniqueArt.Soft);
        var iconeLoupe = _d.L(RailLeft);

        Lisser(_cherche ? "tech_croix.png" : "inv_loupe.png", new Rectangle(caisseLoupe.X + ((caisseLoupe.Width - iconeLoupe) / 2), caisseLoupe.Y + ((caisseLoupe.Height - iconeLoupe) / 2), iconeLoupe, iconeLoupe), couleurLoupe);

        if (survolLoupe)
        {
            Etiqueter("outil:loupe", caisseLoupe, _cherche ? Strings.Inventaire.CloseSearch : Strings.Professions.SearchTool);
        }

        AddHit(caisseLoupe, "outil:loupe", BasculerRecherche);

        // Whatever remains left of droite is free for the title or the search field.
        droite -= _d.L(30) + _d.L(CardGap);

        // Le titre, à gauche. Le champ de recherche s'y substitue quand il est ouvert.
        if (_cherche)
        {
            // The field starts at the left edge, is at most _d.L(292) wide, and never reaches past
            // the room the tools leave.
            var champ = new Rectangle(gauche, haut, Math.Min(_d.L(ChampLargeur), droite - gauche), hauteur);

            TechniqueArt.Fill(renderer, champ, A(new Color(255, 7, 10, 18)));
            TechniqueArt.Outline(renderer, champ, A(TechniqueArt.Ki));

            Lisser("inv_loupe.png", new Rectangle(champ.X + _d.L(CardGap), champ.Y + ((champ.Height - iconeLoupe) / 2), iconeLoupe, iconeLoupe), A(TechniqueArt.Soft));

            // The placeholder shows only while the text box is empty.
            if (string.IsNullOrEmpty(_recherche?.Text))
            {
                TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(13.5f), Strings.Professions.SearchPlaceholder.ToString(), champ.X + _d.L(32), base1, A(TechniqueArt.Dim));
            }

            // Le métier reste lisible derrière ce qu'on tape.
            if (_requete.Length > 0)
            {
                TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(12), titre, champ.Right - _d.L(CardGap), base1, A(teinte));
            }

            // The usual title and count are not drawn while searching.
            return;
        }

        Dungeons.DungeonHud.Diamond(renderer, gauche + _d.L(6), base1, _d.L(CardGap), A(teinte));

        // The title is cut to one line. Its width places the count 12 after it, and the count
        // takes what remains before the tools.
        var largeurTitre = TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(22), TechniqueArt.Wrap(renderer, TechniqueArt.Heavy, Pt(22), titre.ToUpperInvariant(), droite - gauche - _d.L(24), 1).FirstOrDefault(), gauche + _d.L(20), base1, A(TechniqueArt.Text));

        TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(13), TechniqueArt.Wrap(renderer, TechniqueArt.Heavy, Pt(13), compte, droite - (gauche + _d.L(20) + largeurTitre + _d.L(12)), 1).FirstOrDefault(), gauche + _d.L(20) + largeurTitre + _d.L(12), base1 + _d.L(2), A(TechniqueArt.Dim));
    }

    // Une carte de la grille, deux par rangée.
    private void DrawCarte(Renderer.Base renderer, Entree entree, float x, float y, int niveau)
    {
        var carte = _d.R(x, y, CardWidth, CardHeight);
        var ouverte = entree.Ouverte(niveau);
        var active = entree.Id == _choisie;
        var survol = "carte-" + entree.Id;
        var hot = IsHot(survol);

        // Styles take precedence in this order: the selected card, then an unlocked one with a
        // green tint, then a locked one. Hover brightens the last two.
        if (active)
        {
            TechniqueArt.FillHorizontal(renderer, carte, A(TechniqueArt.Ki, 0.14f), A(TechniqueArt.Ki, 0.06f), A(TechniqueArt.Ki, 0.02f));
            TechniqueArt.Outline(renderer, carte, A(TechniqueArt.Ki));
            TechniqueArt.Fill(renderer, new Rectangle(carte.X, carte.Y, _d.L(3), carte.Height), A(TechniqueArt.Ki));
        }
        else if (ouverte)
        {
            TechniqueArt.FillHorizontal(renderer, carte, A(TechniqueArt.Green, hot ? 0.12f : 0.07f), A(TechniqueArt.Green, 0.03f), A(TechniqueArt.Green, 0.01f));
            TechniqueArt.Outline(renderer, carte, A(hot ? TechniqueArt.Line2 : TechniqueArt.Line));
        }
        else
        {
            TechniqueArt.Fill(renderer, carte, A(TechniqueArt.White, hot ? 0.05f : 0.025f));
            TechniqueArt.Outline(renderer, carte, A(hot ? TechniqueArt.Line2 : TechniqueArt.Line));
        }

        // L'icône à gauche, encadrée.
        var teinte = Professions.Tint(_metier);

        // Locked icons are drawn at 0.4 alpha with the locked flag set on the hexagon.
        Hexagone(renderer, _d.R(x + CardGap, y + 19, 54, 54), ouverte ? teinte : TechniqueArt.Line2, IconeDe(entree.Icone), ouverte ? TechniqueArt.White : TechniqueArt.Alpha(TechniqueArt.White, 0.4f), !ouverte);

        var gaucheTexte = carte.X + _d.L(74);
        var hautTexte = carte.Y + _d.L(21);

        // Le niveau que ça demande, en couleur, et le nom. Ce que le jeu réclame, pas le niveau du joueur.
        var chiffre = ouverte ? (_metier == Chasseur ? Strings.Professions.GameUnlocked : Strings.Professions.Unlocked).ToString() : Strings.Professions.Level.ToString(entree.NiveauRequis);

        // The right side shows the unlocked label or the required level, and its width bounds the
        // name.
        var largeurChiffre = TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(12.5f), chiffre, carte.Right - _d.L(12), hautTexte, A(ouverte ? TechniqueArt.Green : TechniqueArt.Text));

        var largeurNom = carte.Right - _d.L(12) - largeurChiffre - _d.L(CardGap) - gaucheTexte;

        TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(16.5f), TechniqueArt.Wrap(renderer, TechniqueArt.Heavy, Pt(16.5f), entree.Nom, largeurNom, 1).FirstOrDefault(), gaucheTexte, hautTexte, A(ouverte ? TechniqueArt.Text : BodyLight));

        // The levels still missing are the requirement minus the current level: 10 - 7 = 3.
        if (!ouverte)
        {
            // Les niveaux qui manquent encore, discrètement, sous le niveau demandé.
            TechniqueArt.TextRight(renderer, TechniqueArt.Body, Pt(11), Strings.Professions.LevelsLeft.ToString(entree.NiveauRequis - niveau), carte.Right - _d.L(12), carte.Y + _d.L(40), A(TechniqueArt.Dim));
        }

        // The detail wraps to two lines. On locked cards it is 90 narrower, so it does not run
        // under the missing-levels text.
        var detail = TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(11.5f), entree.Detail, carte.Right - _d.L(12) - gaucheTexte - (ouverte ? 0 : _d.L(90)), 2);

        for (var i = 0; i < detail.Count; i++)
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(11.5f), detail[i], gaucheTexte, carte.Y + _d.L(41 + i * 15), A(TechniqueArt.Soft));
        }

        // Et en dessous, sur une ligne, ce que l'entrée demande et rapporte : le temps et l'expérience
        // d'une recette, le niveau et l'expérience d'un gibier, l'expérience d'une ressource.
        var effort = entree.Recette != null ? entree.Recette.ProfessionExperience > 0 ? Strings.Workshop.TimeAndExperience.ToString(System.Math.Max(1, entree.Recette.Time / 1000), entree.Recette.ProfessionExperience) : Strings.Workshop.TimeOnly.ToString(System.Math.Max(1, entree.Recette.Time / 1000)) : entree.Gibier is { } gibier ? Strings.Professions.MonsterLevel.ToString(gibier.Level) + (gibier.HunterExperience > 0 ? " · " + Strings.Professions.HunterExperience.ToString(gibier.HunterExperience) : string.Empty) : entree.Ressource is { ProfessionExperience: > 0 } ressource ? Strings.Professions.ResourceExperience.ToString(ressource.ProfessionExperience) : string.Empty;

        // Recipe time is in milliseconds and is shown as whole seconds, at least 1: 2500 gives 2
        // and 400 gives 1. Game shows the monster level, plus hunter experience when it is above
        // 0. A resource shows its experience only when above 0. Otherwise the line is empty and
        // skipped.
        if (effort.Length > 0)
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, Pt(11), TechniqueArt.Wrap(renderer, TechniqueArt.Label, Pt(11), effort, carte.Right - _d.L(12) - gaucheTexte, 1).FirstOrDefault(), gaucheTexte, carte.Y + _d.L(77), A(TechniqueArt.Dim));
        }

        var id = entree.Id;

        // Clicking a card selects it for the sheet by its id.
        AddHit(carte, survol, () => _choisie = id);
    }

    // ------------------------------------------------------------------------
    // La fiche de celui qu'on regarde, à droite.
    // ------------------------------------------------------------------------

    private void DrawFiche(Renderer.Base renderer, Player me)
    {
        Panel(renderer, _d.R(FicheLeft, BodyTop, FicheWidth, BodyHeight));

        // Tout à 16 du bord de la carte, pour finir 16 avant son bord droit.
        var bord = _d.X(FicheLeft + Marge);
        var large = _d.L(FicheWidth - (2 * Marge));

        // Picks from the unfiltered list, so a card hidden by the filter can still fill the sheet.
        var entree = Choisie();

        // Null only when the profession has no entries at all. The hint then wraps to up to 6
        // lines, 16 apart.
        if (entree == null)
        {
            var message = (_metier == Chasseur ? Strings.Professions.OtherMonsters : Strings.Professions.PickHint).ToString();
            float y = 98;
            foreach (var ligne in TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12.5f), message, large, 6))
            {
                TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12.5f), ligne, bord, _d.Y(y), A(BodyLight));
                y += Marge;
            }

            return;
        }

        var niveau = me.ProfessionLevel(_metier);
        var ouverte = entree.Ouverte(niveau);
        var teinte = Professions.Tint(_metier);

        // Une vitrine, avec l'icône au centre et une lueur de la couleur du métier.
        var vitrine = _d.R(970, 70, 244, 150);

        TechniqueArt.FillVertical(renderer, vitrine, A(new Color(255, 10, 18, 32)), A(new Color(255, 13, 21, 36)));
        TechniqueArt.Glow(renderer, vitrine.X + vitrine.Width / 2f, vitrine.Y + vitrine.Height * 0.55f, _d.L(100), A(ouverte ? teinte : TechniqueArt.Line2, 0.26f), true);
        TechniqueArt.Outline(renderer, vitrine, A(TechniqueArt.Line));

        var visuel = _d.L(CardHeight);

        // The icon sits in the middle of the showcase, 6 below centre. Locked entries are dimmed
        // to 0.45 alpha.
        Hexagone(renderer, new Rectangle(vitrine.X + ((vitrine.Width - visuel) / 2), vitrine.Y + ((vitrine.Height - visuel) / 2) + _d.L(6), visuel, visuel), ouverte ? teinte : TechniqueArt.Line2, IconeDe(entree.Icone), ouverte ? TechniqueArt.White : TechniqueArt.Alpha(TechniqueArt.White, 0.45f), !ouverte);

        var etiquette = (ouverte ? Strings.Professions.Unlocked.ToString() : Strings.Professions.Level.ToString(entree.NiveauRequis)).ToUpperInvariant();

        // The badge is its spaced text plus 12 wide. The profession name on the right is cut to
        // the width that remains.
        var largeurEtiquette = TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, Pt(CardGap), etiquette, _d.Em(0.14f, CardGap)) + _d.L(12);
        var caisse = new Rectangle(vitrine.X + _d.L(8), vitrine.Y + _d.L(8), largeurEtiquette, _d.L(20));

        if (ouverte)
        {
            TechniqueArt.Fill(renderer, caisse, A(TechniqueArt.Green));
        }
        else
        {
            TechniqueArt.Fill(renderer, caisse, A(new Color(217, 6, 8, 14)));
            TechniqueArt.Outline(renderer, caisse, A(TechniqueArt.Line2));
        }

        TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(CardGap), etiquette, caisse.X + _d.L(6), caisse.Y + (caisse.Height / 2), _d.Em(0.14f, CardGap), A(ouverte ? Housing.HouseArt.Dark : TechniqueArt.Text));

        // Le métier, en haut à droite, que la fiche dise d'où vient la recette.
        var metier = TechniqueArt.Wrap(renderer, TechniqueArt.Label, Pt(CardGap), Professions.Name(_metier).ToUpperInvariant(), vitrine.Width - largeurEtiquette - _d.L(30), 1).FirstOrDefault() ?? string.Empty;

        TechniqueArt.SpacedRight(renderer, TechniqueArt.Label, Pt(CardGap), metier, vitrine.Right - _d.L(CardGap), caisse.Y + (caisse.Height / 2), _d.Em(0.12f, CardGap), A(teinte));

        // Vertical position, moved down after each drawn line: 24 per name line (up to 2), then 16
        // per source line.
        float hautTexte = 242;

        foreach (var ligne in TechniqueArt.Wrap(renderer, TechniqueArt.Heavy, Pt(22), entree.Nom, large, 2))
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(22), ligne, bord, _d.Y(hautTexte), A(TechniqueArt.Text));
            hautTexte += 24;
        }

        hautTexte -= 2;

        // The source line is one of three: crafted-with (with a locked variant), the monster level
        // plus hunted-with, or harvested-with. Each one includes the required level.
        var quoi = entree.Recette != null ? (ouverte ? Strings.Professions.CraftedWith : Strings.Professions.CraftedWithLocked).ToString(Professions.Name(_metier), entree.NiveauRequis) : entree.Gibier != null ? Strings.Professions.MonsterLevel.ToString(entree.Gibier.Level) + " · " + Strings.Professions.HuntedWith.ToString(entree.NiveauRequis) : Strings.Professions.HarvestedWith.ToString(Professions.Name(_metier), entree.NiveauRequis);

        foreach (var ligne in TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12.5f), quoi, large, 3))
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12.5f), ligne, bord, _d.Y(hautTexte), A(BodyLight));
            hautTexte += Marge;
        }

        if (!ouverte)
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12.5f), Strings.Professions.LevelsLeft.ToString(entree.NiveauRequis - niveau), bord, _d.Y(hautTexte), A(TechniqueArt.Ki));

            hautTexte += Marge;
        }

        hautTexte += CardGap;

        // Ce qu'elle demande, et ce que ça donne. Pour la récolte, la liste de ce qu'on en tire.
        if (entree.Recette is { } recette)
        {
            hautTexte = Rubrique(renderer, hautTexte, Strings.Workshop.Ingredients.ToString(), bord);

            // Ce qu'il en a dans son sac, en face de ce qu'il en faut, ligne par ligne. C'est la case
            // qu'il faut cocher avant de prendre le marteau.
            TechniqueArt.SpacedRight(renderer, TechniqueArt.Label, Pt(CardGap), Strings.Workshop.BagAndNeeded.ToString().ToUpperInvariant(), bord + large, _d.Y(hautTexte - 12 + 8), _d.Em(0.12f, CardGap), A(TechniqueArt.Dim));

            // Ingredients with a missing item are skipped. The owned count turns green once it
            // covers the need: 3 of 3 is green, 2 of 3 is not.
            foreach (var ingredient in recette.Ingredients)
            {
                var objet = DatabaseObject<ItemDescriptor>.Get(ingredient.ItemId);

                if (objet == null)
                {
                    continue;
                }

                var en = DansLeSac(me, ingredient.ItemId);

                hautTexte = LigneObjet(renderer, hautTexte, objet, Strings.Workshop.OwnedOfNeeded.ToString(Nombre(en), ingredient.Quantity), en >= ingredient.Quantity ? TechniqueArt.Green : TechniqueArt.Text);
            }

            hautTexte += CardGap;

            // The produced item block appears only when its descriptor exists, followed by the
            // quantity made.
            if (DatabaseObject<ItemDescriptor>.Get(recette.ItemId) is { } produit)
            {
                hautTexte = Rubrique(renderer, hautTexte, Strings.Professions.Produces.ToString(), bord);
                hautTexte = LigneObjet(renderer, hautTexte, produit, $"×{recette.Quantity}", TechniqueArt.Text);
            }

            // Le temps de la recette, compté en secondes pour la lecture, et l'expérience qu'elle rapporte.
            var effort = recette.ProfessionExperience > 0 ? Strings.Workshop.TimeAndExperience.ToString(System.Math.Max(1, recette.Time / 1000), recette.ProfessionExperience) : Strings.Workshop.TimeOnly.ToString(System.Math.Max(1, recette.Time / 1000));
            // Seconds are rounded as on the cards: at least 1, fractions dropped.
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(11.5f), TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(11.5f), effort, large, 1).FirstOrDefault(), bord, _d.Y(hautTexte + 6), A(TechniqueArt.Dim));

            hautTexte += 22;

            // L'atelier où ça s'applique : sans lui le joueur laisse ses matériaux près de la mauvaise table.
            if (Ateliers(_metier) is { Count: > 0 } ateliers)
            {
                TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(11.5f), TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(11.5f), $"{(ateliers.Count > 1 ? Strings.Professions.Workshops : Strings.Professions.Workshop)} : {string.Join(", ", ateliers)}", large, 2).FirstOrDefault(), bord, _d.Y(hautTexte), A(TechniqueArt.Dim));
            }

            // Returns here, so no drop block follows a recipe.
            return;
        }

        if (entree.Gibier is { } gibier)
        {
            // Same preference as Entrees: hunting drops when there are any, otherwise all drops.
            // At most 6 rows are drawn, and a drop whose item cannot be resolved takes no row.
            var butin = gibier.Drops.Where(drop => drop.Hunting).ToList();

            hautTexte = Rubrique(renderer, hautTexte, (butin.Count > 0 ? Strings.Professions.HuntingLoot : Strings.Professions.Drops).ToString(), bord);

            foreach (var drop in (butin.Count > 0 ? butin : [.. gibier.Drops]).Take(6))
            {
                if (DatabaseObject<ItemDescriptor>.TryGet(drop.ItemId, out var objet))
                {
                    hautTexte = LigneObjet(renderer, hautTexte, objet, $"{Professions.Percent(drop.Chance)} %", BodyLight);
                }
            }

            if (gibier.HunterExperience > 0)
            {
                TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(11.5f), Strings.Professions.HunterExperience.ToString(gibier.HunterExperience), bord, _d.Y(hautTexte + 6), A(TechniqueArt.Dim));
                hautTexte += 22;
            }

            // La note sur les autres monstres.
            foreach (var ligne in TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(11), (string)Strings.Professions.OtherMonsters, large, 3))
            {
                TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(11), ligne, bord, _d.Y(hautTexte), A(TechniqueArt.Dim));

                hautTexte += 14;
            }

            return;
        }

        // An entry with no recipe, game or resource draws nothing further.
        if (entree.Ressource is not { } ressource)
        {
            return;
        }

        hautTexte = Rubrique(renderer, hautTexte, Strings.Professions.Drops.ToString(), bord);

        // At most the first 6 drops; unresolved items are skipped without taking space.
        foreach (var drop in ressource.Drops.Take(6))
        {
            if (DatabaseObject<ItemDescriptor>.TryGet(drop.ItemId, out var objet))
            {
                hautTexte = LigneObjet(renderer, hautTexte, objet, $"{Professions.Percent(drop.Chance)} %", BodyLight);
            }
        }

        if (ressource.ProfessionExperience > 0)
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(11.5f), Strings.Professions.ResourceExperience.ToString(ressource.ProfessionExperience), bord, _d.Y(hautTexte + 6), A(TechniqueArt.Dim));
        }
    }

    // Le titre d'une partie de la fiche.
    private float Rubrique(Renderer.Base renderer, float y, string titre, int gauche)
    {
        // Returns y + 12, the height kept for a section title.
        TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(10.5f), titre.ToUpperInvariant(), gauche, _d.Y(y), _d.Em(0.14f, 10.5f), A(TechniqueArt.Dim));

        return y + 12;
    }

    // Une ligne d'objet : son icône, son nom, et ce qui le concerne à droite (le compte, ou la chance).
    private float LigneObjet(Renderer.Base renderer, float y, ItemDescriptor objet, string droite, Color couleur)
    {
        // Rows are 31 high, and the returned y moves down by 34 (ToolsHeight), leaving 3 between
        // rows.
        var carre = _d.R(974, y, 236, 31);

        TechniqueArt.Fill(renderer, carre, A(new Color(153, 6, 8, 14)));
        TechniqueArt.Outline(renderer, carre, A(TechniqueArt.Line));

        var hautTexte = carre.Y + (carre.Height / 2);
        var icone = _d.L(24);

        Icone(renderer, objet.Icon, new Rectangle(carre.X + _d.L(6), hautTexte - (icone / 2), icone, icone));

        // The right text is drawn first, and its width limits the item name, which is cut to one
        // line.
        var largeurDroite = TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(12), droite, carre.Right - _d.L(8), hautTexte, A(couleur));

        var nom = TechniqueArt.Wrap(renderer, TechniqueArt.Label, Pt(12.5f), Texte(objet.Name), carre.Width - _d.L(48) - largeurDroite, 1).FirstOrDefault();

        TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, Pt(12.5f), nom, carre.X + _d.L(38), hautTexte, A(TechniqueArt.Text));

        return y + ToolsHeight;
    }
}
