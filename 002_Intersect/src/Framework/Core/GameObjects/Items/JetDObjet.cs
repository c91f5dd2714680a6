using Intersect.Enums;
using Intersect.GameObjects.Ranges;

namespace Intersect.Framework.Core.GameObjects.Items;

/// <summary>Jet d'objet : rareté roulée à la création, depuis la qualité des stats et le plafond du modèle.</summary>
public static class JetDObjet
{
    /// <summary>Étoiles maximales mécaniques (Parfait).</summary>
    public const int PlafondMaximum = 4;

    /// <summary>Stats roulables d'un modèle, avec leur fourchette (bas/haut non clampés : la qualité des stats les normalise).</summary>
    public static IEnumerable<(Stat Stat, int BasMin, int HautMax)> Fourchettes(ItemDescriptor? descriptor)
    {
        if (descriptor?.EquipmentProperties?.StatRanges is not { } statRanges)
        {
            yield break;
        }

        // The dictionary is copied to an array first, so the lazy enumeration does not walk the
        // live collection while callers iterate; flat or inverted ranges are skipped, which also
        // keeps the later division by (high - low) away from zero.
        foreach (var (stat, plage) in Enumerable.ToArray(statRanges))
        {
            if (plage != null && plage.HighRange > plage.LowRange)
            {
                yield return (stat, plage.LowRange, plage.HighRange);
            }
        }
    }

    /// <summary>Le modèle roule-t-il au moins une stat ?</summary>
    public static bool ADesJets(ItemDescriptor? descriptor) => Fourchettes(descriptor).Any();

    /// <summary>
    /// Qualité des stats dans [0;1] (1 = chaque stat au maximum, 0.5 = tout au milieu), nulle si le modèle ne roule aucune stat.
    /// </summary>
    public static double? Qualite(ItemDescriptor? descriptor, ItemProperties? properties)
    {
        if (properties?.StatModifiers is not { } modifiers)
        {
            return null;
        }

        double somme = 0;
        int compte = 0;
        foreach (var (stat, basMin, haut) in Fourchettes(descriptor))
        {
            var index = (int)stat;
            // Stats beyond the modifier array are ignored rather than counted as zero; the
            // unsigned cast also rejects negative indexes.
            if ((uint)index < modifiers.Length)
            {
                // Each stat is normalised and clamped, e.g. a roll of 7 in range 4..10 gives
                // (7-4)/6 = 0.5; values outside the range count as 0 or 1.
                somme += Math.Clamp((double)(modifiers[index] - basMin) / (haut - basMin), 0, 1);
                compte++;
            }
        }

        return compte == 0 ? null : somme / compte;
    }

    /// <summary>
    /// The tolerance lets an average of exact maxima that lands just under 1 still count as
    /// perfect.
    /// </summary>
    public static bool EstParfait(double? qualite) => qualite >= 0.9999;

    /// <summary>Étoiles maximales atteignables par ce modèle (0 s'il ne roule rien ou sous rareté 2, sinon sa rareté cappée à 4).</summary>
    public static int Plafond(ItemDescriptor? descriptor)
    {
        if (descriptor == null || descriptor.Rarity < 2 || !ADesJets(descriptor))
        {
            return 0;
        }

        return Math.Min(descriptor.Rarity, PlafondMaximum);
    }

    /// <summary>Bornes mécaniques d'un plafond (fraction de qualité requise), croissantes, vides hors tableau.</summary>
    public static double[] Bornes(int plafond)
    {
        if (Options.Instance?.Items?.RarityRollBands is { } bands
            && bands.TryGetValue(plafond, out var valeurs)
            && valeurs is { Count: > 0 })
        {
            // Configured bands are percentages, so 25 becomes 0.25; sorting lets the star count
            // and the intervals rely on ascending order.
            return valeurs.Select(borne => Math.Clamp(borne / 100, 0, 1)).OrderBy(borne => borne).ToArray();
        }

        return [];
    }

    /// <summary>
    /// Étoiles rolées capées par le plafond, ou la rareté du modèle s'il ne roule rien.
    /// </summary>
    public static int Rarete(ItemDescriptor? descriptor, ItemProperties? properties)
    {
        if (descriptor == null)
        {
            return 0;
        }

        var plafond = Plafond(descriptor);
        var bornes = Bornes(plafond);
        // With no ceiling, no bands or no rolled stats, the descriptor's own rarity is returned
        // unchanged.
        if (plafond == 0 || bornes.Length == 0 || Qualite(descriptor, properties) is not { } qualite)
        {
            return descriptor.Rarity;
        }

        // One star plus one per band reached, e.g. bands 0.25/0.5/0.75 and quality 0.6 give 3
        // stars; the epsilon keeps a quality exactly on a band from falling below it.
        var etoiles = 1 + bornes.Count(borne => qualite >= borne - 1e-9);
        return Math.Min(etoiles, plafond);
    }

    /// <summary>
    /// Intervalle possible du stat roulé pour une rareté : de la borne de l'étoile inférieure jusque sous la borne suivante.
    /// </summary>
    public static (int Bas, int Haut) Intervalle(int bas, int haut, int plafond, int rarete)
    {
        var bornes = Bornes(plafond);
        var etendue = haut - bas;
        if (etendue <= 0 || bornes.Length == 0)
        {
            return (bas, Math.Max(bas, haut));
        }

        // Rarity is clamped to 1..bands+1, so out-of-range stars map to the lowest or highest
        // interval.
        var index = Math.Clamp(rarete, 1, bornes.Length + 1) - 1;
        double estime = index == 0 ? 0 : bornes[index - 1];
        var low = bas + (int)Math.Ceiling(estime * etendue - 1e-9);
        // High stops one point below the next band, e.g. range 0..100 with bands 0.25/0.5 and
        // rarity 2 gives 25..49; the top star reaches the range maximum.
        var high = index >= bornes.Length ? haut : bas + (int)Math.Ceiling(bornes[index] * etendue - 1e-9) - 1;
        low = Math.Clamp(low, bas, haut);
        high = Math.Clamp(high, bas, haut);
        // Rounding can put high below low on narrow ranges, so low is kept as the floor.
        return (low, Math.Max(low, high));
    }
}
