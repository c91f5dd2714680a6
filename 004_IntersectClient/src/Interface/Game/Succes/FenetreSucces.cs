/*
 * Draws an achievements window in three columns: a category rail, a central area with the
 * collector rank, a toolbar and a scrolling grid of cards, and a detail sheet for one chosen
 * achievement. All of it is laid out again on every Dessiner call from Globals.Achievements, which
 * Cartes groups into cards (one per chain, one per unchained achievement) and caches until that
 * array reference changes. Clicks are registered with AddHit while drawing, and their callbacks
 * only change fields (category, filter, sort, scroll, chosen id, search state) that the next frame
 * reads back. The search TextBox is the only control this class creates, and Update must run each
 * frame to keep its bounds matched to the layout.
 */
using Intersect.Client.Entities;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.Gwen;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Control.EventArguments;
using Intersect.Client.Framework.Gwen.Renderer;
using Intersect.Client.General;
using Intersect.Client.Interface.Game.Dungeons;
using Intersect.Client.Interface.Game.EntityPanel;
using Intersect.Client.Interface.Game.Personnage;
using Intersect.Client.Interface.Game.Techniques;
using Intersect.Client.Localization;
using Intersect.Framework.Core.GameObjects.Achievements;
using Intersect.Framework.Core.GameObjects.Items;
using Intersect.Framework.Core.GameObjects.Ornaments;
using Intersect.Framework.Core.GameObjects.Titles;
using Intersect.Models;
using Base = Intersect.Client.Framework.Gwen.Renderer.Base;

namespace Intersect.Client.Interface.Game.Succes;

/// <summary>
/// Achievements window.
/// </summary>
internal sealed class FenetreSucces : Techniques.FenetreCharte
{
    /// <summary>
    /// Window size in layout units, also returned by Place. The three columns below fit inside the
    /// 1240 width: the rail runs 14 to 238, the centre 248 to 948 and the detail sheet 958 to 1226,
    /// leaving 14 on the right.
    /// </summary>
    private const float Largeur = 1240f;
    private const float Hauteur = 748f;

    /// <summary>
    /// Vertical band shared by the three panels, from 58 to 734, which leaves 14 below it inside
    /// the 748 height.
    /// </summary>
    private const float BodyTop = 58f;
    private const float BodyHeight = 676f;

    private const float RailLeft = 14f;
    private const float RailWidth = 224f;

    private const float CenterLeft = 248f;
    private const float CenterWidth = 700f;

    private const float Marge = 16f;

    private const float FicheLeft = 958f;
    private const float FicheWidth = 268f;

    /// <summary>
    /// Height of the rank banner, which DrawCentre draws at y 74, so it ends at 154, above the
    /// toolbar that starts at 168.
    /// </summary>
    private const float RankHeight = 80f;

    /// <summary>
    /// Toolbar band from 168 to 202. The same height is used by the overview entry in the rail, the
    /// one entry that EntreeDuRail draws without a gauge.
    /// </summary>
    private const float ToolsTop = 168f;
    private const float ToolsHeight = 34f;

    /// <summary>
    /// Grid geometry. Two columns of 329 with a 10 gap make 668, the width DrawCentre gives _grille
    /// (334 × 2). Five rows of 92 with four gaps of 10 make 500, so the visible grid spans 214 to
    /// 714.
    /// </summary>
    private const float GridTop = 214f;
    private const float CardWidth = 329f;
    private const float CardHeight = 92f;
    private const float CardGap = 10f;
    private const int VisibleRows = 5;

    /// <summary>The search's box width, with its mark at its left.</summary>
    private const float ChampLargeur = 292f;

    /// <summary>
    /// Extra colours beside the TechniqueArt palette: Silver for an empty category name, Violet for
    /// categories starting with "donj" and for ornament rewards, and BodyLight for secondary text.
    /// </summary>
    private static readonly Color Silver = new(0xFF, 0xCF, 0xD8, 0xE6);
    private static readonly Color Violet = new(0xFF, 0xB9, 0x8C, 0xFF);
    private static readonly Color BodyLight = new(0xFF, 0xC4, 0xCC, 0xDC);

    /// <summary>
    /// Collector ranks, each given as (threshold in percent of all points won, medal metal for
    /// Metal). DrawRang takes the last entry whose threshold the percentage reaches. The five
    /// entries match the five cases of NomDuRang and the five numerals drawn on the rank medal.
    /// </summary>
    private static readonly (int Seuil, int Matiere)[] Rangs =
    {
        (0, 0), (20, 1), (45, 2), (70, 1), (100, 3),
    };

    /// <summary>
    /// Name of the category opened in the rail, compared case-insensitively; null means the
    /// overview. Achievements with no category share the category named by an empty string.
    /// </summary>
    private string _categorie;

    /// <summary>
    /// Filter index: 0 all, 1 ongoing, 2 done. It is set by the toolbar buttons and read by
    /// FiltrerEtTrier.
    /// </summary>
    private int _filtre;

    /// <summary>
    /// Sort index: 0 name, 1 points, 2 progress. It cycles on each click of the sort button;
    /// NomDuTri and FiltrerEtTrier treat any other value as the name sort.
    /// </summary>
    private int _tri;

    /// <summary>
    /// Scroll position counted in grid rows, not pixels. The first card shown is _scroll × 2, and
    /// DrawCentre clamps the value every frame to 0..max(0, _rangees − VisibleRows).
    /// </summary>
    private int _scroll;

    /// <summary>
    /// Written by DrawCentre each frame and read by OnMouseWheeled. Both fields are reset to 0 and
    /// default before drawing, so when no scrolling grid is drawn the wheel clamp leaves _scroll at
    /// 0.
    /// </summary>
    private int _rangees;

    private Framework.GenericClasses.Rectangle _grille;

    /// <summary>
    /// The array Cartes last built from. It is compared by reference to tell whether _cartes is
    /// stale, and the drawing methods read it directly as the list of every achievement.
    /// </summary>
    private AchievementProgress[] _source;

    private TextBox _recherche;

    /// <summary>
    /// Whether the search box is open. _requete only replaces the normal view while this is true.
    /// </summary>
    private bool _cherche;

    /// <summary>
    /// Id of the achievement shown in the detail sheet. Choisi replaces it when no achievement in
    /// _source carries that id.
    /// </summary>
    private string _choisi = string.Empty;

    /// <summary>
    /// Cards built by Cartes from _source, returned as they are while the source array is
    /// unchanged.
    /// </summary>
    private List<Carte> _cartes = new();

    /// <summary>
    /// The search text after PersonnageScreen.Normaliser. Carte.Cherchable goes through the same
    /// normaliser, so the ordinal Contains in Trouvees compares two strings of one form.
    /// </summary>
    private string _requete = string.Empty;

    /// <summary>
    /// The search box is built once here and stays a child of the window; afterwards it is only
    /// shown, hidden and moved.
    /// </summary>
    public FenetreSucces(Canvas gameCanvas) : base(gameCanvas, nameof(FenetreSucces))
    {
        ConstruireRecherche();
    }

    protected override Framework.GenericClasses.Rectangle Place =>
        new(180, 76, (int)Largeur, (int)Hauteur);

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
    /// Closes the search before hiding, so reopening the window starts with an empty query, the
    /// grid at row 0 and no focus in the box.
    /// </summary>
    public override void Hide()
    {
        FermerRecherche();
        base.Hide();
    }

    /// <summary>
    /// Does nothing while hidden. Drawing happens in Dessiner; this only keeps the search box in
    /// place, and PlacerRecherche itself returns at once unless the search is open.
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
    /// The pointer has to be over this frame's grid rectangle; otherwise the event goes to the base
    /// handler.
    /// </summary>
    protected override bool OnMouseWheeled(int delta)
    {
        var pointeur = LocalMouse();

        if (!IsHidden && _grille.Contains(pointeur.X, pointeur.Y))
        {
            // A positive delta moves up one row and any other delta moves down one row. With 13
            // cards _rangees is 7, so _scroll stays within 0..2. Returning true consumes the
            // event.
            _scroll = Math.Clamp(_scroll + (delta > 0 ? -1 : 1), 0, Math.Max(0, _rangees - VisibleRows));

            return true;
        }

        return base.OnMouseWheeled(delta);
    }

    // ------------------------------------------------------------------
    //  Search
    // ------------------------------------------------------------------

    /// <summary>
    /// The search box stays hidden until the magnifying glass is pressed,
    /// and then takes the place of the breadcrumb.
    /// </summary>
    private void ConstruireRecherche()
    {
        // The query is capped at 40 characters. The box draws no background because DessinerOutils
        // paints its own frame and placeholder under it.
        _recherche = new TextBox(this, "Recherche")
        {
            Font = TechniqueArt.Body,
            FontSize = 11,
            ShouldDrawBackground = false,
            MaximumLength = 40,
            IsHidden = true,
        };

        _recherche.SetTextColor(TechniqueArt.Text, ComponentState.Normal);
        // Each edit recomputes the normalised query and sends the grid back to its first row,
        // since the result list can shrink below the current scroll.
        _recherche.TextChanged += (_, _) =>
        {
            _requete = PersonnageScreen.Normaliser(_recherche.Text);
            _scroll = 0;
        };

        // Registered in Interface.FocusComponents once, at construction, together with the box
        // itself.
        Interface.FocusComponents.Add(_recherche);
    }

    private void PlacerRecherche()
    {
        if (!_cherche)
        {
            return;
        }

        // Fixed bounds inside the toolbar, to the right of the magnifying mark DessinerOutils
        // draws at the frame's left. The font size and bounds are only assigned when they differ,
        // so a steady layout does not reset the control every frame.
        var area = _d.R(296f, 171f, 162f, 28f);

        if (_recherche.FontSize != Pt(13.5f))
        {
            _recherche.FontSize = Pt(13.5f);
        }

        if (_recherche.X != area.X ||
            _recherche.Y != area.Y ||
            _recherche.Width != area.Width ||
            _recherche.Height != area.Height)
        {
            _recherche.SetBounds(area.X, area.Y, area.Width, area.Height);
        }
    }

    private void BasculerRecherche()
    {
        // The magnifying glass acts as a toggle: a press while the search is open goes through
        // FermerRecherche and stops there.
        if (_cherche)
        {
            FermerRecherche();

            return;
        }

        // Opening shows the box and places it right away, instead of waiting for the next Update,
        // before giving it focus so typing starts at once.
        _cherche = true;
        _recherche.IsHidden = false;
        PlacerRecherche();
        _recherche.Focus();
    }

