using System.Globalization;
using Intersect.Client.Localization;
using Intersect.Framework.Core.GameObjects.Panoplies;

namespace Intersect.Client.Interface.Game.DescriptionWindows;

/// <summary>
/// La description d'un objet : ce que donne un palier de panoplie, ligne à ligne.
/// </summary>
public partial class ItemDescriptionWindow
{
    /// <summary>
    /// Ce qu'apporte un palier : chaque statistique, chaque jauge et l'effet qu'il ajoute, « Force +5 »,
    /// « PV +50 », « Expérience +10 % ».
    /// </summary>
    public static IEnumerable<string> Lignes(PanoplieBonus palier)
    {
        for (var stat = 0; stat < palier.Stats.Length; stat++)
        {
            if (palier.Stats[stat] != 0)
            {
                yield return $"{Nom(Strings.ItemDescription.Stats, stat)} {Signe(palier.Stats[stat])}";
            }
        }

        for (var vital = 0; vital < palier.Vitals.Length; vital++)
        {
            if (palier.Vitals[vital] != 0)
            {
                yield return $"{Nom(Strings.ItemDescription.Vitals, vital)} {Signe(palier.Vitals[vital])}";
            }
        }

        if (palier.EffectPercentage != 0)
        {
            yield return $"{Nom(Strings.ItemDescription.BonusEffects, (int)palier.Effect)} {Signe(palier.EffectPercentage)} %";
        }
    }

    private static string Nom(Dictionary<int, Intersect.Localization.LocalizedString> noms, int index) =>
        noms.TryGetValue(index, out var nom) ? nom.ToString() : index.ToString(CultureInfo.InvariantCulture);

    private static string Signe(long valeur) => (valeur < 0 ? "-" : "+") + Math.Abs(valeur).ToString(CultureInfo.InvariantCulture);
}
