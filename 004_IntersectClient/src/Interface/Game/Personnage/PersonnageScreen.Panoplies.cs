/*
 * Draws the set section of the character panel and provides shared helpers for the rest of the
 * panel. It collects the item ids worn now and, when an equipment item is selected in the bag, the
 * ids that would be worn after swapping it in. It then ranks every set that either outfit touches
 * by its best piece count. The leading set gets its name, up to four piece icons, a count, up to
 * three tier rows from DessinerPalier and a missing-piece line from DessinerPieceManquante. A
 * second set, if any, gets a one-line summary. The static tables below list the shown stats and
 * effects and the slot positions; Normaliser builds accent- and case-insensitive keys.
 */
using Intersect.Client.Entities;
using Intersect.Client.Framework.Gwen.Renderer;
using Intersect.Client.Framework.Items;
using Intersect.Client.General;
using Intersect.Client.Interface.Game.DescriptionWindows;
using Intersect.Client.Interface.Game.Techniques;
using Intersect.Client.Items;
using Intersect.Client.Localization;
using Intersect.Client.Networking;
using Intersect.Enums;
using Intersect;
using Intersect.Framework.Core.GameObjects.Items;
using Intersect.Framework.Core.GameObjects.Panoplies;
using Intersect.GameObjects;
using Intersect.Models;
using Intersect.Network.Packets.Client;

namespace Intersect.Client.Interface.Game.Personnage;

