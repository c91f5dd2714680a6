/*
 * Checks the client's localised strings. It tests that every formatted text listed in Formats
 * shows each argument its callers pass, that the clock help leaves no empty parentheses, how key
 * names are built, and how quantities are abbreviated. The tests join the Localisation collection,
 * declared at the end of the file, because other tests in it replace Strings entries and reload
 * the language.
 */
using Intersect.Client.Localization;
using Intersect.Localization;
using Xunit;
using Keys = Intersect.Client.Framework.GenericClasses.Keys;

namespace Intersect.Tests.Localization;

[Collection(LocalisationCollection.Name)]
public class StringsTests
{
    /// <summary>Textes formatés par leurs appelants, avec le nombre d'arguments qu'ils passent.</summary>
    public static TheoryData<string, int> Formats => new()
    {
        { nameof(Strings.Calendar.ClockDate), 3 },
        { nameof(Strings.Calendar.FirstOfMonth), 2 },
        { nameof(Strings.Dungeons.ScaleGroupDifficulty), 5 },
        { nameof(Strings.Dungeons.BannerRoomDifficulty), 4 },
        { nameof(Strings.TeachingsScreen.RoleMainAndSecondary), 7 },
        { nameof(Strings.TeachingsScreen.WhyTierLocked), 4 },
        { nameof(Strings.Guilds.ActivityPromoted), 3 },
        { nameof(Strings.Inventaire.VitalExplained), 4 },
        { nameof(Strings.Inventaire.VerdictMixed), 3 },
        { nameof(Strings.Personnage.PreviewGaps), 1 },
        { nameof(Strings.RubanRouge.FooterCount), 4 },
        { nameof(Strings.WorldBoss.Rank), 4 },
        { nameof(Strings.Market.ResultSold), 3 },
    };

    /// <summary>
    /// Maps each name in Formats back to its string. A name added to Formats without a case here
    /// throws ArgumentOutOfRangeException and fails that row.
    /// </summary>
    private static LocalizedString Texte(string nom) => nom switch
    {
        nameof(Strings.Calendar.ClockDate) => Strings.Calendar.ClockDate,
        nameof(Strings.Calendar.FirstOfMonth) => Strings.Calendar.FirstOfMonth,
        nameof(Strings.Dungeons.ScaleGroupDifficulty) => Strings.Dungeons.ScaleGroupDifficulty,
        nameof(Strings.Dungeons.BannerRoomDifficulty) => Strings.Dungeons.BannerRoomDifficulty,
        nameof(Strings.TeachingsScreen.RoleMainAndSecondary) => Strings.TeachingsScreen.RoleMainAndSecondary,
        nameof(Strings.TeachingsScreen.WhyTierLocked) => Strings.TeachingsScreen.WhyTierLocked,
        nameof(Strings.Guilds.ActivityPromoted) => Strings.Guilds.ActivityPromoted,
        nameof(Strings.Inventaire.VitalExplained) => Strings.Inventaire.VitalExplained,
        nameof(Strings.Inventaire.VerdictMixed) => Strings.Inventaire.VerdictMixed,
        nameof(Strings.Personnage.PreviewGaps) => Strings.Personnage.PreviewGaps,
        nameof(Strings.RubanRouge.FooterCount) => Strings.RubanRouge.FooterCount,
        nameof(Strings.WorldBoss.Rank) => Strings.WorldBoss.Rank,
        nameof(Strings.Market.ResultSold) => Strings.Market.ResultSold,
        _ => throw new ArgumentOutOfRangeException(nameof(nom)),
    };

    [Theory]
    [MemberData(nameof(Formats))]
    public void UnTexteFormateMontreChaqueArgumentQueSonAppelPasse(string nom, int arguments)
    {
        // Builds one distinct marker per argument. For ClockDate with 3 they are "<0>", "<1>" and
        // "<2>", so any placeholder the text leaves out shows up as a missing marker.
        var marques = Enumerable.Range(0, arguments).Select(indice => (object)$"<{indice}>").ToArray();

        var texte = Texte(nom).ToString(marques);

        Assert.All(marques, marque => Assert.Contains((string)marque, texte));
    }

    [Fact]
    public void LHorlogeSansToucheNeGardePasDeParentheses()
    {
        // MiniMapPanel formate l'aide avec une touche vide puis retire « () ».
        Assert.DoesNotContain("()", Strings.Calendar.ClockClick.ToString(string.Empty).Replace(" ()", string.Empty));
    }

    [Fact]
    public void UneToucheSeNommeAvecSonModificateurEtUneToucheInconnueNAPasDeNom()
    {
        // With no modifier only the key's name shows; Shift adds the "Maj + " prefix. Return and
        // Enter must be named alike.
        Assert.Equal("R", Strings.Keys.FormatKeyName(Keys.None, Keys.R));
        Assert.Equal("Maj + R", Strings.Keys.FormatKeyName(Keys.Shift, Keys.R));
        Assert.Equal(Strings.Keys.FormatKeyName(Keys.None, Keys.Return), Strings.Keys.FormatKeyName(Keys.None, Keys.Enter));
        // Touches laisse le jeton brut sur cette exception.
        Assert.Throws<KeyNotFoundException>(() => Strings.Keys.FormatKeyName(Keys.None, (Keys)7));
    }

    [Fact]
    public void UneQuantiteSAbregeEnKMEtG()
    {
        // 950 stays as it is. 1,500 gives one decimal with a comma, 1,5k. 999,999 gives 999k, not
        // rounded up to the next unit. A whole value such as three billion shows no decimal.
        Assert.Equal("950", Strings.FormatQuantityAbbreviated(950));
        Assert.Equal("1,5k", Strings.FormatQuantityAbbreviated(1_500));
        Assert.Equal("999k", Strings.FormatQuantityAbbreviated(999_999));
        Assert.Equal("2,4M", Strings.FormatQuantityAbbreviated(2_400_000));
        Assert.Equal("3G", Strings.FormatQuantityAbbreviated(3_000_000_000));
    }
}

/// <summary>
/// Parallelisation is disabled, so tests in this collection do not run alongside other collections
/// while Strings and the language are being swapped.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public class LocalisationCollection
{
    public const string Name = "Localisation";
}
