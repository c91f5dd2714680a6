/*
 * Checks the screen-to-world conversion and the screen-size scale table, both of which read static
 * Graphics state.
 */
using Intersect.Client.Core;
using Intersect.Client.Framework.GenericClasses;
using Xunit;

namespace Intersect.Tests.ClientCore;

[Collection(ClientCoreCollection.Name)]
public class ViewTests
{
    [Fact]
    public void AScreenPointLandsInTheWorldThroughTheViewAndItsZoom()
    {
        Graphics.CurrentView = new FloatRect(100, 50, 640, 360);
        Graphics.WorldScale = 2f;

        // Divided by the zoom and offset by the view: 40 / 2 + 100 = 120 and 20 / 2 + 50 = 60.
        var world = Graphics.ConvertToWorldPoint(new Pointf(40, 20));

        Assert.Equal(120f, world.X);
        Assert.Equal(60f, world.Y);
    }

    [Theory]
    [InlineData(1280, 720, 1f)]
    [InlineData(1920, 1080, 1.5f)]
    [InlineData(1920, 720, 1f)]
    [InlineData(800, 600, 1f)]
    [InlineData(7680, 4320, 3f)]
    public void TheScaleFollowsTheScreenByHalfStepsFromOneToThree(int width, int height, float scale)
    {
        // 1920×720 stays at 1 while 1920×1080 reaches 1.5, so width alone does not raise the
        // scale; 800×600 is held at one and 7680×4320 at three.
        Assert.Equal(scale, Graphics.ScaleFor(width, height));
    }
}
