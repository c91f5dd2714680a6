/*
 * Draws and drives a crafting window for the active crafting table by painting everything each
 * frame, except for one real text box used for search. Recipes are grouped by profession into
 * tabs. For the current tab, each recipe becomes a cached row record holding owned ingredients,
 * craftable count, cost and sale value. Those rows are rebuilt only when a signature made of the
 * tab, profession version, bag contents and price version changes. Each frame Dessiner refreshes
 * the cache, derives the visible list through search, category and filter, keeps selection and
 * scroll in step with it, then paints the header, rail, list and detail sheet while registering
 * hit and tooltip zones. Crafting sends a packet and opens a short waiting window until progress
 * is reported; in journal mode the craft button has no action.
 */
using Intersect.Client.Entities;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Control.EventArguments;
using Intersect.Client.Framework.Gwen.Input;
using Intersect.Client.Framework.Gwen.Renderer;
using Intersect.Client.Framework.Input;
using Intersect.Client.Framework.Items;
using Intersect.Client.General;
using Intersect.Client.Interface.Game.Dungeons;
using Intersect.Client.Interface.Game.EntityPanel;
using Intersect.Client.Interface.Game.Housing;
using Intersect.Client.Interface.Game.Inventaire;
using Intersect.Client.Interface.Game.Personnage;
using Intersect.Client.Interface.Game.Techniques;
using Intersect.Client.Localization;
using Intersect.Client.Networking;
using Intersect.Enums;
using Intersect.Framework.Core;
using Intersect.Framework.Core.GameObjects.Crafting;
using Intersect.Framework.Core.GameObjects.Items;
using Intersect.Framework.Core.Market;
using Intersect.GameObjects;
using Intersect.Network.Packets.Server;
using RendererBase = Intersect.Client.Framework.Gwen.Renderer.Base;

namespace Intersect.Client.Interface.Game.Crafting;

/// <summary>
/// L'atelier. Trois colonnes — métier et catégories / recettes / fiche de fabrication et
/// économie. Le métier est l'ancre : un onglet par métier avec son niveau courant et sa
/// progression.
///
/// Un ingrédient manquant désactive le bouton avec la quantité nécessaire.
/// En mode journal, l'atelier reste en lecture seule.
/// </summary>
internal sealed class FenetreAtelier : FenetreCharte
{
    /// <summary>
    /// When true the window is read-only: the header omits the in-reach tag and the craft button is
    /// drawn disabled with no action attached.
    /// </summary>
    private readonly bool _journal;

    /// <summary>
    /// Layout values are design units passed through _d.R, _d.X, _d.Y and _d.L when drawing. The
    /// three columns are the rail at 14 (width 232), the list at 258 (width 630) and the sheet at
    /// 900 (width 326).
    /// </summary>
    private const float Largeur = 1240f;
    private const float Hauteur = 748f;
    private const float BodyTop = 58f;
    private const float BodyHeight = 676f;
    /// <summary>
    /// BodyBas is 58 + 676 = 734, the bottom edge shared by all three panels; the footer, craft
    /// button and quantity row are stacked upward from it.
    /// </summary>
    private const float BodyBas = BodyTop + BodyHeight;
    private const float RailLeft = 14f;
    private const float RailWidth = 232f;
    private const float CenterLeft = 258f;
    private const float CenterWidth = 630f;
    private const float FicheLeft = 900f;
    private const float FicheWidth = 326f;

    private const float ChampTop = 58f;
    private const float ChampHeight = 40f;
    private const float FiltresLargeur = 300f;
    private const float ChampLargeur = 320f;

    private const float TitreTop = 112f;
    private const float TitreHeight = 30f;
    private const float EnteteTop = 144f;
    private const float EnteteHeight = 24f;

    private const float ListeTop = 170f;
    /// <summary>
    /// Rows are 16 units narrower than the column (614 instead of 630), so a row ends at 872 and
    /// leaves room for the scrollbar track drawn at x 882.
    /// </summary>
    private const float LigneWidth = CenterWidth - 16f;
    private const float LigneHeight = 54f;
    private const float Pas = 4f;
    private const float PiedHeight = 30f;
    /// <summary>
    /// PiedTop is 734 - 30 = 704. The list uses the height between ListeTop (170) and this line; at
    /// 58 units per row (54 plus a 4 gap) that is (704 - 170) / 58 = 9.2, so nine rows fit.
    /// </summary>
    private const float PiedTop = BodyBas - PiedHeight;

    /// <summary>
    /// Column offsets are relative to CenterLeft and are shared by each row's name, level and state
    /// texts and by the matching column headers.
    /// </summary>
    private const float ColonneNom = 64f;
    private const float ColonneNiveau = 282f;
    private const float ColonneEtat = 352f;

    private const float MetierHauteur = 156f;

    private const float CaseSac = 42f;
    private const float EcartSac = 6f;

    private const float VitrineTop = 72f;
    private const float VitrineHauteur = 128f;

    private const float BoutonHeight = 54f;
    /// <summary>
    /// These stack upward from the body bottom: the craft button top is 734 - 54 - 14 = 666, the
    /// quantity row sits 44 above it at 622, and the economy block starts 87 above that at 535.
    /// </summary>
    private const float BoutonTop = BodyBas - BoutonHeight - 14f;
    private const float QuantiteTop = BoutonTop - 10f - 34f;
    private const float EcoTop = QuantiteTop - 87f;

    /// <summary>
    /// Milliseconds after a craft request during which the button shows a waiting state, even
    /// though the server has not yet reported any progress.
    /// </summary>
    private const long Attente = 1500L;

    /// <summary>
    /// Toutes keeps every row, ANiveau drops recipes above the player's level, and Faisables keeps
    /// only rows that are both at level and craftable at least once.
    /// </summary>
    private enum Filtre
    {
        Toutes,
        ANiveau,
        Faisables,
    }

    /// <summary>
    /// Index into _groupes of the shown tab. It is part of both the row signature and the view
    /// signature, so changing it rebuilds the rows and resyncs the selection.
    /// </summary>
    private int _groupe;
    private Filtre _filtre = Filtre.Toutes;
    private Guid _recette = Guid.Empty;
    /// <summary>
    /// Recipe and quantity last sent to the server. The state column and the waiting button read
    /// them so their labels stay on the launched recipe even if the selection moves.
    /// </summary>
    private Guid _recetteLancee = Guid.Empty;
    /// <summary>
    /// _defilement is the index of the first drawn row, _rangees counts rows in the filtered view,
    /// and _liste is the list rectangle from the last frame, used by the wheel hit-test.
    /// </summary>
    private int _defilement;
    private int _rangees;
    private Rectangle _liste;

    private readonly TextBox _recherche;
    private string _categorie = string.Empty;
    private string _requete = string.Empty;

    /// <summary>
    /// Quantity row rectangle and its enabled flag are reset at the start of each frame and set
    /// again by DessinerFabrication, so the wheel handler only acts on what was last drawn.
    /// </summary>
    private Rectangle _rangeeQuantite;
    private int _quantite = 1;
    /// <summary>
    /// Upper bound for _quantite. It never drops below 1, so Math.Clamp always gets a valid range
    /// even when nothing can be crafted.
    /// </summary>
    private int _quantiteMax = 1;
    private bool _quantiteLibre;
    /// <summary>
    /// Time of the last craft request. Starting far in the past keeps the 1500 ms waiting window
    /// closed until a real request is made, and Arreter puts it back the same way.
    /// </summary>
    private long _demandeA = -10000L;
    private int _quantiteLancee = 1;
    /// <summary>
    /// One entry per profession tab with its recipes already sorted; built from the active crafting
    /// table in the constructor.
    /// </summary>
    private readonly List<(int Metier, List<CraftingRecipeDescriptor> Recettes)> _groupes = [];
    /// <summary>
    /// Number of list rows that fit. It is recomputed each frame before SuivreLaVue, the scroll
    /// clamp and the wheel handler use it.
    /// </summary>
    private int _visibles = 1;
    /// <summary>
    /// Last view signature handled by SuivreLaVue. Real signatures always contain "|", so this
    /// starting value forces a resync on the first frame.
    /// </summary>
    private string _vueAffichee = "-";
    /// <summary>
    /// Owned quantities by item id, cleared whenever the bag hash changes so a count never outlives
    /// an inventory change.
    /// </summary>
    private readonly Dictionary<Guid, int> _possede = [];
    /// <summary>
    /// Bag hash and full row signature from the last rebuild. Real row signatures are never empty,
    /// so the first frame always rebuilds the rows.
    /// </summary>
    private int _signatureSac = int.MinValue;
    private string _signatureLignes = string.Empty;
    private List<Ligne> _lignes = [];
    private List<Categorie> _categories = [];
    /// <summary>
    /// Cached tooltip and the key it was built for; it is rebuilt only when the hovered key or the
    /// row signature changes.
    /// </summary>
    private string? _bulleCle;
    private Bulle? _bulle;
    /// <summary>
    /// Tooltip zones registered during painting, each with a lazy builder, so tooltip content is
    /// only computed for the zone under the mouse.
    /// </summary>
    private readonly List<(Rectangle Rect, string Key, Func<Bulle> Builder)> _zonesBulles = [];

    private static readonly Color Rouge = new(255, 255, 138, 150);
    private static readonly Color Muted = new(255, 125, 136, 159);
    private static readonly Color Eteint = new(255, 74, 85, 108);
    private static readonly Color KiClair = new(255, 255, 172, 82);
    private static readonly Color Case = new(255, 10, 14, 24);

    /// <summary>
    /// Body-part order used to sort slot categories. A slot whose name is listed here takes its
    /// index; any other slot sorts after these at 10 plus its slot number.
    /// </summary>
    private static readonly string[] OrdreDuCorps =
    [
        "Tête", "Haut", "Pantalon", "Gants", "Bottes", "Dos",
    ];

    /// <summary>
    /// Precomputed data for one recipe of the current tab, so painting, filtering and tooltips read
    /// stored numbers instead of recounting the bag every frame.
    /// </summary>
    private sealed record Ligne(
        CraftingRecipeDescriptor Recette,
        ItemDescriptor? Objet,
        string Categorie,
        int Niveau,
        bool Fermee,
        int Faisables,
        int Manquants,
        long Cout,
        long Prix,
        string Cherche
    )
    {
        /// <summary>
        /// Sale value minus ingredient cost, and it can be negative: a product worth 120 made from
        /// ingredients costing 150 gives -30.
        /// </summary>
        public long Benefice => Prix - Cout;

        /// <summary>
        /// A row is open only when its level is reached and at least one craft is possible; the
        /// Faisables filter and the footer count both rely on this.
        /// </summary>
        public bool Ouverte => !Fermee && Faisables > 0;
    }

    /// <summary>
    /// One rail entry. Cle is matched against Ligne.Categorie, and a null Glyphe means the hexagon
    /// glyph is drawn instead of an image.
    /// </summary>
    private sealed record Categorie(string Cle, string Nom, int Ordre, string? Glyphe, int Nombre);

    /// <summary>
    /// Setup runs in order: the hidden search box is created and registered for focus, tabs are
    /// built, prices are requested for every item involved, then the window is shown and the box is
    /// placed and unhidden.
    /// </summary>
    public FenetreAtelier(Canvas gameCanvas, bool journal) : base(gameCanvas, "FenetreAtelier")
    {
        _journal = journal;
        _recherche = new TextBox(this, "AtelierRecherche")
        {
            Font = TechniqueArt.Body,
            FontSize = 11,
            ShouldDrawBackground = false,
            MaximumLength = 40,
            IsHidden = true,
        };
        _recherche.SetTextColor(TechniqueArt.Text, ComponentState.Normal);
        // Each edit stores a trimmed, normalized query. Vue compares it ordinally against each
        // row's text, which Calculer passed through the same PersonnageScreen.Normaliser.
        _recherche.TextChanged += (_, _) =>
            _requete = PersonnageScreen.Normaliser(_recherche.Text?.Trim());
        Interface.FocusComponents.Add(_recherche);
        ConstruireLesGroupes();
        // A price packet only bumps _versionPrix; the next Actualiser sees the changed signature
        // and recomputes costs and values.
        MarketPrices.Received += OnPrix;
        DemanderLesPrix();
        Show();
        PlacerRecherche();
    }

    /// <summary>
    /// Window bounds in design units, matching Largeur and Hauteur.
    /// </summary>
    protected override Rectangle Place => new(180, 76, 1240, 748);

