/*
 * Holds the market window's state and drives its flow: opening and closing, requests to the
 * server, handlers for the answers, and upkeep on each frame. Toggle shows the window and requests
 * the listings page, the player's own listings and the price hints. OnListings, OnMyListings,
 * OnResult and OnPrix store the answers in fields that the drawing reads on the next frame. While
 * the window is visible, Update repositions the three text boxes and fires a delayed search once
 * typing stops. It also drops the bag selection when the bag's signature changes and the slot no
 * longer holds the chosen item. Dessiner picks the panels to draw from the current mode.
 */
using Intersect.Client.Core;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Control.EventArguments;
using Intersect.Client.General;
using Intersect.Client.Interface.Game.Housing;
using Intersect.Client.Interface.Game.Techniques;
using Intersect.Client.Interface.Shared;
using Intersect.Client.Localization;
using Intersect.Client.Networking;
using Color = Intersect.Color;
using GenericRectangle = Intersect.Client.Framework.GenericClasses.Rectangle;
using Intersect.Framework.Core.GameObjects.Items;
using Intersect.Framework.Core.Market;
using Intersect.Framework.Core;
using Intersect.Models;
using Intersect.Network.Packets.Server;

namespace Intersect.Client.Interface.Game.Hdv;

/// <summary>
/// Comptoir. Acheter, vendre, et récupérer.
/// Une fenêtre, trois modes, jamais deux à la fois.
/// </summary>
internal sealed partial class FenetreHdv : FenetreCharte
{
    private const float Largeur = 1240;
    private const float Hauteur = 748;
    private const float BodyTop = 58;
    /// <summary>
    /// These give a body height of 676 and a body bottom of 734.
    /// </summary>
    private const float BodyHeight = Hauteur - BodyTop - 14f;
    private const float BodyBas = BodyTop + BodyHeight;
    private const float RailLeft = 14;
    private const float RailWidth = 224;
    private const float CenterLeft = 248;
    private const float CenterWidth = 640;
    private const float FicheLeft = 898;
    private const float FicheWidth = 328;

    private const float Marge = 16;
    private const float Gauche = CenterLeft + Marge; // 264.
    private const float LigneWidth = CenterWidth - Marge * 2; // 608.

    private const float ChampTop = 74;
    private const float ChampHeight = 36;
    private const float TriWidth = 196;
    /// <summary>
    /// Search box width of 402: the row minus the sort button and a 10-unit gap.
    /// </summary>
    private const float ChampWidth = LigneWidth - TriWidth - 10;

    private const float TitreTop = 122;
    private const float TitreHeight = 34;

    private const float EnteteTop = 158;
    private const float EnteteHeight = 20;

    private const float ListeTop = 182;
    private const float LigneHeight = 52;
    private const float Pas = 4;
    private const float PiedHeight = 34;
    /// <summary>
    /// The pager starts at 684, 16 units above the body bottom.
    /// </summary>
    private const float PiedTop = BodyBas - Marge - PiedHeight;

    private const float ColonneNom = 8 + 40 + 10; // Après l'icône de 40.
    private const float ColonneJet = 300;
    /// <summary>
    /// The seller or state column starts 404 units from the row's left.
    /// </summary>
    private const float ColonneVendeur = ColonneJet + 104;

    private const int SacColonnes = 10;
    private const float SacCase = 54;
    /// <summary>
    /// A bag cell spacing of 6, so bag rows and columns advance by 60.
    /// </summary>
    private const float SacEcart = Pas + 2;

    private const float VitrineTop = 70;
    private const float QuantiteTop = 294;
    private const float PrixTop = 358;
    /// <summary>
    /// Hint rows start at 424, below the price field at PrixTop 358.
    /// </summary>
    private const float IndicesTop = 52 + 372;
    private const float BoutonHeight = 46;
    /// <summary>
    /// The main action button starts at 674, 14 units above the body bottom.
    /// </summary>
    private const float BoutonTop = BodyBas - 14f - BoutonHeight;

