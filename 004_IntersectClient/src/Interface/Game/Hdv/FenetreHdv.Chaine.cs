/*
 * Builds the sell form, the seller's own-listings list, the buy and withdraw confirmations, and
 * the text helpers the rest of the market window uses. Selling starts from a bag slot stored in
 * _caseChoisie and _objetChoisi. Choisi rechecks that slot on every call, Saisie clamps the typed
 * quantity and price, and MettreEnVente sends the slot index, quantity and unit price. The form's
 * total, tax and net, the button state and the send all read the same Saisie bounds, so what is
 * shown matches what is sent. Buying goes through DemanderAchat, which caps a lot by zeni and bag
 * room before it opens a quantity window or a confirmation card.
 */
using Color = Intersect.Color;
using GenericRectangle = Intersect.Client.Framework.GenericClasses.Rectangle;
using Intersect.Client.Interface.Game.Techniques;
using Intersect.Client.Framework.Gwen.Control.EventArguments;
using Intersect.Client.Localization;
using Intersect.Client.Framework.Items;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.General;
using Intersect.Client.Interface.Game.Housing;
using Intersect.Client.Interface.Shared;
using Intersect.Client.Networking;
using Intersect.Framework.Core.GameObjects.Items;
using Intersect.Framework.Core.Market;
using Intersect.Client.Interface.Game.Inventaire;
using Intersect.Client.Interface.Game.Personnage;
namespace Intersect.Client.Interface.Game.Hdv;

/// <summary>
/// Ce que la fenêtre sait faire de ses mains: <see cref="FenetreHdv"/> l'ordonne, ici.
/// </summary>
internal sealed partial class FenetreHdv
{
    /// <summary>
    /// Red used for failure messages (invalid quantity or price, blocked bag cells), expired
    /// listings and the withdraw button accent.
    /// </summary>
    private static readonly Color Rouge = new(255, 255, 120, 110);
    /// <summary>
    /// Background fill of item cells and of the numbered step badges.
    /// </summary>
    private static readonly Color Case = new(255, 10, 14, 24);
    /// <summary>
    /// Greyed colour for the labels of disabled buttons, the empty roll dash and dimmed item icons
    /// in unsellable cells.
    /// </summary>
    private static readonly Color Eteint = new(255, 110, 116, 128);

    /// <summary>
    /// Cycle order of the buy-side sort button: TriSuivant steps one entry forward and wraps from
    /// BestRoll back to PriceAscending.
    /// </summary>
    private static readonly MarketSort[] Tris =
    [
        MarketSort.PriceAscending, MarketSort.PriceDescending, MarketSort.Newest, MarketSort.Name, MarketSort.BestRoll,
    ];

    /// <summary>
    /// Ordering of the bag grid in sell mode, applied on the client only and never sent. Aucun
    /// keeps the inventory slot order, empty slots included.
    /// </summary>
    private enum TriSac
    {
        Aucun,
        Valeur,
        Rarete,
        Type,
        Nom,
        Quantite,
    }

    /// <summary>
    /// Cycle order of the bag sort button in DessinerSac, which wraps from Quantite back to Aucun.
    /// </summary>
    private static readonly TriSac[] TrisSac = [TriSac.Aucun, TriSac.Valeur, TriSac.Rarete, TriSac.Type, TriSac.Nom, TriSac.Quantite];

    /// <summary>Le mot d'un jet: ce que l'acheteur attend de cet affixe, pas des centièmes.</summary>
    private static string MotJet(double qualite) => MarketWindow.RollTier(qualite) switch
    {
        3 => Strings.Market.RollPerfect,
        2 => Strings.Market.RollGood,
        1 => Strings.Market.RollAverage,
        _ => Strings.Market.RollWeak,
    };

    // --- Saisir une vente ----------------------------------------------------

    /// <summary>L'objet choisi dans le sac: faux s'il a bougé ou fondu dans un empilement.</summary>
    private bool Choisi(out Framework.Items.IItem? item, out ItemDescriptor? objet)
    {
        // Both outputs are reset first, so every false return leaves them null.
        item = null;
        objet = null;

        var sac = Globals.Me?.Inventory;
        // A negative _caseChoisie (-1) means no selection, and an index past the end of the bag
        // fails here instead of throwing.
        if (sac is null || _caseChoisie < 0 || _caseChoisie >= sac.Length)
        {
            return false;
        }

        item = sac[_caseChoisie];
        // The slot's current item id is compared with the id stored at selection time. This
        // catches a slot that now holds something else, for example after the stack was moved or
        // merged. An empty slot or an unknown item also fails.
        if (item is null || item.ItemId != _objetChoisi || ItemDescriptor.TryGet(item.ItemId, out var descriptor) is false)
        {
            return false;
        }

        objet = descriptor;
        return true;
    }

