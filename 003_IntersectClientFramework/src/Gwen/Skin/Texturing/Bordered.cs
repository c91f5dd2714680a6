using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;

namespace Intersect.Client.Framework.Gwen.Skin.Texturing;

/// <summary>
/// A nine-patch: a part of a texture whose corners keep their size, whose edges stretch along one
/// side and whose middle stretches both ways, to frame any rectangle.
/// </summary>
public struct Bordered
{
    private readonly IGameTexture _texture;

    private readonly int _x;

    private readonly int _y;

    private readonly int _width;

    private readonly int _height;

    private readonly Margin _margin;

    public Bordered(IGameTexture texture, int x, int y, int width, int height, Margin margin)
    {
        _texture = texture;
        _x = x;
        _y = y;
        _width = width;
        _height = height;
        _margin = margin;
    }

    /// <summary>Draws the patch over a local rectangle, tinted.</summary>
    public void Draw(Renderer.Base renderer, Rectangle rect, Color color)
    {
        if (_texture == null || _texture.Width <= 0 || _texture.Height <= 0)
        {
            return;
        }

        // Corners shrink together when the rectangle is smaller than the two borders.
        var left = Math.Min(_margin.Left, rect.Width / 2);
        var right = Math.Min(_margin.Right, rect.Width - left);
        var top = Math.Min(_margin.Top, rect.Height / 2);
        var bottom = Math.Min(_margin.Bottom, rect.Height - top);

        int[] targetX = [rect.X, rect.X + left, rect.X + rect.Width - right, rect.X + rect.Width];
        int[] targetY = [rect.Y, rect.Y + top, rect.Y + rect.Height - bottom, rect.Y + rect.Height];
        int[] sourceX = [_x, _x + _margin.Left, _x + _width - _margin.Right, _x + _width];
        int[] sourceY = [_y, _y + _margin.Top, _y + _height - _margin.Bottom, _y + _height];

        for (var row = 0; row < 3; row++)
        {
            for (var column = 0; column < 3; column++)
            {
                var target = new Rectangle(
                    targetX[column],
                    targetY[row],
                    targetX[column + 1] - targetX[column],
                    targetY[row + 1] - targetY[row]
                );
                if (target.Width <= 0 || target.Height <= 0)
                {
                    continue;
                }

                renderer.DrawTexturedRect(
                    _texture,
                    target,
                    color,
                    sourceX[column] / (float)_texture.Width,
                    sourceY[row] / (float)_texture.Height,
                    sourceX[column + 1] / (float)_texture.Width,
                    sourceY[row + 1] / (float)_texture.Height
                );
            }
        }
    }
}
