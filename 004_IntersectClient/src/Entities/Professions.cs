using Intersect.Client.Core;
using Intersect.Client.General;
using Intersect.Client.Localization;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Framework.Core.GameObjects.Crafting;
using Intersect.Framework.Core.GameObjects.Resources;

namespace Intersect.Client.Entities;

/// <summary>
/// Names, labels, icons and colours of the nine professions, on the client where the language is.
/// </summary>
public static class Professions
{
    /// <summary>
    /// Profession indices run 0..Count-1; the first HarvestCount come from harvesting tools.
    /// </summary>
    public const int Count = 9;
    public const int HarvestCount = 4;
    public const int Hunter = 4;
    public const int GatheringCount = 5;

    // The harvesting professions, numbered as the tools that use them (ResourceDescriptor.ResourceTool).
    public const int BucheronId = 0;
    public const int MineurId = 1;
    public const int HerboristeId = 2;
    public const int PecheurId = 3;

    public static bool IsValid(int profession) => profession is >= 0 and < Count;

    public static bool IsCrafting(int profession)
    {
        // Which professions count as crafting is decided by MetiersArtisanat, not by the ranges in
        // this class.
        return MetiersArtisanat.EstArtisanat(profession);
    }

    public static string Name(int profession) => profession switch
    {
        0 => Strings.Professions.Woodcutter,
        1 => Strings.Professions.Miner,
        2 => Strings.Professions.Gatherer,
        3 => Strings.Professions.Fisher,
        4 => Strings.Professions.Hunter,
        5 => Strings.Professions.Blacksmith,
        6 => Strings.Professions.Cook,
        7 => Strings.Professions.Apothecary,
        8 => Strings.Professions.Engineer,
        _ => string.Empty,
    };

    /// <summary>The short line shown under the profession's name.</summary>
    public static string Subtitle(int profession) => profession switch
    {
        0 => Strings.Professions.WoodcutterSubtitle,
        1 => Strings.Professions.MinerSubtitle,
        2 => Strings.Professions.GathererSubtitle,
        3 => Strings.Professions.FisherSubtitle,
        4 => Strings.Professions.HunterSubtitle,
        5 => Strings.Professions.BlacksmithSubtitle,
        6 => Strings.Professions.CookSubtitle,
        7 => Strings.Professions.ApothecarySubtitle,
        8 => Strings.Professions.EngineerSubtitle,
        _ => string.Empty,
    };

    /// <summary>The word for what the profession's figure means: a speed, or a chance for the craftsmen.</summary>
    public static string SpeedLabel(int profession) => profession switch
    {
        0 => Strings.Professions.WoodcutterSpeed,
        1 => Strings.Professions.MinerSpeed,
        2 => Strings.Professions.GathererSpeed,
        3 => Strings.Professions.FisherSpeed,
        4 => Strings.Professions.HunterSpeed,
        >= 5 and < Count => Strings.Professions.PreciseChance,
        _ => string.Empty,
    };

    /// <summary>The workshop a crafting profession works at; empty for any other profession.</summary>
    public static string Workshop(int profession) => profession switch
    {
        5 => Strings.Professions.BlacksmithWorkshop,
        6 => Strings.Professions.CookWorkshop,
        7 => Strings.Professions.ApothecaryWorkshop,
        8 => Strings.Professions.EngineerWorkshop,
        _ => string.Empty,
    };

    /// <summary>The icon file of the profession; the first profession's for an unknown one.</summary>
    public static string Icon(int profession) => IsValid(profession) ? Icons[profession] : Icons[0];

    /// <summary>
    /// Ordered by profession index; Icon and Tint index these arrays directly, so both must keep
    /// Count entries in this order.
    /// </summary>
    private static readonly string[] Icons =
    [
        "buche_bois.png",
        "pierre.png",
        "herbe_medicinale.png",
        "poisson_paozu.png",
        "viande_dinosaure.png",
        "gants_combat.png",
        "poisson_grille.png",
        "fiole_soin.png",
        "capsule.png",
    ];

    /// <summary>The profession's own colour; the first profession's for an unknown one.</summary>
    public static Color Tint(int profession) => IsValid(profession) ? Colors[profession] : Colors[0];

    // One colour per profession, matching its icon.
    private static readonly Color[] Colors = new Color[Count]
    {
        new Color(255, 232, 176, 100), // buche_bois.png, amber.
        new Color(255, 174, 189, 208), // pierre.png, worked stone.
        new Color(255, 143, 212, 110), // herbe_medicinale.png.
        new Color(255, 98, 201, 239), // poisson_paozu.png.
        new Color(255, 224, 122, 90), // viande_dinosaure.png, meat.
        new Color(255, 255, 154, 82), // gants_combat.png, hot metal.
        new Color(255, 245, 207, 106), // poisson_grille.png, butter and heat.
        new Color(255, 142, 214, 124), // fiole_soin.png, reagent.
        new Color(255, 98, 201, 239), // capsule.png.
    };

    /// <summary>A value for display with one decimal in French format, trailing zero cut.</summary>
    public static string Percent(double value)
    {
        // Rounded to one decimal before choosing the format: 12.96 becomes 13.0 and prints as
        // "13"; 12.34 prints as "12,3".
        var rounded = Math.Round(value, 1);
        return rounded.ToString(
            Math.Abs(rounded % 1) < 0.05 ? "0" : "0.0",
            System.Globalization.CultureInfo.GetCultureInfo("fr-FR")
        );
    }

    /// <summary>The profession a harvestable belongs to, read off its tool; -1 is one nobody harvests.</summary>
    public static int Of(ResourceDescriptor? descriptor)
    {
        // Any tool outside 0..HarvestCount-1, or a null descriptor, gives -1.
        return descriptor?.Tool is >= 0 and < HarvestCount ? descriptor.Tool : -1;
    }
}
