/*
 * Draws the inventory window's level and experience bar, the search and sort tools, the category
 * filter chips, the scrollable item grid and the bag's bottom strip. Every position goes through
 * _d in design units (for example x 288 to 664 for the bag column), so the layout scales with it.
 * Chip clicks, search typing, closing the search and the sort toggle each set _vueSale, which
 * marks _montrees for rebuilding. DessinerGrille clamps _rangeeHaut to RangeesDeTrop, draws at
 * most 7 rows of 8 cells from _montrees, and appends each cell's rectangle and server slot to
 * _cases. The search TextBox is a real Gwen control shown and hidden by BasculerRecherche and
 * FermerRecherche, while DessinerOutils only paints around it.
 */
using System.Globalization;
using Intersect.Client.Entities;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.General;
using Intersect.Client.Interface.Game.EntityPanel;
using Intersect.Client.Interface.Game.Personnage;
using Intersect.Client.Localization;

namespace Intersect.Client.Interface.Game.Inventaire;

/// <summary>Le sac, ce meuble a part entiere : ce qu'on a sur soi, trie par categories, ecrit dans l'encre.</summary>
internal sealed partial class FenetreInventaire : Techniques.FenetreCharte
{
    private void DessinerNiveau(Framework.Gwen.Renderer.Base renderer, Player me, Rectangle zone)
    {
        // The label and the level number share one baseline, 8 units below the top of the zone.
        var y = zone.Y + _d.L(8f);
        var x = zone.X;
        // Spaced returns a width that is added to x, so the level number starts just after the
        // spaced upper-case label plus a 6-unit gap.
        x += Techniques.TechniqueArt.Spaced(renderer, Techniques.TechniqueArt.Label, Pt(10.5f), Strings.Inventaire.Level.ToString().ToUpperInvariant(), x, y, _d.Em(0.16f, 10.5f), A(Techniques.TechniqueArt.Soft)) +
            _d.L(6f);
        Techniques.TechniqueArt.TextMiddle(
            renderer,
            Techniques.TechniqueArt.Heavy,
            Pt(15f),
            me.Level.ToString(CultureInfo.InvariantCulture),
            x,
            y,
            A(Techniques.TechniqueArt.Text)
        );

        var surNiveau = me.ExperienceToNextLevel;
        // A next-level amount of zero or less is treated as the level cap and shows the max text;
        // otherwise it shows current experience over the next-level amount, both through
        // GalvoriaHud.Amount.
        var texte = surNiveau <= 0 ? Strings.Character.ExperienceMax.ToString() : GalvoriaHud.Amount(me.Experience) + " / " + GalvoriaHud.Amount(surNiveau);
        Techniques.TechniqueArt.TextRight(renderer, Techniques.TechniqueArt.Body, Pt(11f), texte, zone.Right, y, A(Techniques.TechniqueArt.Dim));

        // The bar sits 19 units below the zone top and is never thinner than 4 px, however small
        // the scale.
        var barre = new Rectangle(zone.X, zone.Y + _d.L(19f), zone.Width, System.Math.Max(4, _d.L(6f)));
        Techniques.TechniqueArt.Fill(renderer, barre, A(new Intersect.Color(255, 7, 10, 18)));
        // At the cap the bar is full; otherwise the ratio is clamped to 0..1, e.g. 250 of 1000
        // gives 0.25, and an inner width of 200 px gives a 50 px fill.
        var fraction = surNiveau <= 0 ? 1f : System.Math.Clamp((float)me.Experience / surNiveau, 0f, 1f);
        var largeur = (int)((barre.Width - 2) * fraction);
        // A zero-width fill (no experience yet, or a ratio too small for one pixel) is skipped.
        if (largeur > 0)
        {
            Techniques.TechniqueArt.FillHorizontal(
                renderer,
                new Rectangle(barre.X + 1, barre.Y + 1, largeur, barre.Height - 2),
                A(new Intersect.Color(255, 184, 97, 15)),
                A(Techniques.TechniqueArt.Ki),
                A(Techniques.TechniqueArt.Gold)
            );
        }

        // The outline is drawn after the fill so the border stays on top of the gradient.
        Techniques.TechniqueArt.Outline(renderer, barre, A(Techniques.TechniqueArt.Line), 1);
        BulleSur(zone, "repere:niveau", () => BulleNiveau(me));
    }