    /// <summary>
    /// Milliseconds after the last keystroke before the search is sent.
    /// </summary>
    private const long DelaiRecherche = 350; // Le temps que la frappe s'arrête.

    /// <summary>
    /// Only one mode is drawn at a time. ChoisirMode switches it and sends the request that mode
    /// needs.
    /// </summary>
    private enum Mode
    {
        Acheter,
        Vendre,
        Ventes,
    }

    private Mode _mode;
    private MarketCategory _categorie;
    private MarketSort _tri;
    private int _page;
    /// <summary>
    /// Result count across all pages from the last search answer.
    /// </summary>
    private int _total;
    /// <summary>
    /// Stays false until the first answer arrives, which hides counts and the empty text until
    /// then.
    /// </summary>
    private bool _repondu;
    /// <summary>
    /// Time at which the delayed search fires; 0 means none is pending.
    /// </summary>
    private long _rechercheA;
    private Guid _annonceChoisie;
    private Guid _venteChoisie;
    private Guid _objetChoisi;
    /// <summary>
    /// Price hints for the selected bag item. Null while a request is pending or when nothing is
    /// selected.
    /// </summary>
    private MarketPriceInfo? _indices;
    /// <summary>
    /// Scroll offset, row count and list rectangle of the own-sales list, shared by the drawing and
    /// the mouse wheel handler.
    /// </summary>
    private int _defilement;
    private int _rangees;
    private GenericRectangle _liste;
    private TriSac _triSac;

    private readonly TextBox _recherche;
    private readonly TextBoxNumeric _quantite;
    private readonly TextBoxNumeric _prix;

    /// <summary>
    /// Defaults used until the server answers. _maxAnnonces and _taxe are replaced by the values in
    /// the server's packets.
    /// </summary>
    private int _pages = 1;
    private string _rechercheEnvoyee = string.Empty;
    private MarketListingInfo[] _annonces = [];
    private MarketListingInfo[] _miennes = [];
    private int _maxAnnonces = 20;
    private int _taxe = 5;
    /// <summary>
    /// -1 means no bag slot is selected.
    /// </summary>
    private int _caseChoisie = -1;
    private string _message = string.Empty;
    private Color _couleurMessage = TechniqueArt.Dim;
    private int _visibles = 1;

    public FenetreHdv(Framework.Gwen.Control.Canvas gameCanvas) : base(gameCanvas, "FenetreHdv")
    {
        _recherche = new TextBox(this, "HdvRecherche")
        {
            Font = TechniqueArt.Body,
            FontSize = 11,
            ShouldDrawBackground = false,
            MaximumLength = 40,
            IsHidden = true,
        };
        _recherche.SetTextColor(TechniqueArt.Text, ComponentState.Normal);
        // Each keystroke moves the search time 350 ms ahead, so typing at 1000 and at 1200 sends
        // one search at 1550.
        _recherche.TextChanged += (_, _) => _rechercheA = Timing.Global.Milliseconds + DelaiRecherche;
        // Enter searches immediately from page 0.
        _recherche.SubmitPressed += (_, _) => Rechercher(0);
        Interface.FocusComponents.Add(_recherche);

        _quantite = Nombre("HdvQuantite");
        _prix = Nombre("HdvPrix");
        // Enter in the price field runs the same sale path as the button.
        _prix.SubmitPressed += (_, _) => MettreEnVente();

        // Price hints arrive through an event. OnPrix drops answers meant for another slot.
        MarketPrices.Received += OnPrix;
    }

    /// <summary>Un champ de chiffres, caché tant que le mode ne le demande pas.</summary>
    private TextBoxNumeric Nombre(string nom)
    {
        // Both numeric fields start hidden. PlacerChamps shows them only in sell mode with a valid
        // selection.
        var champ = new TextBoxNumeric(this, nom)
        {
            Font = TechniqueArt.Heavy,
            FontSize = 13,
            ShouldDrawBackground = false,
            MaximumLength = 12,
            IsHidden = true,
        };
        champ.SetTextColor(TechniqueArt.Text, ComponentState.Normal);
        Interface.FocusComponents.Add(champ);
        return champ;
    }