    /// <summary>
    /// Returns at once when the search is already closed, so Hide and the rail entries can call it
    /// on every click.
    /// </summary>
    private void FermerRecherche()
    {
        if (!_cherche)
        {
            return;
        }

        // Closing blurs and empties the box, then resets _requete and _scroll here, so the normal
        // view comes back at row 0.
        _cherche = false;
        _recherche.Blur();
        _recherche.Text = string.Empty;
        _recherche.IsHidden = true;
        _requete = string.Empty;
        _scroll = 0;
    }

    /// <summary>
    /// Groups the achievements into cards: one card per distinct non-empty Chain value, created
    /// where that chain first appears, and one card per achievement with no chain. A null
    /// Globals.Achievements is read as the shared empty array, so repeated calls with no data
    /// return the same cached empty list.
    /// </summary>
    private List<Carte> Cartes()
    {
        var source = Globals.Achievements ?? Array.Empty<AchievementProgress>();

        // Same array object as the previous build: the cached cards are returned untouched,
        // including their cached search text.
        if (ReferenceEquals(source, _source))
        {
            return _cartes;
        }

        _source = source;

        var cartes = new List<Carte>();
        var parChaine = new Dictionary<string, Carte>();

        // Cards stay in the server's first-appearance order here; FiltrerEtTrier and the overview
        // sort them later.
        foreach (var succes in source)
        {
            if (string.IsNullOrEmpty(succes.Chain))
            {
                cartes.Add(new Carte { Paliers = { succes } });

                continue;
            }

            // Chains are keyed by the exact Chain string with the dictionary's default comparer,
            // so two chains differing only in case form two cards.
            if (!parChaine.TryGetValue(succes.Chain, out var carte))
            {
                parChaine[succes.Chain] = carte = new Carte();
                cartes.Add(carte);
            }

            carte.Paliers.Add(succes);
        }

        // Steps in order whatever the order the server gave.
        foreach (var carte in cartes)
        {
            // Steps ascend by Points, with ties broken by Objective. For example, steps given as
            // (10 points, 50), (10, 10), (25, 100) end up ordered (10, 10), (10, 50), (25, 100).
            // Carte.Courant depends on this order to pick the first unfinished step.
            carte.Paliers.Sort((a, b) =>
                a.Points == b.Points ? a.Objective.CompareTo(b.Objective)
                : a.Points.CompareTo(b.Points));
        }

        return _cartes = cartes;
    }

    // ------------------------------------------------------------------
    //  Content
    // ------------------------------------------------------------------

    /// <summary>
    /// Runs the sentence of the content through the first dictionary and
    /// keeps it when no translation exists.
    /// </summary>
    private static string Texte(string contenu) => Localization.Traduction.Contenu(contenu ?? string.Empty);

    /// <summary>
    /// A chain whose key starts with "variable:" gets no display name, so Titre, the card's
    /// commentary and the detail sheet fall back to the step's own name or the plain steps label.
    /// </summary>
    private static string NomDeChaine(AchievementProgress succes) =>
        succes.Chain.StartsWith("variable:", StringComparison.Ordinal) ? string.Empty : succes.ChainName ?? string.Empty;

    private static string Nombre(long valeur) => MarketWindow.FormatAmount(valeur);

    /// <summary>
    /// Progress fraction: 1 when completed, otherwise Value / Objective clamped to 0..1, with the
    /// objective floored at 1. For example, 30 of 120 gives 0.25, 150 of 120 gives 1, and an
    /// objective of 0 divides by 1.
    /// </summary>
    private static float Part(AchievementProgress succes) =>
        succes.Completed ? 1f : Math.Clamp((float)succes.Value / Math.Max(1L, succes.Objective), 0f, 1f);

    /// <summary>
    /// The empty category is shown under the localised "other" label; every other name goes through
    /// Texte.
    /// </summary>
    private static string NomDeCategorie(string categorie) =>
        categorie.Length == 0 ? Strings.Succes.Other.ToString() : Texte(categorie);

    /// <summary>
    /// Colours a category by its name, so a category keeps its colour
    /// whatever the order the server gave it in.
    /// </summary>
    private static Color Teinte(string categorie)
    {
        var nom = categorie.ToLowerInvariant();

        // Known category names are matched by prefix on the lowercased name, in this order, so
        // "best" shares the combat colour.
        if (nom.StartsWith("hist"))
        {
            return TechniqueArt.Ki;
        }

        if (nom.StartsWith("explo"))
        {
            return TechniqueArt.Cyan;
        }

        if (nom.StartsWith("comb") || nom.StartsWith("best"))
        {
            return TechniqueArt.Red;
        }

        if (nom.StartsWith("donj"))
        {
            return Violet;
        }

        // Both the accented and the unaccented spelling lead to the same colour.
        if (nom.StartsWith("mét") || nom.StartsWith("met"))
        {
            return TechniqueArt.Green;
        }

        if (nom.StartsWith("karma"))
        {
            return TechniqueArt.Gold;
        }

        // Names outside the known prefixes still get a stable colour: the sum of the character
        // codes modulo six picks from this list. For "ab", 97 + 98 = 195 and 195 % 6 = 3, which
        // gives the fourth entry.
        Color[] repli = { TechniqueArt.Ki, TechniqueArt.Cyan, Violet, TechniqueArt.Green, TechniqueArt.Gold, TechniqueArt.Red };
        var indice = 0;

        foreach (var lettre in nom)
        {
            indice += lettre;
        }

        // The empty name, which is the no-category group, is checked only here, after the sum, and
        // gets Silver.
        return nom.Length == 0 ? Silver : repli[indice % repli.Length];
    }

    /// <summary>
    /// 0 bronze, 1 silver, 2 gold, 3 platinum.
    /// </summary>
    private static int Matiere(int points) =>
        points >= 100 ? 3 : points >= 30 ? 2 : points >= 15 ? 1 : 0;

    /// <summary>
    /// Outer colour and depth of the metal of a medal.
    /// </summary>
    private static (Color Clair, Color Sombre) Metal(int matiere) => matiere switch
    {
        1 => (new Color(0xFF, 0xE6, 0xED, 0xF7), new Color(0xFF, 0x7D, 0x8A, 0xA0)),
        2 => (new Color(0xFF, 0xFF, 0xE3, 0x9A), new Color(0xFF, 0xC9, 0x86, 0x1C)),
        3 => (new Color(0xFF, 0xB8, 0xF3, 0xFF), new Color(0xFF, 0x8A, 0x5C, 0xFF)),
        _ => (new Color(0xFF, 0xF0, 0xB9, 0x8A), new Color(0xFF, 0x9A, 0x5A, 0x30)),
    };

    /// <summary>
    /// Rank index 0 to 4 as found by DrawRang in Rangs; any other value reads as bronze.
    /// </summary>
    private static string NomDuRang(int rang) => (rang switch
    {
        1 => Strings.Succes.RankSilver,
        2 => Strings.Succes.RankGold,
        3 => Strings.Succes.RankPlatinum,
        4 => Strings.Succes.RankLegend,
        _ => Strings.Succes.RankBronze,
    }).ToString();

    /// <summary>
    /// Label of the current sort for the toolbar. Its default branch matches the name sort that
    /// FiltrerEtTrier falls back to.
    /// </summary>
    private string NomDuTri => (_tri switch
    {
        1 => Strings.Succes.SortPoints,
        2 => Strings.Succes.SortProgress,
        _ => Strings.Succes.SortName,
    }).ToString();

    /// <summary>
    /// The achievement asked for, else the first with something left to do,
    /// else the first one there is.
    /// </summary>
    private AchievementProgress Choisi()
    {
        var tous = _source ?? Array.Empty<AchievementProgress>();

        // Looked up in _source, the array the cards were built from, rather than in
        // Globals.Achievements directly.
        var choisi = tous.FirstOrDefault(succes => succes.Id == _choisi);

        if (choisi is not null)
        {
            return choisi;
        }

        // Fallback: the unfinished achievement with the highest Part, where ties keep array order
        // because OrderByDescending is stable, or else the first of all. Writing the id back makes
        // the choice stick across frames, instead of jumping whenever progress reorders them. With
        // no achievements both lookups give null.
        choisi = tous.Where(succes => !succes.Completed).OrderByDescending(Part).FirstOrDefault() ?? tous.FirstOrDefault();
        _choisi = choisi?.Id ?? string.Empty;

        return choisi;
    }

    private void Choisir(string id)
    {
        _choisi = id;
    }

    /// <summary>
    /// A null category opens the overview. Scroll is reset because the new view has its own number
    /// of rows.
    /// </summary>
    private void Ouvrir(string categorie)
    {
        _categorie = categorie;
        _scroll = 0;
    }

    /// <summary>
    /// Keeps the cards the chosen filters retain, in the chosen order.
    /// </summary>
    private List<Carte> FiltrerEtTrier(IEnumerable<Carte> cartes)
    {
        var filtrees = cartes.Where(carte => _filtre switch
        {
            1 => !carte.Complete,
            2 => carte.Complete,
            _ => true,
        });

        var comparateur = StringComparer.CurrentCultureIgnoreCase;

        // Sort 1: points of the whole card (the sum over its steps) descending, then title. Sort
        // 2: unfinished cards first, then progress of the current step descending, then title.
        // Titles compare case-insensitively in the current culture.
        IOrderedEnumerable<Carte> triees = _tri switch
        {
            1 => filtrees.OrderByDescending(carte => carte.Points).ThenBy(carte => carte.Titre, comparateur),
            2 => filtrees.OrderBy(carte => carte.Complete ? 1 : 0).ThenByDescending(carte => Part(carte.Courant)).ThenBy(carte => carte.Titre, comparateur),
            _ => filtrees.OrderBy(carte => carte.Titre, comparateur),
        };

        return triees.ToList();
    }

    /// <summary>
    /// Cards bearing every word of the search, category included.
    /// </summary>
    private IEnumerable<Carte> Trouvees(List<Carte> cartes)
    {
        var mots = _requete.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // Words are split on spaces only, so each word must appear somewhere in the card's joined
        // text, not necessarily in the same field. An empty query gives no words, and All over no
        // words keeps every card.
        return cartes.Where(carte => mots.All(mot => carte.Cherchable.Contains(mot, StringComparison.Ordinal)));
    }