    /// <summary>
    /// Any category not listed, the default one included, is labelled as the "all" filter.
    /// </summary>
    private static string NomDe(Categorie categorie) =>
        categorie switch
        {
            Categorie.Equipement => Strings.Personnage.CategoryEquipment,
            Categorie.Consommables => Strings.Personnage.CategoryConsumables,
            Categorie.Ressources => Strings.Personnage.CategoryResources,
            Categorie.Sacs => Strings.Personnage.CategoryBags,
            Categorie.Quete => Strings.Personnage.CategoryQuest,
            Categorie.Techniques => Strings.Personnage.CategoryTechniques,
            _ => Strings.Personnage.CategoryAll,
        };

    private void ConstruireRecherche()
    {
        // The box is created hidden with a 32-character limit; it only appears through
        // BasculerRecherche.
        _recherche = new Framework.Gwen.Control.TextBox(this, "Recherche")
        {
            Font = Techniques.TechniqueArt.Body,
            FontSize = 11,
            ShouldDrawBackground = false,
            MaximumLength = 32,
            IsHidden = true,
        };
        _recherche.SetTextColor(Techniques.TechniqueArt.Text, Framework.Gwen.Control.ComponentState.Normal);
        _recherche.TextChanged += (_, _) =>
        {
            // Normalisee ici, UNE fois par saisie : le sac la compare a chaque objet, a chaque image.
            _requete = PersonnageScreen.Normaliser(_recherche.Text);
            // Marking the view dirty makes the shown slots be filtered again with the new query.
            _vueSale = true;
        };
        // Registering in FocusComponents lets the interface treat the box as a focusable text
        // field.
        Interface.FocusComponents.Add(_recherche);
    }

    /// <summary>Le champ vit dans l'interface (ses reperes), pas dans le dessin de l'outil.</summary>
    private void PlacerRecherche()
    {
        // A closed search has no box on screen, so there is nothing to place.
        if (!_cherche)
        {
            return;
        }

        var champ = _d.R(PanneauX + 32f, 100f, 300f, HauteurParure);
        // The font size and bounds are only assigned when they differ from what the box already
        // holds.
        if (_recherche.FontSize != Pt(14f))
        {
            _recherche.FontSize = Pt(14f);
        }

        if (_recherche.X != champ.X || _recherche.Y != champ.Y || _recherche.Width != champ.Width || _recherche.Height != champ.Height)
        {
            _recherche.SetBounds(champ.X, champ.Y, champ.Width, champ.Height);
        }
    }

    /// <summary>
    /// Toggles the search: closing goes through FermerRecherche, opening shows the box, places it,
    /// then focuses it.
    /// </summary>
    private void BasculerRecherche()
    {
        if (_cherche)
        {
            FermerRecherche();
        }
        else
        {
            _cherche = true;
            _recherche.IsHidden = false;
            // The box is placed before Focus so it already has its final bounds when it takes the
            // keyboard.
            PlacerRecherche();
            _recherche.Focus();
        }
    }

    private void FermerRecherche()
    {
        // The guard lets FermerRecherche be called when the search is already closed without
        // touching the box or dirtying the view.
        if (!_cherche)
        {
            return;
        }

        _cherche = false;
        _recherche.Blur();
        // Both the visible text and the normalised _requete are cleared, so no filter survives the
        // close.
        _recherche.Text = string.Empty;
        _recherche.IsHidden = true;
        _requete = string.Empty;
        _vueSale = true;
    }