    protected override GenericRectangle Place => new(180, 76, (int)Largeur, (int)Hauteur);

    public bool IsOpen => !IsHidden;

    public void Toggle()
    {
        // An open window closes. Opening clears the old message, shows and positions the window
        // and its fields, then requests the current page, the own listings and the hints for any
        // selected slot.
        if (IsOpen)
        {
            Fermer();
            return;
        }

        _message = string.Empty;
        Show();
        Placer();
        PlacerChamps();
        // Reopening keeps the last page, category and sort.
        Rechercher(_page);
        PacketSender.SendMarketMyListings();
        DemanderIndices();
    }

    public override void Hide()
    {
        // The fields release keyboard focus before the window hides.
        _recherche.Blur();
        _quantite.Blur();
        _prix.Blur();
        base.Hide();
    }

    protected override void Dispose(bool disposing)
    {
        // Detaches the handler added in the constructor, so the event no longer reaches a disposed
        // window.
        MarketPrices.Received -= OnPrix;
        base.Dispose(disposing);
    }

    // --- Le serveur répond ---------------------------------------------------

    public void OnListings(MarketListingsPacket packet)
    {
        // A null list is stored as empty, and the page count is kept at 1 or more, so the pager
        // never shows 0 pages.
        _annonces = packet.Listings ?? [];
        _page = packet.Page;
        _pages = Math.Max(1, packet.PageCount);
        _total = packet.TotalCount;
        _taxe = packet.SaleTaxPercent;
        _repondu = true;
        MarketWindow.RememberCurrency(packet.CurrencyItemId);

        // A selection missing from the new page moves to the first listing, or to none when the
        // page is empty.
        if (_annonces.All(annonce => annonce.Id != _annonceChoisie))
        {
            _annonceChoisie = _annonces.FirstOrDefault()?.Id ?? Guid.Empty;
        }
    }

    public void OnMyListings(MarketMyListingsResultPacket packet)
    {
        _miennes = packet.Listings ?? [];
        _maxAnnonces = packet.MaxListings;
        _taxe = packet.SaleTaxPercent;
        MarketWindow.RememberCurrency(packet.CurrencyItemId);

        if (_miennes.All(annonce => annonce.Id != _venteChoisie))
        {
            _venteChoisie = _miennes.FirstOrDefault()?.Id ?? Guid.Empty;
        }

        // Keeps the scroll offset within the new list length. DessinerMesVentes clamps it again
        // against the visible rows.
        _defilement = Math.Clamp(_defilement, 0, Math.Max(0, _miennes.Length - 1));
    }

    /// <summary>
    /// Le résultat d'une action: il prend la place du message.
    /// Vendu ou annulé, le sac et la liste ont bougé: on redemande les annonces.
    /// </summary>
    public void OnResult(MarketResultPacket packet, string text, bool success)
    {
        // The purchase sound plays even when the window is hidden. The message and the refresh run
        // only while it is shown.
        if (packet.Result is MarketResult.Bought)
        {
            Audio.AddGameSound("buy.wav", false);
        }

        if (IsHidden)
        {
            return;
        }

        // A limited purchase leaves the message blank. Otherwise the server text replaces it,
        // green on success and red on failure.
        Message(packet.Result == MarketResult.BoughtLimited ? string.Empty : text, success ? TechniqueArt.Green : Rouge);

        switch (packet.Result)
        {
            // Results that change listings or the bag trigger a refresh: the search page only in
            // buy mode, the own listings always.
            case MarketResult.Listed or MarketResult.Bought or MarketResult.Cancelled or MarketResult.Collected
                or MarketResult.MyListingSold or MarketResult.CollectedPartially or MarketResult.MyListingExpired:
                if (packet.Result == MarketResult.Listed)
                {
                    // After a listing is made, the slot is deselected, since its content has left
                    // the bag or shrunk.
                    _caseChoisie = -1;
                    _objetChoisi = Guid.Empty;
                }

                if (_mode == Mode.Acheter) { Rechercher(_page); }
                PacketSender.SendMarketMyListings();
                break;
        }
    }

