/*
 * Checks that an animated tile picks its frame from the clock and offsets that frame by the tile's
 * place within the pattern's width.
 */
using Intersect.Client.Maps;
using Xunit;

namespace Intersect.Tests.World;

public sealed class TuilesAnimeesTests
{
    [Fact]
    public void The_frame_follows_the_clock_and_the_tile_keeps_its_place_in_the_pattern()
    {
        var animation = new TuilesAnimees.Animation
        {
            Largeur = 2,
            Duree = 250,
            Images = [("eau.png", 0, 4), ("eau.png", 2, 4), ("eau2.png", 0, 0)],
        };

        // 0..249 ms the first frame, 250..499 the second, then the third; 750 ms loops back.
        Assert.Equal(("eau.png", 1, 4), TuilesAnimees.Image(animation, 1, 0, 100));
        // At 260 ms the second frame starts at (2,4). The tile's place (1,1) in the two-wide
        // pattern is added to it, giving (3,5).
        Assert.Equal(("eau.png", 3, 5), TuilesAnimees.Image(animation, 1, 1, 260));
        Assert.Equal(("eau2.png", 0, 0), TuilesAnimees.Image(animation, 0, 0, 740));
        Assert.Equal(("eau.png", 0, 4), TuilesAnimees.Image(animation, 0, 0, 750));
    }
}