    private void DessinerOutils(Framework.Gwen.Renderer.Base renderer)
    {
        var pas = _d.L(15f);

        // Le champ etant ouvert, il REMPLACE les deux outils.
        if (_cherche)
        {
            // Open, the field covers 288 to 630, and the close cross takes the 634 spot that the
            // sort button uses when the search is closed.
            DessinerChamp(renderer, _d.R(288f, 98f, 342f, 30f));
            var croix = _d.R(634f, 98f, 30f, 30f);
            // The cross reuses the "outil:loupe" key, so hover and hit testing share one identity
            // with the search tool it replaces.
            var encre = FondOutil(renderer, croix, "outil:loupe", false, Strings.Inventaire.CloseSearch);
            var taille = _d.L(13f);
            Lisser(
                "tech_croix.png",
                new Rectangle(croix.X + (croix.Width - taille) / 2, croix.Y + (croix.Height - taille) / 2, taille, taille),
                encre
            );
            AddHit(croix, "outil:loupe", FermerRecherche);

            return;
        }

        // Closed, the two 30-unit tools sit side by side at 600 and 634, leaving 288 to 596 for
        // the chips.
        var loupe = _d.R(600f, 98f, 30f, 30f);
        var tri = _d.R(634f, 98f, 30f, 30f);

        var encreLoupe = FondOutil(renderer, loupe, "outil:loupe", false, Strings.Inventaire.ToolSearch);
        Lisser(
            "inv_loupe.png",
            new Rectangle(loupe.X + (loupe.Width - pas) / 2, loupe.Y + (loupe.Height - pas) / 2, pas, pas),
            encreLoupe
        );

        AddHit(loupe, "outil:loupe", BasculerRecherche);

        // The sort button is drawn pressed while _range is on, because sorting stays active until
        // it is clicked again.
        var encreTri = FondOutil(renderer, tri, "outil:ranger", _range, Strings.Inventaire.ToolSort);
        // The sort glyph is three bars of thickness ep (at least 2 px), each narrower than the one
        // above it.
        var ep = System.Math.Max(2, _d.L(2f));
        // The pas/8 nudge moves the bars right, since they are narrower than the pas-wide box they
        // are centred in.
        var sx = tri.X + (tri.Width - pas) / 2 + pas / 8;
        var sy = tri.Y + (tri.Height - pas) / 2;
        for (var i = 0; i < 3; i++)
        {
            // With pas 15 the bars are 11, 7 and 3 px wide, centred on rows 3, 7 and 11 px down
            // (each minus ep/2).
            Techniques.TechniqueArt.Fill(renderer, new Rectangle(sx, sy + pas * (1 + i) / 4 - ep / 2, pas * (3 - i) / 4, ep), encreTri);
        }

        AddHit(
            tri,
            "outil:ranger",
            () =>
            {
                // Flipping the sort changes the order of _montrees, so the view is marked dirty as
                // well.
                _range = !_range;
                _vueSale = true;
            }
        );

        // Les puces, sur ce qu'il reste de la ligne.
        DessinerPuces(renderer, _d.R(288f, 98f, 308f, 30f));
    }

    /// <summary>
    /// Paints a tool background and returns the ink for its glyph: dark when pressed, white when
    /// hovered, soft otherwise.
    /// </summary>
    private Intersect.Color FondOutil(Framework.Gwen.Renderer.Base renderer, Rectangle rect, string cle, bool enfonce, string nom)
    {
        var chaud = IsHot(cle);
        if (enfonce)
        {
            // L'outil PRESSE : son bouton s'ecrase - le tri est un reglage en vigueur, pas une action ponctuelle.
            Techniques.TechniqueArt.FillVertical(renderer, rect, A(new Intersect.Color(255, 255, 194, 122)), A(new Intersect.Color(255, 224, 117, 26)));
            Techniques.TechniqueArt.Outline(renderer, rect, A(new Intersect.Color(255, 255, 194, 122)), 1);
        }
        else
        {
            // Au repos TOUJOURS encadre, sur un fond opaque.
            Techniques.TechniqueArt.Fill(renderer, rect, A(new Intersect.Color(255, 10, 14, 24)));
            Techniques.TechniqueArt.Outline(renderer, rect, A(chaud ? Techniques.TechniqueArt.Line2 : Techniques.TechniqueArt.Line), 1);
        }

        if (chaud)
        {
            // The tool's name label is only shown while the pointer is on it.
            Etiqueter(cle, rect, nom);
        }

        return A(enfonce ? new Intersect.Color(255, 23, 11, 2) : chaud ? Techniques.TechniqueArt.White : Techniques.TechniqueArt.Soft);
    }