    private void OnPrix(MarketPricesResultPacket packet)
    {
        // Answers are ignored while hidden, and also when they name a slot other than the one
        // selected now. A late reply for an old selection therefore cannot overwrite the hints.
        if (IsHidden || packet.Slot < 0 || packet.Slot != _caseChoisie || _objetChoisi == Guid.Empty)
        {
            return;
        }

        // When no entry matches the item, an empty price info for that item is stored instead of
        // null.
        _indices = packet.Prices?.FirstOrDefault(info => info?.ItemId == _objetChoisi) ?? new MarketPriceInfo { ItemId = _objetChoisi };
    }

    /// <summary>Les indices de cours de l'objet de la case: le serveur répond par <see cref="OnPrix"/>.</summary>
    private void DemanderIndices()
    {
        // Hints are cleared first, so the rows show the waiting marker until OnPrix answers.
        // Nothing is requested without a selection.
        _indices = null;
        if (_caseChoisie >= 0 && _objetChoisi != Guid.Empty)
        {
            MarketPrices.Request([_objetChoisi], _caseChoisie);
        }
    }

    // --- Actions -------------------------------------------------------------

    private void Rechercher(int page)
    {
        // Cancels any pending delayed search and records the trimmed text actually sent, which the
        // empty-market test reads. The page sent is never below 0.
        _rechercheA = 0;
        _rechercheEnvoyee = _recherche.Text?.Trim() ?? string.Empty;
        PacketSender.SendMarketSearch(_rechercheEnvoyee, _categorie, _tri, Math.Max(0, page));
    }

    private void Message(string texte, Color couleur)
    {
        _message = texte;
        _couleurMessage = couleur;
    }

    private void ChoisirMode(Mode mode)
    {
        // Switching mode clears the message, resets the sales scroll and sends the request that
        // mode needs. Sell mode refreshes the hints of the current slot.
        _mode = mode;
        Message(string.Empty, TechniqueArt.Dim);
        _defilement = 0;

        switch (mode)
        {
            case Mode.Acheter:
                Rechercher(_page);
                break;
            case Mode.Ventes:
                PacketSender.SendMarketMyListings();
                break;
            default:
                DemanderIndices();
                break;
        }
    }

    private void ChoisirCategorie(MarketCategory categorie)
    {
        _categorie = categorie;
        // Clears the selected listing and searches page 0. OnListings then selects the first
        // result.
        _annonceChoisie = Guid.Empty;
        Rechercher(0);
    }

    private void TriSuivant()
    {
        // A sort value missing from Tris gives index -1, so the cycle restarts at PriceAscending.
        var rang = Array.IndexOf(Tris, _tri);
        _tri = Tris[(rang + 1) % Tris.Length];
        Rechercher(0);
    }

    // --- Rafraîchissement ----------------------------------------------------

    /// <summary>Le sac au dernier tour: s'il change, la case choisie peut ne plus être la bonne.</summary>
    private int _signature;

    public void Update()
    {
        // Nothing runs while hidden, so the delayed search and the bag check wait until the window
        // reopens.
        if (IsHidden)
        {
            return;
        }

        Placer();
        PlacerChamps();
        // Fires once, because Rechercher resets _rechercheA to 0.
        if (_rechercheA > 0 && Timing.Global.Milliseconds >= _rechercheA)
        {
            Rechercher(0);
        }

        // The full Choisi check runs only when the bag signature changes, not on every frame.
        var signature = Signature();
        if (signature != _signature)
        {
            _signature = signature;
            if (_caseChoisie >= 0 && !Choisi(out _, out _))
            {
                // L'objet a bougé, est parti, ou a fondu dans un empilement: la case n'est plus celle qu'on croyait.
                _caseChoisie = -1;
                _objetChoisi = Guid.Empty;
                _indices = null;
            }
        }
    }