    // ------------------------------------------------------------------
    //  Drawing
    // ------------------------------------------------------------------

    protected override void Dessiner(Base renderer, long now)
    {
        DessinerCadre(renderer);

        // Cartes runs first: it refreshes _source, which the totals below and the detail sheet
        // then read.
        var cartes = Cartes();
        var tous = _source ?? Array.Empty<AchievementProgress>();
        // Totals are taken over achievements, not cards, so each step of a chain counts on its
        // own.
        var gagnes = tous.Where(succes => succes.Completed).Sum(succes => succes.Points);
        var total = tous.Sum(succes => succes.Points);

        // The x value DessinerBarre returns is the right limit from which DessinerCompteurs lays
        // its counters leftward.
        var croix = DessinerBarre(renderer, Strings.Achievements.Title);

        DessinerCompteurs(renderer, croix, tous, gagnes, total);

        // If the opened category no longer matches any card, fall back to the overview before the
        // rail and the centre read _categorie.
        if (_categorie is not null && cartes.All(carte => !string.Equals(carte.Categorie, _categorie, StringComparison.OrdinalIgnoreCase)))
        {
            _categorie = null;
        }

        DrawRail(renderer, cartes, tous);
        DrawCentre(renderer, cartes, tous, gagnes, total);
        DrawFiche(renderer, cartes);
    }

    protected override void DessinerDessus(Base renderer, long now)
    {
        DessinerEtiquette(renderer, now);
    }