    /// <summary>Les puces de filtre, sur la ligne du haut.</summary>
    private void DessinerPuces(Framework.Gwen.Renderer.Base renderer, Rectangle zone)
    {
        // The chip list is rebuilt on every draw, so its counts and selected state always match
        // _comptes and _categorie.
        _puces.Clear();

        foreach (var (categorie, glyphe) in Puces)
        {
            // A category with no items has no chip, except the default one, which always stays as
            // the way back to the full list.
            if (categorie != default && _comptes[(int)categorie] == 0)
            {
                continue;
            }

            var choix = categorie;
            // A chip is drawn as selected only when it is the current category and no
            // equipment-slot filter is active, since a slot filter overrides the category.
            _puces.Add(
                new Techniques.FenetreCharte.Puce(
                    $"puce:{(int)categorie}",
                    NomDe(categorie),
                    Compte(categorie),
                    categorie == _categorie && _filtreEmplacement < 0,
                    () =>
                    {
                        _categorie = choix;
                        // Picking a chip clears any slot filter (-1), so the category filter
                        // applies alone.
                        _filtreEmplacement = -1;
                        _vueSale = true;
                    },
                    (rect, encre) => Lisser($"inv_glyphe_{glyphe}.png", rect, encre),
                    null
                )
            );
        }

        // The chips are handed to the base window's overload, which lays them out in the zone.
        DessinerPuces(renderer, zone, _puces);
    }

    /// <summary>
    /// The count is indexed by the enum's integer value, so _comptes must have one entry per
    /// category.
    /// </summary>
    private string Compte(Categorie categorie) => _comptes[(int)categorie].ToString(CultureInfo.InvariantCulture);

    private void DessinerChamp(Framework.Gwen.Renderer.Base renderer, Rectangle zone)
    {
        Techniques.TechniqueArt.Fill(renderer, zone, A(new Intersect.Color(255, 7, 10, 18)));
        Techniques.TechniqueArt.Outline(renderer, zone, A(Techniques.TechniqueArt.Ki), 1);

        var icone = _d.L(14f);
        // La loupe, en encre douce.
        Lisser("inv_loupe.png", new Rectangle(zone.X + _d.L(10f), zone.Y + (zone.Height - icone) / 2, icone, icone), A(Techniques.TechniqueArt.Soft));

        // The placeholder is painted only while the box is empty; typed text is drawn by the
        // TextBox itself.
        if (string.IsNullOrEmpty(_recherche.Text))
        {
            Techniques.TechniqueArt.TextMiddle(
                renderer,
                Techniques.TechniqueArt.Body,
                Pt(14f),
                Strings.Inventaire.SearchPlaceholder,
                zone.X + _d.L(32f),
                zone.Y + zone.Height / 2,
                A(Techniques.TechniqueArt.Dim)
            );
        }
    }

