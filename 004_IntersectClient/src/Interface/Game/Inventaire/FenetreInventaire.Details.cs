/*
 * Builds the tooltip frames shown in the inventory window: for an item in a bag or equipment slot,
 * for the carry-weight gauge, for an empty equipment slot, for an equipment set and for the power
 * stat. Each builder creates a new Frame, fills its name, colors, kind line, stat lines, tier
 * lines, verdict pieces and help hints, and returns it, with no state kept between calls.
 * BulleObjet branches on the item type and hands the weight section to AjouterLePoids and the set
 * tiers to AjouterPaliers. It compares a bag item against whatever is worn in the same equipment
 * slot. NiveauRequis turns usage-requirement conditions into one minimum level, which is used both
 * for the requirement line and for the help text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Intersect.Client.Entities;
using Intersect.Client.Framework.Content;
using Intersect.Client.General;
using Intersect.Client.Localization;
using Intersect.Framework.Core.GameObjects.Items;
using Intersect.Framework.Core.GameObjects.Events;
using Intersect.Framework.Core.GameObjects.Panoplies;
using Intersect.Client.Interface.Game.EntityPanel;
using Intersect.Client.Interface.Game.Personnage;
using Intersect.Client.Interface.Game.Techniques;
using Intersect.Models;
using Frame = Intersect.Client.Interface.Game.Techniques.FenetreCharte.Bulle;

namespace Intersect.Client.Interface.Game.Inventaire;

using Character = Intersect.Client.Entities.Player;

/// <summary>
/// Ce qu'on écrit quand on pose la loupe sur un objet : son effet, ce qu'il
/// exige, ce qu'il vaut, ce qu'il apporterait à l'équipement, ce qu'il faudrait
/// faire de lui.
/// </summary>
internal sealed partial class FenetreInventaire
{
    /// <summary>
    /// Builds the tooltip for inventory slot caseSac of the player: depuisSac means the item is
    /// seen from the bag, so it is compared with the worn piece and a swap is simulated for the set
    /// count. The details flag adds the description, sale price, set tiers and drop hint, and drops
    /// the reminder of the details key.
    /// </summary>
    private static Frame BulleObjet(Character me, int caseSac, bool depuisSac, bool details)
    {
        var bulle = new Frame();
        var objet = me.Inventory[caseSac];
        // An empty slot or an item id with no descriptor gives a blank frame with no lines and no
        // hints.
        if (objet == null || !ItemDescriptor.TryGet(objet.ItemId, out var item))
        {
            return bulle;
        }

        var proprietes = objet.ItemProperties;
        // Rarity depends on the descriptor and on the rolled properties of this copy, and its
        // single color is used for both the border and the name.
        var rarete = JetDObjet.Rarete(item, proprietes);
        var couleurRarete = PersonnageScreen.CouleurRarete(rarete);

        bulle.Icone = Globals.ContentManager.GetTexture(TextureType.Item, item.Icon);
        bulle.Teinte = item.Color;
        bulle.Nom = item.Name;
        bulle.Couleur = couleurRarete;
        bulle.CouleurNom = couleurRarete;
        bulle.Sorte = $"{SorteDe(item)} · {PersonnageScreen.NomRarete(rarete)}";

        var niveauRequis = NiveauRequis(item);
        // NiveauRequis returns 0 when no level condition exists, so items with no requirement or a
        // requirement of 1 show no line. The line is red only while the player's level is below
        // it.
        if (niveauRequis > 1)
        {
            bulle.Exigence = (
                Strings.Inventaire.LevelRequired.ToString(niveauRequis),
                me.Level < niveauRequis ? TechniqueArt.Red : TechniqueArt.Soft
            );
        }

        // Assigned only after the switch, once the type-specific lines are in place.
        string aide;
        switch (item.ItemType)
        {
            case ItemType.Equipment:
                {
                    // When the item is viewed from a worn slot, casePortee stays -1 and deLaCase
                    // stays null, so the lines come without any comparison.
                    var casePortee = -1;
                    var deLaCase = depuisSac
                        ? PersonnageScreen.ObjetPorte(me, item.EquipmentSlot, out casePortee)
                        : null;

                    var lignes = PersonnageScreen.LignesEquipement(
                        item,
                        proprietes,
                        deLaCase,
                        PersonnageScreen.ProprietesDe(me, casePortee)
                    );

                    // Marks that the lines carry differences against a worn piece, which is only
                    // true when something is equipped in that slot.
                    bulle.Ecarts = deLaCase != null;
                    foreach (var ligne in lignes)
                    {
                        // A value printed exactly as "0" or "0 %" shows as a dash. A missing
                        // difference counts as 0, and the difference text is unsigned, so an Ecart
                        // of -3 keeps -3 for direction but displays "3".
                        var neutre = ligne.Valeur is "0" or "0 %";
                        var ecart = ligne.Ecart ?? 0;
                        bulle.Lignes.Add(
                            new(
                                ligne.Nom,
                                neutre ? "–" : ligne.Valeur,
                                ecart,
                                ecart == 0 ? null : Math.Abs(ecart).ToString(CultureInfo.InvariantCulture)
                            )
                        );
                    }

                    // Un élément, une pièce — et le bonus qu'il vaut lui-même,
                    // plutôt que le silence.
                    var panoplie = PanoplieDescriptor.DeLObjet(item.Id);
                    if (panoplie != null)
                    {
                        // From the bag the set count is simulated as if this item replaced the
                        // worn one. For example, with two set pieces worn elsewhere and a non-set
                        // item in this slot, actives becomes 3.
                        var portes = PersonnageScreen.IdsPortes(me);
                        if (depuisSac)
                        {
                            if (deLaCase != null)
                            {
                                portes.Remove(deLaCase.Id);
                            }

                            portes.Add(item.Id);
                        }

                        var actives = panoplie.PiecesPortees(portes);
                        // Counts distinct ids, so a piece listed twice in the set still counts
                        // once toward the total.
                        var total = panoplie.Items.Distinct().Count();

                        bulle.Annonce = panoplie.Name;
                        // The wording changes between a hypothetical count ("with") from the bag
                        // and an actual count ("worn"), and between singular and plural from two
                        // pieces upward.
                        bulle.Paliers.Add(
                            (
                                (depuisSac
                                    ? actives > 1 ? Strings.Inventaire.SetPiecesWith : Strings.Inventaire.SetPieceWith
                                    : actives > 1 ? Strings.Inventaire.SetPiecesWorn : Strings.Inventaire.SetPieceWorn
                                ).ToString(actives, total),
                                TechniqueArt.Soft
                            )
                        );

                        if (details)
                        {
                            AjouterPaliers(bulle, panoplie, actives);
                        }
                    }

                    // Le verdict : seulement si on a un objet à qui comparer.
                    if (deLaCase != null)
                    {
                        // Lines whose difference is null count as neither a gain nor a loss.
                        var gains = lignes.Count(ligne => ligne.Ecart > 0);
                        var pertes = lignes.Count(ligne => ligne.Ecart < 0);
                        string phrase;
                        Intersect.Color couleur;
                        // Only gains gives the green verdict and only losses the red one. Neither
                        // gives "same", and both gives the mixed sentence with the two counts,
                        // e.g. 2 gains and 1 loss becomes mixed(2, 1).
                        if (gains > 0 && pertes == 0)
                        {
                            // The '\x01' character goes into the localized sentence as a marker.
                            // The sentence is then split there so the worn item's name can be
                            // inserted in the text color while the rest keeps the verdict color.
                            phrase = Strings.Inventaire.VerdictBetter.ToString('\x01');
                            couleur = TechniqueArt.Green;
                        }
                        else if (pertes > 0 && gains == 0)
                        {
                            phrase = Strings.Inventaire.VerdictWorse.ToString('\x01');
                            couleur = TechniqueArt.Red;
                        }
                        else if (gains == 0)
                        {
                            phrase = Strings.Inventaire.VerdictSame.ToString('\x01');
                            couleur = TechniqueArt.Soft;
                        }
                        else
                        {
                            phrase = Strings.Inventaire.VerdictMixed.ToString(gains, pertes, '\x01');
                            couleur = TechniqueArt.Soft;
                        }

                        var morceaux = phrase.Split('\x01');
                        bulle.Verdict.Add((morceaux[0], couleur));
                        // If the localized sentence has no marker, only the whole sentence is
                        // shown and the worn item's name is left out.
                        if (morceaux.Length > 1)
                        {
                            bulle.Verdict.Add((deLaCase.Name, TechniqueArt.Text));
                            bulle.Verdict.Add((morceaux[1], couleur));
                        }
                    }

                    break;
                }

            case ItemType.Consumable:
                {
                    var conso = item.Consumable;
                    if (conso != null)
                    {
                        // The percentage and the flat amount each produce their own line, so a
                        // consumable with both shows two "Restores" lines. Any type other than
                        // Health or Ki is worded as experience.
                        if (conso.Percentage != 0)
                        {
                            var quoi = conso.Type switch
                            {
                                ConsumableType.Health => Strings.Inventaire.RestoresHealthPercent,
                                ConsumableType.Ki => Strings.Inventaire.RestoresKiPercent,
                                _ => Strings.Inventaire.RestoresExperiencePercent,
                            };
                            bulle.Lignes.Add(
                                new(
                                    Strings.Inventaire.Restores,
                                    quoi.ToString(conso.Percentage),
                                    0,
                                    null
                                )
                            );
                        }

                        if (conso.Value != 0)
                        {
                            var quoi = conso.Type switch
                            {
                                ConsumableType.Health => Strings.Inventaire.RestoresHealth,
                                ConsumableType.Ki => Strings.Inventaire.RestoresKi,
                                _ => Strings.Inventaire.RestoresExperience,
                            };
                            bulle.Lignes.Add(
                                new(
                                    Strings.Inventaire.Restores,
                                    quoi.ToString(GalvoriaHud.Amount(conso.Value)),
                                    0,
                                    null
                                )
                            );
                        }
                    }

                    // The effect label is looked up by the effect's integer value, and the enum
                    // name is used when no localized label exists.
                    foreach (var (effet, points) in PersonnageScreen.EffetsDe(item))
                    {
                        bulle.Lignes.Add(
                            new(
                                Strings.ItemDescription.BonusEffects.TryGetValue(
                                    (int)effet,
                                    out var libelle
                                )
                                    ? PersonnageScreen.Libelle(libelle)
                                    : effet.ToString(),
                                PersonnageScreen.Signe(points, true),
                                0,
                                null
                            )
                        );
                    }

                    // Cooldown is stored in milliseconds and shown in seconds, e.g. 1500 becomes
                    // 1.5.
                    if (item.Cooldown > 0)
                    {
                        bulle.Lignes.Add(
                            new(
                                Strings.Personnage.Cooldown,
                                Strings.Personnage.Seconds.ToString(
                                    TechniqueArt.Number(item.Cooldown / 1000.0)
                                ),
                                0,
                                null
                            )
                        );
                    }

                    break;
                }
        }

        // The weight section comes after the type-specific lines for every item type, including
        // equipment seen from a worn slot.
        AjouterLePoids(bulle, me, item, objet.Quantity, depuisSac);

        if (details)
        {
            // A blank or whitespace-only description is hidden rather than shown as an empty
            // block.
            bulle.Description = string.IsNullOrWhiteSpace(item.Description)
                ? null
                : item.Description.Trim();

            var vente = item.Price > 0
                ? Strings.Inventaire.SellsFor.ToString(GalvoriaHud.Amount(item.Price))
                : Strings.Inventaire.NoSale.ToString();
            // The stack size is appended to the sale note only for stacks larger than one.
            if (objet.Quantity > 1)
            {
                vente += $" · {Strings.Inventaire.StackOf.ToString(objet.Quantity)}";
            }

            bulle.Notes.Add(vente);
        }

        // Ce que la souris peut encore faire, du point de vue du joueur.
        aide = depuisSac
            ? item.ItemType switch
            {
                ItemType.Equipment
                    when NiveauRequis(item) > me.Level => Strings.Inventaire.NotYet.ToString(),
                ItemType.Equipment => Strings.Inventaire.HelpEquip.ToString(),
                ItemType.Consumable or ItemType.Spell => Strings.Inventaire.HelpUse.ToString(),

                // Il n'y a rien à cliquer : seule la meilleure compte, et le dire
                // évite qu'on s'acharne à la porter.
                ItemType.BagRule => Strings.Inventaire.CapsuleOnlyBest.ToString(),
                _ => null,
            }
            : $"{Strings.Inventaire.SlotFilterHint} · {Strings.Inventaire.HelpUnequip}";

        // Le rappel de la touche des détails, tant qu'ils sont cachés.
        if (!details)
        {
            // While details are hidden, the details-key reminder is appended to any action hint,
            // or it stands alone when the item type has none.
            aide = aide == null
                ? Strings.Inventaire.HelpDetails.ToString()
                : $"{aide} · {Strings.Inventaire.HelpDetails}";
        }

        if (aide != null)
        {
            bulle.Aides.Add(aide);
        }

        // The drop hint appears only with details shown, from the bag, and for droppable items.
        if (details && depuisSac && item.CanDrop)
        {
            bulle.Aides.Add(Strings.Inventaire.HelpDrop);
        }

        return bulle;
    }

    /// <summary>
    /// Le poids d'un objet dans la bulle.
    /// Dans le sac, le poids est celui <em>de cette pile</em> : l'unitaire, et ce
    /// qu'elle coûte si on la porte entière.
    /// </summary>
    private static void AjouterLePoids(
        Frame bulle,
        Character me,
        ItemDescriptor objet,
        int quantite,
        bool depuisSac
    )
    {
        // Capsule items show the bonus they give instead of a weight, plus whether the current
        // load uses this capsule, and then stop early so no weight lines follow.
        if (objet.ItemType == ItemType.BagRule)
        {
            var bonus = ReglesDeCharge.BonusDeCapsule(objet);
            bulle.Lignes.Add(
                new(
                    Strings.Inventaire.CapsuleExtra,
                    Strings.Inventaire.KilosMore.ToString(GalvoriaHud.Amount(bonus)),
                    0,
                    null
                )
            );

            // L'état, pas le conseil : la jauge montre déjà le gain chiffré.
            var active = me.LireLaCharge().Capsule == objet.Id;
            bulle.Verdict.Add(
                (
                    active
                        ? Strings.Inventaire.CapsuleActive.ToString(GalvoriaHud.Amount(bonus))
                        : Strings.Inventaire.CapsuleOutdone.ToString(),
                    active ? TechniqueArt.Green : TechniqueArt.Soft
                )
            );

            return;
        }

        // Worn items show a fixed text instead of a number, because worn gear does not count
        // toward the load.
        if (!depuisSac)
        {
            bulle.Lignes.Add(
                new(Strings.Inventaire.WeightLine, Strings.Inventaire.WeightWorn, 0, null)
            );

            return;
        }

        var unitaire = ReglesDeCharge.PoidsUnitaire(objet);
        bulle.Lignes.Add(
            new(
                Strings.Inventaire.WeightLine,
                Strings.Inventaire.Kilos.ToString(GalvoriaHud.Amount(unitaire)),
                0,
                null
            )
        );

        // The stack total multiplies in long so large stacks of heavy items cannot overflow int,
        // e.g. 200 units of 1500 give 300000. A stack of equipment takes this branch, not the next
        // one.
        if (quantite > 1 && unitaire > 0)
        {
            bulle.Lignes.Add(
                new(
                    Strings.Inventaire.WeightInBag,
                    Strings.Inventaire.WeightInBagValue.ToString(
                        GalvoriaHud.Amount(quantite),
                        GalvoriaHud.Amount(unitaire * (long)quantite)
                    ),
                    0,
                    null
                )
            );
        }
        else if (objet.ItemType == ItemType.Equipment && unitaire > 0)
        {
            // A single weighted piece of equipment also shows what it would weigh once worn, which
            // is always 0.
            bulle.Lignes.Add(
                new(
                    Strings.Inventaire.WeightOnceWorn,
                    Strings.Inventaire.Kilos.ToString(GalvoriaHud.Amount(0)),
                    0,
                    null
                )
            );
        }
    }

    /// <summary>
    /// La loupe posée sur la jauge : ce que le joueur porte, ce qu'il peut
    /// porter, et les <b>parts</b> qui font cette capacité.
    /// </summary>
    private static Frame BulleCharge(Character me)
    {
        // The load is read once, and every figure in the frame comes from that same snapshot. The
        // border turns red when overloaded and gold when almost full, otherwise it uses a fixed
        // color. The text gives the excess when overloaded or the room left when almost full.
        var charge = me.LireLaCharge();
        var bulle = new Frame
        {
            Nom = Strings.Inventaire.ChargeTitle,
            Couleur = charge.Surcharge
                ? TechniqueArt.Red
                : charge.PresquePleine
                    ? TechniqueArt.Gold
                    : new(0xFF, 0x5A, 0xA8, 0xFF),
            CouleurNom = TechniqueArt.Text,
            Sorte = Strings.Inventaire.ChargeSummary.ToString(
                GalvoriaHud.Amount(charge.Porte),
                GalvoriaHud.Amount(charge.Capacite),
                charge.Pourcent
            ),
            Texte = charge.Surcharge
                ? Strings.Inventaire.ChargeOverloadedExplained.ToString(
                    GalvoriaHud.Amount(charge.Porte - charge.Capacite),
                    GalvoriaHud.Amount(charge.Capacite)
                )
                : charge.PresquePleine
                    ? Strings.Inventaire.ChargeAlmostExplained.ToString(
                        GalvoriaHud.Amount(charge.Capacite - charge.Porte)
                    )
                    : Strings.Inventaire.ChargeExplained.ToString(),
        };

        // The base capacity is written here as a constant rather than read from the load. The
        // other parts that follow (level, jobs, optional capsule) and the total come from the
        // snapshot.
        bulle.Lignes.Add(
            new(
                Strings.Inventaire.ChargeBase,
                Strings.Inventaire.Kilos.ToString(GalvoriaHud.Amount(1000L)),
                0,
                null
            )
        );
        bulle.Lignes.Add(
            new(
                Strings.Inventaire.ChargeLevel.ToString(me.Level),
                Strings.Inventaire.KilosMore.ToString(GalvoriaHud.Amount(charge.ParLeNiveau)),
                0,
                null
            )
        );
        bulle.Lignes.Add(
            new(
                Strings.Inventaire.ChargeJobs.ToString(charge.NiveauxDeMetier),
                Strings.Inventaire.KilosMore.ToString(GalvoriaHud.Amount(charge.ParLesMetiers)),
                0,
                null
            )
        );

        // The capsule line appears only when the capsule adds something and its descriptor can
        // still be found, and it is labeled with the capsule's own name.
        if (charge.ParLaCapsule > 0 && ItemDescriptor.TryGet(charge.Capsule, out var capsule))
        {
            bulle.Lignes.Add(
                new(
                    capsule.Name,
                    Strings.Inventaire.KilosMore.ToString(GalvoriaHud.Amount(charge.ParLaCapsule)),
                    0,
                    null
                )
            );
        }

        bulle.Lignes.Add(
            new(
                Strings.Inventaire.ChargeTotal,
                Strings.Inventaire.Kilos.ToString(GalvoriaHud.Amount(charge.Capacite)),
                0,
                null
            )
        );

        bulle.Aides.Add(Strings.Inventaire.ChargeWornWeighsNothing);

        return bulle;
    }

    /// <summary>
    /// Le niveau à partir duquel la condition « niveau ≥ x » laisse passer.
    /// </summary>
    internal static int NiveauRequis(ItemDescriptor objet)
    {
        // No requirements, or an empty set of lists, means no level bar at all.
        var listes = objet.UsageRequirements?.Lists;
        if (listes == null || listes.Count == 0)
        {
            return 0;
        }

        // La barre est la plus basse des listes : c'est en remplir une que de
        // porter l'objet.
        var meilleure = int.MaxValue;
        // Each list is one alternative. Within a list, the highest bound among non-negated level
        // conditions counts, and the result is the lowest across lists. For example, a list with
        // "level ≥ 10" and "level > 14" gives 15, and a second list with no level condition gives
        // 0, so the result is 0.
        foreach (var liste in listes)
        {
            var pour = 0;
            foreach (var condition in liste.Conditions)
            {
                if (
                    condition is not Intersect.Framework.Core.GameObjects.Conditions.ConditionMetadata.LevelOrStatCondition niveau
                    || !niveau.ComparingLevel
                    || condition.Negated
                )
                {
                    continue;
                }

                // Equal and GreaterOrEqual use the value itself and Greater uses value + 1. Other
                // comparators, such as less-than, set no lower bar and give 0.
                pour = Math.Max(
                    pour,
                    niveau.Comparator switch
                    {
                        VariableComparator.Equal =>
                            niveau.Value,
                        VariableComparator.GreaterOrEqual =>
                            niveau.Value,
                        VariableComparator.Greater =>
                            niveau.Value + 1,
                        _ => 0,
                    }
                );
            }

            meilleure = Math.Min(meilleure, pour);
        }

        // An untouched int.MaxValue is mapped back to 0, the same as having no requirement.
        return meilleure == int.MaxValue ? 0 : meilleure;
    }

    /// <summary>
    /// Les paliers de la panoplie, du plus petit au plus grand : ceux qui sont
    /// atteints en vert, les autres en retrait.
    /// </summary>
    private static void AjouterPaliers(
        Frame bulle,
        PanoplieDescriptor panoplie,
        int pieces
    )
    {
        // Tiers are sorted by piece count whatever their stored order. Each tier's bonus lines are
        // joined into one comma-separated string.
        foreach (var palier in panoplie.Bonuses.OrderBy(bonus => bonus.Pieces))
        {
            var lignes = string.Join(
                ", ",
                DescriptionWindows.ItemDescriptionWindow.Lignes(palier)
            );
            // A tier is green once the given piece count reaches its threshold. From BulleObjet
            // this count may be the simulated one after a swap.
            bulle.Paliers.Add(
                (
                    Strings.Inventaire.SetTier.ToString(palier.Pieces, lignes),
                    pieces >= palier.Pieces ? TechniqueArt.Green : TechniqueArt.Soft
                )
            );
        }
    }

    /// <summary>
    /// La bulle d'une case d'équipement vide.
    /// </summary>
    private static Frame BulleEmplacement(string nom)
    {
        // The slot name goes through the content translation before display. The two hints explain
        // how to fill the slot and how to filter the bag by it.
        var bulle = new Frame
        {
            Nom = Intersect.Client.Localization.Traduction.Contenu(nom),
            Sorte = Strings.Inventaire.EmptySlot,
        };
        bulle.Aides.Add(Strings.Inventaire.EmptySlotHint);
        bulle.Aides.Add(Strings.Inventaire.SlotFilterHint);

        return bulle;
    }

    /// <summary>
    /// Builds the tooltip for an equipment set as it is worn right now. Unlike BulleObjet it does
    /// not simulate a swap, and it lists the tiers against the real count and names the pieces
    /// still missing.
    /// </summary>
    private static Frame BullePanoplie(Character me, PanoplieDescriptor panoplie)
    {
        var portes = PersonnageScreen.IdsPortes(me);
        var piecesPortees = panoplie.PiecesPortees(portes);
        var pieces = panoplie.Items.Distinct().ToList();

        var bulle = new Frame
        {
            Nom = panoplie.Name,
            Couleur = TechniqueArt.Gold,
            CouleurNom = TechniqueArt.Gold,
            Sorte = (piecesPortees > 1
                ? Strings.Inventaire.SetPiecesCount
                : Strings.Inventaire.SetPieceCount
            ).ToString(piecesPortees, pieces.Count),
        };

        AjouterPaliers(bulle, panoplie, piecesPortees);

        // Missing pieces are distinct set ids that are not worn, have a descriptor and have a
        // non-empty name. The hint is omitted when nothing is missing.
        var qui = pieces
            .Where(id => !portes.Contains(id) && ItemDescriptor.TryGet(id, out _))
            .Select(id => ItemDescriptor.Get(id)?.Name)
            .Where(nom => !string.IsNullOrEmpty(nom))
            .ToList();
        if (qui.Count > 0)
        {
            bulle.Aides.Add(Strings.Inventaire.SetMissing.ToString(string.Join(", ", qui)));
        }

        return bulle;
    }

    /// <summary>
    /// La bulle de la puissance : son titre et son explication.
    /// </summary>
    private static Frame BullePuissance(Character me) =>
        new()
        {
            Nom = Strings.Personnage.PowerHeading,
            Couleur = TechniqueArt.Cyan,
            CouleurNom = TechniqueArt.Text,
            Sorte = Strings.Inventaire.PowerScouter,
            Texte = Strings.Inventaire.PowerExplained,
        };
}
