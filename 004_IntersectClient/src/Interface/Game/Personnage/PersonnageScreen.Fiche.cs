/*
 * Draws the item sheet of the character screen. It picks the item from the bag selection, or else
 * from the worn slot, then stacks the sheet from the top down: identity header, an optional card
 * for the worn item it would replace, stat or effect rows, set block, description, sources, and
 * finally the action buttons. Each drawing step returns the y where the next one starts. Static
 * helpers turn an item into Ligne rows: equipment rows add the base stats to the roll, then
 * percentage stats, maximum vitals and summed bonus effects, each with a difference to the worn
 * item when one is compared.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.Gwen.Renderer;
using Intersect.Client.General;
using Intersect.Client.Interface.Game.EntityPanel;
using Intersect.Client.Interface.Game.Techniques;
using Intersect.Client.Localization;
using Intersect.Enums;
using Intersect.Framework.Core.GameObjects.Items;

namespace Intersect.Client.Interface.Game.Personnage;

public sealed partial class PersonnageScreen : CharteScreen
{
    /// <summary>L'objet dont la fiche est affichée — le sac l'emporte sur le slot porté.</summary>
    private ItemDescriptor? ObjetChoisi(Intersect.Client.Entities.Player me, out int caseSac, out int emplacement)
    {
        // Both outputs start at -1, meaning "none". Callers read caseSac >= 0 as "backed by a bag
        // slot" and emplacement >= 0 as "shown as worn".
        caseSac = -1; emplacement = -1;
        // A valid bag selection wins over a worn-slot selection. An out-of-range bag index falls
        // through to the worn slot instead.
        if (_selectionSac >= 0 && _selectionSac < me.Inventory.Length)
        {
            caseSac = _selectionSac;
            // An empty bag slot is looked up as Guid.Empty, and the method returns null whenever
            // TryGet finds no descriptor.
            return ItemDescriptor.TryGet(me.Inventory[caseSac]?.ItemId ?? Guid.Empty, out var objet) ? objet : null;
        }
        if (_selectionEmplacement >= 0)
        {
            emplacement = _selectionEmplacement;
            // ObjetPorte also fills caseSac with the inventory index behind the worn slot, so
            // quantity and roll properties can still be read from the bag.
            return ObjetPorte(me, emplacement, out caseSac);
        }
        return null;
    }

    /// <summary>La fiche de l'objet — héraut d'hexagone, ligne de type, nom, jet, stats, comparaison, panoplie, description, sources.</summary>
    private void DessinerFiche(Base renderer, Intersect.Client.Entities.Player me, long now)
    {
        Panel(renderer, _d.R(1128, 96, 440, 774));
        var objet = ObjetChoisi(me, out var caseSac, out var emplacement);
        // With no bag index the quantity is 0, which hides the stack badge.
        var quantite = caseSac < 0 ? 0 : me.Inventory[caseSac]?.Quantity ?? 0;
        // Worn items get the worn label and a bag stack of 5 gets "×5". A single bag item, or no
        // item at all, gets no badge.
        var badge = objet is null ? null : emplacement >= 0 ? Strings.Personnage.SheetWorn.ToString() : quantite > 1 ? $"×{quantite}" : null;
        Heading(renderer, 1146, 108, 404, Strings.Personnage.SheetHeading, badge);
        if (objet is null)
        {
            TechniqueArt.TextCenter(renderer, TechniqueArt.Body, Pt(13), Strings.Personnage.SheetEmpty,
                _d.X(FicheX + FicheLargeur / 2f), _d.Y(460), A(TechniqueArt.Dim));

            return;
        }

        // Rarity depends on both the descriptor and this copy's rolled properties. Its colour is
        // reused for the glow, name gradient and roll bar.
        var proprietes = ProprietesDe(me, caseSac);
        var rarete = JetDObjet.Rarete(objet, proprietes);
        var couleur = CouleurRarete(rarete);
        var y = DessinerIdentite(renderer, objet, proprietes, rarete, couleur);

        // La porte de l'emplacement que l'objet viendrait occuper — la fiche se complète du Δ de chaque stat.
        ItemDescriptor? compare = null; var datee = -1;
        // Only an equipment item shown from the bag is compared. datee receives the bag index of
        // the item worn in that slot, and a match with caseSac means the selected item is the worn
        // one itself, so it is not compared with itself.
        if (emplacement < 0 && objet.ItemType == ItemType.Equipment &&
            ObjetPorte(me, objet.EquipmentSlot, out datee) is { } portee && datee != caseSac)
        {
            // The comparison card is 44 units tall, and the 58 step leaves a 14 unit gap below it.
            compare = portee; DessinerComparaison(renderer, portee, y); y += 58f;
        }

        // The body runs from the current y down to 788 and is clipped, so long row lists are cut
        // off rather than overlapping the actions. EndClip must come before the actions are drawn.
        var corps = _d.R(1128, y, 440, 788 - y);
        var coupure = TechniqueArt.BeginClip(renderer, corps);
        // Item types other than equipment and consumables get no rows and leave y unchanged.
        y = objet.ItemType switch
        {
            ItemType.Equipment => DessinerLignes(renderer,
                LignesEquipement(objet, proprietes, compare, ProprietesDe(me, datee)),
                compare is not null, Strings.Personnage.ColumnStat, y),
            ItemType.Consumable => DessinerLignes(renderer, LignesConsommable(objet), false, Strings.Personnage.ColumnEffect, y),
            _ => y,
        };
        y = DessinerBlocPanoplie(renderer, me, objet, compare, emplacement, y);
        y = DessinerDescription(renderer, objet, y);
        // Quest items skip the sources section.
        if (objet.ItemType != ItemType.Quest) DessinerSources(renderer, objet, y);
        TechniqueArt.EndClip(renderer, coupure);
        // Actions are drawn after the clip ends, so they stay visible however long the body is.
        DessinerActions(renderer, me, objet, caseSac, emplacement);
    }

    /// <summary>
    /// L'identité de l'objet : héraut d'hexagone, ligne de type, nom sur 2 lignes, jet déployé.
    /// Renvoie l'ordonnée où débute le corps de la fiche.
    /// </summary>
    private float DessinerIdentite(Base renderer, ItemDescriptor objet, ItemProperties proprietes, int rarete, Color couleur)
    {
        // The hexagon spans 136 to 252 vertically, which is why the identity block never returns
        // less than 252 plus the gap.
        var heraut = _d.R(1148, 136, 104, 116);
        TechniqueArt.Glow(renderer, heraut.X + heraut.Width / 2f, heraut.Y + heraut.Height / 2f, _d.L(74), A(couleur, 0.3f));
        DrawHexEmblem(renderer, heraut, Globals.ContentManager.GetTexture(TextureType.Item, objet.Icon), -1, couleur, 0.62f);
        TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(12), TypeDe(objet).ToUpperInvariant(),
            _d.X(1268), _d.Y(146), _d.Em(0.2f, 12), A(TechniqueArt.Soft));
        // The upper-cased name wraps into at most two lines, in the width left to the right of the
        // hexagon.
        var lignes = TechniqueArt.Wrap(renderer, TechniqueArt.Display, Pt(34), objet.Name.ToUpperInvariant(), _d.L(FicheLargeur - 120), 2);
        var y = 158f;
        foreach (var ligne in lignes)
        {
            TechniqueArt.Styled(renderer, TechniqueArt.Display, Pt(34), ligne, _d.X(1268), _d.Y(y),
                new TechniqueArt.Stops(TechniqueArt.White, 0.3f, TechniqueArt.Mix(couleur, TechniqueArt.White, 0.7f), 0.7f, couleur), _fade);
            // Each name line moves down 34 units: one line ends at 192 and two lines at 226.
            y += 34f;
        }

        // The rarity line then sits at 214 for a one-line name and 248 for a two-line name.
        y += 22f;
        var qualite = JetDObjet.Qualite(objet, proprietes);
        var plafond = JetDObjet.Plafond(objet);
        // colonne is the x just past the rarity name, because TextMiddle returns the drawn width.
        // Rank 0 is labelled Unique.
        var colonne = _d.X(1268) + TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, Pt(13),
            rarete > 0 ? NomRarete(rarete) : (string)Strings.Personnage.Unique, _d.X(1268), _d.Y(y), A(couleur));
        // The roll bar and ceiling line appear only when a quality exists and the ceiling rank is
        // positive. Otherwise only the price is shown.
        if (qualite is { } q && plafond > 0)
        {
            // Quality is a fraction, so 0.734 prints as 73.
            var pourcent = ((int)Math.Round(q * 100)).ToString(CultureInfo.InvariantCulture);
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, Pt(13), " · " + Strings.Personnage.Roll.ToString(pourcent),
                colonne, _d.Y(y), A(TechniqueArt.Soft));
            var barre = _d.R(1268, y + 12, FicheLargeur - 120, 6);
            TechniqueArt.Fill(renderer, barre, A(new Color(255, 7, 10, 18)));
            TechniqueArt.Outline(renderer, barre, A(TechniqueArt.Line2));
            // The fill width excludes the 1 px border on each side, and q is clamped to 0..1. For
            // example, a bar 302 wide with q 0.5 fills 150.
            var remplie = (int)((barre.Width - 2) * Math.Clamp(q, 0d, 1d));
            if (remplie > 0)
                TechniqueArt.FillHorizontal(renderer, new Rectangle(barre.X + 1, barre.Y + 1, remplie, barre.Height - 2),
                    A(TechniqueArt.Mix(couleur, TechniqueArt.Black, 0.4f)), A(TechniqueArt.Mix(couleur, TechniqueArt.Black, 0.7f)), A(couleur));
            // Bornes yields fractions of the bar width. Each one becomes a 1 px tick reaching 3
            // units above and below the bar.
            foreach (var borne in JetDObjet.Bornes(plafond))
                TechniqueArt.Fill(renderer, new Rectangle(barre.X + (int)(barre.Width * borne), barre.Y - _d.L(3), 1, barre.Height + _d.L(6)), A(TechniqueArt.White, 0.35f));
            var valeur = objet.Price > 0 ? GalvoriaHud.Amount(objet.Price) : "0";
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12), Strings.Personnage.Ceiling.ToString(NomRarete(plafond), valeur),
                _d.X(1268), _d.Y(y + 34), A(TechniqueArt.Dim));
            // With a one-line name y is 214, so the result is max(252, 258) + 14 = 272.
            return Math.Max(252, y + 44) + 14;
        }
        // When there is no roll to show, the line shows the price, or the no-price text when the
        // price is 0 or less.
        var prix = objet.Price > 0 ? Strings.Personnage.Price.ToString(GalvoriaHud.Amount(objet.Price)) : Strings.Personnage.NoPrice.ToString();
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12), prix, _d.X(1268), _d.Y(y + 20), A(TechniqueArt.Dim));
        return Math.Max(252, y + 30) + 14;
    }

    /// <summary>Le libellé de la ligne de type : l'emplacement de l'équipement, ou la classe d'un objet, de la quête à la ressource.</summary>
    private static string TypeDe(ItemDescriptor objet)
    {
        switch (objet.ItemType)
        {
            case ItemType.Equipment:
                var slots = Options.Instance.Equipment.Slots;
                // An out-of-range slot index gives an empty slot name. TrimEnd then strips the
                // trailing spaces and middle dots the format leaves behind.
                var emplacement = objet.EquipmentSlot >= 0 && objet.EquipmentSlot < slots.Count ? slots[objet.EquipmentSlot] : string.Empty;
                return Strings.Personnage.TypeEquipment.ToString(emplacement).TrimEnd(' ', '·');
            case ItemType.Consumable: return Strings.Personnage.TypeConsumable;
            case ItemType.Spell: return Strings.Personnage.TypeTechnique;
            case ItemType.Quest: return Strings.Personnage.TypeQuest;
            case ItemType.Bag: return Strings.Personnage.TypeBag;
            // Every other item type, including any not listed here, is labelled as a resource.
            default: return Strings.Personnage.TypeResource;
        }
    }

    /// <summary>Le nom d'un <em>rang</em> de jet.</summary>
    internal static string NomRarete(int rarete) =>
        Options.Instance.Items.TryGetRarityName(rarete, out var cle) &&
        Strings.ItemDescription.Rarity.TryGetValue(cle, out var nom) && !string.IsNullOrWhiteSpace(nom)
            ? nom
            : Strings.Personnage.Unique;

    /// <summary>La porte de l'emplacement que l'objet survolé viendrait occuper — une fiche qui se complète de son Δ.</summary>
    private void DessinerComparaison(Base renderer, ItemDescriptor porte, float y)
    {
        // The card height of 44 matches the 58 unit step taken by the caller.
        var carte = _d.R(FicheX, y, FicheLargeur, 44);
        TechniqueArt.Fill(renderer, carte, A(new Color(180, 7, 10, 18)));
        TechniqueArt.Outline(renderer, carte, A(TechniqueArt.Line));
        var miniature = _d.L(28);
        var texture = Globals.ContentManager.GetTexture(TextureType.Item, porte.Icon);
        // The thumbnail is skipped when the icon texture cannot be loaded.
        if (texture is not null)
            GalvoriaHud.Draw(renderer, texture, carte.X + _d.L(10), carte.Y + (carte.Height - miniature) / 2, miniature, miniature, A(porte.Color));
        var morceaux = Strings.Personnage.ComparedTo.ToString("\u0001").Split('\u0001');
        var x = carte.X + _d.L(48);
        var ligne = carte.Y + carte.Height / 2;
        x += TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(13), morceaux[0], x, ligne, A(TechniqueArt.Soft));
        x += TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, Pt(13), porte.Name, x, ligne, A(TechniqueArt.Text));
        // A localized text without a placeholder yields a single piece, so nothing follows the
        // name.
        if (morceaux.Length > 1)
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(13), morceaux[1], x, ligne, A(TechniqueArt.Soft));
    }

    /// <summary>
    /// Trailing spaces, colons and non-breaking spaces are removed, so a label written as "Name: "
    /// becomes "Name". A null label becomes empty.
    /// </summary>
    internal static string Libelle(string texte) => (texte ?? string.Empty).TrimEnd(' ', ':', '\u00A0');

    /// <summary>Un nombre signé : <c>+28 %</c>, <c>-12</c>.</summary>
    internal static string Signe(long valeur, bool pourcent = false) =>
        (valeur > 0 ? "+" : valeur < 0 ? "-" : string.Empty) + Math.Abs(valeur).ToString(CultureInfo.InvariantCulture) + (pourcent ? " %" : string.Empty);

    /// <summary>La part d'une stat : la base de l'objet et son jet.</summary>
    internal static int StatDe(ItemDescriptor? objet, ItemProperties? proprietes, int stat) =>
        objet is null ? 0 :
        (objet.StatsGiven is { } base_ && stat < base_.Length ? base_[stat] : 0) +
        (proprietes?.StatModifiers is { } jet && stat < jet.Length ? jet[stat] : 0);

    /// <summary>Les effets bonus d'un objet, cumulés par type.</summary>
    internal static Dictionary<ItemEffect, int> EffetsDe(ItemDescriptor? objet)
    {
        var somme = new Dictionary<ItemEffect, int>();
        // A null item gives an empty dictionary. None-typed and zero-percentage entries are
        // skipped, and repeated types add up: two 5 % entries of one type give 10.
        foreach (var effet in objet?.Effects ?? [])
            if (effet.Type != ItemEffect.None && effet.Percentage != 0)
                somme[effet.Type] = somme.GetValueOrDefault(effet.Type) + effet.Percentage;
        return somme;
    }

    /// <summary>
    /// Les lignes de l'équipement : chacune des stats, chacune des ressources, chacun des effets bonus d'un objet.
    /// Avec une <paramref name="compare"/>, chaque ligne porte l'écart à l'objet porté.
    /// </summary>
    internal static List<Ligne> LignesEquipement(ItemDescriptor objet, ItemProperties? proprietes,
        ItemDescriptor? compare, ItemProperties? proprietesCompare)
    {
        var lignes = new List<Ligne>();
        // Without a compared item the delta stays null, which DessinerLignes is told to hide.
        var aCompare = compare is not null;
        // Les stats : constante d'abord, puis pour-cent.
        for (var stat = 0; stat < Enum.GetValues<Stat>().Length; stat++)
        {
            // A stat with no localized label falls back to its enum name.
            var libelle = Strings.ItemDescription.Stats.TryGetValue(stat, out var nom) ? Libelle(nom) : ((Stat)stat).ToString();
            var valeur = StatDe(objet, proprietes, stat);
            var commune = StatDe(compare, proprietesCompare, stat);
            // A row appears when either item has the stat. If only the worn item gives +10, the
            // row shows "0" with a delta of -10.
            if (valeur != 0 || commune != 0)
                lignes.Add(new Ligne(libelle, null, Signe(valeur), aCompare ? valeur - commune : null, false, false));
            // Percentage rows read only the descriptor's values. Unlike flat stats, no roll
            // modifier is added.
            var pourcent = objet.PercentageStatsGiven is { } sat && stat < sat.Length ? sat[stat] : 0;
            var pourcentCompare = compare?.PercentageStatsGiven is { } sc && stat < sc.Length ? sc[stat] : 0;
            if (pourcent != 0 || pourcentCompare != 0)
                lignes.Add(new Ligne(libelle, null, Signe(pourcent, true), aCompare ? pourcent - pourcentCompare : null, true, false));
        }
        // Les ressources maximales.
        for (var vital = 0; vital < Enum.GetValues<Vital>().Length; vital++)
        {
            // Health uses the max-health label, and every other vital uses the Ki label.
            var libelle = (vital == (int)Vital.Health ? Strings.Inventaire.MaxHealth : Strings.Inventaire.MaxKi).ToString();
            var valeur = objet.VitalsGiven is { } vs && vital < vs.Length ? vs[vital] : 0L;
            var commune = compare?.VitalsGiven is { } vc && vital < vc.Length ? vc[vital] : 0L;
            if (valeur != 0 || commune != 0)
                lignes.Add(new Ligne(libelle, null, Signe(valeur), aCompare ? valeur - commune : null, false, false));
        }
        // Les effets bonus, en pour-cent.
        var effets = EffetsDe(objet);
        var effetsCompare = EffetsDe(compare);
        // Effect types from both items are merged and sorted by enum value, so the row order is
        // stable. An effect only the worn item has shows "0 %" with a negative delta.
        foreach (var type in effets.Keys.Union(effetsCompare.Keys).OrderBy(type => type))
        {
            var valeur = effets.GetValueOrDefault(type);
            var commune = effetsCompare.GetValueOrDefault(type);
            var libelle = Strings.ItemDescription.BonusEffects.TryGetValue((int)type, out var nom) ? Libelle(nom) : type.ToString();
            var info = Strings.Personnage.EffectDescriptions.TryGetValue((int)type, out var desc) ? desc.ToString() : null;
            lignes.Add(new Ligne(libelle, info, Signe(valeur, true), aCompare ? valeur - commune : null, true, true));
        }

        return lignes;
    }

    /// <summary>Les lignes d'un consommable : ce qu'il rend — et son délai de réemploi, s'il y en a un.</summary>
    private static List<Ligne> LignesConsommable(ItemDescriptor objet)
    {
        var lignes = new List<Ligne>();
        // No restore row is added when both the flat value and the percentage are zero.
        if (objet.Consumable is { } corps && (corps.Value != 0 || corps.Percentage != 0))
        {
            // Health and Ki restores carry their vital name. Any other consumable type is worded
            // as experience and has no unit.
            var (prefixe, vital) = corps.Type switch
            {
                ConsumableType.Health => (Strings.Personnage.RestoresHealth.ToString(), Strings.ItemDescription.Vitals.TryGetValue((int)Vital.Health, out var pv) ? Libelle(pv) : string.Empty),
                ConsumableType.Ki => (Strings.Personnage.RestoresKi.ToString(), Strings.ItemDescription.Vitals.TryGetValue((int)Vital.Ki, out var ki) ? Libelle(ki) : string.Empty),
                _ => (Strings.Personnage.GivesExperience.ToString(), string.Empty),
            };
            var morceaux = new List<string>();
            // A Value of 50 with a Percentage of 10 reads "+50 <vital name> · +10 %". When no
            // vital name is found, the unit is dropped.
            if (corps.Value != 0) morceaux.Add(vital.Length > 0 ? Signe(corps.Value) + " " + vital : Signe(corps.Value));
            if (corps.Percentage != 0) morceaux.Add(Signe(corps.Percentage, true));
            lignes.Add(new Ligne(prefixe, null, string.Join(" · ", morceaux), null, false, true));
        }

        // A consumable's bonus effects are listed without comparison, in dictionary order.
        foreach (var (type, valeur) in EffetsDe(objet))
        {
            var libelle = Strings.ItemDescription.BonusEffects.TryGetValue((int)type, out var nom) ? Libelle(nom) : type.ToString();
            var info = Strings.Personnage.EffectDescriptions.TryGetValue((int)type, out var desc) ? desc.ToString() : null;
            lignes.Add(new Ligne(libelle, info, Signe(valeur, true), null, true, true));
        }

        // The cooldown is stored in milliseconds and shown in seconds, so 1500 displays as 1.5.
        if (objet.Cooldown > 0)
            lignes.Add(new Ligne(Strings.Personnage.Cooldown, null, Strings.Personnage.Seconds.ToString(TechniqueArt.Number(objet.Cooldown / 1000d)), null, false, false));

        return lignes;
    }
}
