/*
 * Checks that a numbered hole is counted once however often it appears, that doubled braces make
 * no hole, and that converting to string gives back the raw pattern.
 */
using Intersect.Localization;

using Xunit;

namespace Intersect.Tests.Core;

public class LocalizedStringTests
{
    [Fact]
    public void HolesAreCountedOnceAndFilledInOrder()
    {
        var texte = new LocalizedString("{00} gagne {01} zénis, {00} !");
        Assert.Equal(2, texte.ArgumentCount);
        Assert.Equal("Goku gagne 50 zénis, Goku !", texte.ToString("Goku", 50));
        Assert.Equal(0, new LocalizedString("{{00}} n'est pas un trou").ArgumentCount);
        string brut = texte;
        Assert.Equal("{00} gagne {01} zénis, {00} !", brut);
    }
}
