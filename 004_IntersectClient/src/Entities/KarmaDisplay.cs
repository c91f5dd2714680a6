using Intersect.Client.Core;
using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.General;
using Intersect.Client.Localization;
using Intersect.Config;

namespace Intersect.Client.Entities;

/// <summary>Affichage d'un joueur selon son <see cref="KarmaTier"/> : couleur du nom et libellé du statut.</summary>
public static class KarmaDisplay
{
    /// <summary>
    /// Rouge pour le nom d'un joueur agresseur.
    /// </summary>
    public static readonly Color AggressorColor = new(255, 232, 64, 64);

    /// <summary>
    /// Couleurs des noms selon le statut.
    /// </summary>
    public static LabelColor NameColors(KarmaTier tier) =>
        CustomColors.Names.Players.TryGetValue(
            tier switch
            {
                KarmaTier.Hero => nameof(KarmaTier.Hero),
                KarmaTier.Suspect => nameof(KarmaTier.Suspect),
                KarmaTier.Criminal => nameof(KarmaTier.Criminal),
                _ => "Normal",
            },
            out var color)
            ? color
            : CustomColors.Names.Players["Normal"];

    /// <summary>
    /// Any tier not listed, including the normal one, is shown with the Neutral label. This differs
    /// from NameColors, which looks up the "Normal" key for those tiers. Adding a new tier
    /// therefore needs an arm here, or it silently reads as Neutral.
    /// </summary>
    public static string TierName(KarmaTier tier) =>
        tier switch
        {
            KarmaTier.Hero => Strings.Karma.Hero,
            KarmaTier.Suspect => Strings.Karma.Suspect,
            KarmaTier.Criminal => Strings.Karma.Criminal,
            _ => Strings.Karma.Neutral,
        };
}