    /// <summary>La quantité, le prix et l'empilage ne sont pas les mêmes d'un objet à l'autre.</summary>
    private void PlacerChamps()
    {
        void Poser(TextBox champ, bool visible, GenericRectangle zone, int taille)
        {
            // IsHidden equal to visible means the box's visibility is wrong. Only then is it
            // flipped, and a box being hidden also loses focus.
            if (champ.IsHidden == visible)
            {
                champ.IsHidden = !visible;
                if (!visible)
                {
                    champ.Blur();
                }
            }

            if (!visible)
            {
                return;
            }

            // Font size and bounds are set only when they differ from the wanted values.
            if (champ.FontSize != taille)
            {
                champ.FontSize = taille;
            }
            if (champ.X != zone.X || champ.Y != zone.Y || champ.Width != zone.Width || champ.Height != zone.Height)
            {
                champ.SetBounds(zone.X, zone.Y, zone.Width, zone.Height);
            }
        }

        ItemDescriptor? objet = null;
        // The price field appears in sell mode with a valid selection. The quantity field also
        // needs a stackable item.
        var vente = _mode == Mode.Vendre && Choisi(out var item, out objet);
        var empile = vente && objet is { Stackable: true };

        Poser(_recherche, _mode == Mode.Acheter, _d.R(Gauche + 34, ChampTop + 4, 358, 28), Pt(13.5f));
        Poser(_quantite, empile, _d.R(962, QuantiteTop + 22, 140, 26), Pt(Marge));
        Poser(_prix, vente, _d.R(924, PrixTop + 22, 248, 28), Pt(17));
    }

    /// <summary>Ce qui est dans le sac et ce qui y est porté: si l'un change, la dernière case vue peut ne plus être la bonne.</summary>
    private static int Signature()
    {
        // Hashes each slot's item id and quantity, the equipped slot indices and the zeni. Without
        // a player it returns 0.
        var hash = new HashCode();
        var me = Globals.Me;
        if (me is null)
        {
            return 0;
        }

        foreach (var slot in me.Inventory)
        {
            hash.Add(slot?.ItemId ?? Guid.Empty);
            hash.Add(slot?.Quantity ?? 0);
        }
        foreach (var slot in me.MyEquipment)
        {
            hash.Add(slot);
        }
        hash.Add(me.Zeni);

        return hash.ToHashCode();
    }

    // --- Dessin --------------------------------------------------------------

    protected override bool OnMouseWheeled(int delta)
    {
        var souris = LocalMouse();
        // The wheel scrolls the sales list only in sales mode and only over its rectangle, one row
        // per notch. Wheel up moves back toward the top.
        if (!IsHidden && _mode == Mode.Ventes && _liste.Contains(souris.X, souris.Y))
        {
            _defilement = Math.Clamp(_defilement + (delta > 0 ? -1 : 1), 0, Math.Max(0, _rangees - _visibles));
            return true;
        }

        return base.OnMouseWheeled(delta);
    }

    protected override void Dessiner(Framework.Gwen.Renderer.Base renderer, long now)
    {
        DessinerCadre(renderer);
        var croix = DessinerBarre(renderer, Strings.Market.Title);
        DessinerEntete(renderer, croix, now);
        DessinerRail(renderer);

        Panneau(renderer, _d.R(CenterLeft, BodyTop, CenterWidth, BodyHeight));
        Panneau(renderer, _d.R(FicheLeft, BodyTop, FicheWidth, BodyHeight));

        // The list rectangle is reset on every frame, and DessinerMesVentes sets it only when rows
        // exist. The wheel therefore does nothing over an empty list or in other modes.
        _liste = default;
        // Sell mode draws the bag and the form. Sales mode draws the own list and its card. Buy
        // mode, the default, draws the search list and the listing card.
        switch (_mode)
        {
            case Mode.Vendre:
                DessinerSac(renderer);
                DessinerFormulaire(renderer, now);
                return;
            case Mode.Ventes:
                DessinerMesVentes(renderer, now);
                DessinerFicheVente(renderer, now);
                break;
            default:
                DessinerAchat(renderer, now);
                DessinerFicheAnnonce(renderer, now);
                break;
        }
    }

