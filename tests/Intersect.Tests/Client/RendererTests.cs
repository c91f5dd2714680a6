using System.Runtime.CompilerServices;

using Intersect.Client.MonoGame.Graphics;
using Xunit;

namespace Intersect.Tests.Client;

public class RendererTests
{
    [Fact]
    public void TheTextHeightIsTheFontsLineSoABigTitlesCapitalsFallInTheBandItIsSlicedIn()
    {
        var ttf = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "../../../../../004_IntersectClient/resources/fonts/dejavusans.ttf"));
        var font = new MonoFont("dejavusans", ttf);
        // Measuring needs no graphics device: the renderer is taken as it is, unbuilt.
        var renderer = (MonoRenderer)RuntimeHelpers.GetUninitializedObject(typeof(MonoRenderer));

        var line = renderer.MeasureText("KAMEHAMEHA SUPÉRIEUR", font, 40, 1f).Y;
        var (_, bottom) = renderer.MeasureTextInk("KAMEHAMEHA", font, 40, 1f);

        // TechniqueArt.Styled slices the band from 18 % to 86 % of the measured line: the capitals'
        // feet stand in it, and the line is the same whatever the text's ink.
        Assert.InRange(bottom, line * 0.5f, line * 0.86f);
        Assert.Equal(line, renderer.MeasureText("Échouée", font, 40, 1f).Y);
    }
}
