/*
 * Draws the lower part of an item's detail sheet on the character screen: stat rows with an
 * optional gap column, set frames comparing pieces worn before and after a swap, the quoted
 * description, and where the item comes from. Each drawing method takes a y in design units, draws
 * below it and returns the advanced y, so a caller can chain them top to bottom; DessinerSources
 * returns nothing and ends the chain. MeilleurPartout decides whether a bag item beats the
 * equipped one on every compared row without dropping an active set bonus. SourcesDe gathers
 * source rows from recipes, NPC drops and resource harvests and caches them per item id in
 * _sources.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Intersect.Client.Core;
using Intersect.Client.Entities;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Control.EventArguments;
using Intersect.Client.Framework.Gwen.Renderer;
using Base = Intersect.Client.Framework.Gwen.Renderer.Base;
using Intersect.Client.Framework.Input;
using Intersect.Client.General;
using Intersect.Client.Interface.Game.EntityPanel;
using Intersect.Client.Interface.Game.Techniques;
using Intersect.Client.Localization;
using Intersect.Client.Maps;
using Intersect.Client.Networking;
using Intersect.Framework.Core.GameObjects.Crafting;
using Intersect.Framework.Core.GameObjects.Items;
using Intersect.Framework.Core.GameObjects.Maps.Attributes;
using Intersect.Framework.Core.GameObjects.NPCs;
using Intersect.Framework.Core.GameObjects.Panoplies;
using Intersect.Framework.Core.GameObjects.Resources;
using Intersect.Models;
using Intersect.Network.Packets.Client;

namespace Intersect.Client.Interface.Game.Personnage;

public sealed partial class PersonnageScreen : CharteScreen
{
    /// <summary>
    /// Draws one titled column of rows and returns the y below the last row; an empty list draws
    /// nothing, not even the header, and returns y unchanged.
    /// </summary>
    private float DessinerLignes(Base renderer, List<Ligne> lignes, bool avecEcart, string colonne, float y)
    {
        if (lignes.Count == 0)
        {
            return y;
        }

        // Right edge of the value area in design units; when the gap column is shown, values shift
        // 70 units left so the gaps sit on this edge.
        var droite = 1548f;

        var yText = _d.Y(y + 6);
        TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(12), colonne.ToUpperInvariant(), _d.X(FicheX), yText, _d.Em(0.16f, 12), A(TechniqueArt.Dim));

        // The value header appears only if at least one row is not a pure effect or carries a gap,
        // so a list made only of gapless effects gets no value header.
        if (lignes.Any(l => !l.Effet || l.Ecart != null))
        {
            TechniqueArt.SpacedRight(renderer, TechniqueArt.Label, Pt(12), Strings.Personnage.ColumnValue.ToString().ToUpperInvariant(), _d.X(droite - (avecEcart ? 70 : 0)), yText, _d.Em(0.16f, 12), A(TechniqueArt.Dim));
        }

        if (avecEcart)
        {
            TechniqueArt.SpacedRight(renderer, TechniqueArt.Label, Pt(12), Strings.Personnage.ColumnGap.ToString().ToUpperInvariant(), _d.X(droite), yText, _d.Em(0.16f, 12), A(TechniqueArt.Dim));
        }

        // The header takes 20 units before the first row.
        y += 20;

        for (var index = 0; index < lignes.Count; index++)
        {
            var ligne = lignes[index];

            // Help text is wrapped only in Details mode, and narrower (250 instead of 300) when
            // the gap column takes space.
            var ongletIndices = ligne.Aide != null && Details
                ? TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12), ligne.Aide, _d.L(avecEcart ? 250 : 300), 2)
                : [];

            // Row height is 32 plus 15 per wrapped help line; two help lines give 62.
            var ongletH = 32 + ongletIndices.Count * 15;

            // Separators go between rows only, never above the first.
            if (index > 0)
            {
                TechniqueArt.Fill(renderer, _d.R(FicheX, y, FicheLargeur, 1), A(TechniqueArt.White, 0.05f));
            }

            // Without help lines the name is centred in the row; with them it is pinned at 16 so
            // the help lines, starting at 31, fit below.
            var yLigne = _d.Y(y + (ongletIndices.Count == 0 ? ongletH / 2f : 16));

            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(14), ligne.Nom, _d.X(FicheX), yLigne, A(TechniqueArt.Soft));

            for (var ongletK = 0; ongletK < ongletIndices.Count; ongletK++)
            {
                TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12), ongletIndices[ongletK], _d.X(FicheX), _d.Y(y + 31 + ongletK * 15), A(TechniqueArt.Dim));
            }

            var yValeur = _d.Y(y + (ongletIndices.Count == 0 ? ongletH / 2f : 16));
            var ecartX = _d.X(droite - (avecEcart ? 70 : 0));

            // Gapless effect values longer than 8 characters drop to size 17 so long text fits;
            // effects are drawn cyan, plain values in text colour.
            TechniqueArt.TextRight(
                renderer,
                TechniqueArt.Heavy,
                Pt(ligne.Effet && ligne.Ecart == null && ligne.Valeur.Length > 8 ? 17 : 20),
                ligne.Valeur,
                ecartX,
                yValeur,
                A(ligne.Effet ? TechniqueArt.Cyan : TechniqueArt.Text)
            );

            if (avecEcart && ligne.Ecart is { } ecart)
            {
                // Positive gaps are green, negative red, zero dim and printed as "=" instead of a
                // signed number.
                var couleurEcart = ecart > 0 ? TechniqueArt.Green : ecart < 0 ? TechniqueArt.Red : TechniqueArt.Dim;

                TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(16), ecart == 0 ? "=" : Signe(ecart, ligne.Pourcent), _d.X(droite), yValeur, A(couleurEcart));
            }

            y += ongletH;
        }

        return y;
    }

    /// <summary>
    /// Returns true when the bag item in caseSac should be flagged as better than what is worn in
    /// its equipment slot. An empty slot counts as better; the same item already worn in that very
    /// slot does not.
    /// </summary>
    internal static bool MeilleurPartout(Player me, int caseSac, ItemDescriptor objet)
    {
        var porte = ObjetPorte(me, objet.EquipmentSlot, out var emplacement);

        if (porte == null)
        {
            return true;
        }

        if (porte.Id == objet.Id && emplacement == caseSac)
        {
            return false;
        }

        var lignes = LignesEquipement(objet, ProprietesDe(me, caseSac), porte, ProprietesDe(me, emplacement));

        // Every row must have a gap of at least zero and one must be strictly positive; a row
        // whose gap is null fails the lifted comparison, so any gapless row makes the result
        // false.
        if (!lignes.All(ligne => ligne.Ecart >= 0) || !lignes.Any(ligne => ligne.Ecart > 0))
        {
            return false;
        }

        // Only the set of the worn piece is checked: the swap is rejected if it would drop any
        // tier that is active now.
        var panoplieObjet = PanoplieDescriptor.DeLObjet(porte.Id);

        if (panoplieObjet == null)
        {
            return true;
        }

        var portees = IdsPortes(me);
        var apres = new HashSet<Guid>(portees);
        apres.Remove(porte.Id);
        apres.Add(objet.Id);

        var piecesAvant = panoplieObjet.PiecesPortees(portees);
        var piecesApres = panoplieObjet.PiecesPortees(apres);

        // Example: a tier at 3 pieces with 3 worn; removing the worn piece and adding a non-set
        // item leaves 2, below 3, so the result is false.
        return !panoplieObjet.Bonuses.Any(bonus => piecesAvant >= bonus.Pieces && piecesApres < bonus.Pieces);
    }

    /// <summary>
    /// A negative emplacement means a swap is being previewed, so the after-swap counts come from
    /// PortesApresEchange; otherwise before and after counts are equal.
    /// </summary>
    private float DessinerBlocPanoplie(Base renderer, Player me, ItemDescriptor objet, ItemDescriptor? compare, int emplacement, float y)
    {
        var portees = IdsPortes(me);
        var apres = emplacement < 0 ? PortesApresEchange(me) : null;

        // The item's own set gets a gold frame listing all its tiers in ascending piece order.
        if (PanoplieDescriptor.DeLObjet(objet.Id) is { } panoplie)
        {
            var avant = panoplie.PiecesPortees(portees);
            var nouveau = apres == null ? avant : panoplie.PiecesPortees(apres);

            var paliers = panoplie.Bonuses.OrderBy(bonus => bonus.Pieces).ToList();
            y = DessinerCadrePanoplie(renderer, panoplie, avant, nouveau, paliers, TechniqueArt.Gold, y);
        }

        // The compared item's set gets a red frame only during a swap preview, only when it
        // differs from the item's set, and only listing tiers the swap would lose.
        if (compare != null && apres != null && PanoplieDescriptor.DeLObjet(compare.Id) is { } retrait)
        {
            var granted = retrait.Id;
            var remplacement = PanoplieDescriptor.DeLObjet(objet.Id)?.Id;

            if (granted != remplacement)
            {
                var avant = retrait.PiecesPortees(portees);
                var nouveau = retrait.PiecesPortees(apres);

                var perdus = retrait.Bonuses.Where(bonus => avant >= bonus.Pieces && nouveau < bonus.Pieces).OrderBy(bonus => bonus.Pieces).ToList();

                if (perdus.Count > 0)
                {
                    y = DessinerCadrePanoplie(renderer, retrait, avant, nouveau, perdus, TechniqueArt.Red, y);
                }
            }
        }

        return y;
    }

    /// <summary>
    /// Panoplie d'un objet, avec le nombre de pieces portees et ses paliers.
    /// </summary>
    private float DessinerCadrePanoplie(Base renderer, PanoplieDescriptor panoplie, int avant, int nouveau, List<PanoplieBonus> paliers, Color couleur, float y)
    {
        y += 12;

        // The total counts distinct item ids, so a duplicate in Items is counted once.
        var pieces = panoplie.Items.Distinct().Count();
        // Frame height is 34 for the header, 20 per tier and 6 of padding; three tiers give 100.
        var ongletenH = 34 + paliers.Count * 20 + 6;
        var cadre = _d.R(FicheX, y, FicheLargeur, ongletenH);

        TechniqueArt.FillHorizontal(renderer, cadre, A(couleur, 0.08f), A(couleur, 0.03f), A(couleur, 0));
        // The left accent bar is kept at least one pixel wide however far the scale shrinks its 2
        // units.
        TechniqueArt.Fill(renderer, new Rectangle(cadre.X, cadre.Y, Math.Max(1, _d.L(2)), cadre.Height), A(couleur));

        var yText = _d.Y(y + 16);

        TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(12), panoplie.Name.ToUpperInvariant(), _d.X(1160), yText, _d.Em(0.18f, 12), A(couleur));

        // Shows one count when the swap leaves it unchanged, otherwise the before and after counts
        // out of the total.
        var compteur = avant == nouveau ? Strings.Personnage.SetCount.ToString(avant, pieces) : Strings.Personnage.SetCountChange.ToString(avant, nouveau, pieces);

        TechniqueArt.TextRight(renderer, TechniqueArt.Label, Pt(12), compteur, _d.X(1536), yText, A(couleur));

        var y2 = y + 40;

        foreach (var bonus in paliers)
        {
            DessinerPalier(renderer, bonus, avant, nouveau, 1160, y2, 376);
            y2 += 20;
        }

        // Returns the bottom of the frame, including the 12-unit gap added above it.
        return y + ongletenH;
    }

    private float DessinerDescription(Base renderer, ItemDescriptor objet, float y)
    {
        // A null, empty or whitespace description draws nothing and leaves y untouched.
        if (string.IsNullOrWhiteSpace(objet.Description))
        {
            return y;
        }

        y += 14;

        // The trimmed text is wrapped in guillemets at the full sheet width; each wrapped line
        // advances y by 20.
        foreach (var ligne in TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(13.5f), "« " + objet.Description.Trim() + " »", _d.L(FicheLargeur), 4))
        {
            TechniqueArt.Italic(renderer, TechniqueArt.Body, Pt(13.5f), ligne, _d.X(FicheX), _d.Y(y), A(new Color(255, 195, 203, 220)));
            y += 20;
        }

        return y;
    }

    /// <summary>
    /// Draws the sources heading, then either a single "none" note or at most three source rows of
    /// 42 units each.
    /// </summary>
    private void DessinerSources(Base renderer, ItemDescriptor objet, float y)
    {
        y += 16;

        TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(12), Strings.Personnage.SourcesHeading.ToString().ToUpperInvariant(), _d.X(FicheX), _d.Y(y + 6), _d.Em(0.20f, 12), A(TechniqueArt.Dim));
        y += 22;

        var rangees = SourcesDe(objet);

        if (rangees.Count == 0)
        {
            TechniqueArt.Italic(renderer, TechniqueArt.Body, Pt(12.5f), Strings.Personnage.SourceNone, _d.X(FicheX), _d.Y(y), A(TechniqueArt.Dim));

            return;
        }

        // Only the first three rows are drawn; since SourcesDe lists recipes, then drops, then
        // harvests, recipes win the visible places.
        for (var index = 0; index < Math.Min(3, rangees.Count); index++)
        {
            var (methode, item, icone) = rangees[index];

            if (index > 0)
            {
                TechniqueArt.Fill(renderer, _d.R(FicheX, y - 4, FicheLargeur, 1), A(TechniqueArt.White, 0.05f));
            }

            var cadreMetier = _d.R(FicheX, y, 26, 28);

            TechniqueArt.Image(renderer, "tech_hexa.png", cadreMetier, A(TechniqueArt.Gold, 0.10f));
            TechniqueArt.Image(renderer, "tech_hexa_bord.png", cadreMetier, A(TechniqueArt.Gold, 0.35f));

            // The item icon is drawn only when an icon name is given and its texture loads,
            // centred at 16 units inside the 26 by 28 hexagon.
            if (icone != null && Globals.ContentManager.GetTexture(TextureType.Item, icone) is { } texture)
            {
                var taille = _d.L(16f);

                GalvoriaHud.Draw(renderer, texture, cadreMetier.X + (cadreMetier.Width - taille) / 2, cadreMetier.Y + (cadreMetier.Height - taille) / 2, taille, taille, A(TechniqueArt.White), 0, 0, 1, 1);
            }

            TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(16), methode, _d.X(1184), _d.Y(y + 8), A(TechniqueArt.Text));

            if (!string.IsNullOrEmpty(item))
            {
                // The detail is cut to its first wrapped line at width 364.
                var detail = TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12), item, _d.L(364), 1).FirstOrDefault();

                TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12), detail!, _d.X(1184), _d.Y(y + 26), A(TechniqueArt.Dim));
            }

            y += 42;
        }
    }

    /// <summary>
    /// Recettes, monstres et ressources qui fabriquent ou procurent l'objet.
    /// </summary>
    private List<(string Method, string Item, string Icon)> SourcesDe(ItemDescriptor objet)
    {
        // A cached list, even an empty one, is returned as is without querying the databases
        // again.
        if (_sources.TryGetValue(objet.Id, out var deja))
        {
            return deja;
        }

        var sources = new List<(string Method, string Item, string Icon)>();
        // This picks recipes that produce the item.
        var recettes = DatabaseObject<CraftingRecipeDescriptor>.Lookup.Values.OfType<CraftingRecipeDescriptor>().Where(recette => recette.ItemId == objet.Id);

        foreach (var recette in recettes)
        {
            // The label is the profession name when valid, else the crafting table's name, else
            // the recipe's own name.
            var metier = Professions.IsValid(recette.Profession) ? Professions.Name(recette.Profession) : DatabaseObject<CraftingTableDescriptor>.Lookup.Values.OfType<CraftingTableDescriptor>().FirstOrDefault(t => t.Id == recette.CraftingTableId)?.Name ?? recette.Name;
            // Ingredients with zero or negative quantity are skipped; ids with no descriptor show
            // the unknown-item placeholder.
            var ingredients = string.Join(", ", recette.Ingredients.Where(e => e.Quantity > 0).Select(e => ItemDescriptor.FromId(e.ItemId)?.Name ?? Strings.Personnage.UnknownItem));
            var icone = Professions.IsValid(recette.Profession) ? Professions.Icon(recette.Profession) : null;

            // The required level is shown as at least 1.
            sources.Add((Strings.Personnage.SourceCraft.ToString(metier, Math.Max(1, recette.ProfessionLevel)), ingredients, icone));
        }

        // Drops are grouped by NPC name, keeping the highest chance, so NPCs sharing a name merge
        // into one row; rows are sorted by chance, highest first.
        foreach (var (monstre, chance) in DatabaseObject<NPCDescriptor>.Lookup.Values.OfType<NPCDescriptor>().SelectMany(npc => npc.Drops.Where(drop => drop.ItemId == objet.Id).Select(drop => (npc.Name, drop.Chance))).GroupBy(e => e.Name).Select(groupe => (groupe.Key, groupe.Max(e => e.Chance))).OrderByDescending(e => e.Item2))
        {
            sources.Add((Strings.Personnage.SourceDrop.ToString(monstre), TechniqueArt.Number(chance) + " %", "viande_dinosaure.png"));
        }

        // Harvests are grouped by resource name, keeping the lowest profession value and highest
        // chance, sorted by chance descending.
        foreach (var (ressource, metiersource, chance) in DatabaseObject<ResourceDescriptor>.Lookup.Values.OfType<ResourceDescriptor>().SelectMany(resource => resource.Harvest.Where(harvest => harvest.ItemId == objet.Id).Select(harvest => (Resource: resource, harvest.Chance))).GroupBy(e => e.Resource.Name).Select(groupe => (groupe.Key, groupe.Min(e => e.Resource.Profession), groupe.Max(e => e.Chance))).OrderByDescending(e => e.Item3))
        {
            // A negative profession value means no profession: the detail then shows only the
            // chance and the row gets no icon.
            var detail = metiersource < 0 ? TechniqueArt.Number(chance) + " %" : Professions.Name(metiersource) + " · " + TechniqueArt.Number(chance) + " %";

            sources.Add((Strings.Personnage.SourceHarvest.ToString(ressource), detail, metiersource < 0 ? null : Professions.Icon(metiersource)));
        }

        // The list is cached even when empty, so items with no source are also computed only once.
        _sources[objet.Id] = sources;

        return sources;
    }
}