    public bool IsCrafting => false;

    public void Close()
    {
        Hide();
    }

    /// <summary>
    /// Undoes the constructor. The price handler is removed so the price event no longer calls into
    /// this window, the box is blurred and leaves the focus list, then the control is scheduled for
    /// deletion.
    /// </summary>
    public void Detach()
    {
        MarketPrices.Received -= OnPrix;
        _recherche.Blur();
        Interface.FocusComponents.Remove(_recherche);
        DelayedDelete();
    }

    /// <summary>
    /// Blurring first keeps keyboard focus from staying on a text box inside a hidden window.
    /// </summary>
    public override void Hide()
    {
        _recherche.Blur();
        base.Hide();
    }

    private void OnPrix(MarketPricesResultPacket _)
    {
        ++_versionPrix;
    }

    /// <summary>
    /// Layout work only happens while the window is visible; it then realigns the window and the
    /// search box to the current scale.
    /// </summary>
    protected override void DoPrelayout(Intersect.Client.Framework.Gwen.Skin.Base skin)
    {
        base.DoPrelayout(skin);
        if (IsHidden)
        {
            return;
        }

        Placer();
        PlacerRecherche();
    }

    /// <summary>
    /// The box overlays the painted search field, inset 38 units to clear the magnifier icon.
    /// Visibility, font size and bounds are written only when they differ, so unchanged values are
    /// not reassigned on every layout pass.
    /// </summary>
    private void PlacerRecherche()
    {
        var rect = _d.R(CenterLeft + 38f, 39f + 24f, 248f, 30f);
        if (_recherche.IsHidden)
        {
            _recherche.IsHidden = false;
        }

        if (_recherche.FontSize != Pt(RailLeft))
        {
            _recherche.FontSize = Pt(RailLeft);
        }

        if (_recherche.X != rect.X || _recherche.Y != rect.Y || _recherche.Width != rect.Width || _recherche.Height != rect.Height)
        {
            _recherche.SetBounds(rect.X, rect.Y, rect.Width, rect.Height);
        }
    }

    /// <summary>
    /// Builds the tabs from the active table's recipe ids. Ids that resolve to no recipe are
    /// dropped. A missing table leaves the list empty, and Groupe then falls back to (-1, []).
    /// </summary>
    private void ConstruireLesGroupes()
    {
        _groupes.Clear();
        var recettes = Globals.ActiveCraftingTable?.Crafts;
        if (recettes is null)
        {
            return;
        }

        // Un métier = un onglet, par niveau ; les recettes hors artisanat passent en dernier.
        var toutes = recettes.Select(CraftingRecipeDescriptor.Get).Where(recette => recette is not null).Cast<CraftingRecipeDescriptor>().ToList();
        // Real professions sort by number and the -1 group sorts as 99, so non-crafting recipes
        // form the last tab. Within a tab, recipes sort by level (minimum 1), then by item name
        // ignoring case.
        foreach (var metier in toutes.Select(MetierDe).Distinct().OrderBy(metier => metier < 0 ? 99 : metier))
        {
            _groupes.Add((metier, toutes
                .Where(recette => MetierDe(recette) == metier)
                .OrderBy(recette => Math.Max(1, recette.ProfessionLevel))
                .ThenBy(recette => ItemDescriptor.Get(recette.ItemId)?.Name ?? recette.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList()));
        }

        // Back to the first tab, since the previous index may not exist in the rebuilt list.
        _groupe = 0;
    }

    /// <summary>
    /// Recipes whose profession is not a crafting profession all collapse into one group keyed -1.
    /// </summary>
    private static int MetierDe(CraftingRecipeDescriptor recette) =>
        MetiersArtisanat.EstArtisanat(recette.Profession) ? recette.Profession : -1;

    /// <summary>
    /// An out-of-range index, including an empty table, yields an empty tab instead of throwing.
    /// </summary>
    private (int Metier, List<CraftingRecipeDescriptor> Recettes) Groupe =>
        _groupe >= 0 && _groupe < _groupes.Count ? _groupes[_groupe] : (-1, []);

    /// <summary>
    /// Collects every ingredient and product id across all tabs, without duplicates, and asks for
    /// all their prices in one request; nothing is sent when there are no recipes.
    /// </summary>
    private void DemanderLesPrix()
    {
        var objets = _groupes
            .SelectMany(groupe => groupe.Recettes)
            .SelectMany(recette => recette.Ingredients.Select(ingredient => ingredient.ItemId).Append(recette.ItemId))
            .Distinct()
            .ToArray();
        if (objets.Length > 0)
        {
            MarketPrices.Request(objets);
        }
    }

    /// <summary>
    /// Counter bumped by each price packet and used only as part of the row signature.
    /// </summary>
    private int _versionPrix;

    /// <summary>
    /// Hashes the item id and quantity of every slot in order, with an empty slot counting as an
    /// empty id and zero. Using, gaining or moving items between slots therefore changes the value.
    /// </summary>
    private static int SignatureDuSac(Player me)
    {
        var signature = new HashCode();
        foreach (var item in me.Inventory)
        {
            signature.Add(item?.ItemId ?? Guid.Empty);
            signature.Add(item?.Quantity ?? 0);
        }

        return signature.ToHashCode();
    }

    /// <summary>
    /// Memoizes GetQuantityOfItemInInventory per item until the next bag change. Calculer calls it
    /// twice per ingredient, and the bag panel, ingredient list and tooltips call it again every
    /// frame.
    /// </summary>
    private int Possede(Player me, Guid objet)
    {
        if (!_possede.TryGetValue(objet, out var quantite))
        {
            quantite = me.GetQuantityOfItemInInventory(objet);
            _possede[objet] = quantite;
        }

        return quantite;
    }

    /// <summary>
    /// Prefers a known market median above zero, then the item's base price, then 0 for an unknown
    /// item. A product value of 0 makes its row show a dash instead of a profit.
    /// </summary>
    private static long PrixDe(Guid objet) =>
        MarketPrices.TryGet(objet, out var prix) && prix.Median > 0
            ? prix.Median
            : ItemDescriptor.Get(objet)?.Price ?? 0L;

    /// <summary>
    /// Reconstruit la table dès que quelque chose a changé : le sac, un prix reçu, un métier
    /// gagné.
    /// </summary>
    private void Actualiser(Player me)
    {
        var sac = SignatureDuSac(me);
        if (sac != _signatureSac)
        {
            _signatureSac = sac;
            _possede.Clear();
        }

        var signature = $"{_groupe}:{me.ProfessionsVersion}:{sac}:{_versionPrix}";
        if (signature == _signatureLignes)
        {
            return;
        }

        _signatureLignes = signature;
        _lignes = Groupe.Recettes.Select(recette => Calculer(me, recette)).ToList();
        // Categories come from the rows: one per distinct key, with name, order and glyph taken
        // from the first row's item, sorted by order and then by name.
        _categories = _lignes
            .GroupBy(ligne => ligne.Categorie)
            .Select(groupe =>
            {
                var (_, nom, ordre, glyphe) = CategorieDe(groupe.First().Objet);

                return new Categorie(groupe.Key, nom, ordre, glyphe, groupe.Count());
            })
            .OrderBy(categorie => categorie.Ordre)
            .ThenBy(categorie => categorie.Nom, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        // A remembered category that is absent from this tab is dropped, so the list is not left
        // filtered down to nothing.
        if (_categorie.Length > 0 && _categories.All(categorie => categorie.Cle != _categorie))
        {
            _categorie = string.Empty;
        }
    }

    /// <summary>
    /// Level is at least 1, and a row is closed only for a crafting profession whose player level
    /// is below it. The craftable count is the minimum over ingredients of owned divided by needed:
    /// owning 10 of one needing 3 and 3 of one needing 2 gives min(3, 1) = 1. A recipe without
    /// ingredients counts as 999.
    /// </summary>
    private Ligne Calculer(Player me, CraftingRecipeDescriptor recette)
    {
        var objet = ItemDescriptor.Get(recette.ItemId);
        var niveau = Math.Max(1, recette.ProfessionLevel);
        var fermee = MetiersArtisanat.EstArtisanat(recette.Profession) && niveau > me.ProfessionLevel(recette.Profession);
        var faisables = recette.Ingredients.Count == 0
            ? 999
            : recette.Ingredients.Min(ingredient => Possede(me, ingredient.ItemId) / Math.Max(1, ingredient.Quantity));

        // Counts how many ingredients are short, not by how much: owning 1 of 3 and 0 of 2 gives
        // 2.
        var manquants = recette.Ingredients.Count(ingredient => Possede(me, ingredient.ItemId) < ingredient.Quantity);
        var cout = recette.Ingredients.Sum(ingredient => PrixDe(ingredient.ItemId) * ingredient.Quantity);
        // Value uses the output quantity (minimum 1), so a recipe yielding 5 of an item priced 20
        // is worth 100 against the summed ingredient cost.
        var prix = PrixDe(recette.ItemId) * Math.Max(1, recette.Quantity);
        var (categorie, nom, _, _) = CategorieDe(objet);
        // Search text joins the item name (or the recipe name when there is no item) with the
        // category name, so a query can match either.
        var cherche = PersonnageScreen.Normaliser((objet?.Name ?? recette.Name) + " " + nom);

        return new Ligne(recette, objet, categorie, niveau, fermee, faisables, manquants, cout, prix, cherche);
    }

    /// <summary>
    /// Equipment with a valid slot index gets one category per slot, ordered by body position and
    /// drawn with the hexagon glyph. Other items fall into fixed categories ordered 30 to 70, and a
    /// null item lands in "autres".
    /// </summary>
    private static (string Cle, string Nom, int Ordre, string? Glyphe) CategorieDe(ItemDescriptor? objet) =>
        objet?.ItemType switch
        {
            ItemType.Equipment when objet.EquipmentSlot >= 0 && objet.EquipmentSlot < Options.Instance.Equipment.Slots.Count =>
                (
                    $"emplacement:{objet.EquipmentSlot}",
                    Traduction.Contenu(Options.Instance.Equipment.Slots[objet.EquipmentSlot]),
                    Array.IndexOf(OrdreDuCorps, Options.Instance.Equipment.Slots[objet.EquipmentSlot]) is var i && i >= 0
                        ? i
                        : 10 + objet.EquipmentSlot,
                    null
                ),
            ItemType.Equipment => ("equipement", Strings.Personnage.CategoryEquipment, 30, "inv_glyphe_equipement.png"),
            ItemType.Consumable => ("consommables", Strings.Market.CategoryConsumables, 40, "inv_glyphe_consommable.png"),
            ItemType.Bag => ("capsules", Strings.Atelier.Capsules, 50, "inv_glyphe_sac.png"),
            ItemType.None => ("materiaux", Strings.Atelier.Materiaux, 60, "inv_glyphe_ressource.png"),
            _ => ("autres", Strings.Atelier.Autres, 70, "inv_glyphe_tout.png"),
        };

    /// <summary>
    /// A non-empty search replaces the category filter instead of combining with it. Passing false
    /// gives the tab-wide or category list used for counts and the bag panel; true also applies the
    /// Toutes, ANiveau or Faisables filter for the rows actually shown.
    /// </summary>
    private List<Ligne> Vue(bool filtree)
    {
        IEnumerable<Ligne> vue = _lignes;
        if (_requete.Length > 0)
        {
            vue = vue.Where(ligne => ligne.Cherche.Contains(_requete, StringComparison.Ordinal));
        }
        else if (_categorie.Length > 0)
        {
            vue = vue.Where(ligne => ligne.Categorie == _categorie);
        }

        if (filtree)
        {
            vue = _filtre switch
            {
                Filtre.ANiveau => vue.Where(ligne => !ligne.Fermee),
                Filtre.Faisables => vue.Where(ligne => ligne.Ouverte),
                _ => vue,
            };
        }

        return vue.ToList();
    }

    /// <summary>
    /// Suit la liste affichée : le choix d'une recette dans une autre catégorie ou l'arrivée
    /// d'un premier résultat de recherche devient la sélection affichée —
    /// la fiche ne continue plus d'annoncer une recette hors résultats.
    /// </summary>
    private void SuivreLaVue(List<Ligne> vue)
    {
        // The signature covers the tab, either the query (prefixed with ?) or the category, and
        // the filter. It reacts only when what is listed changes, not on every frame or bag
        // change.
        var signature = $"{_groupe}|{(_requete.Length > 0 ? "?" + _requete : _categorie)}|{_filtre}";
        if (signature == _vueAffichee)
        {
            return;
        }

        _vueAffichee = signature;
        var index = vue.FindIndex(ligne => ligne.Recette.Id == _recette);
        // When the selection is not in the new view, the first row becomes selected (an empty view
        // keeps the old selection) and the list scrolls back to the top.
        if (index < 0)
        {
            if (vue.Count > 0)
            {
                Choisir(vue[0].Recette.Id);
            }

            _defilement = 0;

            return;
        }

        // A selection on the first page leaves the list at the top; one further down is centred.
        // With nine visible rows and the selection at index 12, scrolling starts at 12 - 4 = 8,
        // and DessinerCentre clamps it afterwards.
        _defilement = index < _visibles ? 0 : index - _visibles / 2;
    }

    /// <summary>
    /// Quantity returns to 1 only when switching to a different recipe, so clicking the current row
    /// again keeps the chosen amount.
    /// </summary>
    private void Choisir(Guid recette)
    {
        if (_recette != recette)
        {
            _quantite = 1;
        }

        _recette = recette;
    }

    /// <summary>
    /// Choisit une catégorie depuis la liste elle-même ; la recherche n'est jamais une vue
    /// mélangée aux catégories — elle leur prend le rail pour la durée d'une requête.
    /// </summary>
    private void ChoisirCategorie(string categorie)
    {
        if (_requete.Length > 0)
        {
            _recherche.Text = string.Empty;
            _requete = string.Empty;
        }

        _categorie = categorie;
    }

    /// <summary>
    /// Clears the search and gives the box keyboard focus so typing can continue at once.
    /// </summary>
    private void Effacer()
    {
        _recherche.Text = string.Empty;
        _requete = string.Empty;
        _recherche.Focus(false);
    }

    /// <summary>
    /// Passe au métier suivant, en boucle.
    /// </summary>
    private void MetierSuivant()
    {
        if (_groupes.Count < 2)
        {
            return;
        }

        _groupe = (_groupe + 1) % _groupes.Count;
        _categorie = string.Empty;
    }

    /// <summary>
    /// Holding Shift steps by ten. The result is clamped to 1.._quantiteMax, so 3 plus ten with a
    /// maximum of 7 gives 7.
    /// </summary>
    private void ChangerLaQuantite(int sens)
    {
        var par = Globals.InputManager?.IsKeyDown(Keys.Shift) ?? false ? 10 : 1;
        _quantite = Math.Clamp(_quantite + sens * par, 1, _quantiteMax);
    }

    /// <summary>
    /// Sends the craft request with the current quantity and starts the waiting window. The
    /// launched recipe and amount are saved so the button and state column can keep showing them.
    /// </summary>
    private void Fabriquer(Guid recette)
    {
        PacketSender.SendCraftItem(recette, _quantite);
        _demandeA = Timing.Global.Milliseconds;

        _recetteLancee = recette;
        _quantiteLancee = _quantite;
    }

    /// <summary>
    /// Acts only while progress is reported for the player and at least 600 ms after the last
    /// request, so a click right after launching does not cancel it. An empty recipe id with
    /// quantity 0 is sent, and the waiting window is closed.
    /// </summary>
    private void Arreter(Player me)
    {
        if (!Artisanat.Progression(me.Id, out _, out _, out _) || Timing.Global.Milliseconds - _demandeA < 600)
        {
            return;
        }

        PacketSender.SendCraftItem(Guid.Empty, 0);
        _demandeA = -10000L;
    }

    /// <summary>
    /// Hit-tests against rectangles from the last frame. Over the list, each notch scrolls one row
    /// within 0..(rows - visible). Over an enabled quantity row it steps the amount like the +/-
    /// buttons, Shift included. Any other wheel event goes to the base class.
    /// </summary>
    protected override bool OnMouseWheeled(int delta)
    {
        var souris = LocalMouse();
        if (!IsHidden && _liste.Contains(souris.X, souris.Y))
        {
            _defilement = Math.Clamp(_defilement + (delta > 0 ? -1 : 1), 0, Math.Max(0, _rangees - _visibles));

            return true;
        }

        // La quantité se règle à la souris aussi, comme toute valeur numérique.
        if (!IsHidden && _quantiteLibre && _rangeeQuantite.Contains(souris.X, souris.Y))
        {
            ChangerLaQuantite(delta > 0 ? 1 : -1);

            return true;
        }

        return base.OnMouseWheeled(delta);
    }

    /// <summary>
    /// Order matters. Zones are cleared first, rows are refreshed before both views are derived,
    /// and _visibles is set before SuivreLaVue and the centre use it. The sheet is drawn last
    /// because DessinerFabrication sets the quantity bounds the wheel relies on. Without a local
    /// player only the frame and title bar are drawn.
    /// </summary>
    protected override void Dessiner(RendererBase renderer, long now)
    {
        DessinerCadre(renderer);
        var croix = DessinerBarre(renderer, Strings.Workshop.Title);
        _zonesBulles.Clear();
        _liste = default;
        _rangeeQuantite = default;
        _quantiteLibre = false;
        var me = Globals.Me;
        if (me == null)
        {
            return;
        }

        Actualiser(me);
        var tout = Vue(false);
        var vue = Vue(true);
        // (704 - 170) / 58 truncates to 9 rows; the floor of 1 keeps the scroll and centring
        // arithmetic valid.
        _visibles = Math.Max(1, (int)((PiedTop - ListeTop) / (LigneHeight + Pas)));
        SuivreLaVue(vue);
        // Waiting is considered only when no progress is reported. It covers the gap between
        // sending a request and the first progress, and ends by itself 1500 ms after the request
        // if no progress comes.
        var enCours = Artisanat.Progression(me.Id, out var avancee, out var index, out var nombre);
        var attente = !enCours && Timing.Global.Milliseconds - _demandeA < Attente;
        DessinerEntete(renderer, me, croix, now);
        DessinerGauche(renderer, me, tout);
        DessinerCentre(renderer, me, tout, vue, enCours || attente);
        DessinerFiche(renderer, me, enCours, attente, avancee, index, nombre);
    }

    /// <summary>
    /// Labels and tooltips are painted in a later pass so they sit above everything drawn in
    /// Dessiner.
    /// </summary>
    protected override void DessinerDessus(RendererBase renderer, long now)
    {
        DessinerEtiquette(renderer, now);
        DessinerLaBulle(renderer);
    }

    private void Panneau(RendererBase renderer, Rectangle rect)
    {
        TechniqueArt.Patch(renderer, "tech_panneau.png", rect, A(TechniqueArt.White), 12);
    }

    private void BulleSur(Rectangle rect, string cle, Func<Bulle> lire)
    {
        _zonesBulles.Add((rect, cle, lire));
    }

    /// <summary>
    /// Zones are searched from the last registered, so a zone drawn on top of another wins. The key
    /// is combined with the row signature, so a tooltip showing bag counts or recipe usage is
    /// rebuilt after the rows change and is otherwise reused while the mouse stays on the same
    /// zone.
    /// </summary>
    private void DessinerLaBulle(RendererBase renderer)
    {
        if (!Survolee)
        {
            return;
        }

        var souris = LocalMouse();
        for (var i = _zonesBulles.Count - 1; i >= 0; i--)
        {
            var (rect, cle, lire) = _zonesBulles[i];
            if (!rect.Contains(souris.X, souris.Y))
            {
                continue;
            }

            var complete = cle + "#" + _signatureLignes;
            if (_bulle == null || _bulleCle != complete)
            {
                _bulleCle = complete;
                _bulle = lire();
            }

            DessinerBulle(renderer, _bulle, rect);

            return;
        }
    }

    /// <summary>
    /// Lays the header out right to left, starting beside the close button. Each helper returns the
    /// width it drew, and that width is subtracted from the running right edge. The table name is
    /// cut to one line in the space left, with at least 80 units allowed.
    /// </summary>
    private void DessinerEntete(RendererBase renderer, Player me, int croix, long now)
    {
        var centre = _d.Y(23f);
        var droite = croix - _d.L(18f);
        droite -= TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(16f), MarketWindow.FormatAmount(me.Zeni), droite, centre, A(TechniqueArt.Gold)) + _d.L(6f);
        var piece = _d.L(20f);
        HouseArt.Zeni(renderer, new Rectangle(droite - piece, centre - piece / 2, piece, piece), ImagePiece(now), _fade);
        droite -= piece + _d.L(10f);
        droite -= Etiquette(renderer, MonnaieNom(), droite, centre) + _d.L(26f);
        if (!_journal)
        {
            droite -= TechniqueArt.TextRight(renderer, TechniqueArt.Label, Pt(11.5f), $"• {Strings.Workshop.InReach}", droite, centre + _d.L(1f), A(TechniqueArt.Green)) + _d.L(8f);
        }

        var nom = Globals.ActiveCraftingTable?.Name ?? string.Empty;
        var place = droite - _d.X(260f);
        nom = TechniqueArt.Wrap(renderer, TechniqueArt.Heavy, Pt(16f), nom, Math.Max(_d.L(80f), place - _d.L(90f)), 1).FirstOrDefault() ?? string.Empty;
        droite -= TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(16f), nom, droite, centre, A(TechniqueArt.Text)) + _d.L(10f);
        Etiquette(renderer, Strings.Workshop.WorkshopCaps, droite, centre);
    }