    private void DessinerGrille(Framework.Gwen.Renderer.Base renderer, Player me, long now)
    {
        // _zoneSac covers the whole bag column and is what a drag is tested against to decide
        // whether it is still over the bag.
        _zoneSac = _d.R(288f, 98f, 376f, 430f);
        var souris = LocalMouse();
        var survol = Survolee;

        var visFermee = _d.R(289f, 133f, 374f, 328f);
        // A frame appears only while a slot is pressed and the left button is still held.
        if (_appuiEmplacement >= 0 && Intersect.Client.General.Globals.InputManager.IsMouseButtonDown(Framework.Input.MouseButton.Left))
        {
            // Dragging over the bag gives a solid gold frame; a press that is not a drag, or a
            // drag outside the bag, gives the dashed one.
            if (_glisse && _zoneSac.Contains(souris.X, souris.Y))
            {
                Techniques.TechniqueArt.Fill(renderer, visFermee, A(Techniques.TechniqueArt.Gold, 0.06f));
                Techniques.TechniqueArt.Outline(renderer, visFermee, A(Techniques.TechniqueArt.Gold, 0.7f), System.Math.Max(1, _d.L(2f)));
            }
            else
            {
                Pointilles(renderer, visFermee, A(Techniques.TechniqueArt.Gold, 0.7f));
            }
        }

        // The scroll row is clamped here because _montrees can shrink between frames, e.g. after
        // filtering.
        _rangeeHaut = System.Math.Clamp(_rangeeHaut, 0, RangeesDeTrop());
        var premiere = _rangeeHaut * 8;
        // At most 56 cells are drawn: with 70 shown items and _rangeeHaut 1, premiere is 8 and
        // min(62, 56) gives 56.
        for (var i = 0; i < System.Math.Min(_montrees.Count - premiere, 7 * 8); i++)
        {
            var rect = _d.R(GrilleX + (i % 8) * PasCase, GrilleY + (i / 8) * PasCase, TailleCase, TailleCase);
            var caseServeur = _montrees[premiere + i];
            // Each drawn cell is appended to _cases with its server slot, pairing screen
            // rectangles with slots.
            _cases.Add((rect, caseServeur));

            var chaud = rect.Contains(souris.X, souris.Y);
            // A slot with no entry in _parCase is drawn as empty, turning gold only as a drop
            // target while a bag slot is being dragged.
            if (!_parCase.TryGetValue(caseServeur, out var entree))
            {
                var cible = _glisse && _appuiSac >= 0 && chaud;
                Techniques.TechniqueArt.Fill(renderer, rect, A(new Intersect.Color(128, 7, 10, 18)));
                Techniques.TechniqueArt.Outline(
                    renderer,
                    rect,
                    A(cible ? Techniques.TechniqueArt.Gold : Techniques.TechniqueArt.Alpha(Techniques.TechniqueArt.Line, 0.55f)),
                    1
                );
            }
            else
            {
                // The cell being dragged is marked held, and its icon is drawn faded.
                var tenue = _glisse && caseServeur == _appuiSac;
                var chaude = survol && chaud;
                var cible = _glisse && _appuiSac >= 0 && !tenue && chaud;
                // Eclat gets whether this slot is _eclatCase and returns the highlight strength
                // for this frame.
                DessinerCase(renderer, me, rect, entree, chaude, tenue, cible, Eclat(now, caseServeur == _eclatCase));
            }
        }

        // L'emplacement du filtre, sans objet pour lui : une phrase a sa place, dans l'encre douce.
        if (_filtreEmplacement >= 0 && _montrees.Count == 0 && _filtreEmplacement < Intersect.Options.Instance.Equipment.Slots.Count)
        {
            var emplacement = Traduction.Contenu(Intersect.Options.Instance.Equipment.Slots[_filtreEmplacement]);
            Techniques.TechniqueArt.TextMiddle(
                renderer,
                Techniques.TechniqueArt.Body,
                Pt(14f),
                Strings.Inventaire.SlotFilterEmpty.ToString(emplacement),
                visFermee.X + _d.L(12f),
                visFermee.Y + _d.L(24f),
                A(Techniques.TechniqueArt.Soft)
            );
        }

        DessinerDefilement(renderer);
    }

    // ------------------------------------------------------ Le défilement du sac

    /// <summary>Les rangées sous la vue du cadre: la vue en prend sept.</summary>
    private int RangeesDeTrop() => System.Math.Max(0, (_montrees.Count + 8 - 1) / 8 - 7);

    /// <summary>Le sac défile chez lui, a la molette. Quand tout tient, le cran laisse passer.</summary>
    private bool DefilerLeSac(int cran)
    {
        // When everything fits it returns false, so the wheel step is not used by the bag.
        var hors = RangeesDeTrop();
        if (hors == 0)
        {
            return false;
        }

        // Only the sign of the step counts, so one notch moves one row; a positive step scrolls
        // toward the top.
        _rangeeHaut = System.Math.Clamp(_rangeeHaut - System.Math.Sign(cran), 0, hors);
        // The tooltip is dropped because the cell under the pointer changes after a scroll.
        _bulle = null;
        return true;
    }

    /// <summary>La bande de l'ascenseur: un filet, le curseur a sa taille. Hors de la vue, rien.</summary>
    private void DessinerDefilement(Framework.Gwen.Renderer.Base renderer)
    {
        var hors = RangeesDeTrop();
        if (hors == 0)
        {
            return;
        }

        var totales = 7 + hors;
        var bande = _d.R(660f, GrilleY, 3f, 7 * PasCase - 4f);
        Techniques.TechniqueArt.Fill(renderer, bande, A(Techniques.TechniqueArt.Alpha(Techniques.TechniqueArt.Line, 0.7f)));
        // The thumb's share of the track is 7 over all rows, e.g. 7/9 with 2 hidden rows, but
        // never shorter than 16 units.
        var hauteur = System.Math.Max(_d.L(16f), bande.Height * 7 / totales);
        // The thumb moves from the top at row 0 to the bottom at the last row, in steps of (track
        // minus thumb) divided by the hidden rows.
        var haut = bande.Y + (bande.Height - hauteur) * _rangeeHaut / System.Math.Max(1, hors);
        Techniques.TechniqueArt.Fill(renderer, new Rectangle(bande.X, haut, bande.Width, hauteur), A(Techniques.TechniqueArt.Soft));
    }