/// <summary>
/// Le panneau Personnage : équipement du personnage et comparateur d'équipements.
/// </summary>
public sealed partial class PersonnageScreen : CharteScreen
{
    /// <summary>
    /// Dessine les panoplies : les ensembles du personnage, pièces portées et bonus des paliers.
    /// </summary>
    private void DessinerPanoplies(Base renderer, Player me)
    {
        Panel(renderer, _d.R(32f, 680f, 488f, 190f));
        Heading(renderer, 50f, 692f, 452f, Strings.Personnage.SetsHeading, Strings.Personnage.SetsDetail, null);

        var portes = IdsPortes(me);
        // apres is null unless an equipment item is selected in the bag. In that case the query
        // counts Apres from portes as well, so Avant equals Apres and no change is drawn.
        var apres = PortesApresEchange(me);

        // La panoplie la plus avancée servira de repère ; le reste suit en ajout.
        var panoplies = portes.Concat(apres ?? new HashSet<Guid>())
            .Select(PanoplieDescriptor.DeLObjet)
            .Where(panoplie => panoplie is not null)
            .Distinct()
            .Select(panoplie => (Panoplie: panoplie, Avant: panoplie!.PiecesPortees(portes), Apres: apres is null ? panoplie.PiecesPortees(portes) : panoplie.PiecesPortees(apres)))
            .OrderByDescending(entree => Math.Max(entree.Avant, entree.Apres))
            .ToList();

        // When neither outfit touches any set, one dimmed message replaces the whole section.
        if (panoplies.Count == 0)
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(13), Strings.Personnage.NoSet, _d.X(50), _d.Y(740), A(TechniqueArt.Dim));
            return;
        }

        // Ranking uses the larger of the two counts. A set the swap would raise from 0 to 3 pieces
        // therefore leads over a worn set with 2. The total counts distinct items, so an id listed
        // twice in Items counts once.
        var (panoplie, avant, apresPieces) = panoplies[0];
        var total = panoplie.Items.Distinct().Count();

        TechniqueArt.Italic(renderer, TechniqueArt.Display, Pt(22), panoplie.Name, _d.X(50), _d.Y(734) - _d.L(13), A(TechniqueArt.Text));

        // The icons start 14 units past the end of the name. The name's measured width is divided
        // by _d.S before it is added to the layout coordinate ox.
        var ox = 50f + TechniqueArt.Measure(renderer, TechniqueArt.Display, Pt(22), panoplie.Name).X / _d.S + 14f;
        // Only the first four distinct pieces get a box: 30 units wide, stepped by 36, which
        // leaves a 6-unit gap. A worn piece gets a gold outline and a full-opacity icon; a missing
        // one gets the plain outline and 0.3 opacity.
        foreach (var id in panoplie.Items.Distinct().Take(4))
        {
            var mini = _d.R(ox, 721, 30, 30);
            var portee = portes.Contains(id);
            TechniqueArt.Fill(renderer, mini, A(new Color(255, 7, 10, 18)));
            TechniqueArt.Outline(renderer, mini, A(portee ? TechniqueArt.Alpha(TechniqueArt.Gold, 0.6f) : TechniqueArt.Line));
            // An id with no descriptor, or an icon with no texture, leaves only the framed empty
            // box.
            if (ItemDescriptor.TryGet(id, out var item))
            {
                if (Globals.ContentManager.GetTexture(Framework.Content.TextureType.Item, item.Icon) is { } texture)
                {
                    var insert = _d.L(3);
                    EntityPanel.GalvoriaHud.Draw(renderer, texture, mini.X + insert, mini.Y + insert, mini.Width - 2 * insert, mini.Height - 2 * insert, A(TechniqueArt.White, portee ? 1 : 0.3f), 0);
                }
            }

            ox += 36;
        }

        // The counter shows a single count when the swap changes nothing. Otherwise it shows both
        // counts, for example 2 then 3 out of 5.
        var compteur = avant == apresPieces ? Strings.Personnage.SetCount.ToString(avant, total) : Strings.Personnage.SetCountChange.ToString(avant, apresPieces, total);
        TechniqueArt.TextRight(renderer, TechniqueArt.Label, Pt(16), compteur, _d.X(502), _d.Y(736), A(TechniqueArt.Gold));

        var y = 760f;
        // The three lowest tiers are drawn, 21 units apart. The final y is passed on, so the
        // missing-piece line sits just below the last tier row.
        foreach (var bonus in panoplie.Bonuses.OrderBy(b => b.Pieces).Take(3))
        {
            DessinerPalier(renderer, bonus, avant, apresPieces, 50, y, 452);
            y += 21;
        }

        DessinerPieceManquante(renderer, me, panoplie, portes, y + 2);

        // The secondary summary names the lowest tier that needs more pieces than are worn now.
        // With 2 worn and tiers at 2 and 4, it reports 2 more pieces and the tier-4 bonus lines.
        // With no such tier, it shows the complete message.
        if (panoplies.Count > 1)
        {
            var (secondaire, avantSeconde, apresSeconde) = panoplies[1];
            var totalSeconde = secondaire.Items.Distinct().Count();
            var compteurSeconde = avantSeconde == apresSeconde ? Strings.Personnage.SetCount.ToString(avantSeconde, totalSeconde) : Strings.Personnage.SetCountChange.ToString(avantSeconde, apresSeconde, totalSeconde);
            var prochain = secondaire.Bonuses.Where(b => b.Pieces > avantSeconde).OrderBy(b => b.Pieces).FirstOrDefault();
            var texteProchain = prochain is null ? Strings.Personnage.SetComplete.ToString() : Strings.Personnage.SetNextTier.ToString(prochain.Pieces - avantSeconde, string.Join(", ", ItemDescriptionWindow.Lignes(prochain)));
            // Le compteur suit la largeur réelle du nom, pour que les deux textes ne se chevauchent pas.
            var haut = secondaire.Name;
            var largeurHaut = TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(15), haut, _d.X(50), _d.Y(852), A(TechniqueArt.Text));
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12.5f), compteurSeconde + " · " + texteProchain, _d.X(50) + largeurHaut + _d.L(10), _d.Y(852), A(TechniqueArt.Soft));
        }
    }

    /// <summary>
    /// Dessine un palier : conservé (vert), perdu par l'échange (rouge, barré), gagné par l'échange (or, avec badge) ou non atteint.
    /// </summary>
    private void DessinerPalier(Base renderer, PanoplieBonus bonus, int avant, int apres, float x, float y, float largeur)
    {
        var acquisAvant = avant >= bonus.Pieces;
        var acquisApres = apres >= bonus.Pieces;
        // Kept tiers are green, tiers gained by the swap gold, tiers lost by the swap red, and
        // unreached tiers dim. For example, a 3-piece tier with avant 3 and apres 2 is red.
        var couleur = acquisAvant && acquisApres ? TechniqueArt.Green : (!acquisAvant && acquisApres ? TechniqueArt.Gold : (acquisAvant ? TechniqueArt.Red : TechniqueArt.Dim));
        var rangee = _d.Y(y);
        TechniqueArt.TextCenter(renderer, TechniqueArt.Heavy, Pt(14), bonus.Pieces.ToString(System.Globalization.CultureInfo.InvariantCulture), _d.X(x + 8), rangee, A(couleur));
        var texte = string.Join(", ", ItemDescriptionWindow.Lignes(bonus));
        var largeurTexte = TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(13), texte, _d.X(x + 28), rangee, A(couleur));
        // A lost tier gets a strike line drawn at the row's vertical position, exactly as wide as
        // the measured bonus text.
        if (acquisAvant && !acquisApres)
        {
            TechniqueArt.Fill(renderer, new Framework.GenericClasses.Rectangle(_d.X(x + 28), rangee, largeurTexte, Math.Max(1, _d.L(1))), A(TechniqueArt.Red));
        }

        // A gained tier gets a gold badge 10 units after the text, 16 units high and centred on
        // the row. Its width is the spaced label width plus 14 units of padding.
        if (!acquisAvant && acquisApres)
        {
            var marque = Strings.Personnage.SetWithItem.ToString().ToUpperInvariant();
            var largeurMarque = TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, Pt(12), marque, _d.Em(0.14f, 12)) + _d.L(14);
            var badge = new Framework.GenericClasses.Rectangle(_d.X(x + 28) + largeurTexte + _d.L(10), rangee - _d.L(8), largeurMarque, _d.L(16));
            TechniqueArt.Fill(renderer, badge, A(TechniqueArt.Gold));
            TechniqueArt.SpacedCenter(renderer, TechniqueArt.Label, Pt(12), marque, badge.X + badge.Width / 2, rangee, _d.Em(0.14f, 12), A(new Color(255, 26, 18, 6)));
        }
    }

    /// <summary>
    /// Signale la première pièce qui manque à la panoplie et où la trouver : dans le sac ou sa source.
    /// </summary>
    private void DessinerPieceManquante(Base renderer, Player me, PanoplieDescriptor panoplie, HashSet<Guid> portes, float y)
    {
        // The first distinct piece not worn is chosen. When every piece is worn, FirstOrDefault
        // yields the default id and the method returns, as it does for an id with no descriptor.
        var id = panoplie.Items.Distinct().FirstOrDefault(id => !portes.Contains(id));
        if (id == Guid.Empty || !ItemDescriptor.TryGet(id, out var item))
        {
            return;
        }

        var rangee = _d.Y(y + 6);
        var x = _d.X(50);
        x += TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12.5f), Strings.Personnage.SetMissing, x, rangee, A(TechniqueArt.Soft)) + _d.L(6);

        // L'objet est cherché dans le sac, hors des cases équipées.
        var caseSac = -1;
        // The bag search skips indices listed in MyEquipment, so an equipped copy of the same item
        // is never offered as the one to pick up.
        for (var i = 0; i < me.Inventory.Length; i++)
        {
            if (me.Inventory[i]?.ItemId == id && !me.MyEquipment.Contains(i))
            { caseSac = i; break; }
        }

        // The name is highlighted white only while hovered and only when a bag copy exists. IsHot
        // uses the same key that AddHit registers below.
        var clicable = caseSac >= 0 && IsHot("manquante");
        var largeur = TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(14), item.Name, x, rangee, A(clicable ? TechniqueArt.White : TechniqueArt.Gold));
        if (caseSac >= 0)
        {
            TechniqueArt.Fill(renderer, new Framework.GenericClasses.Rectangle(x, rangee + _d.L(9), largeur, 1), A(TechniqueArt.Gold, 0.4f));
            // The hit area is 18 units high, centred on the row and as wide as the name. A click
            // switches the category to Tout and selects the found bag slot.
            AddHit(new Framework.GenericClasses.Rectangle(x, rangee - _d.L(9), largeur, _d.L(18)), "manquante", () =>
            {
                _categorie = Categorie.Tout;
                Selectionner(caseSac);
            });
        }

        // The source reads as the in-bag message when a copy was found, otherwise the first entry
        // of SourcesDe. If that list is empty, the default tuple's null source means nothing is
        // drawn.
        var (source, _, _) = caseSac >= 0 ? (Strings.Personnage.SetInBag.ToString(), string.Empty, string.Empty) : SourcesDe(item).FirstOrDefault();
        if (!string.IsNullOrEmpty(source))
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12.5f), "· " + source, x + largeur + _d.L(6), rangee, A(TechniqueArt.Dim));
        }
    }

    /// <summary>
    /// Les identifiants d'objet que la tenue du personnage a rendus portés.
    /// </summary>
    internal static HashSet<Guid> IdsPortes(Player me)
    {
        var portes = new HashSet<Guid>();
        // MyEquipment holds inventory indices. Indices outside the inventory and slots without an
        // item id are skipped, and the set removes duplicates.
        foreach (var slot in me.MyEquipment)
        {
            if (slot >= 0 && slot < me.Inventory.Length)
            {
                var id = me.Inventory[slot]?.ItemId;
                if (id is { } reel && reel != Guid.Empty)
                {
                    portes.Add(reel);
                }
            }
        }

        return portes;
    }

    /// <summary>
    /// La tenue telle qu'elle serait après l'échange de l'objet sélectionné — la prévisualisation de panoplie, pure.
    /// </summary>
    private HashSet<Guid>? PortesApresEchange(Player me)
    {
        // Returns null when nothing is selected, when the selected bag slot is empty, when its
        // descriptor is unknown, or when the item is not equipment.
        if (_selectionSac < 0 || me.Inventory[_selectionSac] is not { } item || !ItemDescriptor.TryGet(item.ItemId, out var objet) || objet.ItemType != ItemType.Equipment)
        {
            return null;
        }

        var portes = new HashSet<Guid>();
        // The predicted outfit keeps every equipment slot except the selected item's own slot,
        // then adds the selected item. This models the item replacing whatever occupies that slot.
        // Ids come from ObjetPorte here, not from the inventory entries that IdsPortes reads.
        for (var slot = 0; slot < me.MyEquipment.Length; slot++)
        {
            if (slot == objet.EquipmentSlot)
            {
                continue;
            }

            if (ObjetPorte(me, slot, out _) is { } porte)
            {
                portes.Add(porte.Id);
            }
        }

        portes.Add(objet.Id);
        return portes;
    }

    /// <summary>
    /// Une clé de comparaison : sans accents ni casse, pour que « Réincarnation » et « reincarnation » se recoupent.
    /// </summary>
    internal static string Normaliser(string texte)
    {
        // Null and empty input both return an empty key.
        if (string.IsNullOrEmpty(texte))
        {
            return string.Empty;
        }

        // FormD splits an accented letter into the base letter plus a combining mark. The loop
        // drops those marks and lowercases the rest, so "Épée" becomes "epee".
        var decompose = texte.Normalize(System.Text.NormalizationForm.FormD);
        var builder = new System.Text.StringBuilder(decompose.Length);
        foreach (var caractere in decompose)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(caractere) != System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                builder.Append(char.ToLowerInvariant(caractere));
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Les statistiques affichées, dans l'ordre de la fiche.
    /// </summary>
    internal static readonly Stat[] StatsMontrees = [Stat.Attack, Stat.AbilityPower, Stat.Defense, Stat.MagicResist, Stat.Speed];

    /// <summary>
    /// Les effets d'objet affichés.
    /// </summary>
    internal static readonly ItemEffect[] EffetsMontres = [ItemEffect.AttackPercentage, ItemEffect.AbilityPowerPercentage, ItemEffect.DefensePercentage, ItemEffect.MagicResistPercentage, ItemEffect.SpeedPercentage, ItemEffect.ExperienceGained, ItemEffect.ResourceYield];

    private static readonly int[] Pas = [1, 5, 2147483647];

    private static readonly Color Verrouille = new(255, 110, 120, 145);

    /// <summary>
    /// La place de chaque emplacement d'équipement autour de la silhouette du personnage.
    /// </summary>
    private static readonly Dictionary<string, (float X, float Y)> PlacesEmplacements = new()
    {
        ["tete"] = (76, 140),
        ["tenue"] = (76, 272),
        ["haut"] = (76, 272),
        ["pantalon"] = (76, 404),
        ["bottes"] = (76, 536),
        ["dos"] = (392, 140),
        ["gants"] = (392, 272),
        ["aura"] = (392, 404),
        ["noyau"] = (234, 520),
    };

    private static readonly int[] Tour = [0, 2, 3, 1];

    internal readonly partial record struct Ligne(string Nom, string Aide, string Valeur, long? Ecart, bool Pourcent, bool Effet);
}