    private int Etiquette(RendererBase renderer, string texte, int droite, int centre)
    {
        var majuscules = texte.ToUpperInvariant();
        var largeur = TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, Pt(10f), majuscules, _d.Em(0.16f, 10f));
        TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(10f), majuscules, droite - largeur, centre + _d.L(1f), _d.Em(0.16f, 10f), A(TechniqueArt.Dim));

        return largeur;
    }

    /// <summary>
    /// Picks the coin frame on a 1870 ms cycle: frame 0 until 1600 ms, then frames 1, 2 and 3
    /// starting at 1600, 1690 and 1780, with 3 held to the end of the cycle.
    /// </summary>
    private static int ImagePiece(long now)
    {
        var phase = now % 1870L;

        return phase >= 1600L ? Math.Min(3, 1 + (int)((phase - 1600L) / 90L)) : 0;
    }

    /// <summary>
    /// Uses the name of the known market currency item when its id is set and the item exists,
    /// otherwise the literal label.
    /// </summary>
    private static string MonnaieNom() =>
        MarketWindow.KnownCurrencyId != Guid.Empty && ItemDescriptor.Get(MarketWindow.KnownCurrencyId) is { } monnaie
            ? monnaie.Name
            : "Zeni";

    /// <summary>
    /// The bag panel is drawn before the categories because its top edge is the bottom bound of the
    /// category list.
    /// </summary>
    private void DessinerGauche(RendererBase renderer, Player me, List<Ligne> tout)
    {
        Panneau(renderer, _d.R(RailLeft, BodyTop, RailWidth, BodyHeight));
        DessinerMetier(renderer, me);
        var bas = DessinerSac(renderer, me, tout);
        DessinerCategories(renderer, BodyTop + MetierHauteur, bas);
    }

    /// <summary>
    /// For a crafting profession the band shows its icon, name, subtitle, level, experience and
    /// progress bar. For the non-crafting tab it shows the first recipe's item icon, the table name
    /// and a recipe count, and stops there. With several tabs the whole band is a click target that
    /// cycles the tabs.
    /// </summary>
    private void DessinerMetier(RendererBase renderer, Player me)
    {
        var (metier, recettes) = Groupe;
        var artisanat = MetiersArtisanat.EstArtisanat(metier);
        var bandeau = _d.R(RailLeft + 1f, BodyTop + 1f, RailWidth - 2f, MetierHauteur - 1f);
        TechniqueArt.FillHorizontal(renderer, bandeau, A(TechniqueArt.Ki, 0.14f), A(TechniqueArt.Ki, 0.06f), A(TechniqueArt.Ki, 0f));
        TechniqueArt.Fill(renderer, new Rectangle(bandeau.X, bandeau.Y, _d.L(3f), bandeau.Height), A(TechniqueArt.Ki));
        TechniqueArt.Fill(renderer, new Rectangle(bandeau.X, bandeau.Bottom, bandeau.Width, 1), A(TechniqueArt.Line));

        var vitrine = _d.R(30f, VitrineTop, 48f, 48f);
        TechniqueArt.Fill(renderer, vitrine, A(Case));
        TechniqueArt.Outline(renderer, vitrine, A(TechniqueArt.Line2), 1);
        var icone = artisanat
            ? Professions.Icon(metier)
            : ItemDescriptor.Get(recettes.FirstOrDefault()?.ItemId ?? Guid.Empty)?.Icon;
        if (!string.IsNullOrEmpty(icone))
        {
            var texture = Globals.ContentManager?.GetTexture(TextureType.Item, icone);
            if (texture != null)
            {
                var taille = TailleIcone(texture.Width);
                GalvoriaHud.Draw(renderer, texture, vitrine.X + (vitrine.Width - taille) / 2, vitrine.Y + (vitrine.Height - taille) / 2, taille, taille, A(TechniqueArt.White), 0f, 0f, 1f, 1f);
            }
        }

        var gauche = _d.X(90f);
        var largeur = _d.X(230f) - gauche;
        var titre = (artisanat ? Professions.Name(metier) : Globals.ActiveCraftingTable?.Name ?? string.Empty).ToUpperInvariant();
        // Ajuster tries 20, then 17, then 15, and keeps the first that fits; a title too long even
        // at 15 is still cut by Wrap.
        var tailleTitre = Ajuster(renderer, TechniqueArt.Heavy, titre, largeur, 20f, 17f, 15f);
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, tailleTitre, TechniqueArt.Wrap(renderer, TechniqueArt.Heavy, tailleTitre, titre, largeur, 1).FirstOrDefault(), gauche, _d.Y(84f), A(TechniqueArt.Text));

        var sousTitre = artisanat ? Professions.Subtitle(metier) : Strings.Workshop.RecipeCount.ToString(recettes.Count);
        var y = 102f;
        foreach (var ligne in TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(11.5f), sousTitre, largeur, 2))
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(11.5f), ligne, gauche, _d.Y(y), A(TechniqueArt.Dim));
            y += 14f;
        }

        if (_groupes.Count > 1)
        {
            TechniqueArt.TextRight(renderer, TechniqueArt.Label, Pt(10.5f), $"{_groupe + 1} / {_groupes.Count}", _d.X(236f), _d.Y(70f), A(TechniqueArt.Dim));
            AddHit(bandeau, "metier", MetierSuivant);
            if (IsHot("metier"))
            {
                Etiqueter("metier", bandeau, Strings.Atelier.MetierSuivant.ToString(_groupe + 1, _groupes.Count));
            }
        }

        if (!artisanat)
        {
            return;
        }

        var niveau = me.ProfessionLevel(metier);
        var ligneNiveau = _d.Y(145f);
        var x = _d.X(30f);
        x += TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(10f), Strings.Professions.LevelCaps.ToString().ToUpperInvariant(), x, ligneNiveau + _d.L(5f), _d.Em(0.16f, 10f), A(TechniqueArt.Dim)) + _d.L(8f);
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(34f), $"{niveau}", x, ligneNiveau, A(TechniqueArt.Gold));

        // Experience arrays are indexed by profession id. A next-level value of 0 or less hides
        // the "x / y" figures and fills the bar as if the level were maximal.
        var experience = me.ProfessionExperience[metier];
        var suivant = me.ProfessionNextLevel[metier];
        var droite = _d.X(230f);
        if (suivant > 0)
        {
            var total = " / " + MarketWindow.FormatAmount(suivant);
            var largeurTotal = TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(15f), total, droite, ligneNiveau + _d.L(5f), A(Muted));
            TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(15f), MarketWindow.FormatAmount(experience), droite - largeurTotal, ligneNiveau + _d.L(5f), A(TechniqueArt.Text));
        }

        var barre = _d.R(30f, 170f, 200f, 6f);
        TechniqueArt.Fill(renderer, barre, A(new Color(255, 7, 10, 18)));
        TechniqueArt.Outline(renderer, barre, A(TechniqueArt.Line), 1);
        // The fill fraction is clamped to 0..1. At unit scale, 450 of 1000 fills 0.45 of the 198
        // inner units, which rounds to 89.
        var part = suivant <= 0 ? 1d : Math.Clamp((double)experience / suivant, 0d, 1d);
        var rempli = (int)Math.Round((barre.Width - 2) * part);
        if (rempli > 0)
        {
            TechniqueArt.FillHorizontal(renderer, new Rectangle(barre.X + 1, barre.Y + 1, rempli, barre.Height - 2), A(new Color(255, 184, 97, 15)), A(TechniqueArt.Ki), A(TechniqueArt.Gold));
        }

        var reste = suivant > 0
            ? Strings.Professions.ExperienceLeft.ToString(MarketWindow.FormatAmount(suivant - experience), niveau + 1)
            : Strings.Professions.MaximumLevel.ToString();
        var lignes = TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12f), reste, _d.L(200f), 2);
        var yReste = barre.Bottom + _d.L(lignes.Count > 1 ? 9 : 14);
        foreach (var ligne in lignes)
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12f), ligne, _d.X(30f), yReste, A(TechniqueArt.Dim));
            yReste += _d.L(14f);
        }
    }

    /// <summary>
    /// The rail title switches to slots when any category is slot-based. Entries begin with "all"
    /// (empty key, counting every row of the tab), followed by the row-derived categories. The row
    /// step is the space between the title and the bag panel divided by the entry count, capped at
    /// 34, so long lists compress instead of overflowing.
    /// </summary>
    private void DessinerCategories(RendererBase renderer, float haut, float bas)
    {
        var parEmplacement = _categories.Any(categorie => categorie.Cle.StartsWith("emplacement:", StringComparison.Ordinal));
        var titre = (parEmplacement ? Strings.Atelier.Emplacements : Strings.Atelier.Categories).ToString().ToUpperInvariant();
        TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(10f), titre, _d.X(32f), _d.Y(haut + 19f), _d.Em(0.16f, 10f), A(TechniqueArt.Dim));

        var entrees = new List<(string Cle, string Nom, string? Glyphe, int Nombre)>
        {
            (string.Empty, Strings.Market.CategoryAll.ToString(), "inv_glyphe_tout.png", _lignes.Count),
        };
        entrees.AddRange(_categories.Select(categorie => (categorie.Cle, categorie.Nom, categorie.Glyphe, categorie.Nombre)));

        var debut = haut + 32f;
        var pas = Math.Min(34f, (bas - 10f - debut) / Math.Max(1, entrees.Count));
        var y = debut;
        foreach (var (cle, nom, glyphe, nombre) in entrees)
        {
            var rect = _d.R(24f, y, 212f, pas - 2f);
            var hit = "categorie:" + cle;
            // During a search the "all" entry shows as chosen, matching Vue, where the query
            // replaces the category.
            var choisie = _requete.Length > 0 ? cle.Length == 0 : _categorie == cle;
            var chaude = IsHot(hit);
            if (choisie)
            {
                TechniqueArt.Fill(renderer, rect, A(TechniqueArt.White, 0.05f));
                TechniqueArt.Outline(renderer, rect, A(TechniqueArt.Line2), 1);
            }
            else if (chaude)
            {
                TechniqueArt.Fill(renderer, rect, A(TechniqueArt.White, 0.03f));
            }

            var taille = _d.L(16f);
            var carre = new Rectangle(rect.X + _d.L(10f), rect.Y + (rect.Height - taille) / 2, taille, taille);
            var couleur = A(choisie ? TechniqueArt.Ki : chaude ? TechniqueArt.Soft : TechniqueArt.Dim);
            if (glyphe == null)
            {
                GlypheHexagone(renderer, carre, couleur, Math.Max(1, _d.L(1.8f)));
            }
            else
            {
                Lisser(glyphe, carre, couleur);
            }

            var milieu = rect.Y + rect.Height / 2;
            var largeurNombre = TechniqueArt.TextRight(renderer, TechniqueArt.Body, Pt(13f), $"{nombre}", rect.Right - _d.L(10f), milieu, A(Muted));
            var largeurNom = rect.Width - _d.L(36f) - _d.L(10f) - largeurNombre - _d.L(8f);
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(15f), TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(15f), nom, largeurNom, 1).FirstOrDefault(), rect.X + _d.L(36f), milieu, A(choisie ? TechniqueArt.Text : TechniqueArt.Soft));

            // Each click action captures the key of its own entry.
            var choix = cle;
            AddHit(rect, hit, () => ChoisirCategorie(choix));
            y += pas;
        }
    }

    /// <summary>
    /// Draws the outline of a pointed hexagon as one-pixel horizontal strips. Each row's outer
    /// half-width comes from DemiLargeur, and an inner shape inset by the stroke (1.15 times the
    /// stroke vertically) is cut out, leaving two side segments. Rows near the tips, where the
    /// inner half-width is 0.5 or less, are filled solid.
    /// </summary>
    private static void GlypheHexagone(RendererBase renderer, Rectangle carre, Color couleur, int trait)
    {
        var hauteur = carre.Height * 0.86f;
        var largeur = hauteur * 0.86f;
        var centre = carre.X + carre.Width / 2f;
        var haut = carre.Y + (carre.Height - hauteur) / 2f;
        var bord = trait * 1.15f;
        var hauteurInterieure = hauteur - 2f * bord;
        var largeurInterieure = largeur - 2 * trait;
        var rangees = (int)MathF.Ceiling(hauteur);
        for (var rangee = 0; rangee < rangees; rangee++)
        {
            var milieu = rangee + 0.5f;
            var demi = DemiLargeur(milieu, largeur, hauteur);
            if (demi <= 0.15f)
            {
                continue;
            }

            var gauche = (int)MathF.Round(centre - demi);
            var droite = (int)MathF.Round(centre + demi);
            var y = (int)MathF.Round(haut) + rangee;
            var interieur = milieu - bord;
            var demiInterieure = interieur > 0f && interieur < hauteurInterieure
                ? DemiLargeur(interieur, largeurInterieure, hauteurInterieure)
                : 0f;
            if (demiInterieure <= 0.5f)
            {
                TechniqueArt.Fill(renderer, new Rectangle(gauche, y, Math.Max(1, droite - gauche), 1), couleur);
            }
            else
            {
                var gaucheInterieure = (int)MathF.Round(centre - demiInterieure);
                var droiteInterieure = (int)MathF.Round(centre + demiInterieure);
                TechniqueArt.Fill(renderer, new Rectangle(gauche, y, Math.Max(1, gaucheInterieure - gauche), 1), couleur);
                TechniqueArt.Fill(renderer, new Rectangle(droiteInterieure, y, Math.Max(1, droite - droiteInterieure), 1), couleur);
            }
        }
    }

    /// <summary>
    /// Half-width at height y: it grows linearly over the top quarter, holds at largeur / 2 through
    /// the middle half, and shrinks linearly over the bottom quarter. For a height of 16 (tips of
    /// 4) and a width of 14, y = 2 gives 7 * 0.5 = 3.5.
    /// </summary>
    private static float DemiLargeur(float y, float largeur, float hauteur)
    {
        var pointe = hauteur / 4f;
        if (y < pointe)
        {
            return largeur / 2f * (y / pointe);
        }

        if (y > hauteur - pointe)
        {
            return largeur / 2f * ((hauteur - y) / pointe);
        }

        return largeur / 2f;
    }

    /// <summary>
    /// Shows up to 12 distinct ingredients of the unfiltered list, four per row, placed so the grid
    /// ends at 720. Six ingredients give two rows of 42 plus a gap of 6, so the grid starts at 630,
    /// its title at 615 and the divider at 596. The divider is returned as the categories' bottom
    /// bound, or BodyBas when there is nothing to show.
    /// </summary>
    private float DessinerSac(RendererBase renderer, Player me, List<Ligne> tout)
    {
        var objets = tout
            .SelectMany(ligne => ligne.Recette.Ingredients.Select(ingredient => ingredient.ItemId))
            .Distinct()
            .Take(12)
            .ToList();
        if (objets.Count == 0)
        {
            return BodyBas;
        }

        var rangees = (objets.Count + 3) / 4;
        var haut = 720f - (rangees * CaseSac + (rangees - 1) * EcartSac);
        var titre = haut - 15f;
        var trait = titre - 19f;
        TechniqueArt.Fill(renderer, _d.R(15f, trait, 230f, 1f), A(TechniqueArt.Line));
        TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(10f), Strings.Workshop.InYourBag.ToString().ToUpperInvariant(), _d.X(32f), _d.Y(titre), _d.Em(0.16f, 10f), A(TechniqueArt.Dim));
        for (var i = 0; i < objets.Count; i++)
        {
            var objet = ItemDescriptor.Get(objets[i]);
            if (objet == null)
            {
                continue;
            }

            // Column is i % 4 and row is i / 4, each step 48 units, so item 5 lands in column 1 of
            // row 1.
            var rect = _d.R(28f + i % 4 * (CaseSac + EcartSac), haut + i / 4 * (CaseSac + EcartSac), CaseSac, CaseSac);
            var quantite = Possede(me, objet.Id);
            // The owned count is always drawn here, and the icon is faded when none is owned.
            CaseObjet(renderer, rect, objet, quantite, false, quantite <= 0, true);
            BulleSur(rect, $"materiau:{objet.Id}", () => BulleMateriau(me, objet));
        }

        return trait;
    }

    /// <summary>
    /// The heading names the search or the category. Its subtitle counts results, or counts total
    /// and at-level recipes from the unfiltered list. The scroll offset is clamped again here
    /// because the filtered count may have shrunk since the last frame.
    /// </summary>
    private void DessinerCentre(RendererBase renderer, Player me, List<Ligne> tout, List<Ligne> vue, bool fabrication)
    {
        DessinerRecherche(renderer);
        DessinerFiltres(renderer, _d.R(588f, ChampTop, FiltresLargeur, ChampHeight));

        string titre;
        string complement;
        if (_requete.Length > 0)
        {
            var texte = _recherche.Text?.Trim() ?? string.Empty;
            titre = Strings.Atelier.Recherche;
            complement = vue.Count == 1
                ? Strings.Atelier.ResultatsUn.ToString(texte)
                : Strings.Atelier.Resultats.ToString(vue.Count, texte);
        }
        else
        {
            titre = _categorie.Length != 0
                ? _categories.FirstOrDefault(categorie => categorie.Cle == _categorie)?.Nom ?? string.Empty
                : Strings.Market.CategoryAll.ToString();
            var ouvertes = tout.Count(ligne => !ligne.Fermee);
            complement = tout.Count == 1
                ? Strings.Atelier.SousTitreUne.ToString(ouvertes)
                : Strings.Atelier.SousTitre.ToString(tout.Count, ouvertes);
        }

        Titre(renderer, titre, complement);
        Colonnes(renderer);

        _rangees = vue.Count;
        _defilement = Math.Clamp(_defilement, 0, Math.Max(0, _rangees - _visibles));
        _liste = _d.R(CenterLeft, ListeTop, CenterWidth, _visibles * (LigneHeight + Pas) - Pas);
        if (vue.Count == 0)
        {
            // The empty message is chosen in order: no search results, no recipes in the tab,
            // nothing craftable under the Faisables filter, and otherwise the nothing-at-level
            // message.
            var vide = _requete.Length > 0
                ? Strings.Atelier.AucunResultat.ToString(_recherche.Text?.Trim() ?? string.Empty)
                : _lignes.Count == 0
                    ? Strings.Workshop.NoRecipes.ToString()
                    : _filtre == Filtre.Faisables
                        ? Strings.Workshop.NothingCraftable.ToString()
                        : Strings.Atelier.AucuneANiveau.ToString();
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(13f), vide, _d.X(270f), _d.Y(190f), A(TechniqueArt.Dim));
        }

        for (var i = 0; i < _visibles && _defilement + i < vue.Count; i++)
        {
            DessinerLigne(renderer, me, vue[_defilement + i], ListeTop + i * (LigneHeight + Pas), fabrication);
        }

        // The thumb is proportional to visible over total rows, at least 24 units tall, and placed
        // by scroll position. 9 of 27 rows on a 518-unit track (9 × 58 - 4) give 518 × 9 / 27 =
        // 172 units.
        if (_rangees > _visibles)
        {
            var piste = new Rectangle(_d.X(882f), _liste.Y, _d.L(4f), _liste.Height);
            TechniqueArt.Fill(renderer, piste, A(Case));
            var curseur = Math.Max(_d.L(24f), piste.Height * _visibles / _rangees);
            var y = piste.Y + (piste.Height - curseur) * _defilement / Math.Max(1, _rangees - _visibles);
            TechniqueArt.Fill(renderer, new Rectangle(piste.X, y, piste.Width, curseur), A(TechniqueArt.Line2));
        }

        var pied = _d.Y(719f);
        // The footer counts open rows of the unfiltered list. The wheel hint appears only when the
        // list overflows, and the legend is cut to the width left.
        var faisables = tout.Count(ligne => ligne.Ouverte);
        var x = _d.X(CenterLeft);
        x += TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, Pt(13f), $"{faisables} ", x, pied, A(TechniqueArt.Soft));
        var legende = $"{(faisables == 1 ? Strings.Atelier.PiedFaisable : Strings.Atelier.PiedFaisables)} · {Strings.Atelier.PiedPrix}";
        var droite = _d.X(888f);
        if (_rangees > _visibles)
        {
            droite -= TechniqueArt.TextRight(renderer, TechniqueArt.Body, Pt(13f), Strings.Atelier.Molette, droite, pied, A(Muted)) + _d.L(16f);
        }

        TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(13f), TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(13f), legende, Math.Max(_d.L(40f), droite - x), 1).FirstOrDefault(), x, pied, A(Muted));
    }

    /// <summary>
    /// Paints the field behind the real text box. The border lights up when the box has text or
    /// keyboard focus, an empty field shows a hint, and a filled one adds a cross zone that calls
    /// Effacer.
    /// </summary>
    private void DessinerRecherche(RendererBase renderer)
    {
        var champ = _d.R(CenterLeft, ChampTop, ChampLargeur, ChampHeight);
        var rempli = !string.IsNullOrEmpty(_recherche.Text);
        TechniqueArt.Fill(renderer, champ, A(Case));
        TechniqueArt.Outline(renderer, champ, A(rempli || ReferenceEquals(InputHandler.KeyboardFocus, _recherche) ? TechniqueArt.Ki : TechniqueArt.Line2), 1);
        var loupe = _d.L(15f);
        Lisser("inv_loupe.png", new Rectangle(champ.X + _d.L(14f), champ.Y + (champ.Height - loupe) / 2, loupe, loupe), A(TechniqueArt.Dim));
        if (!rempli)
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(15f), Strings.Atelier.RechercheIndice, champ.X + _d.L(40f), champ.Y + champ.Height / 2, A(Muted));
            AddHit(champ, "recherche", () => _recherche.Focus(false), string.Empty);

            return;
        }

        var croix = new Rectangle(champ.Right - _d.L(32f), champ.Y + (champ.Height - _d.L(26f)) / 2, _d.L(26f), _d.L(26f));
        var chaude = IsHot("effacer");
        var taille = _d.L(11f);
        Lisser("tech_croix.png", new Rectangle(croix.X + (croix.Width - taille) / 2, croix.Y + (croix.Height - taille) / 2, taille, taille), A(chaude ? TechniqueArt.White : TechniqueArt.Dim));
        AddHit(champ, "recherche", () => _recherche.Focus(false), string.Empty);
        AddHit(croix, "effacer", Effacer);
        if (chaude)
        {
            Etiqueter("effacer", croix, Strings.Inventaire.CloseSearch);
        }
    }

    /// <summary>
    /// Three segments share the zone. While the labels with padding do not fit, the font shrinks
    /// one step at a time down to 9, and the padding drops from 24 to 16 once shrinking starts.
    /// </summary>
    private void DessinerFiltres(RendererBase renderer, Rectangle zone)
    {
        (Filtre Valeur, string Texte)[] filtres =
        [
            (Filtre.Toutes, Strings.Workshop.All.ToString().ToUpperInvariant()),
            (Filtre.ANiveau, Strings.Atelier.FiltreANiveau.ToString().ToUpperInvariant()),
            (Filtre.Faisables, Strings.Workshop.Craftable.ToString().ToUpperInvariant()),
        ];
        var espacement = _d.Em(0.1f, 12f);
        var taille = Pt(12f);
        var largeurs = filtres
            .Select(filtre => TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, taille, filtre.Texte, espacement) + _d.L(24f))
            .ToArray();
        while (largeurs.Sum() > zone.Width && taille > 9)
        {
            taille--;
            largeurs = filtres
                .Select(filtre => TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, taille, filtre.Texte, espacement) + _d.L(16f))
                .ToArray();
        }

        var reste = zone.Width - largeurs.Sum();
        var x = zone.X;
        for (var i = 0; i < filtres.Length; i++)
        {
            // Leftover width is spread evenly and the last segment runs to the right edge to
            // absorb rounding. A zone of 300 with labels of 90, 100 and 100 leaves 10, so the
            // segments are 93, 103 and 104.
            var largeur = i == filtres.Length - 1 ? zone.Right - x : largeurs[i] + reste / filtres.Length;
            var rect = new Rectangle(x, zone.Y, largeur, zone.Height);
            var (valeur, texte) = filtres[i];
            var cle = $"filtre:{valeur}";
            var actif = _filtre == valeur;
            var chaud = IsHot(cle);
            if (actif)
            {
                TechniqueArt.FillVertical(renderer, rect, A(new Color(255, 255, 194, 122)), A(new Color(255, 224, 117, 26)));
            }
            else
            {
                TechniqueArt.Fill(renderer, rect, A(chaud ? new Color(255, 16, 22, 36) : Case));
            }

            if (i > 0)
            {
                TechniqueArt.Fill(renderer, new Rectangle(rect.X, rect.Y, 1, rect.Height), A(TechniqueArt.Line2));
            }

            TechniqueArt.SpacedCenter(renderer, TechniqueArt.Label, taille, texte, rect.X + rect.Width / 2, rect.Y + rect.Height / 2, espacement, A(actif ? new Color(255, 23, 11, 2) : chaud ? TechniqueArt.Text : TechniqueArt.Dim));
            var choix = valeur;
            AddHit(rect, cle, () => _filtre = choix);
            x += largeur;
        }

        TechniqueArt.Outline(renderer, zone, A(TechniqueArt.Line2), 1);
    }

    /// <summary>
    /// The subtitle starts 12 units after the measured title and is cut to one line ending at x
    /// 888.
    /// </summary>
    private void Titre(RendererBase renderer, string titre, string complement)
    {
        var centre = _d.Y(TitreTop + TitreHeight / 2f);
        var x = _d.X(CenterLeft);
        DungeonHud.Diamond(renderer, x + _d.L(2f), centre, _d.L(10f), A(TechniqueArt.Green));
        var largeur = TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(26f), titre.ToUpperInvariant(), x + _d.L(20f), centre, A(TechniqueArt.Text));
        var suite = x + _d.L(20f) + largeur + _d.L(12f);
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(16f), TechniqueArt.Wrap(renderer, TechniqueArt.Heavy, Pt(16f), complement, _d.X(888f) - suite, 1).FirstOrDefault(), suite, centre + _d.L(2f), A(TechniqueArt.Dim));
    }

    private void Colonnes(RendererBase renderer)
    {
        var centre = _d.Y(EnteteTop + EnteteHeight / 2f);

        void Colonne(string texte, float colonne) =>
            TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(10f), texte.ToUpperInvariant(), _d.X(CenterLeft + colonne), centre, _d.Em(0.16f, 10f), A(TechniqueArt.Dim));

        Colonne(Strings.Atelier.ColonneRecette, ColonneNom);
        Colonne(Strings.Atelier.ColonneNiveau, ColonneNiveau);
        Colonne(Strings.Atelier.ColonneEtat, ColonneEtat);
        TechniqueArt.SpacedRight(renderer, TechniqueArt.Label, Pt(10f), Strings.Workshop.Profit.ToString().ToUpperInvariant(), _d.X(864f), centre, _d.Em(0.16f, 10f), A(TechniqueArt.Dim));
    }

    /// <summary>
    /// The selected row gets the accent gradient, border and left bar. Other rows get a faint fill
    /// that is dimmest when closed and brighter under the mouse.
    /// </summary>
    private void DessinerLigne(RendererBase renderer, Player me, Ligne ligne, float y, bool fabrication)
    {
        var recette = ligne.Recette;
        var rect = _d.R(CenterLeft, y, LigneWidth, LigneHeight);
        var cle = $"recette:{recette.Id}";
        var choisie = recette.Id == _recette;
        var chaude = IsHot(cle);
        if (choisie)
        {
            TechniqueArt.FillHorizontal(renderer, rect, A(TechniqueArt.Ki, 0.16f), A(TechniqueArt.Ki, 0.06f), A(TechniqueArt.Ki, 0.02f));
            TechniqueArt.Outline(renderer, rect, A(TechniqueArt.Ki), 1);
            TechniqueArt.Fill(renderer, new Rectangle(rect.X, rect.Y, _d.L(3f), rect.Height), A(TechniqueArt.Ki));
        }
        else
        {
            TechniqueArt.Fill(renderer, rect, A(TechniqueArt.White, ligne.Fermee ? 0.015f : chaude ? 0.055f : 0.03f));
            TechniqueArt.Outline(renderer, rect, A(chaude ? TechniqueArt.Line2 : TechniqueArt.Line), 1);
        }

        var objet = ligne.Objet;
        var milieu = rect.Y + rect.Height / 2;
        var icone = _d.R(CenterLeft + 8f, y + 6f, CaseSac, CaseSac);
        CaseObjet(renderer, icone, objet, Math.Max(1, recette.Quantity), ligne.Fermee);
        if (objet != null)
        {
            BulleSur(icone, $"produit:{recette.Id}", () => BulleProduit(me, objet));
        }

        var x = _d.X(CenterLeft + ColonneNom);
        var largeur = _d.L(206f);
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(19f), TechniqueArt.Wrap(renderer, TechniqueArt.Heavy, Pt(19f), objet?.Name ?? recette.Name, largeur, 1).FirstOrDefault(), x, milieu - _d.L(9f), A(ligne.Fermee ? Muted : TechniqueArt.Text));
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12f), TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12f), objet == null ? string.Empty : SorteComplete(objet), largeur, 1).FirstOrDefault(), x, milieu + _d.L(11f), A(TechniqueArt.Dim));

        var xNiveau = _d.X(CenterLeft + ColonneNiveau);
        if (MetiersArtisanat.EstArtisanat(recette.Profession))
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(19f), $"{ligne.Niveau}", xNiveau, milieu, A(ligne.Fermee ? Rouge : TechniqueArt.Soft));
        }
        else
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(13f), "—", xNiveau, milieu, A(Muted));
        }

        string etat;
        Color couleur;
        // State priority: the running craft first (the launched recipe, or the selection when
        // nothing has been launched), then level required, then the craftable count capped at 999
        // for display, then the number of missing ingredients.
        if (fabrication && recette.Id == (_recetteLancee != Guid.Empty ? _recetteLancee : _recette))
        {
            etat = Strings.Atelier.EnCours;
            couleur = KiClair;
        }
        else if (ligne.Fermee)
        {
            etat = Strings.Workshop.StateLevel.ToString(ligne.Niveau);
            couleur = Muted;
        }
        else if (ligne.Faisables > 0)
        {
            etat = Strings.Workshop.StateCraftable.ToString(Math.Min(999, ligne.Faisables));
            couleur = TechniqueArt.Green;
        }
        else
        {
            etat = ligne.Manquants == 1
                ? Strings.Workshop.StateMissingOne.ToString()
                : Strings.Workshop.StateMissing.ToString(ligne.Manquants);
            couleur = Rouge;
        }

        var largeurEtat = _d.L(150f);
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, Pt(13f), TechniqueArt.Wrap(renderer, TechniqueArt.Label, Pt(13f), etat, largeurEtat, 1).FirstOrDefault(), _d.X(CenterLeft + ColonneEtat), milieu, A(couleur));

        // With no known value the profit column shows a dash; otherwise it shows the signed profit
        // coloured by its sign.
        var droite = rect.Right - _d.L(8f);
        if (ligne.Prix <= 0)
        {
            TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(19f), "—", droite, milieu, A(Muted));
        }
        else
        {
            var piece = _d.L(15f);
            HouseArt.Zeni(renderer, new Rectangle(droite - piece, milieu - piece / 2, piece, piece), 0, _fade);
            var benefice = ligne.Benefice;
            TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(19f), Signe(benefice), droite - piece - _d.L(6f), milieu, A(benefice > 0 ? TechniqueArt.Green : benefice < 0 ? Rouge : Muted));
        }

        var id = recette.Id;
        AddHit(rect, cle, () => Choisir(id));
    }

    /// <summary>
    /// The selected recipe is looked up among all rows of the tab, not only the filtered view, so
    /// the sheet can still show it when a filter hides it. Content flows down from y 227, with
    /// description and bonus lines shortened when there are four or more ingredients. The economy
    /// and craft blocks sit at fixed positions above the bottom.
    /// </summary>
    private void DessinerFiche(RendererBase renderer, Player me, bool enCours, bool attente, float avancee, int index, int nombre)
    {
        Panneau(renderer, _d.R(FicheLeft, BodyTop, FicheWidth, BodyHeight));
        var ligne = _lignes.FirstOrDefault(entree => entree.Recette.Id == _recette);
        var objet = ligne?.Objet;
        if (ligne == null || objet == null)
        {
            var vide = _lignes.Count == 0 ? Strings.Workshop.NoRecipes.ToString() : string.Empty;
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(13f), vide, _d.X(918f), _d.Y(98f), A(TechniqueArt.Soft));

            return;
        }

        var recette = ligne.Recette;
        var rarete = JetDObjet.Rarete(objet, null);
        var couleurNom = TechniqueArt.Mix(PersonnageScreen.CouleurRarete(rarete), TechniqueArt.White, 0.55f);
        var (vitrine, apresBadge) = Vitrine(renderer, objet, rarete, couleurNom);
        var duree = MetiersArtisanat.EstArtisanat(recette.Profession)
            ? Strings.Workshop.TimeAndExperience.ToString(Professions.Percent(recette.Time / 1000d), Experience(me, recette))
            : Strings.Workshop.TimeOnly.ToString(Professions.Percent(recette.Time / 1000d));
        // The duration moves to the bottom of the showcase when, right-aligned at the top, it
        // would come within 8 units of the rarity badge.
        var dessous = vitrine.Right - _d.L(10f) - TechniqueArt.Measure(renderer, TechniqueArt.Label, Pt(12f), duree).X < apresBadge + _d.L(8f);
        TechniqueArt.TextRight(renderer, TechniqueArt.Label, Pt(12f), duree, vitrine.Right - _d.L(10f), dessous ? vitrine.Bottom - _d.L(16f) : vitrine.Y + _d.L(20f), A(KiClair));
        BulleSur(vitrine, $"produit:{recette.Id}", () => BulleProduit(me, objet));

        var x = _d.X(918f);
        var largeur = _d.L(290f);
        var tailleNom = Ajuster(renderer, TechniqueArt.Heavy, objet.Name, largeur, 28f, 24f, 21f);
        var y = 227f;
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, tailleNom, TechniqueArt.Wrap(renderer, TechniqueArt.Heavy, tailleNom, objet.Name, largeur, 1).FirstOrDefault(), x, _d.Y(y), A(couleurNom));
        y += 22f;

        var niveauRequis = FenetreInventaire.NiveauRequis(objet);
        var sorte = niveauRequis > 1
            ? SorteComplete(objet) + " · " + Strings.Hdv.NiveauCourt.ToString(niveauRequis)
            : SorteComplete(objet);
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(13f), TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(13f), sorte, largeur, 1).FirstOrDefault(), x, _d.Y(y), A(TechniqueArt.Dim));
        y += 22f;

        var ingredients = recette.Ingredients;
        var serre = ingredients.Count >= 4;
        if (!string.IsNullOrWhiteSpace(objet.Description))
        {
            foreach (var texte in TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(13f), objet.Description.Trim(), largeur, serre ? 2 : 3))
            {
                TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(13f), texte, x, _d.Y(y), A(TechniqueArt.Soft));
                y += 18f;
            }
        }

        var bonus = LignesBonus(objet).Select(entree => entree.Nom + " " + entree.Valeur).ToList();
        if (bonus.Count > 0)
        {
            y += 4f;
            foreach (var rangee in Rangees(renderer, TechniqueArt.Body, Pt(13f), bonus, largeur, serre ? 1 : 2))
            {
                TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(13f), rangee, x, _d.Y(y), A(TechniqueArt.Text));
                y += 18f;
            }
        }

        y += 8f;
        var droite = _d.X(1208f);
        TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(10f), Strings.Workshop.Ingredients.ToString().ToUpperInvariant(), x, _d.Y(y), _d.Em(0.16f, 10f), A(TechniqueArt.Dim));
        TechniqueArt.SpacedRight(renderer, TechniqueArt.Label, Pt(10f), Strings.Workshop.BagAndNeeded.ToString().ToUpperInvariant(), droite, _d.Y(y), _d.Em(0.16f, 10f), A(TechniqueArt.Dim));

        var debut = y + 12f;
        // Ingredient rows share the space down to 527, each between 30 and 38 units tall. Five
        // ingredients starting at 377 get (527 - 377) / 5 = 30.
        var pas = ingredients.Count == 0 ? 38f : Math.Clamp((527f - debut) / ingredients.Count, 30f, 38f);
        for (var i = 0; i < ingredients.Count; i++)
        {
            var ingredient = ingredients[i];
            var materiau = ItemDescriptor.Get(ingredient.ItemId);
            var rect = _d.R(914f, debut + i * pas, 298f, pas - 2f);
            var milieu = rect.Y + rect.Height / 2;
            if (materiau != null)
            {
                var texture = Globals.ContentManager?.GetTexture(TextureType.Item, materiau.Icon);
                if (texture != null)
                {
                    var taille = TailleIcone(texture.Width);
                    // Icons are sized in whole multiples of the texture width. The size drops one
                    // multiple at a time until it fits the row height plus 4, but never goes below
                    // one multiple.
                    while (taille > rect.Height + _d.L(4f) && taille > texture.Width)
                    {
                        taille -= texture.Width;
                    }

                    GalvoriaHud.Draw(renderer, texture, x, milieu - taille / 2, taille, taille, A(TechniqueArt.White), 0f, 0f, 1f, 1f);
                }
            }

            var possede = Possede(me, ingredient.ItemId);
            var compte = Strings.Workshop.OwnedOfNeeded.ToString(possede, ingredient.Quantity);
            var largeurCompte = TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(19f), compte, droite, milieu, A(possede >= ingredient.Quantity ? TechniqueArt.Green : Rouge));
            var xNom = x + _d.L(42f);
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(14f), TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(14f), materiau?.Name ?? "?", droite - largeurCompte - _d.L(10f) - xNom, 1).FirstOrDefault(), xNom, milieu, A(TechniqueArt.Soft));
            if (materiau != null)
            {
                BulleSur(rect, $"ingredient:{materiau.Id}", () => BulleMateriau(me, materiau));
            }
        }

        DessinerEconomie(renderer, ligne, objet);
        DessinerFabrication(renderer, me, ligne, enCours, attente, avancee, index, nombre);
    }

    /// <summary>
    /// Shows three lines: ingredient cost, product value and profit. For items with rolls, the
    /// perfect-roll median appears beside the value when known and profit is labelled as average.
    /// An unknown value shows a dash for both value and profit.
    /// </summary>
    private void DessinerEconomie(RendererBase renderer, Ligne ligne, ItemDescriptor objet)
    {
        var gauche = _d.X(918f);
        var droite = _d.X(1208f);
        TechniqueArt.Fill(renderer, _d.R(918f, EcoTop, 290f, 1f), A(TechniqueArt.Line));

        var y = EcoTop + 18f;
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(13f), Strings.Workshop.IngredientsCost, gauche, _d.Y(y), A(TechniqueArt.Soft));
        TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(17f), MarketWindow.FormatAmount(ligne.Cout), droite, _d.Y(y), A(TechniqueArt.Text));
        y += 21f;

        TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(13f), Strings.Atelier.PrixHdv, gauche, _d.Y(y), A(TechniqueArt.Soft));
        var largeurPrix = TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(17f), ligne.Prix > 0 ? MarketWindow.FormatAmount(ligne.Prix) : "—", droite, _d.Y(y), A(ligne.Prix > 0 ? TechniqueArt.Gold : Muted));
        var aDesJets = JetDObjet.ADesJets(objet);
        if (aDesJets && MarketPrices.TryGet(objet.Id, out var prix) && prix.PerfectRollMedian > 0)
        {
            TechniqueArt.TextRight(renderer, TechniqueArt.Body, Pt(12f), Strings.Workshop.PerfectRoll.ToString(MarketWindow.FormatAmount(prix.PerfectRollMedian)), droite - largeurPrix - _d.L(8f), _d.Y(y), A(Muted));
        }

        y += 21f;
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(13f), (aDesJets ? Strings.Workshop.AverageProfit : Strings.Workshop.Profit).ToString(), gauche, _d.Y(y), A(TechniqueArt.Soft));
        var benefice = ligne.Benefice;
        TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(17f), ligne.Prix > 0 ? Signe(benefice) : "—", droite, _d.Y(y), A(ligne.Prix <= 0 ? Muted : benefice >= 0 ? TechniqueArt.Green : Rouge));
    }

    /// <summary>
    /// Sets this frame's quantity bounds: the maximum is the craftable count capped at 999, or 0
    /// when closed, while _quantiteMax stays at least 1. The controls are enabled only when the
    /// recipe is at level and craftable, nothing is running or waiting, and the window is not a
    /// journal.
    /// </summary>
    private void DessinerFabrication(RendererBase renderer, Player me, Ligne ligne, bool enCours, bool attente, float avancee, int index, int nombre)
    {
        var recette = ligne.Recette;
        var possible = !ligne.Fermee && ligne.Faisables > 0 && !enCours && !attente && !_journal;
        var maximum = ligne.Fermee ? 0 : Math.Max(0, Math.Min(999, ligne.Faisables));
        _quantiteMax = Math.Max(1, maximum);
        _quantite = Math.Clamp(_quantite, 1, _quantiteMax);
        _quantiteLibre = possible;

        var texteMax = Strings.Workshop.Max.ToString(maximum).ToUpperInvariant();
        var largeurMax = Math.Max(_d.L(66f), TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, Pt(11f), texteMax, _d.Em(0.14f, 11f)) + _d.L(20f));
        var moins = _d.R(914f, QuantiteTop, 34f, 34f);
        var max = new Rectangle(_d.X(1212f) - largeurMax, _d.Y(QuantiteTop), largeurMax, _d.L(34f));
        var plus = new Rectangle(max.X - _d.L(8f) - _d.L(34f), max.Y, _d.L(34f), _d.L(34f));
        var valeur = new Rectangle(moins.Right + _d.L(8f), moins.Y, plus.X - _d.L(8f) - moins.Right - _d.L(8f), moins.Height);
        _rangeeQuantite = new Rectangle(moins.X, moins.Y, max.Right - moins.X, moins.Height);

        PetitBouton(renderer, moins, "–", "quantite:moins", possible && _quantite > 1, () => ChangerLaQuantite(-1));
        TechniqueArt.Fill(renderer, valeur, A(Case));
        TechniqueArt.Outline(renderer, valeur, A(TechniqueArt.Line2), 1);
        // Shows the server's batch size while crafting, the launched amount while waiting, and the
        // chosen amount otherwise.
        var affichee = enCours ? Math.Max(1, nombre) : attente ? _quantiteLancee : _quantite;
        TechniqueArt.TextCenter(renderer, TechniqueArt.Heavy, Pt(20f), $"{affichee}", valeur.X + valeur.Width / 2, valeur.Y + valeur.Height / 2, A(possible ? TechniqueArt.Text : Eteint));
        PetitBouton(renderer, plus, "+", "quantite:plus", possible && _quantite < _quantiteMax, () => ChangerLaQuantite(1));
        PetitBouton(renderer, max, texteMax, "quantite:max", possible && _quantite < _quantiteMax, () => _quantite = _quantiteMax);
        if (possible && (IsHot("quantite:moins") || IsHot("quantite:plus")))
        {
            var surMoins = IsHot("quantite:moins");
            Etiqueter(surMoins ? "quantite:moins" : "quantite:plus", surMoins ? moins : plus, Strings.Atelier.MajDix);
        }

        // The main button is resolved in order: journal, running or waiting (clicking then stops),
        // level too low, missing ingredients, and finally the active craft button. Each disabled
        // state registers its zone with no action.
        var bouton = _d.R(914f, BoutonTop, 298f, BoutonHeight);
        if (_journal)
        {
            Bouton(renderer, bouton, Strings.Workshop.Journal, false, false);
            AddHit(bouton, "fabriquer", null);

            return;
        }

        if (enCours || attente)
        {
            TechniqueArt.Patch(renderer, "tech_bouton_eteint.png", bouton, A(TechniqueArt.White), 14);
            // Progress counts finished crafts plus the current fraction: index 2, fraction 0.5 and
            // five crafts give 0.5, so the lit image is clipped to half the button width.
            var part = enCours ? Math.Clamp((index + avancee) / Math.Max(1, nombre), 0f, 1f) : 0f;
            var rempli = (int)Math.Round(bouton.Width * part);
            if (rempli > 0)
            {
                var clip = TechniqueArt.BeginClip(renderer, new Rectangle(bouton.X, bouton.Y, rempli, bouton.Height));
                TechniqueArt.Patch(renderer, "tech_bouton.png", bouton, A(TechniqueArt.White), 14);
                TechniqueArt.EndClip(renderer, clip);
            }

            var total = enCours ? Math.Max(1, nombre) : _quantiteLancee;
            // The counter shows the current craft number but never goes past the total.
            var progression = Strings.Workshop.CraftingProgress.ToString(Math.Min(index + 1, total), total).ToUpperInvariant();
            var centreX = bouton.X + bouton.Width / 2;
            var centreY = bouton.Y + bouton.Height / 2 - _d.L(7f);
            var taille = Pt(22f);
            TechniqueArt.SpacedCenter(renderer, TechniqueArt.Heavy, taille, progression, centreX + 1, centreY + 1, _d.Em(0.06f, 22f), A(TechniqueArt.Black, 0.6f));
            TechniqueArt.SpacedCenter(renderer, TechniqueArt.Heavy, taille, progression, centreX, centreY, _d.Em(0.06f, 22f), A(TechniqueArt.White));
            TechniqueArt.SpacedCenter(renderer, TechniqueArt.Label, Pt(11f), Strings.Atelier.CliquePourArreter.ToString().ToUpperInvariant(), centreX, bouton.Y + bouton.Height / 2 + _d.L(14f), _d.Em(0.14f, 11f), A(TechniqueArt.White, 0.85f));
            AddHit(bouton, "arreter", () => Arreter(me));

            return;
        }

        if (ligne.Fermee)
        {
            Bouton(renderer, bouton, Strings.Workshop.LevelRequired.ToString(ligne.Niveau), false, false);
            AddHit(bouton, "fabriquer", null);

            return;
        }

        if (ligne.Faisables <= 0)
        {
            Bouton(renderer, bouton, Strings.Workshop.MissingIngredients, false, false);
            AddHit(bouton, "fabriquer", null);

            return;
        }

        Bouton(renderer, bouton, Strings.Workshop.CraftMany.ToString(_quantite), true, IsHot("fabriquer"));
        var id = recette.Id;
        AddHit(bouton, "fabriquer", () => Fabriquer(id));
    }

    /// <summary>
    /// The label shrinks from 24 one step at a time, down to 13, until its spaced width fits the
    /// button width less 28 units.
    /// </summary>
    private void Bouton(RendererBase renderer, Rectangle rect, string texte, bool actif, bool chaud)
    {
        var image = !actif ? "tech_bouton_eteint.png" : chaud ? "tech_bouton_survol.png" : "tech_bouton.png";
        TechniqueArt.Patch(renderer, image, rect, A(TechniqueArt.White), 14);
        var majuscules = texte.ToUpperInvariant();
        var taille = 24f;
        while (taille > 13f && TechniqueArt.SpacedWidth(renderer, TechniqueArt.Heavy, Pt(taille), majuscules, _d.Em(0.06f, taille)) > rect.Width - _d.L(28f))
        {
            taille--;
        }

        TechniqueArt.SpacedCenter(renderer, TechniqueArt.Heavy, Pt(taille), majuscules, rect.X + rect.Width / 2, rect.Y + rect.Height / 2, _d.Em(0.06f, taille), A(actif ? HouseArt.Dark : new Color(255, 111, 122, 147)));
    }

    /// <summary>
    /// A disabled button registers its zone with no action and does not light up under the mouse. A
    /// one-character label uses a larger plain font; longer labels use the spaced label font.
    /// </summary>
    private void PetitBouton(RendererBase renderer, Rectangle rect, string texte, string cle, bool possible, Action action)
    {
        var chaud = possible && IsHot(cle);
        TechniqueArt.Fill(renderer, rect, A(Case));
        TechniqueArt.Outline(renderer, rect, A(chaud ? TechniqueArt.Soft : TechniqueArt.Line2), 1);
        var couleur = A(possible ? chaud ? TechniqueArt.Text : TechniqueArt.Soft : Eteint);
        if (texte.Length > 1)
        {
            TechniqueArt.SpacedCenter(renderer, TechniqueArt.Label, Pt(11f), texte, rect.X + rect.Width / 2, rect.Y + rect.Height / 2, _d.Em(0.14f, 11f), couleur);
        }
        else
        {
            TechniqueArt.TextCenter(renderer, TechniqueArt.Label, Pt(18f), texte, rect.X + rect.Width / 2, rect.Y + rect.Height / 2, couleur);
        }

        AddHit(rect, cle, possible ? action : null);
    }

    /// <summary>
    /// The icon is scaled by a whole factor of at least 2. The returned right edge is the badge's,
    /// or the showcase's left edge when there is no rarity, so DessinerFiche can test the duration
    /// text against it.
    /// </summary>
    private (Rectangle Rect, int Droite) Vitrine(RendererBase renderer, ItemDescriptor objet, int rarete, Color couleurRarete)
    {
        var rect = _d.R(914f, VitrineTop, 298f, VitrineHauteur);
        TechniqueArt.FillVertical(renderer, rect, A(new Color(255, 10, 16, 28)), A(new Color(255, 13, 20, 34)));
        TechniqueArt.Glow(renderer, rect.X + rect.Width / 2f, rect.Y + rect.Height * 0.56f, _d.L(84f), A(PersonnageScreen.CouleurRarete(rarete), 0.22f), true);
        TechniqueArt.Outline(renderer, rect, A(TechniqueArt.Line), 1);

        var texture = Globals.ContentManager?.GetTexture(TextureType.Item, objet.Icon);
        if (texture != null)
        {
            // The factor comes from integer division: when _d.L gives 79, a 32-wide texture gets
            // 79 / 32 = 2 and is drawn 64 wide.
            var echelle = Math.Max(2, _d.L(79.36f) / Math.Max(1, texture.Width));
            var taille = texture.Width * echelle;
            GalvoriaHud.Draw(renderer, texture, rect.X + (rect.Width - taille) / 2, rect.Y + (rect.Height - taille) / 2 + _d.L(4f), taille, taille, A(TechniqueArt.White), 0f, 0f, 1f, 1f);
        }

        if (rarete <= 0)
        {
            return (rect, rect.X);
        }

        var nom = PersonnageScreen.NomRarete(rarete).ToUpperInvariant();
        var largeur = TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, Pt(10.5f), nom, _d.Em(0.16f, 10.5f)) + _d.L(16f);
        var badge = new Rectangle(rect.X + _d.L(10f), rect.Y + _d.L(10f), largeur, _d.L(20f));
        TechniqueArt.Fill(renderer, badge, A(couleurRarete));
        TechniqueArt.SpacedCenter(renderer, TechniqueArt.Label, Pt(10.5f), nom, badge.X + badge.Width / 2, badge.Y + badge.Height / 2, _d.Em(0.16f, 10.5f), A(Case));

        return (rect, badge.Right);
    }

    /// <summary>
    /// Builds the product tooltip: rarity colour and name, required level (red when the player is
    /// below it), the same bonus lines as the sheet, unit weight and the trimmed description.
    /// </summary>
    private static Bulle BulleProduit(Player me, ItemDescriptor objet)
    {
        var rarete = JetDObjet.Rarete(objet, null);
        var couleur = PersonnageScreen.CouleurRarete(rarete);
        var bulle = new Bulle
        {
            Icone = Globals.ContentManager.GetTexture(TextureType.Item, objet.Icon),
            Teinte = objet.Color,
            Nom = objet.Name,
            Couleur = couleur,
            CouleurNom = TechniqueArt.Mix(couleur, TechniqueArt.White, 0.55f),
            Sorte = rarete > 0
                ? SorteComplete(objet) + " · " + PersonnageScreen.NomRarete(rarete)
                : SorteComplete(objet),
        };
        var niveau = FenetreInventaire.NiveauRequis(objet);
        if (niveau > 1)
        {
            bulle.Exigence = (Strings.Inventaire.LevelRequired.ToString(niveau), me.Level < niveau ? TechniqueArt.Red : TechniqueArt.Soft);
        }

        foreach (var (nom, valeur) in LignesBonus(objet))
        {
            bulle.Lignes.Add(new LigneBulle(nom, valeur, 0L, null));
        }

        bulle.Lignes.Add(new LigneBulle(Strings.Inventaire.WeightLine, Strings.Inventaire.Kilos.ToString(GalvoriaHud.Amount(ReglesDeCharge.PoidsUnitaire(objet))), 0L, null));
        bulle.Description = string.IsNullOrWhiteSpace(objet.Description) ? null : objet.Description.Trim();

        return bulle;
    }

    /// <summary>
    /// Builds the material tooltip: bag count, unit weight, market median when known, description,
    /// and a hint counting how many recipes of the current tab use the item.
    /// </summary>
    private Bulle BulleMateriau(Player me, ItemDescriptor objet)
    {
        var rarete = JetDObjet.Rarete(objet, null);
        var couleur = PersonnageScreen.CouleurRarete(rarete);
        var bulle = new Bulle
        {
            Icone = Globals.ContentManager.GetTexture(TextureType.Item, objet.Icon),
            Teinte = objet.Color,
            Nom = objet.Name,
            Couleur = couleur,
            CouleurNom = TechniqueArt.Mix(couleur, TechniqueArt.White, 0.55f),
            Sorte = rarete > 0
                ? FenetreInventaire.SorteDe(objet) + " · " + PersonnageScreen.NomRarete(rarete)
                : FenetreInventaire.SorteDe(objet),
        };
        bulle.Lignes.Add(new LigneBulle(Strings.Atelier.DansLeSac, GalvoriaHud.Amount(Possede(me, objet.Id)), 0L, null));
        bulle.Lignes.Add(new LigneBulle(Strings.Inventaire.WeightLine, Strings.Inventaire.Kilos.ToString(GalvoriaHud.Amount(ReglesDeCharge.PoidsUnitaire(objet))), 0L, null));
        if (MarketPrices.TryGet(objet.Id, out var prix) && prix.Median > 0)
        {
            bulle.Lignes.Add(new LigneBulle(Strings.Atelier.PrixHdv, MarketWindow.FormatAmount(prix.Median), 0L, null));
        }

        bulle.Description = string.IsNullOrWhiteSpace(objet.Description) ? null : objet.Description.Trim();

        var recettes = _lignes.Count(ligne => ligne.Recette.Ingredients.Any(ingredient => ingredient.ItemId == objet.Id));
        if (recettes > 0)
        {
            bulle.Aides.Add(recettes == 1 ? Strings.Atelier.SertAUne.ToString() : Strings.Atelier.SertA.ToString(recettes));
        }

        return bulle;
    }

    /// <summary>
    /// Adds one line per stat that gives a flat or percentage bonus or has a roll range. A rolled
    /// stat shows its range shifted by the flat value, so flat 5 with a roll of 2 to 4 shows 7 to
    /// 9, and any percentage is appended. Stat arrays shorter than the stat list count as 0.
    /// </summary>
    private static List<(string Nom, string Valeur)> LignesBonus(ItemDescriptor objet)
    {
        var lignes = new List<(string Nom, string Valeur)>();
        var fourchettes = JetDObjet.Fourchettes(objet).ToDictionary(entree => entree.Item1);
        for (var i = 0; i < Enum.GetValues<Stat>().Length; i++)
        {
            var stat = (Stat)i;
            var fixe = i < objet.StatsGiven.Length ? objet.StatsGiven[i] : 0;
            var pourcentage = i < objet.PercentageStatsGiven.Length ? objet.PercentageStatsGiven[i] : 0;
            var aUnJet = fourchettes.TryGetValue(stat, out var fourchette);
            if (fixe == 0 && pourcentage == 0 && !aUnJet)
            {
                continue;
            }

            var nom = Strings.ItemDescription.Stats.TryGetValue(i, out var libelle)
                ? libelle.ToString().TrimEnd(' ', ':', ' ')
                : stat.ToString();
            var valeurs = new List<string>();
            if (aUnJet)
            {
                valeurs.Add(Strings.Workshop.Range.ToString(fixe + fourchette.Item2, fixe + fourchette.Item3));
            }
            else if (fixe != 0)
            {
                valeurs.Add(Signe(fixe));
            }

            if (pourcentage != 0)
            {
                valeurs.Add(Signe(pourcentage) + " %");
            }

            lignes.Add((nom, string.Join(" ", valeurs)));
        }

        // Vital index 0 is labelled as health and every other index as ki; zero values are
        // skipped.
        for (var i = 0; i < objet.VitalsGiven.Length; i++)
        {
            if (objet.VitalsGiven[i] == 0)
            {
                continue;
            }

            var nom = (i == 0 ? Strings.Inventaire.MaxHealth : Strings.Inventaire.MaxKi).ToString();
            lignes.Add((nom, Signe(objet.VitalsGiven[i])));
        }

        // Consumables add a flat restore line and a percentage restore line, each only when
        // non-zero, worded by restore type.
        if (objet.ItemType == ItemType.Consumable && objet.Consumable is { } consommable)
        {
            if (consommable.Value != 0)
            {
                var texte = consommable.Type switch
                {
                    ConsumableType.Health => Strings.Inventaire.RestoresHealth,
                    ConsumableType.Mana => Strings.Inventaire.RestoresKi,
                    _ => Strings.Inventaire.RestoresExperience,
                };
                lignes.Add((Strings.Inventaire.Restores.ToString(), texte.ToString(GalvoriaHud.Amount(consommable.Value))));
            }

            if (consommable.Percentage != 0)
            {
                var texte = consommable.Type switch
                {
                    ConsumableType.Health => Strings.Inventaire.RestoresHealthPercent,
                    ConsumableType.Mana => Strings.Inventaire.RestoresKiPercent,
                    _ => Strings.Inventaire.RestoresExperiencePercent,
                };
                lignes.Add((Strings.Inventaire.Restores.ToString(), texte.ToString(consommable.Percentage)));
            }
        }

        if (objet.ItemType == ItemType.Bag)
        {
            lignes.Add((Strings.Inventaire.CapsuleExtra.ToString(), Strings.Inventaire.KilosMore.ToString(GalvoriaHud.Amount(ReglesDeCharge.BonusDeCapsule(objet)))));
        }

        return lignes;
    }

    /// <summary>
    /// The icon is drawn at 0.55 opacity with a grey tint when locked and at 0.35 when pale. A
    /// rarity strip runs along the bottom. The amount gets a shadow and is drawn when above 1 or
    /// when forced, with negatives shown as 0. Locked cases also get a padlock.
    /// </summary>
    private void CaseObjet(RendererBase renderer, Rectangle rect, ItemDescriptor? objet, int quantite, bool eteinte, bool pale = false, bool toujoursLeCompte = false)
    {
        TechniqueArt.Fill(renderer, rect, A(Case));
        TechniqueArt.Outline(renderer, rect, A(TechniqueArt.Line2), 1);
        if (objet == null)
        {
            return;
        }

        var texture = Globals.ContentManager?.GetTexture(TextureType.Item, objet.Icon);
        if (texture != null)
        {
            var taille = TailleIcone(texture.Width);
            // Uses the same whole-multiple sizing as the ingredient list, stepping down until the
            // icon fits within the case less 4 pixels.
            while (taille > rect.Width - 4 && taille > texture.Width)
            {
                taille -= texture.Width;
            }

            var opacite = eteinte ? 0.55f : pale ? 0.35f : 1f;
            GalvoriaHud.Draw(renderer, texture, rect.X + (rect.Width - taille) / 2, rect.Y + (rect.Height - taille) / 2, taille, taille, A(eteinte ? new Color(255, 110, 116, 128) : TechniqueArt.White, opacite), 0f, 0f, 1f, 1f);
        }

        var rarete = JetDObjet.Rarete(objet, null);
        if (rarete > 0)
        {
            var epaisseur = Math.Max(1, _d.L(2f));
            TechniqueArt.Fill(renderer, new Rectangle(rect.X + 2, rect.Bottom - 2 - epaisseur, rect.Width - 4, epaisseur), A(PersonnageScreen.CouleurRarete(rarete), eteinte || pale ? 0.5f : 1f));
        }

        if (quantite > 1 || toujoursLeCompte)
        {
            var texte = MarketWindow.FormatAmount(Math.Max(0, quantite));
            var droite = rect.Right - _d.L(3f);
            var bas = rect.Bottom - _d.L(9f);
            TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(13f), texte, droite + 1, bas + 1, A(TechniqueArt.Black, 0.9f));
            TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(13f), texte, droite, bas, A(quantite > 0 ? TechniqueArt.White : TechniqueArt.Dim));
        }

        if (eteinte)
        {
            var taille = _d.L(12f);
            Lisser("inv_cadenas.png", new Rectangle(rect.Right - taille - _d.L(3f), rect.Y + _d.L(3f), taille, taille), A(Rouge));
        }
    }

    /// <summary>
    /// Packs pieces into at most maximum lines joined by " · ", starting a new line when a piece
    /// does not fit. Once the last allowed line is reached, all remaining pieces are joined onto it
    /// and Wrap cuts it to one line. With a maximum of 1, pieces A, B, C where B overflows give "A
    /// · B · C" cut to the width.
    /// </summary>
    private static List<string> Rangees(RendererBase renderer, IFont police, int taille, List<string> morceaux, int largeur, int maximum)
    {
        var rangees = new List<string>();
        var courante = string.Empty;
        for (var i = 0; i < morceaux.Count; i++)
        {
            var essai = courante.Length == 0 ? morceaux[i] : courante + " · " + morceaux[i];
            if (courante.Length == 0 || TechniqueArt.Measure(renderer, police, taille, essai).X <= largeur)
            {
                courante = essai;
                continue;
            }

            if (rangees.Count == maximum - 1)
            {
                courante = string.Join(" · ", new[] { courante }.Concat(morceaux.Skip(i)));
                break;
            }

            rangees.Add(courante);
            courante = morceaux[i];
        }

        if (courante.Length > 0)
        {
            rangees.AddRange(TechniqueArt.Wrap(renderer, police, taille, courante, largeur, 1));
        }

        return rangees.Take(maximum).ToList();
    }

    /// <summary>
    /// Returns the first size whose measured width fits, otherwise the last size even though it
    /// overflows; at least one size must be given.
    /// </summary>
    private int Ajuster(RendererBase renderer, IFont police, string texte, int largeur, params float[] tailles)
    {
        foreach (var taille in tailles)
        {
            if (TechniqueArt.Measure(renderer, police, Pt(taille), texte).X <= largeur)
            {
                return Pt(taille);
            }
        }

        return Pt(tailles[^1]);
    }

    /// <summary>
    /// Slot equipment is prefixed with the equipment category name; other items use the inventory's
    /// type label as is.
    /// </summary>
    private static string SorteComplete(ItemDescriptor objet) =>
        objet.ItemType == ItemType.Equipment && objet.EquipmentSlot >= 0 && objet.EquipmentSlot < Options.Instance.Equipment.Slots.Count
            ? $"{Strings.Personnage.CategoryEquipment} · {FenetreInventaire.SorteDe(objet)}"
            : FenetreInventaire.SorteDe(objet);

    /// <summary>
    /// Uses the recipe's own experience when set. Otherwise it is seconds times the player's
    /// per-second rate, rounded and at least 1: 4000 ms at 3 per second gives 12.
    /// </summary>
    private static long Experience(Player me, CraftingRecipeDescriptor recette) =>
        recette.ProfessionExperience > 0
            ? recette.ProfessionExperience
            : Math.Max(1L, (long)Math.Round(recette.Time / 1000d * me.ProfessionCraftExperiencePerSecond));

    /// <summary>
    /// A positive value gets a plus sign, a negative one an en dash before its absolute amount, and
    /// zero is a plain 0.
    /// </summary>
    private static string Signe(long valeur) =>
        valeur > 0
            ? "+" + MarketWindow.FormatAmount(valeur)
            : valeur < 0
                ? "–" + MarketWindow.FormatAmount(-valeur)
                : "0";
}