    /// <summary>Le saisi, ramené dans les bornes que le serveur acceptera: ce qu'on affiche est ce qui part.</summary>
    private (int quantite, long prix) Saisie(Framework.Items.IItem item, ItemDescriptor objet)
    {
        // Non-stackable items always sell one at a time, whatever the field says. For stackables
        // the typed value is floored and clamped to what the slot holds: typing 7.9 with 5 owned
        // gives 5, and a negative value gives 0, which MettreEnVente then rejects.
        var quantite = objet.Stackable
            ? (int)Math.Clamp(Math.Floor(_quantite.Value), 0, item.Quantity)
            : 1;
        // The price is floored and never negative. A price of 0 gets through here but is refused
        // by the button state and by MettreEnVente.
        var prix = (long)Math.Max(0, Math.Floor(_prix.Value));

        return (quantite, prix);
    }

    /// <summary>
    /// Le formulaire de vente: l'objet choisi, la quantité, le prix, les indices de cours,
    /// et ce qui revient une fois la taxe prise sur le total.
    /// </summary>
    private void DessinerFormulaire(Framework.Gwen.Renderer.Base renderer, long now)
    {
        // Without a valid selection the panel shows only the sell hint, followed by the last
        // server message.
        if (!Choisi(out var item, out var objet) || objet is null)
        {
            Conseil(renderer, Strings.Market.SellHint);
            Pied(renderer);
            return;
        }

        // Rarity drives the showcase glow. The subtitle colour is the rarity colour mixed 55%
        // toward white.
        var rareté = JetDObjet.Rarete(objet, item!.ItemProperties);
        var couleurRareté = TechniqueArt.Mix(PersonnageScreen.CouleurRarete(rareté), TechniqueArt.White, 0.55f);

        Vitrine(renderer, objet, item.ItemProperties, rareté, couleurRareté, 112);

        var centreX = _d.X(916);
        var largeur = _d.L(292);
        var y = 206f;

        // The name and the kind line are each wrapped to a single line of the 292-unit column, and
        // only that first line is drawn.
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(21), TechniqueArt.Wrap(renderer, TechniqueArt.Heavy, Pt(21), objet.Name, largeur, 1).FirstOrDefault() ?? string.Empty, centreX, _d.Y(y), A(TechniqueArt.Gold));
        y += 21;
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12), TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12), FenetreInventaire.SorteDe(objet) + " · " + Strings.Market.Owned.ToString(MarketWindow.FormatAmount(item.Quantity)), largeur, 1).FirstOrDefault() ?? string.Empty, centreX, _d.Y(y), A(couleurRareté));

        // Only rolled items get a roll line. It does not push the quantity block down, because
        // that block is placed at the fixed QuantiteTop.
        if (JetDObjet.Qualite(objet, item.ItemProperties) is { } qualite)
        {
            y += 19;
            var lequel = $"{Strings.Market.ColumnRoll} {Strings.Market.RollPercent.ToString(MarketWindow.RollPercent(qualite))} · {MotJet(qualite)}";
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12), lequel, centreX, _d.Y(y), A(MarketWindow.RollColor(qualite)));
        }

        TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(9.5f), Strings.Market.Quantity.ToString().ToUpperInvariant(), centreX, _d.Y(QuantiteTop + 7), _d.Em(0.16f, 9.5f), A(TechniqueArt.Dim));

        var haut = QuantiteTop + 18;
        var empileable = objet.Stackable;
        // Quantity and price are read through Saisie on every frame, so the buttons, total and net
        // reflect the clamped values rather than the raw field text.
        var (quantite, prix) = Saisie(item, objet);

        var moins = _d.R(914, haut, 34, 34);
        var champ = _d.R(954, haut, 156, 34);
        var plus = _d.R(1116, haut, 34, 34);
        var maxi = _d.R(1156, haut, 54, 34);
        // The minus button stops at 1, and the plus and max buttons stop at the slot's quantity.
        // All three are disabled for non-stackable items, whose text box PlacerChamps keeps
        // hidden.
        PetitBouton(renderer, moins, "-", "quantite:moins", empileable && quantite > 1, () => _quantite.SetValue(Math.Max(1, quantite - 1), true));
        TechniqueArt.Fill(renderer, champ, A(new Color(255, 7, 10, 18)));
        // The outline changes colour while _quantite holds keyboard focus. PlacerChamps places
        // that text box inside this rectangle.
        TechniqueArt.Outline(renderer, champ, A(Intersect.Client.Framework.Gwen.Input.InputHandler.KeyboardFocus == _quantite ? TechniqueArt.Ki : TechniqueArt.Line2));
        // For a non-stackable item a fixed 1 is drawn, because the quantity text box is not shown.
        if (!empileable)
        {
            // Un équipement se vend un par un: le champ ne se saisit pas, et le dire vaut mieux que le laisser vide.
            TechniqueArt.TextCenter(renderer, TechniqueArt.Heavy, Pt(Marge), "1", champ.X + champ.Width / 2, champ.Y + champ.Height / 2, A(TechniqueArt.Text));
        }
        PetitBouton(renderer, plus, "+", "quantite:plus", empileable && quantite < item.Quantity, () => _quantite.SetValue(Math.Min(item.Quantity, quantite + 1), true));
        PetitBouton(renderer, maxi, Strings.Hdv.Max.ToString().ToUpperInvariant(), "quantite:max", empileable && quantite < item.Quantity, () => _quantite.SetValue(item.Quantity, true));

        TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(9.5f), Strings.Market.UnitPriceLabel.ToString().ToUpperInvariant(), centreX, _d.Y(PrixTop + 7), _d.Em(0.16f, 9.5f), A(TechniqueArt.Dim));
        // The price box frames the _prix text box, which PlacerChamps positions over it in sell
        // mode.
        var prixZone = _d.R(914, PrixTop + 18, 296, ChampHeight);
        TechniqueArt.Fill(renderer, prixZone, A(new Color(255, 7, 10, 18)));
        TechniqueArt.Outline(renderer, prixZone, A(Intersect.Client.Framework.Gwen.Input.InputHandler.KeyboardFocus == _prix ? TechniqueArt.Ki : TechniqueArt.Line2));
        var piece = _d.L(18);
        // The coin in the price box animates through ImagePiece(now), with the same frame rule as
        // the header coin.
        HouseArt.Zeni(renderer, new GenericRectangle(prixZone.Right - _d.L(12) - piece, prixZone.Y + (prixZone.Height - piece) / 2, piece, piece), ImagePiece(now), _fade);

        // Les indices: où en est le marché, et ce que vaut l'objet.
        var indice = IndicesTop;
        // The hint rows stack down from IndicesTop, 32 units apart. The suggested value is
        // computed locally and is always at least 1, so that row is always clickable. The market
        // rows show "..." while _indices is null, as it is while a request is pending.
        Indice(renderer, ref indice, "indice:conseillee", Strings.Hdv.ValeurConseillee, ValeurConseillee(objet, item.ItemProperties), moinsUn: false);
        // Clicking the cheapest or same-roll hint fills one zeni below the listed price, never
        // under 1. The median hint is copied as it is.
        Indice(renderer, ref indice, "indice:moinscher", Strings.Market.HintCheapest, _indices?.Cheapest, moinsUn: true);
        Indice(renderer, ref indice, "indice:courant", Strings.Hdv.PrixCourant, _indices?.Median, moinsUn: false);
        // The fourth row exists only for items that carry rolls, so the list has three or four
        // rows.
        if (JetDObjet.ADesJets(objet))
        {
            // Le moins cher du même jet ou mieux: seul un objet à jets en a un.
            Indice(renderer, ref indice, "indice:jet", Strings.Market.HintSameRoll, _indices?.CheapestSameRollOrBetter, moinsUn: true);
        }

        // Tax uses integer division on the total. For 3 units at 250, the total is 750 and 5% tax
        // is 37 (37.5 truncated), so the net shown is 713.
        var total = quantite * prix;
        var taxe = total * _taxe / 100;

        // The totals block sits at a fixed height, with a separator 12 units above it. The tax
        // line is offset by EnteteHeight and the net line by BoutonHeight.
        var bas = 570f;
        var droite = _d.X(1208);
        TechniqueArt.Fill(renderer, _d.R(912, bas - 12, 300, 1), A(TechniqueArt.Line));
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12.5f), Strings.Market.Total, centreX, _d.Y(bas), A(TechniqueArt.Soft));
        TechniqueArt.TextRight(renderer, TechniqueArt.Label, Pt(12.5f), MarketWindow.FormatAmount(total), droite, _d.Y(bas), A(TechniqueArt.Text));
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12.5f), $"{Strings.Market.TaxLine.ToString(_taxe)}, {Strings.Market.TaxHint}", centreX, _d.Y(bas + EnteteHeight), A(TechniqueArt.Soft));
        // A zero tax shows a plain 0 rather than a minus sign.
        TechniqueArt.TextRight(renderer, TechniqueArt.Label, Pt(12.5f), taxe > 0 ? "- " + MarketWindow.FormatAmount(taxe) : "0", droite, _d.Y(bas + EnteteHeight), A(TechniqueArt.Text));
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(13), Strings.Market.SellNetLabel, centreX, _d.Y(bas + BoutonHeight), A(TechniqueArt.Text));
        // The net is drawn through Prix, which right-aligns the amount and its coin against the
        // column's right edge.
        Prix(renderer, total - taxe, droite, _d.Y(bas + BoutonHeight), Pt(24), _d.L(EnteteHeight));

        // The last server or validation message appears under the totals, cut to one line.
        if (_message.Length > 0)
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(11.5f), TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(11.5f), _message, largeur, 1).FirstOrDefault() ?? string.Empty, centreX, _d.Y(660), A(_couleurMessage));
        }

        var valider = _d.R(912, BoutonTop, 300, BoutonHeight);
        // These are the same two conditions MettreEnVente checks, so the button only accepts a
        // click when the send would pass them.
        var possible = quantite >= 1 && prix >= 1;
        HouseArt.Cta(renderer, _d, valider, Strings.Market.SellButton, possible, possible && IsHot("vendre"), _fade);
        AddHit(valider, "vendre", possible ? MettreEnVente : null);
    }

    /// <summary>Sous le conseil d'une fiche sans choix, le dernier message laissé par le serveur.</summary>
    private void Pied(Framework.Gwen.Renderer.Base renderer)
    {
        // Nothing is drawn when no message is stored.
        if (_message.Length == 0)
        {
            return;
        }

        var largeur = _d.L(292);
        // Up to three wrapped lines, 18 units apart, starting at 178.
        foreach (var (texte, rang) in TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12), _message, largeur, 3).Select((texte, rang) => (texte, rang)))
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12), texte, _d.X(916), _d.Y(178 + rang * 18), A(_couleurMessage));
        }
    }

    /// <summary>
    /// Une case-chiffre d'un cran (- +) ou à son maximum.
    /// </summary>
    private void PetitBouton(Framework.Gwen.Renderer.Base renderer, GenericRectangle rect, string texte, string cle, bool possible, System.Action? action)
    {
        // Hover highlighting only applies to enabled buttons, so a disabled one never lights up.
        var survole = possible && IsHot(cle);
        TechniqueArt.Fill(renderer, rect, A(new Color(255, 7, 10, 18)));
        TechniqueArt.Outline(renderer, rect, A(survole ? TechniqueArt.Soft : TechniqueArt.Line2));
        // Single-character labels (- and +) use a larger size than the longer max label. The label
        // is full text colour when hovered, soft when enabled and Eteint when disabled.
        TechniqueArt.TextCenter(renderer, TechniqueArt.Label, Pt(texte.Length > 1 ? 10.5f : 15), texte, rect.X + rect.Width / 2, rect.Y + rect.Height / 2, A(possible ? survole ? TechniqueArt.Text : TechniqueArt.Soft : Eteint));
        // A disabled button passes null instead of its action.
        AddHit(rect, cle, possible ? action : null);
    }

    /// <summary>Un prix de marché: cliquable quand il existe, et repris à un zéni de moins pour passer devant quand on le demande.</summary>
    private void Indice(Framework.Gwen.Renderer.Base renderer, ref float y, string cle, string intitule, long? montant, bool moinsUn)
    {
        var zone = _d.R(914, y, 296, 28);
        // Only a positive amount counts. Null shows "...", zero or less shows the none text, and
        // neither is clickable.
        var utile = montant is > 0;
        var survole = utile && IsHot(cle);

        TechniqueArt.Fill(renderer, zone, A(new Color(255, 7, 10, 18)));
        TechniqueArt.Outline(renderer, zone, A(survole ? TechniqueArt.Soft : TechniqueArt.Line));
        var centre = zone.Y + zone.Height / 2;
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(11.5f), intitule, zone.X + _d.L(10), centre, A(survole ? new Color(255, 255, 172, 82) : TechniqueArt.Soft));
        TechniqueArt.TextRight(renderer, utile ? TechniqueArt.Heavy : TechniqueArt.Body, Pt(utile ? 14 : 11.5f), montant is null ? "..." : montant > 0 ? MarketWindow.FormatAmount(montant.Value) : Strings.Market.HintNone.ToString(), zone.Right - _d.L(10), centre, A(utile ? TechniqueArt.Gold : TechniqueArt.Dim));

        if (utile)
        {
            // A cheapest hint of 120 fills 119 when moinsUn is set, and a hint of 1 stays 1.
            var proposition = moinsUn ? Math.Max(1, montant!.Value - 1) : montant!.Value;
            AddHit(zone, cle, () => _prix.SetValue(proposition, true));
        }

        // The position moves down 32 units (a 28-unit row plus a 4-unit gap) and is written back
        // through the ref parameter.
        y += 32;
    }

    /// <summary>
    /// Sends the sale of the selected slot after validating it again. The sell button and Enter in
    /// the price field both call it. The server's answer comes back through OnResult, which
    /// replaces the "selling" message.
    /// </summary>
    private void MettreEnVente()
    {
        if (!Choisi(out var item, out var objet) || objet is null)
        {
            return;
        }

        var (quantite, prix) = Saisie(item!, objet);
        // Quantity is checked before price, so an empty quantity reports the quantity error first.
        if (quantite < 1)
        {
            Message(Strings.Market.ResultInvalidQuantity, Rouge);
            return;
        }
        if (prix < 1)
        {
            Message(Strings.Market.ResultInvalidPrice, Rouge);
            return;
        }

        // The slot index identifies the item, and Choisi has just confirmed that the slot still
        // holds the chosen one.
        PacketSender.SendMarketSell(_caseChoisie, quantite, prix);
        Message(Strings.Market.Selling, TechniqueArt.Dim);
    }

    // --- Mes ventes ---------------------------------------------------------

    private void DessinerMesVentes(Framework.Gwen.Renderer.Base renderer, long now)
    {
        // The heading shows the active listings with stock left against the server's maximum. The
        // proceeds still waiting are added only when they are positive.
        var aEncaisser = _miennes.Sum(annonce => annonce.PendingProceeds);
        var actives = _miennes.Count(annonce => annonce.State == MarketListingState.Active && annonce.Quantity > 0);
        var complement = Strings.Market.ListingsCount.ToString(actives, _maxAnnonces);
        if (aEncaisser > 0)
        {
            complement += " · " + Strings.Market.PendingTotal.ToString(MarketWindow.FormatAmount(aEncaisser));
        }

        Titre(renderer, 72, Strings.Market.MineHeading, complement);

        var centrage = 112f;
        var haut = centrage + EnteteHeight + 4;
        Colonnes(renderer, Strings.Market.ColumnRoll, Strings.Market.ColumnState, Strings.Hdv.ColonnePrix, centrage);

        // An empty list shows only the empty text, without setting up the scroll state.
        if (_miennes.Length == 0)
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(13), Strings.Market.MineEmpty, _d.X(276), _d.Y(haut + EnteteHeight), A(TechniqueArt.Dim));
            return;
        }

        // La liste défile à la molette.
        _liste = _d.R(Gauche, haut, LigneWidth, BodyHeight - haut);
        // _rangees and _visibles are stored in fields so OnMouseWheeled clamps the scroll with the
        // same numbers.
        _rangees = _miennes.Length;
        // Rows that fit: with haut = 136 and a body height of 676, (676 - 136 + 4) / 56 = 9 rows.
        // _defilement is clamped so the list never scrolls past its last row: 12 listings allow
        // offsets 0 to 3.
        _visibles = Math.Max(1, (int)((BodyHeight - haut + 4) / (LigneHeight + Pas)));
        _defilement = Math.Clamp(_defilement, 0, Math.Max(0, _rangees - _visibles));

        // Draws the visible window of rows starting at the scroll offset, stopping early when the
        // list runs out.
        for (var rang = 0; rang < _visibles && _defilement + rang < _miennes.Length; rang++)
        {
            LigneAnnonce(renderer, _miennes[_defilement + rang], haut + rang * (LigneHeight + Pas), mine: true);
        }

        // A scroll bar is drawn only when there are more rows than fit.
        if (_rangees > _visibles)
        {
            var barre = new GenericRectangle(_liste.Right + _d.L(5), _liste.Y, _d.L(3), _liste.Height);
            TechniqueArt.Fill(renderer, barre, A(TechniqueArt.White, 0.05f));
            // The thumb height is proportional to the visible share of rows, with a minimum of 24
            // units. Its position maps the offset onto the free part of the track, and Math.Max
            // keeps the divisor from being zero.
            var hauteur = Math.Max(_d.L(24), barre.Height * _visibles / _rangees);
            var curseur = barre.Y + (barre.Height - hauteur) * _defilement / Math.Max(1, _rangees - _visibles);
            TechniqueArt.Fill(renderer, new GenericRectangle(barre.X, curseur, barre.Width, hauteur), A(TechniqueArt.Line2));
        }

        // The latest message is drawn at a fixed height under the list, cut to one line.
        if (_message.Length > 0)
        {
            var largeur = _d.L(LigneWidth);
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12), TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12), _message, largeur, 1).FirstOrDefault() ?? string.Empty, _d.X(Gauche), _d.Y(701), A(_couleurMessage));
        }
    }

    private void DessinerFicheVente(Framework.Gwen.Renderer.Base renderer, long now)
    {
        // The selected sale is looked up by id in the latest list. When it is gone, the card shows
        // the how-it-works steps instead.
        var annonce = _miennes.FirstOrDefault(annonce => annonce.Id == _venteChoisie);
        if (annonce is null)
        {
            DessinerCommentCaMarche(renderer);
            return;
        }

        DessinerObjet(renderer, annonce, now, mine: true);
    }

    private (string texte, Color couleur) Etat(MarketListingInfo annonce)
    {
        // Active listings show the remaining quantity and the time left. InCollection is shown as
        // expired, in red. Any other state reads as sold, in green.
        return annonce.State switch
        {
            MarketListingState.Active => (Strings.Market.StateActive.ToString(MarketWindow.FormatAmount(annonce.Quantity), TempsRestant(annonce.ExpiresAt)), TechniqueArt.Soft),
            MarketListingState.InCollection => (Strings.Market.StateExpired.ToString(MarketWindow.FormatAmount(annonce.Quantity)), Rouge),
            _ => (Strings.Market.StateSold.ToString(), TechniqueArt.Green),
        };
    }

    // --- Confirmations -------------------------------------------------------

    private void DemanderAchat(MarketListingInfo annonce)
    {
        // The name falls back to "?" when the item is unknown.
        var nom = ItemDescriptor.Get(annonce.ItemId)?.Name ?? "?";
        // A lot of more than one unit opens a quantity window. A single unit, or an unknown item,
        // goes to a confirmation card that buys one.
        if (annonce.Quantity > 1 && ItemDescriptor.TryGet(annonce.ItemId, out var objet))
        {
            var monnaie = ItemDescriptor.Get(MarketWindow.KnownCurrencyId);
            // Units the player's zeni can pay for, capped at int.MaxValue. A zero unit price sets
            // no money limit. Example: 1000 zeni at 30 each gives 33.
            var partiesEnvie = annonce.UnitPrice > 0
                ? (int)Math.Min(int.MaxValue, (Globals.Me?.Zeni ?? 0L) / annonce.UnitPrice)
                : annonce.Quantity;
            var partiesCase = PlaceDansLeSac(objet);
            // The offer is capped by the lot size, the money and the bag room. With a lot of 50,
            // 33 affordable and room for 20, the maximum is 20.
            var maximum = Math.Min(annonce.Quantity, Math.Min(partiesEnvie, partiesCase));
            string? raison = null;
            // The reason names whichever of the two limits is tighter. Money wins a tie, and bag
            // room is named only when it is strictly tighter. In the example, 20 is below 33, so
            // the bag reason is shown.
            if (partiesEnvie < annonce.Quantity && partiesEnvie <= partiesCase)
            {
                raison = Strings.Quantity.LimitedBy.ToString(monnaie?.Name ?? string.Empty);
            }
            else if (partiesCase < annonce.Quantity && partiesCase < partiesEnvie)
            {
                raison = Strings.Quantity.LimitedByBag;
            }

            // When not even one unit fits, no window opens and a one-unit buy is sent directly.
            if (maximum < 1)
            {
                PacketSender.SendMarketBuy(annonce.Id, 1, annonce.UnitPrice);
                return;
            }

            // The window's callback sends the chosen quantity at the listing's unit price. The
            // pricing line is passed only when the currency item is known.
            new QuantityWindow(
                Strings.Market.BuyTitle,
                objet,
                Strings.Market.Buy,
                1,
                maximum,
                quantite => PacketSender.SendMarketBuy(annonce.Id, quantite, annonce.UnitPrice),
                monnaie is null ? null : new QuantityPricing(monnaie, annonce.UnitPrice),
                raison,
                () => !IsHidden
            );
            return;
        }

        // Single-unit path: the chip shows the unit price, and confirming buys exactly one.
        ConfirmCardWindow.Open(
            new ConfirmCardRequest
            {
                Title = Strings.ConfirmCard.BuyTitle,
                Icon = "galvoria_carte_icone_echange.png",
                Heading = nom,
                Prompt = Strings.ConfirmCard.BuyPrompt,
                Chip = MarketWindow.Money(annonce.UnitPrice),
                ConfirmLabel = Strings.ConfirmCard.Buy,
                Emblem = IconeAnnonce(annonce),
            },
            () => PacketSender.SendMarketBuy(annonce.Id, 1, annonce.UnitPrice),
            null
        );
    }

    /// <summary>
    /// La place qui reste dans le sac pour cet objet: la quantité se borne là,
    /// parce que le serveur refuse un achat qui ne ferait pas tenir tout le lot.
    /// </summary>
    private static int PlaceDansLeSac(ItemDescriptor objet)
    {
        var moi = Globals.Me;
        if (moi is null)
        {
            // With no player loaded there is no room.
            return 0;
        }

        // Units one slot can hold: the maximum stack for stackables (at least 1), otherwise 1.
        var parCase = objet.IsStackable ? Math.Max(1, objet.MaxInventoryStack) : 1;
        var casesLibres = moi.Inventory.Count(slot => slot.ItemId == Guid.Empty);
        var casesEmpilees = moi.Inventory.Count(slot => slot.ItemId == objet.Id);
        // Room is the capacity of free slots plus slots already holding this item, minus what is
        // already owned. With a stack size of 99, 2 free slots and 1 slot holding 40, the room is
        // 2×99 + 99 - 40 = 257. The sum is computed in long and clamped to 0..int.MaxValue.
        var reste = (long)casesLibres * parCase + (long)casesEmpilees * parCase - moi.GetQuantityOfItemInInventory(objet.Id);
        return (int)Math.Clamp(reste, 0L, int.MaxValue);
    }

    /// <summary>
    /// The confirmation chip shows the quantity still listed, and confirming sends a cancel for
    /// that listing id. The result comes back through OnResult.
    /// </summary>
    private static void DemanderRetrait(MarketListingInfo annonce)
    {
        var nom = ItemDescriptor.Get(annonce.ItemId)?.Name ?? "?";
        ConfirmCardWindow.Open(
            new ConfirmCardRequest
            {
                Title = Strings.ConfirmCard.WithdrawTitle,
                Icon = "galvoria_carte_icone_echange.png",
                Heading = nom,
                Prompt = Strings.ConfirmCard.WithdrawPrompt,
                Chip = Strings.ConfirmCard.Quantity.ToString(annonce.Quantity),
                ConfirmLabel = Strings.ConfirmCard.Withdraw,
                Emblem = IconeAnnonce(annonce),
            },
            () => PacketSender.SendMarketCancel(annonce.Id),
            null
        );
    }

    // --- Mise en forme -------------------------------------------------------

    /// <summary>
    /// Ce que vaut un objet: son prix, relevé ou baissé selon la qualité de son jet.
    /// Le "prix courant" du serveur le corrige dès qu'il y a des annonces.
    /// </summary>
    internal static long ValeurConseillee(ItemDescriptor objet, ItemProperties? proprietes)
    {
        // Starts from the item's base price, at least 1.
        var valeur = (double)Math.Max(1, objet.Price);
        if (JetDObjet.Qualite(objet, proprietes) is { } qualite)
        {
            // The factor is 0.75 + 0.5 × quality. A price of 200 gives 150 at quality 0, 200 at
            // 0.5 and 250 at 1.
            valeur *= 0.75 + 0.5 * qualite;
        }

        // Rounded to the nearest whole zeni and never below 1, so the prefilled price and the
        // suggested hint both pass the price check.
        return Math.Max(1, (long)Math.Round(valeur));
    }

    /// <summary>Le rang d'une sorte d'objet dans le tri du sac par type.</summary>
    private static int RangType(ItemDescriptor objet) => objet.ItemType switch
    {
        ItemType.Equipment => 0,
        ItemType.Consumable => 1,
        ItemType.Spell => 2,
        ItemType.None => 3,
        _ => 4,
    };

    /// <summary>
    /// Label of the bag sort button. Aucun and any unlisted value fall to the default label.
    /// </summary>
    private static string NomTriSac(TriSac tri) => tri switch
    {
        TriSac.Valeur => Strings.Personnage.SortValue,
        TriSac.Rarete => Strings.Personnage.SortRarity,
        TriSac.Type => Strings.Personnage.SortType,
        TriSac.Nom => Strings.Personnage.SortName,
        TriSac.Quantite => Strings.Personnage.SortQuantity,
        _ => Strings.Personnage.SortNone,
    };

    /// <summary>La sorte et le niveau: ce qu'il faut dire d'un objet et, dans un comptoir, qui permet de s'en servir.</summary>
    private static string Sorte(ItemDescriptor objet)
    {
        var sorte = FenetreInventaire.SorteDe(objet);
        var niveau = FenetreInventaire.NiveauRequis(objet);
        // The level suffix is added only for a required level above 1.
        return niveau <= 1 ? sorte : sorte + " · " + Strings.Hdv.NiveauCourt.ToString(niveau);
    }

    /// <summary>
    /// Singular text for exactly one listing, otherwise a formatted count.
    /// </summary>
    private static string NombreAnnonces(int nombre) => nombre == 1
        ? Strings.Hdv.UneAnnonce.ToString()
        : Strings.Hdv.NAnnonces.ToString(MarketWindow.FormatAmount(nombre));

    private static string NomCategorie(MarketCategory categorie) => categorie switch
    {
        MarketCategory.Equipment => Strings.Market.CategoryEquipment,
        MarketCategory.Consumables => Strings.Market.CategoryConsumables,
        MarketCategory.Resources => Strings.Market.CategoryResources,
        _ => Strings.Market.CategoryAll,
    };

    private static string NomTri(MarketSort tri)
    {
        string nom = tri switch
        {
            MarketSort.PriceDescending => Strings.Market.SortPriceDescending,
            MarketSort.Newest => Strings.Market.SortNewest,
            MarketSort.Name => Strings.Market.SortName,
            MarketSort.BestRoll => Strings.Market.SortBestRoll,
            _ => Strings.Market.SortPriceAscending,
        };

        // Upper-cases the first letter of the sort label for the button. An empty label is
        // returned as it is.
        return string.IsNullOrEmpty(nom) ? nom : char.ToUpperInvariant(nom[0]) + nom[1..];
    }

    private static string OrdreTri(MarketSort tri) => tri switch
    {
        MarketSort.PriceDescending => Strings.Hdv.OrdrePrixDecroissant,
        MarketSort.Newest => Strings.Hdv.OrdreRecentes,
        MarketSort.Name => Strings.Hdv.OrdreNom,
        MarketSort.BestRoll => Strings.Hdv.OrdreJet,
        _ => Strings.Hdv.OrdrePrixCroissant,
    };

    /// <summary>
    /// Time left until an expiry given in Unix milliseconds, measured against the current UTC time.
    /// </summary>
    private static string TempsRestant(long fin)
    {
        var delta = DateTimeOffset.FromUnixTimeMilliseconds(fin) - DateTimeOffset.UtcNow;
        // An expiry that is due or past shows zero minutes.
        if (delta <= TimeSpan.Zero)
        {
            return Strings.Market.TimeMinutes.ToString(0);
        }

        // The largest unit wins. 1 day 5 hours shows days and hours, 3 h 20 min shows hours and
        // minutes, and under an hour shows minutes with a minimum of 1, so 30 seconds reads as 1
        // minute.
        return delta.TotalDays >= 1
            ? Strings.Market.TimeDays.ToString((int)delta.TotalDays, delta.Hours)
            : delta.TotalHours >= 1
                ? Strings.Market.TimeHours.ToString((int)delta.TotalHours, delta.Minutes)
                : Strings.Market.TimeMinutes.ToString(Math.Max(1, delta.Minutes));
    }
}