    /// <summary>Les étiquettes: par-dessus le reste, sinon ce qui est dessiné après les recouvre.</summary>
    protected override void DessinerDessus(Framework.Gwen.Renderer.Base renderer, long now)
    {
        DessinerEtiquette(renderer, now);
    }

    private void Panneau(Framework.Gwen.Renderer.Base renderer, GenericRectangle rect)
    {
        TechniqueArt.Patch(renderer, "tech_panneau.png", rect, A(TechniqueArt.White), 12);
    }

    private void DessinerEntete(Framework.Gwen.Renderer.Base renderer, int croix, long now)
    {
        var y = _d.Y(23);
        // Active listings with stock left, shown against the server maximum.
        var rangés = _miennes.Count(annonce => annonce.State == MarketListingState.Active && annonce.Quantity > 0);
        var droite = croix - _d.L(18);
        // Header items are laid out right to left from the close button: the listings count, then
        // the zeni amount, its coin and the currency name. Each Info call returns the next right
        // edge.
        droite = Info(
            renderer,
            droite,
            y,
            Strings.Hdv.MesAnnonces,
            $"{rangés} / {_maxAnnonces}",
            TechniqueArt.Text
        ) - _d.L(26);
        droite = Info(
            renderer,
            droite,
            y,
            intitule: null,
            valeur: MarketWindow.FormatAmount(Globals.Me?.Zeni ?? 0),
            TechniqueArt.Gold
        );

        // The coin animates through ImagePiece, and the currency name goes to its left.
        var piece = _d.L(EnteteHeight);
        HouseArt.Zeni(renderer, new GenericRectangle(droite - _d.L(6) - piece, y - piece / 2, piece, piece), ImagePiece(now), _fade);
        droite -= piece + _d.L(14);

        var nomMonnaie = MonnaieNom().ToUpperInvariant();
        var lettres = _d.Em(0.16f, 10);
        var etroit = TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, Pt(10), nomMonnaie, lettres);
        TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(10), nomMonnaie, droite - etroit, y + _d.L(1), lettres, A(TechniqueArt.Dim));
    }

    /// <summary>Une valeur, son intitulé à sa gauche: rangé de droite à gauche.</summary>
    private int Info(Framework.Gwen.Renderer.Base renderer, int droite, int centre, string? intitule, string valeur, Color couleur)
    {
        // The value is drawn right-aligned, then the spaced upper-case label goes to its left
        // after an 8-unit gap. Without a label, the returned edge is just left of the value.
        var etroit = TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(Marge), valeur, droite, centre, A(couleur));
        droite -= etroit + _d.L(8);
        if (string.IsNullOrEmpty(intitule))
        {
            return droite;
        }

        var minuscules = intitule.ToUpperInvariant();
        var lettres = _d.Em(0.16f, 10);
        etroit = TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, Pt(10), minuscules, lettres);
        TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(10), minuscules, droite - etroit, centre + _d.L(1), lettres, A(TechniqueArt.Dim));
        return droite - etroit;
    }

    /// <summary>Le zéni bat une fois dans le tas: un regard, pas un éclat.</summary>
    private static int ImagePiece(long now)
    {
        // A 1870 ms cycle: frame 0 for 1600 ms, then frames 1 and 2 for 90 ms each (1600 to 1689
        // and 1690 to 1779), and frame 3 from 1780 to 1869.
        var tic = now % 1870;
        return tic < 1600 ? 0 : Math.Min(3, 1 + (int)((tic - 1600) / 90));
    }

    /// <summary>Le nom de la monnaie, à côté du compte.</summary>
    private static string MonnaieNom()
    {
        // Falls back to Zeni when no currency id is known yet or when its descriptor is missing.
        if (MarketWindow.KnownCurrencyId == Guid.Empty)
        {
            return "Zeni";
        }

        var monnaie = ItemDescriptor.Get(MarketWindow.KnownCurrencyId);
        return monnaie is null ? "Zeni" : monnaie.Name;
    }
}
