/*
 * Draws the left rail, the centre panel (market listings, the seller's bag) and the right card for
 * the current selection, registering a click zone for each interactive element as it goes. Each
 * frame reads the window's state fields (mode, category, page, selections, the latest server
 * lists) and the player's bag. Clicks only change those selections or call the request methods,
 * and the server's answers update the fields for the next frame. Each element passes the same key
 * string to IsHot and to AddHit, so its hover test and its click zone match.
 */
using GenericRectangle = Intersect.Client.Framework.GenericClasses.Rectangle;
using Intersect.Client.Interface.Game.Techniques;
using Color = Intersect.Color;
using Stat = Intersect.Enums.Stat;
using Intersect.Client.Framework.Gwen.Control.EventArguments;
using Intersect.Client.Localization;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.Items;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.Gwen.Input;
using Intersect.Client.Framework.Gwen.Renderer;
using Intersect.Client.General;
using Intersect.Client.Interface.Game.Dungeons;
using Intersect.Client.Interface.Game.EntityPanel;
using Intersect.Client.Interface.Game.Housing;
using Intersect.Client.Interface.Game.Inventaire;
using Intersect.Client.Interface.Game.Personnage;
using Intersect.Client.Networking;
using Intersect.Network.Packets.Server;
using Intersect.Client.Interface.Shared;
using Intersect.Framework.Core;
using Intersect.Models;
using Intersect.Framework.Core.GameObjects.Items;
using Intersect.Framework.Core.Market;
namespace Intersect.Client.Interface.Game.Hdv;

/// <summary>
/// Le rail des modes, la liste des annonces, le panier des ventes, les vitrines et les fiches.
/// </summary>
internal sealed partial class FenetreHdv
{
    // --- Le rail -------------------------------------------------------------

    private void DessinerRail(Framework.Gwen.Renderer.Base renderer)
    {
        // The rail panel fills the full body height. Mode entries stack down from y = 66, and each
        // ModeRail call returns the next top.
        Panneau(renderer, _d.R(RailLeft, BodyTop, RailWidth, BodyHeight));

        var y = 66f;
        y = ModeRail(renderer, Mode.Acheter, Strings.Market.TabBuy, null, y);
        // Categories are listed only in buy mode. In the other modes the sell and sales entries
        // move up into that space.
        if (_mode == Mode.Acheter)
        {
            TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(10), Strings.Market.Categories.ToString().ToUpperInvariant(), _d.X(36), _d.Y(y + 14), _d.Em(0.16f, 10), A(TechniqueArt.Dim));
            y += 26;

            foreach (var (categorie, nom, glyphe) in new (MarketCategory, string, string)[]
            {
                (MarketCategory.All, Strings.Market.CategoryAll, "inv_glyphe_tout.png"),
                (MarketCategory.Equipment, Strings.Market.CategoryEquipment, "inv_glyphe_equipement.png"),
                (MarketCategory.Consumables, Strings.Market.CategoryConsumables, "inv_glyphe_consommable.png"),
                (MarketCategory.Resources, Strings.Market.CategoryResources, "inv_glyphe_ressource.png"),
            })
            {
                var rect = _d.R(24, y, 204, 32);
                var cle = $"categorie:{categorie}";
                var choisie = _categorie == categorie;
                var survolee = IsHot(cle);
                // The selected category gets a stronger fill and outline than a hovered one. The
                // others have no background.
                if (choisie || survolee)
                {
                    TechniqueArt.Fill(renderer, rect, A(TechniqueArt.White, choisie ? 0.06f : 0.035f));
                    TechniqueArt.Outline(renderer, rect, A(choisie ? TechniqueArt.Line2 : TechniqueArt.Line));
                }

                var taille = _d.L(15);
                Lisser(glyphe, new GenericRectangle(rect.X + _d.L(10), rect.Y + (rect.Height - taille) / 2, taille, taille), A(choisie ? TechniqueArt.Ki : TechniqueArt.Dim));
                TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(13), nom, rect.X + _d.L(34), rect.Y + rect.Height / 2, A(choisie ? TechniqueArt.Text : TechniqueArt.Soft));
                // The result count appears only beside the selected category, and only after the
                // server has answered a search.
                if (choisie && _repondu)
                {
                    TechniqueArt.TextRight(renderer, TechniqueArt.Label, Pt(11), MarketWindow.FormatAmount(_total), rect.Right - _d.L(10), rect.Y + rect.Height / 2, A(TechniqueArt.Dim));
                }

                var choix = categorie;
                // Choosing a category clears the selected listing and searches from page 0.
                AddHit(rect, cle, () => ChoisirCategorie(choix));
                y += 34;
            }