    /// <summary>Le cadre en pointilles : un tiret de 6 et 4 de vide. Gwen ne sait pas dessiner en pointillé.</summary>
    private void Pointilles(Framework.Gwen.Renderer.Base renderer, Rectangle rect, Intersect.Color couleur)
    {
        var ep = System.Math.Max(1, _d.L(2f)); // jamais moins d'1 px
        var trait = _d.L(6f);
        var pas = trait + _d.L(4f);

        // Top and bottom edges get a dash every pas; the last dash is cut at the right edge.
        for (var x = rect.X; x < rect.Right; x += pas)
        {
            var largeur = System.Math.Min(trait, rect.Right - x);
            Techniques.TechniqueArt.Fill(renderer, new Rectangle(x, rect.Y, largeur, ep), couleur);
            Techniques.TechniqueArt.Fill(renderer, new Rectangle(x, rect.Bottom - ep, largeur, ep), couleur);
        }

        // The sides start one step down and stop above the bottom stroke, since the corners are
        // already covered by the top and bottom edges.
        for (var y = rect.Y + pas; y < rect.Bottom - ep; y += pas)
        {
            var hauteur = System.Math.Min(trait, rect.Bottom - ep - y);
            Techniques.TechniqueArt.Fill(renderer, new Rectangle(rect.X, y, ep, hauteur), couleur);
            Techniques.TechniqueArt.Fill(renderer, new Rectangle(rect.Right - ep, y, ep, hauteur), couleur);
        }
    }