    /// <summary>
    /// Points of the account and number of achievements won, in the title bar.
    /// </summary>
    private void DessinerCompteurs(Base renderer, int croix, AchievementProgress[] tous, int gagnes, int total)
    {
        var haut = _d.Y(23f);
        var droite = croix - _d.L(18f);

        (string Libelle, string Valeur, Color Encre)[] compteurs =
        {
            (Strings.Succes.GaugePoints.ToString(), Nombre(gagnes) + " / " + Nombre(total), TechniqueArt.Gold),
            (Strings.Succes.GaugeCount.ToString(), $"{tous.Count(succes => succes.Completed)} / {tous.Length}", TechniqueArt.Text),
        };

        // Counters go right to left. Each value is right-aligned at droite, its spaced label is
        // placed just left of it, and droite then moves past both plus a gap, so the points
        // counter ends up rightmost.
        foreach (var (libelle, valeur, encre) in compteurs)
        {
            var largeur = TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(16f), valeur, droite, haut, A(encre));
            // TextRight returns the drawn width, which is how the next label knows where the value
            // starts.
            droite -= largeur + _d.L(8f);

            var largeurLibelle = TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, Pt(10f), libelle.ToUpperInvariant(), _d.Em(0.16f, 10f));
            TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(10f), libelle.ToUpperInvariant(), droite - largeurLibelle, haut + _d.L(1f), _d.Em(0.16f, 10f), A(TechniqueArt.Dim));

            droite -= largeurLibelle + _d.L(22f);
        }
    }

    private void Panel(Base renderer, Framework.GenericClasses.Rectangle rect)
    {
        TechniqueArt.Patch(renderer, "tech_panneau.png", rect, A(TechniqueArt.White), 12);
    }

    /// <summary>
    /// A gauge as it is used elsewhere: thin, full, solid, not radial.
    /// </summary>
    private void Jauge(Base renderer, Framework.GenericClasses.Rectangle rect, float part, Color clair, Color sombre)
    {
        if (rect.Width <= 0 || rect.Height <= 0)
        {
            return;
        }

        TechniqueArt.Fill(renderer, rect, A(TechniqueArt.White, 0.07f));

        // The filled width is rounded from the clamped fraction. A 236-wide bar at 0.25 fills 59;
        // a fill of 0 leaves only the faint track.
        var rempli = (int)MathF.Round(rect.Width * Math.Clamp(part, 0f, 1f));

        // The fill runs from the dark colour on the left, through their mix, to the light colour
        // at the leading edge.
        if (rempli > 0)
        {
            TechniqueArt.FillHorizontal(
                renderer,
                new Framework.GenericClasses.Rectangle(rect.X, rect.Y, rempli, rect.Height),
                A(sombre),
                A(TechniqueArt.Mix(clair, sombre, 0.5f)),
                A(clair)
            );
        }
    }

    /// <summary>
    /// Hexagonal medal: metal rim, face and the value written on it.
    /// </summary>
    private void Medaille(Base renderer, Framework.GenericClasses.Rectangle outer, int matiere, bool faite, string texte, bool petiteLegende, float corps)
    {
        var (clair, sombre) = Metal(matiere);

        // A completed medal gets a glow, a rim lightened toward white and a face in its metal. An
        // unfinished one gets a muted rim and a dark face tinted by the metal.
        if (faite)
        {
            TechniqueArt.Glow(renderer, outer.X + outer.Width / 2f, outer.Y + outer.Height / 2f, outer.Width * 0.72f, A(clair, 0.28f));
        }

        TechniqueArt.Image(renderer, "tech_hexa_bord.png", outer, A(faite ? TechniqueArt.Mix(clair, TechniqueArt.White, 0.6f) : TechniqueArt.Mix(clair, TechniqueArt.Line2, 0.45f)));

        // The rim thickness scales with the medal, as width × 2.4 / 62, rounded, and at least 1. A
        // 56-wide medal gives 2.17, so 2, and the face is inset by 2 on each side.
        var cerne = Math.Max(1, (int)MathF.Round(outer.Width * 2.4f / 62f));
        var face = new Framework.GenericClasses.Rectangle(outer.X + cerne, outer.Y + cerne, outer.Width - (cerne * 2), outer.Height - (cerne * 2));

        if (faite)
        {
            TechniqueArt.Image(renderer, "tech_hexa.png", face, A(TechniqueArt.Mix(clair, sombre, 0.55f)));
            TechniqueArt.Image(renderer, "tech_hexa_radial.png", face, A(TechniqueArt.Mix(TechniqueArt.White, clair, 0.5f), 0.55f));
        }
        else
        {
            TechniqueArt.Image(renderer, "tech_hexa.png", face, A(new Color(255, 8, 11, 19)));
            TechniqueArt.Image(renderer, "tech_hexa_radial.png", face, A(TechniqueArt.Mix(clair, new Color(255, 22, 28, 44), 0.22f)));
        }

        var centreX = outer.X + (outer.Width / 2);
        var centreY = outer.Y + (outer.Height / 2);
        // On a lit (metal) face the text is dark; on a dark face it takes the metal's light
        // colour.
        var encre = faite ? Housing.HouseArt.Dark : clair;

        // With the small caption, the value is raised and a short points label sits under it, both
        // offsets scaling with corps. The rank medal passes false and shows only its centred
        // numeral.
        if (petiteLegende)
        {
            TechniqueArt.TextCenter(renderer, TechniqueArt.Heavy, Pt(corps), texte, centreX, centreY - _d.L(corps * 0.2f), A(encre));
            TechniqueArt.SpacedCenter(renderer, TechniqueArt.Label, Pt(corps * 0.4f), Strings.Achievements.PointsShort, centreX, centreY + _d.L(corps * 0.48f), _d.Em(0.14f, corps * 0.4f), A(faite ? Housing.HouseArt.Dark : TechniqueArt.Dim, faite ? 0.75f : 1f));

            return;
        }

        TechniqueArt.TextCenter(renderer, TechniqueArt.Heavy, Pt(corps), texte, centreX, centreY, A(encre));
    }

    private void MedailleDe(Base renderer, AchievementProgress succes, Framework.GenericClasses.Rectangle outer, float corps)
    {
        // The metal comes from the achievement's own points through Matiere, so for example a
        // 25-point step is silver and a 100-point step platinum.
        Medaille(renderer, outer, Matiere(succes.Points), succes.Completed, $"{succes.Points}", true, corps);
    }

    /// <summary>
    /// Categories on the left, each with its mark and its count.
    /// </summary>
    private void DrawRail(Base renderer, List<Carte> cartes, AchievementProgress[] tous)
    {
        var box = _d.R(RailLeft, BodyTop, RailWidth, BodyHeight);

        Panel(renderer, box);

        // haut is a running y in layout units; each EntreeDuRail call returns the y just below the
        // entry it drew.
        var haut = 70f;

        haut = EntreeDuRail(renderer, haut, null, Strings.Succes.Overview, TechniqueArt.Text, tous.Count(succes => succes.Completed), tous.Length, false);

        haut += 6f;

        var yFiligrane = _d.Y(haut + 8f);
        var fin = TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(11f), Strings.Succes.Categories.ToString().ToUpperInvariant(), _d.X(30f), yFiligrane, _d.Em(0.18f, 11f), A(TechniqueArt.Dim));
        TechniqueArt.Fill(renderer, new Framework.GenericClasses.Rectangle(_d.X(38f) + fin, yFiligrane, _d.X(226f) - _d.X(38f) - fin, 1), A(TechniqueArt.Line));

        haut += 20f;

        // One entry per distinct card category, compared case-insensitively. The empty category
        // sorts under the key "~" instead of an empty string, which would otherwise put it first.
        foreach (var categorie in cartes.Select(carte => carte.Categorie).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(nom => nom.Length == 0 ? "~" : nom, StringComparer.CurrentCultureIgnoreCase))
        {
            // Counts come from every achievement whose trimmed category matches, the same trim
            // that Carte.Categorie applies, so the steps of a chain are counted one by one rather
            // than as one card.
            var membres = tous.Where(succes => string.Equals(succes.Category?.Trim() ?? string.Empty, categorie, StringComparison.OrdinalIgnoreCase)).ToArray();

            haut = EntreeDuRail(renderer, haut, categorie, NomDeCategorie(categorie), Teinte(categorie), membres.Count(succes => succes.Completed), membres.Length, true);
        }

        // The rail's hint: up to three lines, drawn bottom-up from the
        // panel's foot.
        var phrase = TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(11.5f), Strings.Succes.RailHint, _d.L(200f), 3);
        // The hint wraps to at most three lines at the fixed foot y 722.
        var yPhrase = _d.Y(722f);

        // Lines are drawn from the last one upward, each moving up by the RailLeft value of 14, so
        // the block ends at the panel's foot whatever its line count.
        for (var i = phrase.Count - 1; i >= 0; i--)
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(11.5f), phrase[i], _d.X(26f), yPhrase - _d.L(7f), A(TechniqueArt.Dim));
            yPhrase -= _d.L(RailLeft);
        }
    }

    private float EntreeDuRail(Base renderer, float y, string categorie, string nom, Color teinte, int faits, int total, bool jauge)
    {
        // Draws one rail entry and registers its click; a null category is the overview entry.
        // Gauge entries are 42 tall and the overview 34, and the returned y adds 2 of spacing, so
        // the overview drawn at 70 returns 106.
        var hauteur = jauge ? 42f : ToolsHeight;
        var area = _d.R(22f, y, RailWidth - 16f, hauteur);
        // The case-insensitive match agrees with how Dessiner and DrawCentre look up _categorie.
        // The "*" gives the overview its own hover and hit id.
        var selectionnee = categorie is null ? _categorie is null : string.Equals(categorie, _categorie, StringComparison.OrdinalIgnoreCase);
        var id = "rail-" + (categorie ?? "*");

        if (selectionnee)
        {
            TechniqueArt.FillHorizontal(renderer, area, A(TechniqueArt.Ki, 0.18f), A(TechniqueArt.Ki, 0.08f), A(TechniqueArt.Ki, 0.02f));
            TechniqueArt.Outline(renderer, area, A(TechniqueArt.Ki, 0.45f));
            TechniqueArt.Fill(renderer, new Framework.GenericClasses.Rectangle(area.X, area.Y, _d.L(3f), area.Height), A(TechniqueArt.Ki));
        }
        else if (IsHot(id))
        {
            TechniqueArt.Fill(renderer, area, A(TechniqueArt.White, 0.04f));
            TechniqueArt.Outline(renderer, area, A(TechniqueArt.Line));
        }

        var milieu = area.Y + _d.L(jauge ? 15 : 17);

        Dungeons.DungeonHud.Diamond(renderer, area.X + _d.L(12f), milieu, _d.L(7f), A(teinte, 0.9f));

        const float nombre = 13f;

        // A gold count needs at least one achievement, so an empty category stays in the plain
        // colour.
        var complete = total > 0 && faits == total;
        var compte = $"{faits} / {total}";

        // The count first, at the right, then the name in what is left: two
        // marks sharing a line do not cross out when one is given the room
        // the other measured.
        var largeurCompte = TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(nombre), compte, area.Right - _d.L(CardGap), milieu, A(complete ? TechniqueArt.Gold : selectionnee ? TechniqueArt.Text : TechniqueArt.Dim));
        // The name gets the width left between its start and the measured count, cut to one line.
        var nomVoulu = TechniqueArt.Wrap(renderer, TechniqueArt.Label, Pt(nombre), nom, area.Right - _d.L(18f) - largeurCompte - (area.X + _d.L(26f)), 1).FirstOrDefault();
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, Pt(nombre), nomVoulu, area.X + _d.L(26f), milieu, A(selectionnee ? TechniqueArt.Text : BodyLight));

        if (jauge)
        {
            Jauge(
                renderer,
                new Framework.GenericClasses.Rectangle(area.X + _d.L(26f), area.Y + _d.L(29f), area.Width - _d.L(36f), _d.L(3f)),
                total == 0 ? 0f : (float)faits / total,
                TechniqueArt.Mix(teinte, TechniqueArt.White, 0.8f),
                TechniqueArt.Mix(teinte, TechniqueArt.Black, 0.7f)
            );
        }

        // A click closes the search first, because an open search with text would keep showing
        // results in place of the chosen category.
        AddHit(area, id, () =>
        {
            FermerRecherche();
            Ouvrir(categorie);
        });

        // The returned y is the next entry's top, so entries stack with a gap of 2.
        return y + hauteur + 2f;
    }

    /// <summary>
    /// Centre of the window: rank, filters and tools, then the cards.
    /// </summary>
    private void DrawCentre(Base renderer, List<Carte> cartes, AchievementProgress[] tous, int gagnes, int total)
    {
        var box = _d.R(CenterLeft, BodyTop, CenterWidth, BodyHeight);

        Panel(renderer, box);

        var haut = 264f;

        // Cleared every frame so the wheel only scrolls when this frame actually drew a scrolling
        // grid; the overview and the empty messages leave them cleared.
        _grille = default;
        _rangees = 0;

        DrawRang(renderer, haut, 74f, tous, gagnes, total);

        // With no achievements at all, the rank banner still shows (at 0%), then only the empty
        // message.
        if (tous.Length == 0)
        {
            TechniqueArt.TextCenter(renderer, TechniqueArt.Label, Pt(RailLeft), Strings.Succes.Empty, _d.X(CenterLeft + CenterWidth / 2f), _d.Y(418f), A(TechniqueArt.Soft));

            return;
        }

        // Results replace both the overview and the category view, but only once something is
        // typed; an open box with no text leaves the normal view.
        var cherche = _cherche && _requete.Length > 0;

        List<Carte> affichees;

        if (cherche)
        {
            // Results still pass through the current filter and sort, and the toolbar shows their
            // count in place of a title.
            affichees = FiltrerEtTrier(Trouvees(cartes));
            DessinerOutils(renderer, Strings.Succes.Results.ToString(affichees.Count), string.Empty, TechniqueArt.Ki, false);
        }
        else
        {
            if (_categorie is null)
            {
                // Overview: the achievements within reach, then the finest won.
                DessinerOutils(renderer, Strings.Succes.Overview, string.Empty, TechniqueArt.Text, true);

                var yVue = GridTop;

                // Overview: up to four unfinished cards with the best progress on their current
                // step, drawn as two rows of two.
                var prochains = cartes.Where(carte => !carte.Complete).OrderByDescending(carte => Part(carte.Courant)).Take(4).ToList();
                if (prochains.Count > 0)
                {
                    yVue = Section(renderer, haut, yVue, Strings.Succes.WithinReach, TechniqueArt.Ki);
                    yVue = Grille(renderer, haut, yVue, prochains, 0, 2) + Marge;
                }

                // Completed cards ranked by the points of their current step, which for a finished
                // chain is its last. Four are shown when more than two cards are within reach and
                // six otherwise, matching the row count passed below.
                var gagnesRecents = cartes.Where(carte => carte.Complete).OrderByDescending(carte => carte.Courant.Points).Take(prochains.Count > 2 ? 4 : 6).ToList();

                yVue = Section(renderer, haut, yVue, Strings.Succes.Finest, TechniqueArt.Gold);

                if (gagnesRecents.Count == 0)
                {
                    TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(13f), Strings.Succes.NothingYet, _d.X(haut), _d.Y(yVue + RailLeft), A(TechniqueArt.Soft));

                    return;
                }

                // Two rows hold four cards and three rows hold six, the same numbers as the Take
                // above, so the overview fits without scrolling.
                Grille(renderer, haut, yVue, gagnesRecents, 0, prochains.Count > 2 ? 2 : 3);

                return;
            }

            // Category view: cards of this category, with a count line built per step (steps won,
            // all steps, and points won).
            var categories = cartes.Where(carte => string.Equals(carte.Categorie, _categorie, StringComparison.OrdinalIgnoreCase)).ToList();
            var paliers = categories.SelectMany(carte => carte.Paliers).ToArray();
            var compte = Strings.Succes.CategoryCount.ToString(paliers.Count(succes => succes.Completed), paliers.Length, Nombre(paliers.Where(succes => succes.Completed).Sum(succes => succes.Points)));

            DessinerOutils(renderer, NomDeCategorie(_categorie), compte, Teinte(_categorie));

            affichees = FiltrerEtTrier(categories);
        }

        if (affichees.Count == 0)
        {
            TechniqueArt.TextCenter(renderer, TechniqueArt.Label, Pt(RailLeft), cherche ? Strings.Succes.NoResult : Strings.Succes.NothingHere, _d.X(CenterLeft + CenterWidth / 2f), _d.Y(324f), A(TechniqueArt.Soft));

            return;
        }

        // Two cards per row, rounded up: 9 cards give 5 rows and 11 give 6. Clamping here keeps
        // the scroll valid when the list has shrunk since the last wheel.
        _rangees = (affichees.Count + 1) / 2;
        _scroll = Math.Clamp(_scroll, 0, Math.Max(0, _rangees - VisibleRows));

        // The rectangle covers exactly five rows and also serves as the wheel zone. Drawing is
        // clipped to it, and Grille starts at the first card of the scrolled row.
        _grille = _d.R(haut, GridTop, 334f * 2f, (92f * VisibleRows) + (10f * (VisibleRows - 1)));

        var clip = TechniqueArt.BeginClip(renderer, _grille);
        Grille(renderer, haut, GridTop, affichees, _scroll * 2, VisibleRows);
        TechniqueArt.EndClip(renderer, clip);

        // A scrollbar appears only when there are more rows than the five visible ones.
        if (_rangees > VisibleRows)
        {
            var piste = new Framework.GenericClasses.Rectangle(_grille.Right + _d.L(5f), _grille.Y, _d.L(3f), _grille.Height);
            TechniqueArt.Fill(renderer, piste, A(TechniqueArt.White, 0.05f));

            // The thumb shows the visible share of rows, at least 24 tall; with 7 rows it is 5/7
            // of the track. It moves over the remaining track height in _rangees − VisibleRows
            // equal steps.
            var bras = Math.Max(_d.L(24f), piste.Height * VisibleRows / _rangees);
            var avance = piste.Y + ((piste.Height - bras) * _scroll / Math.Max(1, _rangees - VisibleRows));
            TechniqueArt.Fill(renderer, new Framework.GenericClasses.Rectangle(piste.X, avance, piste.Width, bras), A(TechniqueArt.Line2));
        }
    }

    /// <summary>
    /// Toolbar: filters, sorting and search, then the breadcrumb or the
    /// search box.
    /// </summary>
    private void DessinerOutils(Base renderer, string titre, string compte, Color teinte, bool sansFiltres = false)
    {
        var milieu = _d.Y(ToolsTop + (ToolsHeight / 2f));
        var centreX = _d.X(CenterLeft + Marge);
        var droite = _d.X(932f);
        var hauteur = _d.L(ToolsHeight);
        var haut = _d.Y(ToolsTop);

        if (!sansFiltres)
        {
            // Filters, right to left.
            string[] filtres = { Strings.Succes.FilterAll.ToString(), Strings.Succes.FilterOngoing.ToString(), Strings.Succes.FilterDone.ToString() };

            // Filters are laid from index 2 down to 0 ending at droite, so read left to right they
            // appear in index order. A click sets the filter and goes back to row 0.
            for (var filtre = filtres.Length - 1; filtre >= 0; filtre--)
            {
                var largeur = TechniqueArt.Measure(renderer, TechniqueArt.Label, Pt(12f), filtres[filtre]).X + _d.L(20f);
                var area = new Framework.GenericClasses.Rectangle(droite - largeur, haut + ((hauteur - _d.L(28f)) / 2), largeur, _d.L(28f));
                var actif = _filtre == filtre;
                var id = $"filtre-{filtre}";

                TechniqueArt.Fill(renderer, area, actif ? A(TechniqueArt.Gold, 0.12f) : A(TechniqueArt.White, 0.03f));
                TechniqueArt.Outline(renderer, area, A(actif ? TechniqueArt.Gold : IsHot(id) ? TechniqueArt.Line2 : TechniqueArt.Line));
                TechniqueArt.TextCenter(renderer, TechniqueArt.Label, Pt(12f), filtres[filtre], area.X + (area.Width / 2), milieu, A(actif || IsHot(id) ? TechniqueArt.Text : TechniqueArt.Soft));

                // A C# for variable is a single variable shared by every closure, so capturing
                // filtre directly would leave each button seeing −1 after the loop.
                var choix = filtre;
                AddHit(area, id, () =>
                {
                    _filtre = choix;
                    _scroll = 0;
                });

                droite -= largeur + _d.L(5f);
            }

            droite -= _d.L(7f);

            // The sort button's width is its label plus room for the arrow drawn at its right end.
            var libelleTri = $"{Strings.Succes.SortTool} : {NomDuTri}";
            var largeurTri = TechniqueArt.Measure(renderer, TechniqueArt.Label, Pt(12f), libelleTri).X + _d.L(ToolsHeight);
            var aireTri = new Framework.GenericClasses.Rectangle(droite - largeurTri, haut + ((hauteur - _d.L(28f)) / 2), largeurTri, _d.L(28f));
            var survole = IsHot("outil:tri");

            TechniqueArt.Fill(renderer, aireTri, A(new Color(255, 10, 14, 24)));
            TechniqueArt.Outline(renderer, aireTri, A(survole ? TechniqueArt.Line2 : TechniqueArt.Line));
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, Pt(12f), libelleTri, aireTri.X + _d.L(CardGap), milieu, A(survole ? TechniqueArt.Text : TechniqueArt.Soft));
            Techniques.FenetreCharte.Triangle(renderer, aireTri.Right - _d.L(18f), milieu, _d.L(9f), _d.L(5f), false, A(survole ? TechniqueArt.Ki : TechniqueArt.Soft));

            if (survole)
            {
                Etiqueter("outil:tri", aireTri, Strings.Succes.SortHint);
            }

            AddHit(aireTri, "outil:tri", () =>
            {
                // Each click cycles the sort 0 → 1 → 2 → 0 and returns to row 0.
                _tri = (_tri + 1) % 3;
                _scroll = 0;
            });

            droite -= largeurTri + _d.L(7f);
        }

        // Magnifying glass.
        var aireLoupe = new Framework.GenericClasses.Rectangle(droite - _d.L(30f), haut + ((hauteur - _d.L(30f)) / 2), _d.L(30f), _d.L(30f));
        // The glass sits left of the sort button, or at the right edge when sansFiltres leaves out
        // the filters and the sort, as in the overview.
        var survoleLoupe = IsHot("outil:loupe");

        if (_cherche)
        {
            TechniqueArt.FillVertical(renderer, aireLoupe, A(new Color(255, 255, 194, 122)), A(new Color(255, 224, 117, 26)));
            TechniqueArt.Outline(renderer, aireLoupe, A(new Color(255, 255, 194, 122)));
        }
        else
        {
            TechniqueArt.Fill(renderer, aireLoupe, A(new Color(255, 10, 14, 24)));
            TechniqueArt.Outline(renderer, aireLoupe, A(survoleLoupe ? TechniqueArt.Line2 : TechniqueArt.Line));
        }

        var encre = A(_cherche ? new Color(255, 23, 11, 2) : survoleLoupe ? TechniqueArt.White : TechniqueArt.Soft);
        var taille = _d.L(RailLeft);

        // While the search is open the glass turns into a close cross, and its hint changes to the
        // close wording.
        if (_cherche)
        {
            Lisser("tech_croix.png", new Framework.GenericClasses.Rectangle(aireLoupe.X + ((aireLoupe.Width - taille) / 2), aireLoupe.Y + ((aireLoupe.Height - taille) / 2), taille, taille), encre);
        }
        else
        {
            Lisser("inv_loupe.png", new Framework.GenericClasses.Rectangle(aireLoupe.X + ((aireLoupe.Width - taille) / 2), aireLoupe.Y + ((aireLoupe.Height - taille) / 2), taille, taille), encre);
        }

        if (survoleLoupe)
        {
            Etiqueter("outil:loupe", aireLoupe, _cherche ? Strings.Inventaire.CloseSearch : Strings.Succes.SearchTool);
        }

        AddHit(aireLoupe, "outil:loupe", BasculerRecherche);

        // droite now marks the left edge of the tools, which limits the search frame or the
        // breadcrumb.
        droite -= _d.L(30f) + _d.L(CardGap);

        if (_cherche)
        {
            // The box where the breadcrumb stood, up to the magnifying glass.
            var aire = new Framework.GenericClasses.Rectangle(centreX, haut, Math.Min(_d.L(ChampLargeur), droite - centreX), hauteur);

            // The search frame takes the breadcrumb's place, from the centre's left edge up to the
            // tools, at most ChampLargeur wide; PlacerRecherche puts the TextBox itself at fixed
            // bounds inside it.
            TechniqueArt.Fill(renderer, aire, A(new Color(255, 7, 10, 18)));
            TechniqueArt.Outline(renderer, aire, A(TechniqueArt.Ki));

            Lisser("inv_loupe.png", new Framework.GenericClasses.Rectangle(aire.X + _d.L(CardGap), aire.Y + ((aire.Height - taille) / 2), taille, taille), A(TechniqueArt.Soft));

            if (string.IsNullOrEmpty(_recherche.Text))
            {
                TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(13.5f), Strings.Succes.SearchPlaceholder, aire.X + _d.L(32f), milieu, A(TechniqueArt.Dim));
            }

            // Once a query is typed, the titre passed in (the result count) is shown at the
            // frame's right end.
            if (_requete.Length > 0)
            {
                TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(12f), titre, aire.Right - _d.L(CardGap), milieu, A(teinte));
            }

            return;
        }

        // Breadcrumb.
        Dungeons.DungeonHud.Diamond(renderer, centreX + _d.L(6f), milieu, _d.L(CardGap), A(teinte));

        // The breadcrumb title is uppercased and cut to one line in the room before the tools. The
        // count follows it, itself cut to whatever space remains.
        var largeurTitre = TechniqueArt.TextMiddle(
            renderer,
            TechniqueArt.Heavy,
            Pt(22f),
            TechniqueArt.Wrap(renderer, TechniqueArt.Heavy, Pt(22f), titre.ToUpperInvariant(), droite - centreX - _d.L(24f), 1).FirstOrDefault(),
            centreX + _d.L(20f),
            milieu,
            A(TechniqueArt.Text)
        );

        if (compte.Length > 0)
        {
            TechniqueArt.TextMiddle(
                renderer,
                TechniqueArt.Heavy,
                Pt(13f),
                TechniqueArt.Wrap(renderer, TechniqueArt.Heavy, Pt(13f), compte, droite - (centreX + _d.L(20f) + largeurTitre + _d.L(12f)), 1).FirstOrDefault(),
                centreX + _d.L(20f) + largeurTitre + _d.L(12f),
                milieu + _d.L(2f),
                A(TechniqueArt.Dim)
            );
        }
    }

    private float Section(Base renderer, float gauche, float y, string titre, Color teinte)
    {
        // Section header: a mark, a spaced title, then a rule running to the toolbar's right limit
        // at 932.
        var milieu = _d.Y(y + 8f);

        Dungeons.DungeonHud.Diamond(renderer, _d.X(gauche), milieu, _d.L(8f), A(teinte));

        var croix = TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(11.5f), titre.ToUpperInvariant(), _d.X(gauche + Marge), milieu, _d.Em(0.18f, 11.5f), A(TechniqueArt.Dim));
        TechniqueArt.Fill(renderer, new Framework.GenericClasses.Rectangle(_d.X(gauche + 26f) + croix, milieu, _d.X(932f) - _d.X(gauche + 26f) - croix, 1), A(TechniqueArt.Line));

        // The returned y leaves 24 below the header's top for the cards that follow.
        return y + 24f;
    }

    /// <summary>
    /// Cards two by two from a starting one.
    /// </summary>
    private float Grille(Base renderer, float gauche, float y, List<Carte> cartes, int depuis, int rangees)
    {
        var bas = y;

        // rangees counts rows, so at most rangees × 2 cards are drawn from index depuis onward.
        for (var i = depuis; i < cartes.Count && i - depuis < rangees * 2; i++)
        {
            var rangee = i - depuis;
            var x = gauche + (rangee % 2 * (CardWidth + 10f));
            // The position comes from the index within the page: index 5 from 0 lands in column 1,
            // row 2, at y + 204. The method returns the bottom of the last card drawn, or y when
            // none is drawn.
            var ligne = y + (rangee / 2 * (CardHeight + 10f));

            DrawCarte(renderer, cartes[i], x, ligne);
            bas = ligne + CardHeight;
        }

        return bas;
    }

    /// <summary>
    /// Rank the account has reached and what is left for the next one.
    /// </summary>
    private void DrawRang(Base renderer, float gauche, float y, AchievementProgress[] tous, int gagnes, int total)
    {
        var box = _d.R(gauche, y, 334f * 2f, RankHeight);

        // part is the percentage of points won. For example, 90 of 200 gives 45: the loop below
        // stops at rank 2 (threshold 45), whose metal is gold, and the next threshold is 70.
        var part = total == 0 ? 0f : 100f * gagnes / total;
        var rang = 0;

        // This empty loop only advances rang while the next threshold is reached.
        for (; rang + 1 < Rangs.Length && part >= Rangs[rang + 1].Seuil; rang++)
        {
        }

        var (clair, sombre) = Metal(Rangs[rang].Matiere);

        TechniqueArt.FillHorizontal(renderer, box, A(TechniqueArt.Gold, 0.13f), A(TechniqueArt.Gold, 0.05f), A(TechniqueArt.Gold, 0.02f));
        TechniqueArt.Outline(renderer, box, A(TechniqueArt.Gold, 0.28f));

        // Numerals are indexed by rank, one per Rangs entry, and the medal is always drawn lit.
        Medaille(renderer, _d.R(gauche + RailLeft, y + 12f, 56f, 56f), Rangs[rang].Matiere, true, new[] { "I", "II", "III", "IV", "V" }[rang], false, 21f);

        // Titles won counts completed achievements whose title reward id is set.
        var plaques = tous.Count(succes => succes.Completed && succes.TitleRewardId != Guid.Empty);

        (string Libelle, string Valeur, string Suite)[] compteurs =
        {
            (Strings.Succes.GaugePoints.ToString(), Nombre(gagnes), "/ " + Nombre(total)),
            (Strings.Succes.GaugeCount.ToString(), $"{tous.Count(succes => succes.Completed)}", $"/ {tous.Length}"),
            (Strings.Succes.TitlesWon.ToString(), $"{plaques}", string.Empty),
        };

        var droite = _d.X(gauche + CenterWidth - 32f - Marge);

        // Counters go right to left from the banner's inner right edge. Each one is as wide as the
        // larger of its label and its value plus its suffix.
        for (var indice = compteurs.Length - 1; indice >= 0; indice--)
        {
            var (libelle, valeur, suite) = compteurs[indice];
            var largeurSuite = suite.Length == 0 ? 0 : TechniqueArt.Measure(renderer, TechniqueArt.Body, Pt(12f), suite).X + _d.L(5f);
            var largeurValeur = TechniqueArt.Measure(renderer, TechniqueArt.Heavy, Pt(19f), valeur).X;
            var largeur = Math.Max(TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, Pt(9.5f), libelle.ToUpperInvariant(), _d.Em(0.14f, 9.5f)), largeurValeur + largeurSuite);
            var gche = droite - largeur;

            TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(9.5f), libelle.ToUpperInvariant(), gche, _d.Y(y + 28f), _d.Em(0.14f, 9.5f), A(TechniqueArt.Dim));
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(19f), valeur, gche, _d.Y(y + 50f), A(TechniqueArt.Text));

            if (suite.Length > 0)
            {
                TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12f), suite, gche + largeurValeur + _d.L(5f), _d.Y(y + 52f), A(TechniqueArt.Dim));
            }

            // After each counter a separator line is drawn 14 to its left; the leftmost separator
            // uses the stronger line colour.
            droite = gche - _d.L(RailLeft);
            TechniqueArt.Fill(renderer, new Framework.GenericClasses.Rectangle(droite, _d.Y(y + 22f), 1, _d.L(36f)), A(indice == 0 ? TechniqueArt.Line2 : TechniqueArt.Line));

            droite -= _d.L(RailLeft);
        }

        var xTexte = gauche + 84f;
        // The rank bar is at most 280 wide and shrinks to the room left of the counters.
        var largeurBarre = Math.Min(_d.L(280f), droite - _d.X(xTexte) - _d.L(8f));

        TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(10f), Strings.Succes.CollectorRank.ToString().ToUpperInvariant(), _d.X(xTexte), _d.Y(y + 19f), _d.Em(0.18f, 10f), A(TechniqueArt.Dim));

        TechniqueArt.Styled(renderer, TechniqueArt.Display, Pt(26f), NomDuRang(rang).ToUpperInvariant(), _d.X(xTexte), _d.Y(y + 26f), TechniqueArt.Stops.Solid(clair), _fade, true);

        // At the top rank suivant is −1, the bar is full and the top-rank sentence is shown.
        // Otherwise the bar shows progress between the two thresholds; at exactly 45% of the 45 →
        // 70 step it is 0.
        var suivant = rang + 1 < Rangs.Length ? Rangs[rang + 1].Seuil : -1;
        var fraction = suivant < 0 ? 1f : (float)(part - Rangs[rang].Seuil) / Math.Max(1, suivant - Rangs[rang].Seuil);

        Jauge(
            renderer,
            new Framework.GenericClasses.Rectangle(_d.X(xTexte), _d.Y(y + BodyTop), largeurBarre, _d.L(6f)),
            fraction,
            clair,
            sombre
        );

        // Points still needed: ceil(total × next threshold / 100) − points won, at least 1. For
        // 200 total, a threshold of 70 and 90 won, this gives 140 − 90 = 50.
        var phrase = suivant < 0
            ? Strings.Succes.TopRank.ToString()
            : Strings.Succes.NextRank.ToString(Nombre(Math.Max(1L, (long)MathF.Ceiling(total * suivant / 100f) - gagnes)), NomDuRang(rang + 1));

        TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(11.5f), TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(11.5f), phrase, largeurBarre, 1).FirstOrDefault(), _d.X(xTexte), _d.Y(y + 71f), A(TechniqueArt.Soft));
    }

    /// <summary>
    /// One achievement (or a group of them, when it is a chain).
    /// </summary>
    private void DrawCarte(Base renderer, Carte carte, float x, float y)
    {
        // The card shows its chain's current step (the first unfinished one, or the last when all
        // are done). It is lit as selected when any of its steps is the chosen achievement.
        var area = _d.R(x, y, CardWidth, CardHeight);
        var courant = carte.Courant;
        var faite = carte.Complete;
        var selectionnee = carte.Paliers.Any(palier => palier.Id == _choisi);
        var id = "carte-" + courant.Id;
        var survol = IsHot(id);

        // Selection: plain fill and outline, with a coloured edge.
        if (selectionnee)
        {
            TechniqueArt.FillHorizontal(renderer, area, A(TechniqueArt.Ki, 0.14f), A(TechniqueArt.Ki, 0.06f), A(TechniqueArt.Ki, 0.02f));
            TechniqueArt.Outline(renderer, area, A(TechniqueArt.Ki));
            TechniqueArt.Fill(renderer, new Framework.GenericClasses.Rectangle(area.X, area.Y, _d.L(3f), area.Height), A(TechniqueArt.Ki));
        }
        else if (faite)
        {
            TechniqueArt.FillHorizontal(renderer, area, A(TechniqueArt.Gold, survol ? 0.13f : 0.09f), A(TechniqueArt.Gold, 0.04f), A(TechniqueArt.Gold, 0.015f));
            TechniqueArt.Outline(renderer, area, A(TechniqueArt.Gold, 0.34f));
        }
        else
        {
            TechniqueArt.Fill(renderer, area, A(TechniqueArt.White, survol ? 0.05f : 0.025f));
            TechniqueArt.Outline(renderer, area, A(survol ? TechniqueArt.Line2 : TechniqueArt.Line));
        }

        MedailleDe(renderer, courant, _d.R(x + CardGap, y + 19f, 54f, 54f), 20f);

        // Up to two reward badges, one per kind, over all the steps.
        var insignes = carte.Paliers.SelectMany(Gains).GroupBy(gain => gain.Sorte).Select(groupe => groupe.Last()).Take(2).ToList();
        // Rewards of all steps are grouped by kind, and the last of each kind wins, so a later
        // step's reward of that kind is shown; at most two badges appear. Each item id is its own
        // kind. A single badge sits at 35, while two sit at 21 and 47, and the text is narrowed to
        // clear the widest badge.
        var droite = area.Right - _d.L(12f);
        var haut = area.Y + _d.L(insignes.Count > 1 ? 21 : 35);

        foreach (var insigne in insignes)
        {
            var largeurPuce = Puce(renderer, insigne, area.Right - _d.L(12f), haut);
            droite = Math.Min(droite, area.Right - _d.L(12f) - largeurPuce - _d.L(CardGap));
            haut += _d.L(26f);
        }

        var texteX = area.X + _d.L(74f);
        var largeurTexte = droite - texteX;
        var chaine = carte.Paliers.Count > 1;

        var libelleTitre = TechniqueArt.Wrap(renderer, TechniqueArt.Heavy, Pt(16.5f), carte.Titre, largeurTexte, 1).FirstOrDefault();
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(16.5f), libelleTitre, texteX, area.Y + _d.L(21f), A(TechniqueArt.Text));

        // For a named chain, the title shows the chain's name, so the commentary line prefixes the
        // current step's name to its description.
        var commentaire = chaine && NomDeChaine(courant).Length > 0 ? Texte(courant.Name) + " : " + Texte(courant.Description) : Texte(courant.Description);
        var lignes = TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(11.5f), commentaire, largeurTexte, 2);

        for (var i = 0; i < lignes.Count; i++)
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(11.5f), lignes[i], texteX, area.Y + _d.L(41 + (i * 15)), A(TechniqueArt.Soft));
        }

        // Finished chains use the complete wording and finished single achievements the done
        // state. An objective of 1 or less shows the to-do label; otherwise value over objective,
        // with the value capped, so 150 of 120 reads 120 / 120.
        var etat = faite
            ? (chaine ? Strings.Succes.Complete : Strings.Succes.StateDone).ToString()
            : courant.Objective <= 1 ? Strings.Succes.ToDo.ToString() : $"{Nombre(Math.Min(courant.Value, courant.Objective))} / {Nombre(courant.Objective)}";

        var yProgression = area.Y + _d.L(77f);
        var largeurEtat = TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(13f), etat, droite, yProgression, A(faite ? TechniqueArt.Gold : BodyLight));

        var gauche = new Framework.GenericClasses.Rectangle(texteX, yProgression - _d.L(3f), largeurTexte - largeurEtat - _d.L(CardGap), _d.L(6f));

        var (clair, sombre) = Metal(Matiere(courant.Points));

        if (chaine)
        {
            // One segment per step, filled in what is won.
            var largeurSegment = (gauche.Width - (_d.L(3f) * (carte.Paliers.Count - 1))) / carte.Paliers.Count;
            // Chain segments share the bar's width minus gaps of 3: for 4 steps of a width W, each
            // is (W − 9) / 4. Each segment is coloured by its own step's metal and filled by its
            // own progress.
            for (var i = 0; i < carte.Paliers.Count; i++)
            {
                var (segmentClair, segmentSombre) = Metal(Matiere(carte.Paliers[i].Points));

                Jauge(
                    renderer,
                    new Framework.GenericClasses.Rectangle(gauche.X + (i * (largeurSegment + _d.L(3f))), gauche.Y, largeurSegment, gauche.Height),
                    Part(carte.Paliers[i]),
                    segmentClair,
                    segmentSombre
                );
            }
        }
        else
        {
            Jauge(renderer, gauche, Part(courant), clair, sombre);
        }

        // A click chooses the card's current step for the detail sheet.
        var id2 = courant.Id;
        AddHit(area, id, () => Choisir(id2));
    }

    /// <summary>
    /// What the achievement pays, parcel by parcel. An item that does not
    /// resolve is left out rather than drawn empty.
    /// </summary>
    private static List<Gain> Gains(AchievementProgress succes)
    {
        // Built again on each call: DrawCarte calls it for every step of every drawn card, and
        // DrawFiche for the chosen one.
        var gains = new List<Gain>();

        if (succes.ExperienceReward > 0)
        {
            gains.Add(new Gain("exp", TechniqueArt.Tex("galvoria_orbe_xp.png"), Nombre(succes.ExperienceReward), Strings.Succes.RewardExperience.ToString(Nombre(succes.ExperienceReward)), TechniqueArt.Cyan, Guid.Empty));
        }

        // Items equal to the player's currency item are shown as an amount of money. Without a
        // player the id is Guid.Empty, and empty item ids are skipped below, so nothing then
        // counts as money.
        var monnaie = Globals.Me?.CurrencyItemId ?? Guid.Empty;

        foreach (var recompense in succes.ItemRewards ?? new List<AchievementRewardItem>())
        {
            // Rewards whose item id is empty or whose item descriptor does not resolve are
            // dropped.
            if (recompense.ItemId == Guid.Empty || !ItemDescriptor.TryGet(recompense.ItemId, out var objet))
            {
                continue;
            }

            var icone = Globals.ContentManager?.GetTexture(TextureType.Item, objet.Icon);
            var nom = Texte(objet.Name);

            // Every other item gets a kind keyed by its id, so DrawCarte only merges badges of the
            // same item.
            gains.Add(recompense.ItemId == monnaie
                ? new Gain("monnaie", icone, Nombre(recompense.Quantity), Strings.Succes.RewardCurrency.ToString(Nombre(recompense.Quantity), nom), TechniqueArt.Gold, Guid.Empty)
                : new Gain($"objet-{recompense.ItemId:N}", icone, $"×{recompense.Quantity}", Strings.Succes.RewardItem.ToString(nom, recompense.Quantity), BodyLight, Guid.Empty));
        }

        // Title and ornament rewards are kept only when their descriptors resolve. The title's id
        // goes into Gain.Titre, which makes DrawFiche draw it as a plate instead of a plain line.
        if (succes.TitleRewardId != Guid.Empty && TitleDescriptor.TryGet(succes.TitleRewardId, out var titre))
        {
            gains.Add(new Gain("titre", null, Strings.Succes.TitleChip.ToString(), Texte(titre.Name), titre.Color, titre.Id));
        }

        if (succes.OrnamentRewardId != Guid.Empty && OrnamentDescriptor.TryGet(succes.OrnamentRewardId, out var ornement))
        {
            gains.Add(new Gain("ornement", null, Strings.Succes.OrnamentChip.ToString(), Strings.Succes.RewardOrnament.ToString(Texte(ornement.Name)), Violet, Guid.Empty));
        }

        return gains;
    }

    /// <summary>
    /// Reward badge: outline in the reward's colour and its short text.
    /// Returns the width of the badge that was drawn.
    /// </summary>
    private int Puce(Base renderer, Gain gain, int droite, int haut)
    {
        // The badge is right-aligned at droite and its width is returned so DrawCarte can narrow
        // the card's text.
        var hauteur = _d.L(21f);
        var iconeTaille = _d.L(17f);
        var libelle = TechniqueArt.Measure(renderer, TechniqueArt.Label, Pt(11.5f), gain.Court).X;
        var interieur = gain.Icone is null ? _d.L(12f) : iconeTaille + _d.L(4f);
        // Width is built from its parts: 6 of padding, then the icon (17 + 4) or 12 for the
        // diamond, then the label, then 7.
        var largeur = _d.L(6f) + interieur + libelle + _d.L(7f);

        var area = new Framework.GenericClasses.Rectangle(droite - largeur, haut, largeur, hauteur);

        TechniqueArt.Fill(renderer, area, A(new Color(178, 6, 8, 14)));
        TechniqueArt.Outline(renderer, area, A(gain.Icone is null ? gain.Couleur : TechniqueArt.Line, gain.Icone is null ? 0.45f : 1f));

        var milieu = area.Y + (area.Height / 2);

        // Item and experience rewards carry an icon and use neutral text. Title and ornament
        // rewards, which have none, draw a diamond and take the reward's colour for both outline
        // and text.
        if (gain.Icone is not null)
        {
            GalvoriaHud.Draw(renderer, gain.Icone, area.X + _d.L(4f), milieu - (iconeTaille / 2), iconeTaille, iconeTaille, A(TechniqueArt.White));
        }
        else
        {
            Dungeons.DungeonHud.Diamond(renderer, area.X + _d.L(7f), milieu, _d.L(7f), A(gain.Couleur));
        }

        TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, Pt(11.5f), gain.Court, area.X + _d.L(6f) + interieur, milieu, A(gain.Icone is null ? gain.Couleur : BodyLight));

        return largeur;
    }

    /// <summary>
    /// Detail of the chosen achievement, on the right.
    /// </summary>
    private void DrawFiche(Base renderer, List<Carte> cartes)
    {
        var box = _d.R(FicheLeft, BodyTop, FicheWidth, BodyHeight);

        Panel(renderer, box);

        // With no achievement to show, only the empty panel is drawn.
        var succes = Choisi();

        if (succes is null)
        {
            return;
        }

        // The card holding the achievement decides between the chain's steps list and the single
        // progress block; when no card is found the single block is used.
        var carte = cartes.FirstOrDefault(candidate => candidate.Paliers.Contains(succes));
        var matiere = Matiere(succes.Points);
        var (clair, sombre) = Metal(matiere);
        var categorie = succes.Category?.Trim() ?? string.Empty;

        // Showcase of the medal: surface, glow and the medal itself.
        var triage = _d.R(FicheLeft + 12f, BodyTop + 12f, FicheWidth - 24f, 150f);

        // The showcase's glow is centred a little below the middle, at 0.55 of its height, and
        // tinted by the medal's metal.
        TechniqueArt.FillVertical(renderer, triage, A(new Color(255, 10, 18, 32)), A(new Color(255, 13, 21, 36)));
        TechniqueArt.Glow(renderer, triage.X + (triage.Width / 2f), triage.Y + (triage.Height * 0.55f), _d.L(100f), A(clair, 0.26f));
        TechniqueArt.Outline(renderer, triage, A(TechniqueArt.Line));

        var taille = _d.L(CardHeight);
        MedailleDe(renderer, succes, new Framework.GenericClasses.Rectangle(triage.X + ((triage.Width - taille) / 2), triage.Y + ((triage.Height - taille) / 2) + _d.L(6f), taille, taille), 36f);

        // State, top left.
        var etat = (succes.Completed ? Strings.Succes.StateDone : Strings.Succes.StateOngoing).ToString().ToUpperInvariant();
        // The state pill's width follows its spaced label plus 12. A completed state fills it
        // gold; otherwise it is dark with an outline.
        var largeurEtat = TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, Pt(10f), etat, _d.Em(0.14f, 10f)) + _d.L(12f);
        var pastille = new Framework.GenericClasses.Rectangle(triage.X + _d.L(8f), triage.Y + _d.L(8f), largeurEtat, _d.L(20f));

        if (succes.Completed)
        {
            TechniqueArt.Fill(renderer, pastille, A(TechniqueArt.Gold));
        }
        else
        {
            TechniqueArt.Fill(renderer, pastille, A(new Color(217, 6, 8, 14)));
            TechniqueArt.Outline(renderer, pastille, A(TechniqueArt.Line2));
        }

        TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(10f), etat, pastille.X + _d.L(6f), pastille.Y + (pastille.Height / 2), _d.Em(0.14f, 10f), A(succes.Completed ? Housing.HouseArt.Dark : TechniqueArt.Text));

        // Category, top right.
        var libelleCategorie = TechniqueArt.Wrap(renderer, TechniqueArt.Label, Pt(10f), NomDeCategorie(categorie).ToUpperInvariant(), triage.Width - largeurEtat - _d.L(30f), 1).FirstOrDefault() ?? string.Empty;
        // The category label takes the width left of the pill, cut to one line and right-aligned,
        // in the category's colour.
        TechniqueArt.SpacedRight(renderer, TechniqueArt.Label, Pt(10f), libelleCategorie, triage.Right - _d.L(10f), pastille.Y + (pastille.Height / 2), _d.Em(0.12f, 10f), A(Teinte(categorie)));

        // Name, description and gauge.
        var x = _d.X(FicheLeft + Marge);
        var largeur = _d.L(FicheWidth - 32f);

        // y runs down the sheet in layout units: the name takes up to two lines of 24 and the
        // description up to four lines of 16.
        var y = 242f;

        foreach (var ligne in TechniqueArt.Wrap(renderer, TechniqueArt.Heavy, Pt(22f), Texte(succes.Name), largeur, 2))
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(22f), ligne, x, _d.Y(y), A(TechniqueArt.Text));
            y += 24f;
        }

        y -= 2f;

        foreach (var ligne in TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12.5f), Texte(succes.Description), largeur, 4))
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12.5f), ligne, x, _d.Y(y), A(BodyLight));
            y += 16f;
        }

        y += CardGap;

        // The steps list appears only for a card with more than one step.
        if (carte is not null && carte.Paliers.Count > 1)
        {
            var etape = NomDeChaine(succes).Length == 0 ? Strings.Succes.StepsPlain.ToString() : Strings.Succes.Steps.ToString(Texte(NomDeChaine(succes)));
            var libelleEtape = TechniqueArt.Wrap(renderer, TechniqueArt.Label, Pt(10.5f), etape.ToUpperInvariant(), largeur, 1).FirstOrDefault();

            TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(10.5f), libelleEtape, x, _d.Y(y), _d.Em(0.14f, 10.5f), A(TechniqueArt.Dim));
            y += 12f;

            // Each step row is clickable and chooses that step, so the sheet can show any step of
            // the chain, not only the current one.
            foreach (var palier in carte.Paliers)
            {
                var aire = _d.R(FicheLeft + Marge, y, 236f, 27f);
                var courant = palier.Id == succes.Id;
                var id = "palier-" + palier.Id;

                TechniqueArt.Fill(renderer, aire, courant ? A(TechniqueArt.Ki, 0.12f) : A(TechniqueArt.White, IsHot(id) ? 0.05f : 0.025f));

                var milieu = aire.Y + (aire.Height / 2);

                Dungeons.DungeonHud.Diamond(renderer, aire.X + _d.L(8f), milieu, _d.L(8f), A(palier.Completed ? TechniqueArt.Gold : TechniqueArt.Line2));

                // The same status rule as on the cards, except that a finished single-objective
                // step reads the short done label.
                var etatPalier = palier.Objective <= 1 ? (palier.Completed ? Strings.Succes.Done : Strings.Succes.ToDo).ToString() : $"{Nombre(Math.Min(palier.Value, palier.Objective))} / {Nombre(palier.Objective)}";
                var largeurPalier = TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(12f), etatPalier, aire.Right - _d.L(8f), milieu, A(palier.Completed ? TechniqueArt.Gold : TechniqueArt.Dim));

                var libPalier = TechniqueArt.Wrap(renderer, TechniqueArt.Label, Pt(12f), Texte(palier.Name), aire.Width - _d.L(38f) - largeurPalier, 1).FirstOrDefault();
                TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, Pt(12f), libPalier, aire.X + _d.L(22f), milieu, A(courant ? TechniqueArt.Text : BodyLight));

                var id2 = palier.Id;
                AddHit(aire, id, () => Choisir(id2));
                y += 28f;
            }
        }
        else
        {
            TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(10.5f), Strings.Succes.Progression.ToString().ToUpperInvariant(), x, _d.Y(y), _d.Em(0.14f, 10.5f), A(TechniqueArt.Dim));
            y += 20f;

            // The remaining amount is floored at 0, and the displayed value is capped at the
            // objective, so overshooting progress reads as complete.
            var missingLabel = succes.Completed ? Strings.Succes.Finished.ToString() : Strings.Succes.Missing.ToString(Nombre(Math.Max(0L, succes.Objective - succes.Value)));
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12f), missingLabel, x, _d.Y(y), A(TechniqueArt.Soft));
            TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(18f), $"{Nombre(Math.Min(succes.Value, succes.Objective))} / {Nombre(succes.Objective)}", x + largeur, _d.Y(y - 2f), A(TechniqueArt.Text));
            y += RailLeft;

            Jauge(renderer, _d.R(FicheLeft + Marge, y, 236f, 7f), Part(succes), clair, sombre);
            y += 7f;
        }

        y += Marge;

        // The rewards, taken from what is actually granted.
        var gains = Gains(succes);
        if (gains.Count > 0)
        {
            TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(10.5f), Strings.Succes.Rewards.ToString().ToUpperInvariant(), x, _d.Y(y), _d.Em(0.14f, 10.5f), A(TechniqueArt.Dim));
            y += 12f;

            foreach (var gain in gains)
            {
                if (y > 664f)
                {
                    break;
                }

                // Only title rewards carry a non-empty Titre, so they alone get the plate.
                y = gain.Titre != Guid.Empty ? PlaqueDeTitre(renderer, gain, y) : LigneDeGain(renderer, gain, y);
            }
        }

        // The worth line sits at a fixed y near the panel's foot, whatever the content above it.
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(11.5f), Strings.Succes.Worth.ToString(succes.Points), x, _d.Y(716f), A(TechniqueArt.Dim));
    }

    /// <summary>
    /// One reward line in the detail panel.
    /// </summary>
    private float LigneDeGain(Base renderer, Gain gain, float y)
    {
        var aire = _d.R(FicheLeft + Marge, y, 236f, 31f);

        TechniqueArt.Fill(renderer, aire, A(new Color(153, 6, 8, 14)));
        TechniqueArt.Outline(renderer, aire, A(TechniqueArt.Line));

        var milieu = aire.Y + (aire.Height / 2);
        var taille = _d.L(22f);

        if (gain.Icone is not null)
        {
            GalvoriaHud.Draw(renderer, gain.Icone, aire.X + _d.L(7f), milieu - (taille / 2), taille, taille, A(TechniqueArt.White));
        }
        else
        {
            Dungeons.DungeonHud.Diamond(renderer, aire.X + _d.L(RailLeft), milieu, _d.L(9f), A(gain.Couleur));
        }

        var libelle = TechniqueArt.Wrap(renderer, TechniqueArt.Label, Pt(12.5f), gain.Long, aire.Width - _d.L(46f), 1).FirstOrDefault();
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, Pt(12.5f), libelle, aire.X + _d.L(38f), milieu, A(TechniqueArt.Text));

        return y + 36f;
    }

    /// <summary>
    /// Reward plate for a title, shown with the player's portrait and name.
    /// </summary>
    private float PlaqueDeTitre(Base renderer, Gain gain, float y)
    {
        var aire = _d.R(FicheLeft + Marge, y, 236f, BodyTop);

        TechniqueArt.FillHorizontal(renderer, aire, A(gain.Couleur, 0.12f), A(gain.Couleur, 0.04f), A(gain.Couleur, 0f));
        TechniqueArt.Outline(renderer, aire, A(gain.Couleur, 0.45f));

        var portrait = new Framework.GenericClasses.Rectangle(aire.X + _d.L(8f), aire.Y + _d.L(8f), _d.L(42f), _d.L(42f));

        TechniqueArt.Fill(renderer, portrait, A(new Color(255, 10, 18, 32)));
        TechniqueArt.Outline(renderer, portrait, A(TechniqueArt.Line));

        // The player's own portrait, not a title artwork (there is none).
        if (Globals.Me is { } moi && Dungeons.DungeonEntryWindow.StandingFrame(moi.Sprite) is { } cadre)
        {
            // The portrait is cropped from the player's standing frame.
            var (portrt, pgx, pgy, pw, ph) = cadre;
            var taillePortrait = pw * 0.56f;
            var pu = (pgx + (pw * 0.22f)) / portrt.Width;
            // The crop is a square of 0.56 of the frame width, starting 0.22 of the width in, and
            // 0.33 of the height down when the frame is taller than wide (0.1 otherwise). These
            // pixel values are divided by the texture size to give 0..1 coordinates.
            var pv = (pgy + (ph > pw ? ph * 0.33f : ph * 0.1f)) / portrt.Height;
            GalvoriaHud.Draw(renderer, portrt, portrait.X + 1, portrait.Y + 1, portrait.Width - 2, portrait.Height - 2, A(TechniqueArt.White), pu, pv, pu + (taillePortrait / portrt.Width), pv + (taillePortrait / portrt.Height));
        }

        var gauche = portrait.Right + _d.L(9f);
        var largeur = aire.Right - gauche - _d.L(8f);

        // The player's name and the title are each cut to one line in the width right of the
        // portrait; with no player the name is empty.
        var nom = TechniqueArt.Wrap(renderer, TechniqueArt.Heavy, Pt(15f), Globals.Me?.Name ?? string.Empty, largeur, 1).FirstOrDefault();
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(15f), nom, gauche, aire.Y + _d.L(15f), A(TechniqueArt.Text));

        var libelle = TechniqueArt.Wrap(renderer, TechniqueArt.Label, Pt(12f), gain.Long, largeur, 1).FirstOrDefault();
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, Pt(12f), libelle, gauche, aire.Y + _d.L(31f), A(gain.Couleur));

        var sous = TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(10.5f), Strings.Succes.TitleCaption.ToString(), largeur, 1).FirstOrDefault();
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(10.5f), sous, gauche, aire.Y + _d.L(46f), A(TechniqueArt.Dim));

        return y + 64f;
    }

    /// <summary>
    /// A card: one achievement, or the steps of a chain.
    /// </summary>
    private sealed class Carte
    {
        /// <summary>
        /// Cached search text, built on first read. Cartes builds new Carte objects for each new
        /// source array, so this cache lasts only as long as that list.
        /// </summary>
        private string _cherchable;

        public readonly List<AchievementProgress> Paliers = new();

        /// <summary>
        /// Relies on Paliers being non-empty and sorted by Cartes: the first unfinished step, or
        /// the last one when all are done.
        /// </summary>
        public AchievementProgress Courant =>
            Paliers.FirstOrDefault(palier => !palier.Completed) ?? Paliers[^1];

        public bool Complete => Paliers.All(palier => palier.Completed);

        /// <summary>
        /// A chain's category is that of its first step after sorting.
        /// </summary>
        public string Categorie => Paliers[0].Category?.Trim() ?? string.Empty;

        /// <summary>
        /// The sum over all steps, used by the points sort.
        /// </summary>
        public int Points => Paliers.Sum(palier => palier.Points);

        /// <summary>
        /// Title shown on a card: the chain's name when there are steps,
        /// otherwise the achievement's own.
        /// </summary>
        public string Titre => Paliers.Count > 1 && NomDeChaine(Courant).Length > 0
            ? Texte(NomDeChaine(Courant))
            : Texte(Courant.Name);

        /// <summary>
        /// Joins every step's translated name, description and chain name with the card's category
        /// label, then normalises the result once, with the same normaliser as the query.
        /// </summary>
        public string Cherchable => _cherchable ??= PersonnageScreen.Normaliser(
            string.Join(" ", Paliers.SelectMany(palier => new[] { Texte(palier.Name), Texte(palier.Description), Texte(palier.ChainName ?? string.Empty) }).Append(NomDeCategorie(Categorie))));
    }

    /// <summary>
    /// A reward from an achievement, ready to be drawn.
    /// </summary>
    private readonly record struct Gain(string Sorte, IGameTexture Icone, string Court, string Long, Color Couleur, Guid Titre);
}
