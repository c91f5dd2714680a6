/*
 * Pins the edge rules of Rectangle and FloatRect. An intersection keeps the overlap, or is empty
 * when there is none. Containment counts the left and top edges and leaves out the right and
 * bottom ones.
 */
using Intersect.Client.Framework.GenericClasses;
using Xunit;

namespace Intersect.Tests.Framework;

public class RectangleTests
{
    [Fact]
    public void IntersectKeepsTheOverlapAndIsEmptyWithoutOne()
    {
        var band = new Rectangle(10, 20, 100, 2);

        // The band spans x 10 to 110 and the other starts at x 50, so the overlap is x 50 to 110
        // (width 60) on the band's rows.
        Assert.Equal(new Rectangle(50, 20, 60, 2), Rectangle.Intersect(band, new Rectangle(50, 0, 300, 300)));
        // The two only touch at x 110, which gives width 0.
        Assert.Equal(0, Rectangle.Intersect(band, new Rectangle(110, 20, 10, 2)).Width);
        // The band covers y 20 to 22 and the other starts at y 30, so with no overlap at all the
        // result equals Empty.
        Assert.Equal(Rectangle.Empty, Rectangle.Intersect(band, new Rectangle(0, 30, 500, 5)));
    }

    [Fact]
    public void EdgesCountOnTheLeftAndTopOnly()
    {
        var slot = new Rectangle(0, 0, 32, 32);

        Assert.True(slot.Contains(0, 0));
        Assert.True(slot.Contains(31, 31));
        Assert.False(slot.Contains(32, 10));
        Assert.False(slot.Contains(10, 32));
        Assert.False(slot.IntersectsWith(new Rectangle(32, 0, 32, 32)));
        Assert.True(slot.IntersectsWith(new Rectangle(31, 31, 32, 32)));

        var box = new FloatRect(0f, 0f, 1.5f, 1.5f);
        Assert.True(box.IntersectsWith(new FloatRect(1.4f, 1.4f, 1f, 1f)));
        Assert.False(box.IntersectsWith(new FloatRect(1.5f, 0f, 1f, 1f)));
        // Compared to five decimals, because 1.5 minus 1.4 is not exact in floating point.
        Assert.Equal(new FloatRect(1.4f, 1.4f, 0.1f, 0.1f).Width, FloatRect.Intersect(box, new FloatRect(1.4f, 1.4f, 1f, 1f)).Width, 5);
    }
}