    private void DessinerCase(
        Framework.Gwen.Renderer.Base renderer,
        Player me,
        Rectangle rect,
        Entree entree,
        bool chaud,
        bool tenue,
        bool cible,
        float eclat
    )
    {
        var objet = entree.Objet;
        // An item whose required level is above the player's is drawn locked: dimmed icon, ruby
        // veil and padlock.
        var fermee = entree.NiveauRequis > me.Level;

        if (chaud || cible)
        {
            Techniques.FenetreCharte.Degrade(renderer, rect, A(new Intersect.Color(255, 24, 35, 58)), A(new Intersect.Color(255, 11, 16, 27)), 8);
        }
        else
        {
            Techniques.FenetreCharte.Degrade(renderer, rect, A(new Intersect.Color(255, 15, 22, 38)), A(new Intersect.Color(255, 8, 12, 21)), 8);
        }

        Techniques.TechniqueArt.Outline(
            renderer,
            rect,
            A(cible ? Techniques.TechniqueArt.Gold : chaud ? new Intersect.Color(255, 90, 108, 148) : Techniques.TechniqueArt.Line),
            1
        );

        // Only rarity 2 and above gets the coloured strip along the bottom of the cell.
        if (entree.Rarete >= 2)
        {
            var ep = System.Math.Max(2, _d.L(2f));
            Techniques.TechniqueArt.Fill(
                renderer,
                new Rectangle(rect.X + 1, rect.Bottom - 1 - ep, rect.Width - 2, ep),
                A(PersonnageScreen.CouleurRarete(entree.Rarete))
            );
        }

        var enRecharge = me.IsItemOnCooldown(entree.Case);
        var texture = Globals.ContentManager.GetTexture(Framework.Content.TextureType.Item, objet.Icon);
        if (texture != null)
        {
            var taille = TailleIcone(texture.Width);
            // An item on cooldown keeps its colour but drops to alpha 100.
            var teinte = enRecharge ? new Intersect.Color(100, objet.Color.R, objet.Color.G, objet.Color.B) : objet.Color;
            if (fermee)
            {
                // Each channel is mixed with the grey average and darkened: R 200, G 100, B 0
                // gives a grey of 100 and a tint of 105, 70, 35.
                var gris = (teinte.R + teinte.G + teinte.B) / 3;
                teinte = new Intersect.Color(
                    teinte.A,
                    (teinte.R + gris) * 7 / 20,
                    (teinte.G + gris) * 7 / 20,
                    (teinte.B + gris) * 7 / 20
                );
            }

            // The icon is centred in the cell and faded to 35% while it is being dragged.
            GalvoriaHud.Draw(renderer, texture, rect.X + (rect.Width - taille) / 2, rect.Y + (rect.Height - taille) / 2, taille, taille, A(teinte, tenue ? 0.35f : 1f), 0f, 0f, 1f, 1f);
        }

        if (fermee)
        {
            // La case verouillee : un voile rubis, et le cadenas dans le coin.
            Techniques.TechniqueArt.Fill(renderer, new Rectangle(rect.X + 1, rect.Y + 1, rect.Width - 2, rect.Height - 2), A(new Intersect.Color(36, 255, 70, 90)));
            var largeur = _d.L(10f);
            var hauteur = _d.L(12f);
            Lisser("inv_cadenas.png", new Rectangle(rect.Right - _d.L(2f) - largeur, rect.Y + _d.L(2f), largeur, hauteur), A(new Intersect.Color(255, 255, 138, 150)));
        }

        if (enRecharge)
        {
            // The remaining cooldown in milliseconds is rounded up to whole seconds, so 1200 ms
            // shows 2 and never 0 while still active.
            var compte = System.Math.Ceiling(me.GetItemRemainingCooldown(entree.Case) / 1000.0).ToString(CultureInfo.InvariantCulture);
            Techniques.TechniqueArt.TextCenter(renderer, Techniques.TechniqueArt.Heavy, Pt(16f), compte, rect.X + rect.Width / 2, rect.Y + rect.Height / 2, A(Techniques.TechniqueArt.White));
        }

        // La quantite s'abrege en k / M / G.
        if (objet.IsStackable && entree.Quantite > 1)
        {
            var quantite = Strings.FormatQuantityAbbreviated(entree.Quantite);
            // Le coin bas-droit de l'icone.
            var xQuantite = rect.Right - _d.L(3f);
            var yQuantite = rect.Bottom - _d.L(8f);
            // Three black copies offset by one pixel give the white count a dark edge that stays
            // readable on any icon.
            foreach (var (decaleX, decaleY) in new[] { (1, 0), (-1, 0), (0, 1) })
            {
                Techniques.TechniqueArt.TextRight(
                    renderer,
                    Techniques.TechniqueArt.Heavy,
                    Pt(13f),
                    quantite,
                    xQuantite + decaleX,
                    yQuantite + decaleY,
                    A(Techniques.TechniqueArt.Black, 0.85f)
                );
            }

            Techniques.TechniqueArt.TextRight(renderer, Techniques.TechniqueArt.Heavy, Pt(13f), quantite, xQuantite, yQuantite, A(Techniques.TechniqueArt.White));
        }

        // The best-item mark is a green triangle in the top-left corner, each pixel row one pixel
        // shorter than the one above.
        if (entree.Meilleur)
        {
            var taille = _d.L(11f);
            for (var ligne = 0; ligne < taille; ligne++)
            {
                Techniques.TechniqueArt.Fill(renderer, new Rectangle(rect.X + 1, rect.Y + 1 + ligne, taille - ligne, 1), A(Techniques.TechniqueArt.Green));
            }
        }

        // The glow spreads 9 units past each side of the cell, and both it and the gold outline
        // scale with eclat.
        if (eclat > 0f)
        {
            var marge = _d.L(9f);
            Techniques.TechniqueArt.GlowRect(renderer, new Rectangle(rect.X - marge, rect.Y - marge, rect.Width + _d.L(18f), rect.Height + _d.L(18f)), A(Techniques.TechniqueArt.Gold, 0.7f * eclat), false, "tech_lueur.png");
            Techniques.TechniqueArt.Outline(renderer, rect, A(Techniques.TechniqueArt.Gold, eclat), System.Math.Max(1, _d.L(2f)));
        }
    }

    private void DessinerBasDuSac(Framework.Gwen.Renderer.Base renderer, Player me)
    {
        // The load is read once and the same value is used for the gauge and for the overload
        // check.
        var charge = me.LireLaCharge();
        DessinerCharge(renderer, me, charge);
        // When overloaded, the overload panel takes the place of the item set panel.
        if (charge.Surcharge)
        {
            DessinerSurcharge(renderer, charge);
        }
        else
        {
            DessinerPanoplie(renderer);
        }
    }
}