            // Extra gap before the sell entry, added only after the category list was drawn.
            y += 6;
        }

        y = ModeRail(renderer, Mode.Vendre, Strings.Market.TabSell, null, y);
        // Active listings with stock left, the same count used by the header and the sales
        // heading.
        var actives = _miennes.Count(annonce => annonce.State == MarketListingState.Active && annonce.Quantity > 0);
        // The sales entry shows the total number of own listings, sold and expired ones included,
        // and no count when the list is empty.
        ModeRail(renderer, Mode.Ventes, Strings.Market.MineHeading, _miennes.Length != 0 ? $"{_miennes.Length}" : null, y);
        DessinerGains(renderer, actives);
    }

    private float ModeRail(Framework.Gwen.Renderer.Base renderer, Mode mode, string texte, string? compte, float y)
    {
        // Entries are 44 units tall, but the returned step is BoutonHeight (46), which leaves a
        // 2-unit gap.
        var rect = _d.R(15, y, 222, 44);
        var cle = $"mode:{mode}";
        var actif = _mode == mode;
        // The active mode gets a horizontal fade plus a 3-unit bar on its left edge. The others
        // get a faint fill only when hovered.
        if (actif)
        {
            TechniqueArt.FillHorizontal(renderer, rect, A(TechniqueArt.Ki, 0.18f), A(TechniqueArt.Ki, 0.07f), A(TechniqueArt.Ki, 0f));
            TechniqueArt.Fill(renderer, new GenericRectangle(rect.X, rect.Y, _d.L(3), rect.Height), A(TechniqueArt.Ki));
        }
        else if (IsHot(cle))
        {
            TechniqueArt.Fill(renderer, rect, A(TechniqueArt.White, 0.04f));
        }

        TechniqueArt.Fill(renderer, new GenericRectangle(rect.X, rect.Bottom - 1, rect.Width, 1), A(TechniqueArt.Line));
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(19), texte.ToUpperInvariant(), rect.X + _d.L(18), rect.Y + rect.Height / 2, A(actif ? TechniqueArt.Text : TechniqueArt.Soft));
        if (!string.IsNullOrEmpty(compte))
        {
            TechniqueArt.TextRight(renderer, TechniqueArt.Label, Pt(11), compte, rect.Right - _d.L(14), rect.Y + rect.Height / 2, A(TechniqueArt.Dim));
        }

        AddHit(rect, cle, () => ChoisirMode(mode));
        return y + BoutonHeight;
    }

    /// <summary>Le bas du rail: les annonces en cours, ce qui attend d'être encaissé, et le bouton pour le faire.</summary>
    private void DessinerGains(Framework.Gwen.Renderer.Base renderer, int actives)
    {
        // Proceeds are summed over all own listings. Collecting is also enabled when any listing
        // is waiting in collection, even with nothing to cash.
        var aEncaisser = _miennes.Sum(annonce => annonce.PendingProceeds);
        var aRecuperer = _miennes.Any(annonce => annonce.State == MarketListingState.InCollection);

        var haut = 596f;
        TechniqueArt.Fill(renderer, _d.R(15, haut, 222, 1), A(TechniqueArt.Line));
        var gauche = _d.X(32);
        var droite = _d.X(220);

        TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(10), Strings.Market.MineHeading.ToString().ToUpperInvariant(), gauche, _d.Y(haut + 18), _d.Em(0.16f, 10), A(TechniqueArt.Dim));
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12.5f), Strings.Hdv.MesAnnonces, gauche, _d.Y(haut + 42), A(TechniqueArt.Soft));
        TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(14), $"{actives} / {_maxAnnonces}", droite, _d.Y(haut + 42), A(TechniqueArt.Text));
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12.5f), Strings.Hdv.AEncaisser, gauche, _d.Y(haut + 66), A(TechniqueArt.Soft));
        TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(14), aEncaisser > 0 ? "+" + MarketWindow.FormatAmount(aEncaisser) : Strings.Hdv.Rien.ToString(), droite, _d.Y(haut + 66), A(aEncaisser > 0 ? TechniqueArt.Gold : TechniqueArt.Dim));

        var bouton = _d.R(30, 688, 192, 34);
        var possible = aEncaisser > 0 || aRecuperer;
        // A disabled collect button is drawn at 45% of the fade and gets no action. An enabled one
        // sends the collect request directly, without a confirmation.
        HouseArt.Hollow(renderer, _d, bouton, Strings.Market.CollectAll, possible && IsHot("encaisser"), possible ? _fade : _fade * 0.45f, null);
        AddHit(bouton, "encaisser", possible ? PacketSender.SendMarketCollect : null);
    }

    // --- Acheter -------------------------------------------------------------

    private void DessinerAchat(Framework.Gwen.Renderer.Base renderer, long now)
    {
        // The search box frame is drawn here. Typing goes to _recherche, which PlacerChamps
        // positions inside this frame in buy mode.
        var champ = _d.R(Gauche, ChampTop, ChampWidth, ChampHeight);
        TechniqueArt.Fill(renderer, champ, A(new Color(255, 7, 10, 18)));
        TechniqueArt.Outline(renderer, champ, A(InputHandler.KeyboardFocus == _recherche ? TechniqueArt.Ki : TechniqueArt.Line2));
        var loupe = _d.L(14);
        Lisser("inv_loupe.png", new GenericRectangle(champ.X + _d.L(12), champ.Y + (champ.Height - loupe) / 2, loupe, loupe), A(TechniqueArt.Soft));
        // The placeholder is shown only while the field is empty.
        if (string.IsNullOrEmpty(_recherche.Text))
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(13.5f), Strings.Market.SearchHint, champ.X + _d.L(34), champ.Y + champ.Height / 2, A(TechniqueArt.Dim));
        }

        BoutonTri(renderer, _d.R(Gauche + ChampWidth + 10, ChampTop, TriWidth, ChampHeight), "tri", NomTri(_tri), TriSuivant);

        // A fully empty market (answered, zero results, no search text sent and the All category)
        // replaces the list with the welcome panel. DessinerFicheAnnonce uses the same test for
        // the card.
        if (_repondu && _total == 0 && _rechercheEnvoyee.Length == 0 && _categorie == MarketCategory.All)
        {
            DessinerAccueil(renderer);
            return;
        }

        // The result count and sort order are shown only once an answer has arrived.
        Titre(renderer, TitreTop, NomCategorie(_categorie), _repondu ? NombreAnnonces(_total) + " · " + OrdreTri(_tri) : null);
        Colonnes(renderer, Strings.Market.ColumnRoll, Strings.Market.ColumnSeller, Strings.Hdv.ColonnePrix, EnteteTop);

        if (_annonces.Length == 0)
        {
            // Before the first answer, nothing is shown instead of the empty text.
            if (_repondu)
            {
                TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(13), Strings.Market.Empty, _d.X(276), _d.Y(202), A(TechniqueArt.Dim));
            }
        }
        else
        {
            // At most eight rows are drawn, 56 units apart starting at ListeTop, whatever the
            // packet holds.
            for (var rang = 0; rang < _annonces.Length && rang < 8; rang++)
            {
                LigneAnnonce(renderer, _annonces[rang], ListeTop + rang * (LigneHeight + Pas), mine: false);
            }
        }

        var pied = _d.R(Gauche, PiedTop, LigneWidth, PiedHeight);
        // A pending message takes the footer's place. Otherwise the page text appears only when
        // there are several pages.
        var texte = _message.Length > 0
            ? _message
            : _pages > 1 ? Strings.Market.PageOf.ToString(_page + 1, _pages) : string.Empty;
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12), TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12), texte, _d.L(438), 1).FirstOrDefault() ?? string.Empty, pied.X, pied.Y + pied.Height / 2, A(_message.Length > 0 ? _couleurMessage : TechniqueArt.Dim));

        var cote = _d.L(34);
        var suivante = new GenericRectangle(pied.Right - cote, pied.Y, cote, cote);
        var numero = $"{_page + 1} / {_pages}";
        // The page number box is at least 56 units wide, or the text width plus a margin. The
        // previous arrow sits to its left.
        var largeurNumero = Math.Max(_d.L(56), TechniqueArt.Measure(renderer, TechniqueArt.Heavy, Pt(15), numero).X + _d.L(Marge));
        var precedente = new GenericRectangle(suivante.X - largeurNumero - cote, pied.Y, cote, cote);
        // The arrows are disabled on the first and last page. Each click requests the adjacent
        // page with the search box's current text.
        Fleche(renderer, precedente, "<", "page:precedente", _page > 0, () => Rechercher(_page - 1));
        TechniqueArt.TextCenter(renderer, TechniqueArt.Heavy, Pt(15), numero, precedente.Right + largeurNumero / 2, pied.Y + pied.Height / 2, A(TechniqueArt.Text));
        Fleche(renderer, suivante, ">", "page:suivante", _page < _pages - 1, () => Rechercher(_page + 1));
    }

    private void Fleche(Framework.Gwen.Renderer.Base renderer, GenericRectangle rect, string signe, string cle, bool possible, System.Action? action)
    {
        // Same states as PetitBouton: hover only counts when enabled, and a disabled arrow is
        // drawn in Eteint with no action.
        var survole = possible && IsHot(cle);
        TechniqueArt.Fill(renderer, rect, A(new Color(255, 7, 10, 18)));
        TechniqueArt.Outline(renderer, rect, A(survole ? TechniqueArt.Soft : TechniqueArt.Line2));
        TechniqueArt.TextCenter(renderer, TechniqueArt.Heavy, Pt(15), signe, rect.X + rect.Width / 2, rect.Y + rect.Height / 2, A(possible ? survole ? TechniqueArt.Text : TechniqueArt.Soft : Eteint));
        AddHit(rect, cle, possible ? action : null);
    }

    /// <summary>Le tri en cours; un clic passe au suivant.</summary>
    private void BoutonTri(Framework.Gwen.Renderer.Base renderer, GenericRectangle tri, string cle, string valeur, System.Action suivant)
    {
        var survole = IsHot(cle);
        TechniqueArt.Fill(renderer, tri, A(new Color(255, 7, 10, 18)));
        TechniqueArt.Outline(renderer, tri, A(survole ? TechniqueArt.Soft : TechniqueArt.Line2));
        // The width returned for the label places the value 6 units after its end.
        var intitule = TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(11), Strings.Hdv.Tri, tri.X + _d.L(12), tri.Y + tri.Height / 2, A(TechniqueArt.Dim));
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(13), valeur, tri.X + _d.L(18) + intitule, tri.Y + tri.Height / 2, A(survole ? TechniqueArt.Text : TechniqueArt.Soft));
        var chevron = _d.L(10);
        Lisser("inv_chevron.png", new GenericRectangle(tri.Right - _d.L(12) - chevron, tri.Y + (tri.Height - chevron) / 2, chevron, chevron), A(TechniqueArt.Soft));
        AddHit(tri, cle, suivant);
        // A hover text is attached to the same key, built from the lower-cased value.
        Etiqueter(cle, tri, Strings.Market.Sort.ToString(valeur.ToLowerInvariant()));
    }

    private void Titre(Framework.Gwen.Renderer.Base renderer, float top, string titre, string? complement)
    {
        // The title is centred 17 units below top, with a green diamond marker at its left.
        var centre = _d.Y(top + 17);
        var gauche = _d.X(Gauche);
        DungeonHud.Diamond(renderer, gauche + _d.L(2), centre, _d.L(10), A(TechniqueArt.Green));
        var largeur = TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(22), titre.ToUpperInvariant(), gauche + _d.L(18), centre, A(TechniqueArt.Text));
        if (!string.IsNullOrEmpty(complement))
        {
            // The optional complement follows the title's measured width plus 12 units, 2 units
            // lower.
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(13), complement, gauche + _d.L(18) + largeur + _d.L(12), centre + _d.L(2), A(TechniqueArt.Dim));
        }
    }

    /// <summary>
    /// haut defaults to the buy list header position. The sales list passes its own.
    /// </summary>
    private void Colonnes(Framework.Gwen.Renderer.Base renderer, string jet, string vendeur, string prix, float haut = EnteteTop)
    {
        var centre = _d.Y(haut + 10);
        var x = Gauche;

        void Colonne(string texte, float colonne)
        {
            TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(9.5f), texte.ToUpperInvariant(), _d.X(x + colonne), centre, _d.Em(0.16f, 9.5f), A(TechniqueArt.Dim));
        }

        Colonne(Strings.Market.ColumnItem, ColonneNom);
        Colonne(jet, ColonneJet);
        Colonne(vendeur, ColonneVendeur);
        // The price header is right-aligned 14 units inside the row, the same inset LigneAnnonce
        // uses for the price.
        TechniqueArt.SpacedRight(renderer, TechniqueArt.Label, Pt(9.5f), prix.ToUpperInvariant(), _d.X(x + LigneWidth - 14), centre, _d.Em(0.16f, 9.5f), A(TechniqueArt.Dim));
    }

    /// <summary>Une annonce de la liste: la sienne (état et gains) ou celle d'un autre (vendeur).</summary>
    private void LigneAnnonce(Framework.Gwen.Renderer.Base renderer, MarketListingInfo annonce, float y, bool mine)
    {
        var rect = _d.R(Gauche, y, LigneWidth, LigneHeight);
        // Separate key prefixes keep own-sale rows and market rows apart, so hover and clicks in
        // one list never match the other.
        var cle = $"{(mine ? "vente" : "annonce")}:{annonce.Id}";
        // Selection is tracked separately: _venteChoisie for own sales and _annonceChoisie for
        // market listings.
        var choisie = mine ? annonce.Id == _venteChoisie : annonce.Id == _annonceChoisie;
        var survolee = IsHot(cle);
        if (choisie)
        {
            TechniqueArt.FillHorizontal(renderer, rect, A(TechniqueArt.Ki, 0.15f), A(TechniqueArt.Ki, 0.06f), A(TechniqueArt.Ki, 0.02f));
            TechniqueArt.Outline(renderer, rect, A(TechniqueArt.Ki));
            TechniqueArt.Fill(renderer, new GenericRectangle(rect.X, rect.Y, _d.L(3), rect.Height), A(TechniqueArt.Ki));
        }
        else
        {
            TechniqueArt.Fill(renderer, rect, A(TechniqueArt.White, survolee ? 0.055f : 0.03f));
            TechniqueArt.Outline(renderer, rect, A(survolee ? TechniqueArt.Line2 : TechniqueArt.Line));
        }

        var objet = ItemDescriptor.Get(annonce.ItemId);
        var centre = rect.Y + rect.Height / 2;
        // The quantity badge is floored at 0. A listing row's cell is never drawn as selected or
        // greyed.
        CaseObjet(renderer, _d.R(Gauche + 8, y + 6, 40, 40), objet, Math.Max(0, annonce.Quantity), annonce.Properties, choisie: false, eteinte: false);

        var nomX = _d.X(Gauche + ColonneNom);
        var nomLargeur = _d.L(232);
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(15), TechniqueArt.Wrap(renderer, TechniqueArt.Heavy, Pt(15), objet?.Name ?? "?", nomLargeur, 1).FirstOrDefault() ?? string.Empty, nomX, centre - _d.L(8), A(TechniqueArt.Text));
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(11), TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(11), objet is null ? string.Empty : Sorte(objet), nomLargeur, 1).FirstOrDefault() ?? string.Empty, nomX, centre + _d.L(10), A(TechniqueArt.Dim));

        var jetX = _d.X(Gauche + ColonneJet);
        // Rolled items show the percentage and the tier word in the tier colour. Other items show
        // a dash.
        if (JetDObjet.Qualite(objet, annonce.Properties) is { } qualite)
        {
            var couleur = MarketWindow.RollColor(qualite);
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(14), Strings.Market.RollPercent.ToString(MarketWindow.RollPercent(qualite)), jetX, centre - _d.L(8), A(couleur));
            TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(9), MotJet(qualite).ToUpperInvariant(), jetX, centre + _d.L(10), _d.Em(0.14f, 9), A(couleur));
        }
        else
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(13), "—", jetX, centre, A(Eteint));
        }

        var vendeurX = _d.X(Gauche + ColonneVendeur);
        var vendeurLargeur = _d.L(84);
        // Own rows show the state instead of the seller. When proceeds are pending, the state
        // moves up 8 units and the pending amount goes below it.
        if (mine)
        {
            var (etat, couleurEtat) = Etat(annonce);
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(11.5f), TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(11.5f), etat, vendeurLargeur, 1).FirstOrDefault() ?? string.Empty, vendeurX, centre - (annonce.PendingProceeds > 0 ? _d.L(8) : 0), A(couleurEtat));
            if (annonce.PendingProceeds > 0)
            {
                TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, Pt(11), Strings.Market.Pending.ToString(MarketWindow.FormatAmount(annonce.PendingProceeds)), vendeurX, centre + _d.L(10), A(TechniqueArt.Gold));
            }
        }
        else
        {
            // The player's own listings in the market list show a fixed "you" text in the Ki
            // colour instead of the seller name.
            var vendeur = annonce.IsMine ? Strings.Hdv.AToi.ToString() : annonce.SellerName;
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12.5f), TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12.5f), vendeur, vendeurLargeur, 1).FirstOrDefault() ?? string.Empty, vendeurX, centre, A(annonce.IsMine ? TechniqueArt.Ki : TechniqueArt.Soft));
        }

        Prix(renderer, annonce.UnitPrice, rect.Right - _d.L(14), centre, Pt(17), _d.L(Marge));

        var id = annonce.Id;
        // A click only changes the selection. The card on the right follows it on the next frame.
        AddHit(rect, cle, mine ? () => _venteChoisie = id : () => _annonceChoisie = id);
    }

    /// <summary>Un montant et sa pièce, rangés contre la droite: rend le bord gauche du texte.</summary>
    private int Prix(Framework.Gwen.Renderer.Base renderer, long montant, int droite, int milieu, int taille, int piece)
    {
        // Laid out from the right edge: the coin first, then a gap of _d.L(6), then the amount
        // right-aligned against it. The return value is droite - piece - gap - text width, the
        // amount's left edge.
        HouseArt.Zeni(renderer, new GenericRectangle(droite - piece, milieu - piece / 2, piece, piece), 0, _fade);
        var largeur = TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, taille, MarketWindow.FormatAmount(montant), droite - piece - _d.L(6), milieu, A(TechniqueArt.Gold));
        return droite - piece - _d.L(6) - largeur;
    }

    private void CaseObjet(Framework.Gwen.Renderer.Base renderer, GenericRectangle rect, ItemDescriptor? objet, int quantite, ItemProperties? proprietes, bool choisie, bool eteinte, bool chaude = false)
    {
        // The cell background is drawn, then an outline: Ki when selected, soft when hot,
        // otherwise Line2. A selected cell also gets a half-transparent outer ring one unit
        // outside.
        TechniqueArt.Fill(renderer, rect, A(Case));
        TechniqueArt.Outline(renderer, rect, A(choisie ? TechniqueArt.Ki : chaude ? TechniqueArt.Soft : TechniqueArt.Line2));
        if (choisie)
        {
            TechniqueArt.Outline(renderer, new GenericRectangle(rect.X - 1, rect.Y - 1, rect.Width + 2, rect.Height + 2), A(TechniqueArt.Ki, 0.5f));
        }

        // An empty cell stops after its frame.
        if (objet is null)
        {
            return;
        }

        var texture = Globals.ContentManager?.GetTexture(TextureType.Item, objet.Icon);
        if (texture is not null)
        {
            var taille = TailleIcone(texture.Width);
            // The size from TailleIcone shrinks one texture width at a time until it fits in the
            // cell minus 4 units, never below one texture width. A 16-wide texture starting at 64
            // in a 40 cell goes 64, 48, 32.
            while (taille > rect.Width - 4 && taille > texture.Width)
            {
                taille -= texture.Width;
            }

            // Greyed cells draw the icon in Eteint at 55% alpha.
            GalvoriaHud.Draw(renderer, texture, rect.X + (rect.Width - taille) / 2, rect.Y + (rect.Height - taille) / 2, taille, taille, A(eteinte ? Eteint : TechniqueArt.White, eteinte ? 0.55f : 1f), 0f, 0f, 1f, 1f);
        }

        var rarete = JetDObjet.Rarete(objet, proprietes);
        // Rarity above 0 adds a coloured strip along the bottom, at half alpha on greyed cells.
        if (rarete > 0)
        {
            var trait = Math.Max(1, _d.L(2));
            TechniqueArt.Fill(renderer, new GenericRectangle(rect.X + 2, rect.Bottom - 2 - trait, rect.Width - 4, trait), A(PersonnageScreen.CouleurRarete(rarete), eteinte ? 0.5f : 1f));
        }

        // Quantities above 1 get a count drawn twice, black offset by one unit under white, as a
        // shadow.
        if (quantite > 1)
        {
            var texte = MarketWindow.FormatAmount(quantite);
            var droite = rect.Right - _d.L(3);
            var bas = rect.Bottom - _d.L(9);
            TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(12), texte, droite + 1, bas + 1, A(TechniqueArt.Black, 0.9f));
            TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(12), texte, droite, bas, A(TechniqueArt.White));
        }

        // Greyed cells get a padlock in the top-right corner.
        if (eteinte)
        {
            var cadenas = _d.L(12);
            Lisser("inv_cadenas.png", new GenericRectangle(rect.Right - cadenas - _d.L(3), rect.Y + _d.L(3), cadenas, cadenas), A(TechniqueArt.Soft));
        }
    }

    /// <summary>Un comptoir vide: rien à acheter, on invite à vendre.</summary>
    private void DessinerAccueil(Framework.Gwen.Renderer.Base renderer)
    {
        // The welcome panel spans 596 units from TitreTop. The icon sits at 24% of its height and
        // the glow is centred at 38%.
        var zone = _d.R(Gauche, TitreTop, LigneWidth, 596);
        TechniqueArt.Glow(renderer, zone.X + zone.Width / 2f, zone.Y + zone.Height * 0.38f, _d.L(220), A(TechniqueArt.Ki, 0.1f), true);
        TechniqueArt.Outline(renderer, zone, A(TechniqueArt.Line));

        var centreX = zone.X + zone.Width / 2;
        var icone = _d.L(84);
        var iconeY = zone.Y + (int)(zone.Height * 0.24f);
        Lisser("galvoria_carte_icone_echange.png", new GenericRectangle(centreX - icone / 2, iconeY, icone, icone), A(new Color(255, 255, 172, 82)));

        var y = iconeY + icone + _d.L(30);
        TechniqueArt.TextCenter(renderer, TechniqueArt.Heavy, Pt(25), Strings.Hdv.VideTitre.ToString().ToUpperInvariant(), centreX, y, A(TechniqueArt.Text));
        y += _d.L(34);
        foreach (var ligne in TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(13.5f), Strings.Hdv.VideTexte, _d.L(430), 3))
        {
            TechniqueArt.TextCenter(renderer, TechniqueArt.Body, Pt(13.5f), ligne, centreX, y, A(TechniqueArt.Soft));
            y += _d.L(22);
        }

        var bouton = new GenericRectangle(centreX - _d.L(140), y + _d.L(Marge), _d.L(280), _d.L(50));
        HouseArt.Cta(renderer, _d, bouton, Strings.Hdv.VideBouton, true, IsHot("accueil:vendre"), _fade);
        // The welcome button switches to sell mode through ChoisirMode.
        AddHit(bouton, "accueil:vendre", () => ChoisirMode(Mode.Vendre));
    }

    // --- Les fiches ----------------------------------------------------------

    private void DessinerFicheAnnonce(Framework.Gwen.Renderer.Base renderer, long now)
    {
        if (_repondu && _total == 0 && _rechercheEnvoyee.Length == 0 && _categorie == MarketCategory.All)
        {
            DessinerCommentCaMarche(renderer);
            return;
        }

        // If the selected id is not on the current page, the card asks the player to pick a
        // listing.
        var annonce = _annonces.FirstOrDefault(annonce => annonce.Id == _annonceChoisie);
        if (annonce is null)
        {
            Conseil(renderer, Strings.Hdv.ChoisisAnnonce);
            return;
        }

        DessinerObjet(renderer, annonce, now, mine: false);
    }

    private void Conseil(Framework.Gwen.Renderer.Base renderer, string texte)
    {
        var y = 98f;
        // Up to six wrapped lines, 18 units apart, in the right column starting at 98.
        foreach (var ligne in TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12.5f), texte, _d.L(292), 6))
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12.5f), ligne, _d.X(916), _d.Y(y), A(TechniqueArt.Soft));
            y += 18;
        }
    }

    /// <summary>Les trois étapes du comptoir: mettre en vente, attendre, encaisser.</summary>
    private void DessinerCommentCaMarche(Framework.Gwen.Renderer.Base renderer)
    {
        var x = 916f;
        var largeur = _d.L(246);
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(20), Strings.Hdv.CommentTitre.ToString().ToUpperInvariant(), _d.X(x), _d.Y(92), A(TechniqueArt.Text));

        var y = 120f;
        // Listing duration in days, rounded and at least 1, with 72 hours assumed when the options
        // are missing: 72 hours gives 3 days and 12 hours gives 1.
        var jours = Math.Max(1, (int)Math.Round((Options.Instance?.Market?.ListingDurationHours ?? 72) / 24d));
        (string titre, string texte)[] etapes =
        [
            (Strings.Hdv.Etape1Titre, Strings.Hdv.Etape1),
            (Strings.Hdv.Etape2Titre.ToString(jours), Strings.Hdv.Etape2.ToString(_taxe)),
            (Strings.Hdv.Etape3Titre, Strings.Hdv.Etape3),
        ];

        // Three numbered steps. The second step's title carries the day count, and its text
        // carries the current tax percentage.
        for (var rang = 0; rang < etapes.Length; rang++)
        {
            var pastille = _d.R(x, y, 32, 32);
            TechniqueArt.Fill(renderer, pastille, A(Case));
            TechniqueArt.Outline(renderer, pastille, A(TechniqueArt.Line2));
            TechniqueArt.TextCenter(renderer, TechniqueArt.Heavy, Pt(18), $"{rang + 1}", pastille.X + pastille.Width / 2, pastille.Y + pastille.Height / 2, A(TechniqueArt.Ki));

            var texteX = _d.X(x + 46);
            var ligneY = y + 8;
            foreach (var ligne in TechniqueArt.Wrap(renderer, TechniqueArt.Label, Pt(12.5f), etapes[rang].titre, largeur, 2))
            {
                TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, Pt(12.5f), ligne, texteX, _d.Y(ligneY), A(TechniqueArt.Text));
                ligneY += 18;
            }
            foreach (var ligne in TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12.5f), etapes[rang].texte, largeur, 4))
            {
                TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12.5f), ligne, texteX, _d.Y(ligneY), A(TechniqueArt.Soft));
                ligneY += 18;
            }

            // Each step takes at least 44 units, or more when its wrapped title and text run
            // longer.
            y = Math.Max(y + 44, ligneY + 12);
        }
    }

    /// <summary>La fiche d'une annonce: l'objet, ses bonus, son jet, puis l'achat ou le retrait.</summary>
    private void DessinerObjet(Framework.Gwen.Renderer.Base renderer, MarketListingInfo annonce, long now, bool mine)
    {
        var objet = ItemDescriptor.Get(annonce.ItemId);
        // Rarity and its lightened colour feed the showcase and the kind line. An unknown item is
        // passed through as null.
        var rarete = JetDObjet.Rarete(objet, annonce.Properties);
        var couleurRarete = TechniqueArt.Mix(PersonnageScreen.CouleurRarete(rarete), TechniqueArt.White, 0.55f);
        Vitrine(renderer, objet, annonce.Properties, rarete, couleurRarete, 150);

        var gauche = _d.X(916);
        var largeur = _d.L(292);
        var y = 246f;
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(22), TechniqueArt.Wrap(renderer, TechniqueArt.Heavy, Pt(22), objet?.Name ?? "?", largeur, 1).FirstOrDefault() ?? string.Empty, gauche, _d.Y(y), A(TechniqueArt.Gold));
        y += 22;

        // Kind, description, bonuses, roll and required level are drawn only for a known item.
        // Each Valeur call returns the next top.
        if (objet is not null)
        {
            var sorte = rarete > 0
                ? FenetreInventaire.SorteDe(objet) + " · " + PersonnageScreen.NomRarete(rarete)
                : FenetreInventaire.SorteDe(objet);
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12), TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12), sorte, largeur, 1).FirstOrDefault() ?? string.Empty, gauche, _d.Y(y), A(rarete > 0 ? couleurRarete : TechniqueArt.Soft));
            y += 22;

            foreach (var ligne in TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(11.5f), objet.Description, largeur, 3))
            {
                TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(11.5f), ligne, gauche, _d.Y(y), A(TechniqueArt.Soft));
                y += Marge;
            }
            y += 8;

            // Bonuses wrap to at most two lines. The roll and the level take one line each.
            var bonus = Bonus(objet, annonce.Properties);
            if (bonus.Length > 0)
            {
                y = Valeur(renderer, Strings.Hdv.Bonus, bonus, TechniqueArt.Text, y, 2);
            }

            if (JetDObjet.Qualite(objet, annonce.Properties) is { } qualite)
            {
                y = Valeur(renderer, Strings.Market.ColumnRoll, Strings.Market.RollPercent.ToString(MarketWindow.RollPercent(qualite)) + " · " + MotJet(qualite), MarketWindow.RollColor(qualite), y, 1);
            }

            var niveau = FenetreInventaire.NiveauRequis(objet);
            if (niveau > 1)
            {
                // The required level turns red when the player is below it, or when no player is
                // loaded.
                y = Valeur(renderer, Strings.Hdv.NiveauRequis, $"{niveau}", (Globals.Me?.Level ?? 0) < niveau ? TechniqueArt.Red : TechniqueArt.Text, y, 1);
            }
        }

        // The own card shows the state text and colour from Etat. The market card shows the seller
        // (or the "you" text) and the time left.
        var qui = mine
            ? Etat(annonce).texte
            : (annonce.IsMine ? Strings.Hdv.AToi.ToString() : annonce.SellerName) + " · " + Strings.Hdv.Encore.ToString(TempsRestant(annonce.ExpiresAt));
        Valeur(renderer, mine ? Strings.Market.ColumnState : Strings.Market.ColumnSeller, qui, mine ? Etat(annonce).couleur : TechniqueArt.Text, y, 2);

        var bouton = _d.R(912, BoutonTop, 300, BoutonHeight);
        var prixY = _d.Y(640);
        TechniqueArt.Fill(renderer, _d.R(912, 612, 300, 1), A(TechniqueArt.Line));
        // Prix aligns from the right, so the right edge is set to 916 plus the amount's width, the
        // gap and the coin width. That makes the amount start at the left margin.
        Prix(renderer, annonce.UnitPrice, _d.X(916) + TechniqueArt.Measure(renderer, TechniqueArt.Heavy, Pt(28), MarketWindow.FormatAmount(annonce.UnitPrice)).X + _d.L(6) + _d.L(22), prixY, Pt(28), _d.L(22));
        // For lots, a line notes that the price is per unit and how many units the lot holds.
        if (annonce.Quantity > 1)
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(11), $"{Strings.Hdv.Unite} · {Strings.Hdv.Lot.ToString(MarketWindow.FormatAmount(annonce.Quantity))}", _d.X(916), prixY + _d.L(22), A(TechniqueArt.Dim));
        }

        if (mine)
        {
            // Withdraw is offered unless the listing is sold or has no stock left. The button uses
            // the red accent.
            var retirable = annonce.State != MarketListingState.Sold && annonce.Quantity > 0;
            HouseArt.Hollow(renderer, _d, bouton, Strings.Market.WithdrawTitle, retirable && IsHot("retirer"), retirable ? _fade : _fade * 0.45f, retirable ? Rouge : null);
            AddHit(bouton, "retirer", retirable ? () => DemanderRetrait(annonce) : null);
            return;
        }

        var zeni = Globals.Me?.Zeni ?? 0L;
        // Balance after buying one unit: with 1000 zeni, a 300 listing shows 700 left, and a 1200
        // listing shows 200 missing in red.
        var reste = zeni - annonce.UnitPrice;
        var droite = _d.X(1208);
        TechniqueArt.TextRight(renderer, TechniqueArt.Body, Pt(11), (reste >= 0 ? Strings.Hdv.IlTeRestera : Strings.Hdv.IlTeManque).ToString(), droite, prixY - _d.L(8), A(TechniqueArt.Dim));
        TechniqueArt.TextRight(renderer, TechniqueArt.Label, Pt(12), MarketWindow.Money(Math.Abs(reste)), droite, prixY + _d.L(9), A(reste >= 0 ? TechniqueArt.Soft : TechniqueArt.Red));

        // Buying is blocked on own listings and when a single unit is unaffordable. The quantity
        // window then caps a lot further.
        var possible = !annonce.IsMine && reste >= 0;
        HouseArt.Cta(renderer, _d, bouton, Strings.Market.Buy, possible, possible && IsHot("acheter"), _fade);
        AddHit(bouton, "acheter", possible ? () => DemanderAchat(annonce) : null);
    }

    /// <summary>L'objet en grand, sur la lueur de sa rareté.</summary>
    private void Vitrine(Framework.Gwen.Renderer.Base renderer, ItemDescriptor? objet, ItemProperties? proprietes, int rarete, Color couleurRarete, float hauteur)
    {
        // The showcase height comes from the caller: 112 on the sell form, 150 on listing cards.
        var zone = _d.R(910, VitrineTop, 304, hauteur);
        TechniqueArt.FillVertical(renderer, zone, A(new Color(255, 10, 16, 28)), A(new Color(255, 13, 20, 34)));
        TechniqueArt.Glow(renderer, zone.X + zone.Width / 2f, zone.Y + zone.Height * 0.55f, _d.L(90), A(PersonnageScreen.CouleurRarete(rarete), 0.22f), true);
        TechniqueArt.Outline(renderer, zone, A(TechniqueArt.Line));

        if (objet is not null)
        {
            var texture = Globals.ContentManager?.GetTexture(TextureType.Item, objet.Icon);
            if (texture is not null)
            {
                // The scale is never below 2; otherwise it follows 62% of the showcase height
                // divided by the texture width. A 16-wide texture is therefore drawn at least 32
                // wide.
                var echelle = Math.Max(2, _d.L(hauteur * 0.62f) / Math.Max(1, texture.Width));
                var taille = texture.Width * echelle;
                GalvoriaHud.Draw(renderer, texture, zone.X + (zone.Width - taille) / 2, zone.Y + (zone.Height - taille) / 2, taille, taille, A(TechniqueArt.White), 0f, 0f, 1f, 1f);
            }
        }

        // A rarity badge, sized to its spaced text plus 14 units, sits in the top-left corner.
        if (rarete > 0)
        {
            var nom = PersonnageScreen.NomRarete(rarete).ToUpperInvariant();
            var largeur = TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, Pt(10), nom, _d.Em(0.12f, 10)) + _d.L(14);
            var pastille = new GenericRectangle(zone.X + _d.L(10), zone.Y + _d.L(10), largeur, _d.L(EnteteHeight));
            TechniqueArt.Fill(renderer, pastille, A(couleurRarete));
            TechniqueArt.SpacedCenter(renderer, TechniqueArt.Label, Pt(10), nom, pastille.X + pastille.Width / 2, pastille.Y + pastille.Height / 2, _d.Em(0.12f, 10), A(HouseArt.Dark));
        }
    }

    /// <summary>Un intitulé et sa valeur sur quelques lignes: rend le haut de la suivante.</summary>
    private float Valeur(Framework.Gwen.Renderer.Base renderer, string intitule, string valeur, Color couleur, float y, int lignes)
    {
        // The label goes at the current top, then the value is wrapped to at most lignes lines, 18
        // units apart. The return adds 8 units as the gap before the next entry.
        var x = _d.X(916);
        TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(9.5f), intitule.ToUpperInvariant(), x, _d.Y(y), _d.Em(0.16f, 9.5f), A(TechniqueArt.Dim));
        y += Marge;
        foreach (var ligne in TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12.5f), valeur, _d.L(292), lignes))
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12.5f), ligne, x, _d.Y(y), A(couleur));
            y += 18;
        }

        return y + 8;
    }

    /// <summary>Les bonus d'un objet, jets compris, avec la fourchette possible de chaque jet.</summary>
    private static string Bonus(ItemDescriptor objet, ItemProperties? proprietes)
    {
        var parties = new List<string>();
        // Rolled modifiers are added on top of the base stats. Range entries are keyed by stat, so
        // each stat looks up its own range.
        var jets = proprietes?.StatModifiers;
        var fourchettes = JetDObjet.Fourchettes(objet).ToDictionary(entree => entree.Item1);

        // Walks every Stat value by index and checks each array's length. A stat past the end of
        // StatsGiven or of the roll array counts as 0.
        for (var index = 0; index < Enum.GetValues<Stat>().Length; index++)
        {
            var stat = (Stat)index;
            var fixe = (index < objet.StatsGiven.Length ? objet.StatsGiven[index] : 0) + (jets is not null && index < jets.Length ? jets[index] : 0);
            var pourcent = index < objet.PercentageStatsGiven.Length ? objet.PercentageStatsGiven[index] : 0;
            // Stats with no flat and no percentage bonus are skipped.
            if (fixe == 0 && pourcent == 0)
            {
                continue;
            }

            var nom = Strings.ItemDescription.Stats.TryGetValue(index, out var libelle) ? libelle.ToString() : stat.ToString();
            // Base 10 plus a roll of 3 reads +13. A negative value keeps its own minus sign.
            var texte = fixe == 0 ? nom : $"{nom} {(fixe > 0 ? "+" : string.Empty)}{fixe}";
            if (pourcent != 0)
            {
                texte += $" {(pourcent > 0 ? "+" : string.Empty)}{pourcent} %";
            }

            // The range is shown only for items that carry rolls. With base 10 and a range of 2 to
            // 5, it reads 12 to 17.
            if (jets is not null && fourchettes.TryGetValue(stat, out var fourchette))
            {
                var socle = index < objet.StatsGiven.Length ? objet.StatsGiven[index] : 0;
                texte += " (" + Strings.ItemDescription.RolledRange.ToString(socle + fourchette.Item2, socle + fourchette.Item3) + ")";
            }

            parties.Add(texte);
        }

        // Vitals: index 0 is labelled max health and any other index max Ki. Zero entries are
        // skipped.
        for (var index = 0; index < objet.VitalsGiven.Length; index++)
        {
            if (objet.VitalsGiven[index] != 0)
            {
                var nom = (index == 0 ? Strings.Inventaire.MaxHealth : Strings.Inventaire.MaxKi).ToString();
                parties.Add($"{nom} {(objet.VitalsGiven[index] > 0 ? "+" : string.Empty)}{objet.VitalsGiven[index]}");
            }
        }

        // Parts are joined with a middle dot. An item with no bonus gives an empty string, and
        // DessinerObjet then skips the section.
        return string.Join(" · ", parties);
    }

    // --- Le sac --------------------------------------------------------------

    /// <summary>Le sac, trié à la demande: les cases qui ne se vendent pas sont grisées.</summary>
    private void DessinerSac(Framework.Gwen.Renderer.Base renderer)
    {
        Titre(renderer, 72, Strings.Hdv.TonSac, Strings.Hdv.TonSacComplement);
        // The bag sort button cycles through TrisSac and wraps back to Aucun.
        BoutonTri(renderer, _d.R(Gauche + ChampWidth + 10, 73, TriWidth, 32), "tri-sac", NomTriSac(_triSac), () => _triSac = TrisSac[(Array.IndexOf(TrisSac, _triSac) + 1) % TrisSac.Length]);

        var sac = Globals.Me?.Inventory;
        if (sac is null)
        {
            return;
        }

        // Each entry keeps its real slot index, so selection and click keys refer to the inventory
        // slot even after sorting. Empty slots get a null descriptor.
        var cases = Enumerable.Range(0, sac.Length)
            .Select(index => (index, item: sac[index], objet: sac[index] is null || sac[index].ItemId == Guid.Empty ? null : ItemDescriptor.Get(sac[index].ItemId)))
            .ToList();

        // Sorting keeps only filled slots, so a sorted grid shows no empty cells. Unsorted, every
        // slot appears in inventory order.
        if (_triSac != TriSac.Aucun)
        {
            var pleines = cases.Where(entree => entree.objet is not null).ToList();
            var ordre = StringComparer.CurrentCultureIgnoreCase;
            // Name comparisons use the current culture and ignore case. Rarity ties fall back to
            // the suggested value, and quantity ties fall back to the name.
            var triees = _triSac switch
            {
                TriSac.Valeur => pleines
                    .OrderByDescending(entree => ValeurConseillee(entree.objet!, entree.item.ItemProperties))
                    .ThenBy(entree => entree.objet!.Name, ordre),
                TriSac.Rarete => pleines
                    .OrderByDescending(entree => JetDObjet.Rarete(entree.objet, entree.item.ItemProperties))
                    .ThenByDescending(entree => ValeurConseillee(entree.objet!, entree.item.ItemProperties)),
                TriSac.Type => pleines
                    .OrderBy(entree => RangType(entree.objet!))
                    .ThenBy(entree => FenetreInventaire.SorteDe(entree.objet!), ordre)
                    .ThenBy(entree => entree.objet!.Name, ordre),
                TriSac.Nom => pleines.OrderBy(entree => entree.objet!.Name, ordre),
                _ => pleines
                    .OrderByDescending(entree => entree.item.Quantity)
                    .ThenBy(entree => entree.objet!.Name, ordre),
            };
            cases = triees.ToList();
        }

        var haut = 116f;
        var bas = 0f;
        for (var rang = 0; rang < cases.Count; rang++)
        {
            var ligne = rang / SacColonnes;
            var colonne = rang % SacColonnes;
            var y = haut + ligne * (SacCase + SacEcart);
            // Rows are 60 units apart starting at 116. The first row whose bottom would pass 654
            // stops the grid, which leaves 9 rows of 10, so at most 90 cells are shown.
            if (y + SacCase > 654)
            {
                break;
            }

            // bas tracks the bottom of the last row drawn, where the note about greyed cells
            // starts.
            bas = y + SacCase;
            var rect = _d.R(Gauche + colonne * (SacCase + SacEcart), y, SacCase, SacCase);
            var (index, item, objet) = cases[rang];
            if (objet is null)
            {
                TechniqueArt.Fill(renderer, rect, A(new Color(255, 9, 13, 22)));
                TechniqueArt.Outline(renderer, rect, A(TechniqueArt.Line));
                continue;
            }

            // Blocked cells are drawn greyed but still take clicks. A click shows the reason in
            // red instead of selecting the cell.
            var blocage = Blocage(index, item, objet);
            var cle = $"sac:{index}";
            CaseObjet(renderer, rect, objet, item.Quantity, item.ItemProperties, index == _caseChoisie, blocage is not null, IsHot(cle));
            AddHit(rect, cle, () =>
            {
                if (blocage is not null)
                {
                    Message(blocage, Rouge);
                    return;
                }

                ChoisirCase(index, item, objet);
            });
        }

        // The note under the grid takes at most two lines, 22 units apart.
        foreach (var texte in TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12), Strings.Hdv.Grises, _d.L(LigneWidth), 2))
        {
            bas += 22;
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12), texte, _d.X(Gauche), _d.Y(bas), A(TechniqueArt.Dim));
        }
    }

    /// <summary>Pourquoi une case ne se vend pas: portée, ou pas échangeable. Null si elle se vend.</summary>
    private static string? Blocage(int index, IItem item, ItemDescriptor objet)
    {
        // Equipped slots are refused first.
        if (Globals.Me?.MyEquipment.Contains(index) ?? false)
        {
            return Strings.Market.LockedEquipped;
        }

        // Also refused: untradable items, currency and bag types, the market currency itself, and
        // items whose slot carries a non-empty bag id.
        if (!objet.CanTrade
            || objet.ItemType is ItemType.Currency or ItemType.Bag
            || objet.Id == MarketWindow.KnownCurrencyId
            || item.BagId is { } sacId && sacId != Guid.Empty)
        {
            return Strings.Market.LockedNotTradable;
        }

        return null;
    }

    private void ChoisirCase(int index, IItem item, ItemDescriptor objet)
    {
        // The slot and item id are set before DemanderIndices, which reads them. Choisi later
        // compares the slot's content against this id.
        _caseChoisie = index;
        _objetChoisi = item.ItemId;
        // Quantity is prefilled with the whole stack and the price with the suggested value, and
        // any old message is cleared.
        _quantite.SetValue(objet.Stackable ? item.Quantity : 1, true);
        _prix.SetValue(ValeurConseillee(objet, item.ItemProperties), true);
        Message(string.Empty, TechniqueArt.Dim);
        DemanderIndices();
    }

    private static IGameTexture? IconeAnnonce(MarketListingInfo annonce)
    {
        var objet = ItemDescriptor.Get(annonce.ItemId);
        // No icon is returned when the item is unknown.
        return objet is null ? null : Globals.ContentManager.GetTexture(TextureType.Item, objet.Icon);
    }
}
