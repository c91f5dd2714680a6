using Intersect.Client.Core;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;
using Intersect.Framework.Core;

namespace Intersect.Client.Maps;

public partial class MapInstance
{
    /// <summary>Le cadre de la carte dans le monde, en pixels.</summary>
    public FloatRect Bounds => new(
        X,
        Y,
        Options.Instance.Map.MapWidth * Options.Instance.Map.TileWidth,
        Options.Instance.Map.MapHeight * Options.Instance.Map.TileHeight
    );

    /// <summary>
    /// Dessine ces calques, dans cet ordre, pour les cases que la vue montre : chaque tuile entière, ou
    /// l'autotuile en quatre quarts.
    /// </summary>
    public void DrawLayers(IEnumerable<string> layers)
    {
        if (!IsLoaded || IsDisposed)
        {
            return;
        }

        var tileWidth = Options.Instance.Map.TileWidth;
        var tileHeight = Options.Instance.Map.TileHeight;
        var view = Graphics.CurrentView;
        var x0 = Math.Max(0, (int)MathF.Floor((view.X - X) / tileWidth));
        var y0 = Math.Max(0, (int)MathF.Floor((view.Y - Y) / tileHeight));
        var x1 = Math.Min(Options.Instance.Map.MapWidth - 1, (int)MathF.Floor((view.X + view.Width - X) / tileWidth));
        var y1 = Math.Min(Options.Instance.Map.MapHeight - 1, (int)MathF.Floor((view.Y + view.Height - Y) / tileHeight));
        if (x0 > x1 || y0 > y1)
        {
            return;
        }

        var halfWidth = tileWidth / 2f;
        var halfHeight = tileHeight / 2f;

        foreach (var layer in layers)
        {
            // Un calque peint d'une pièce remplace ses tuiles, dès que son image est posée.
            if (SolsPeints.Texture(Id, layer) is { } peint)
            {
                Graphics.DrawGameTexture(peint, new FloatRect(0, 0, peint.Width, peint.Height), Bounds, Color.White);
                continue;
            }

            if (!Layers.TryGetValue(layer, out var tiles) || !Autotiles.Layers.TryGetValue(layer, out var autotiles))
            {
                continue;
            }

            for (var y = y0; y <= y1; y++)
            {
                for (var x = x0; x <= x1; x++)
                {
                    var tile = tiles[x, y];
                    if (tile.TilesetTexture is not IGameTexture tileset)
                    {
                        continue;
                    }

                    var left = X + x * tileWidth;
                    var top = Y + y * tileHeight;
                    var autotile = autotiles[x, y];

                    if (autotile.RenderState == MapAutotiles.RENDER_STATE_NORMAL)
                    {
                        var (planche, caseX, caseY) = (tileset, tile.X, tile.Y);
                        if (TuilesAnimees.Trouver(tileset.Name, tile.X, tile.Y, out var animation, out var dx, out var dy))
                        {
                            var (image, imageX, imageY) = TuilesAnimees.Image(animation!, dx, dy, Timing.Global.Milliseconds);
                            (planche, caseX, caseY) = (Globals.ContentManager?.GetTexture(TextureType.Tileset, image) ?? tileset, imageX, imageY);
                        }

                        Graphics.DrawGameTexture(
                            planche,
                            new FloatRect(caseX * tileWidth, caseY * tileHeight, tileWidth, tileHeight),
                            new FloatRect(left, top, tileWidth, tileHeight),
                            Color.White
                        );

                        continue;
                    }

                    if (autotile.RenderState != MapAutotiles.RENDER_STATE_AUTOTILE)
                    {
                        continue;
                    }

                    for (var quarter = 1; quarter <= 4; quarter++)
                    {
                        var piece = autotile.QuarterTile[quarter];
                        Graphics.DrawGameTexture(
                            tileset,
                            new FloatRect(piece.X, piece.Y, halfWidth, halfHeight),
                            new FloatRect(left + (quarter is 2 or 4 ? halfWidth : 0), top + (quarter is 3 or 4 ? halfHeight : 0), halfWidth, halfHeight),
                            Color.White
                        );
                    }
                }
            }
        }
    }
}
