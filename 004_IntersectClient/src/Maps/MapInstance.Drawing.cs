/*
 * Draws a map's tile layers for the part of the world the current view shows. DrawLayers turns the
 * view into a range of cells, then handles each layer in the given order: a painted image for the
 * whole layer replaces its tiles, otherwise each cell is drawn either as one whole tile, possibly
 * swapped for an animation frame and overlaid with a scrolling waterfall, or as four autotile
 * quarters taken from the layer's MapAutotiles entry. CasseAuDessin is called once per draw and
 * keeps _casseDessines in step. Cells covered by ready casse objects are skipped, and Casse draws
 * those objects after the layer's tiles.
 */
using Intersect.Client.Core;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;
using Intersect.Framework.Core;
using Intersect.Framework.Core.GameObjects.Casse;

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
        // Floor rather than truncation keeps partly visible cells: with view.X - X = -10 and
        // 32-pixel tiles, the floor is -1, which is then clamped to column 0.
        var x0 = Math.Max(0, (int)MathF.Floor((view.X - X) / tileWidth));
        var y0 = Math.Max(0, (int)MathF.Floor((view.Y - Y) / tileHeight));
        // x1 and y1 are inclusive and are clamped to the map's last column and last row.
        var x1 = Math.Min(Options.Instance.Map.MapWidth - 1, (int)MathF.Floor((view.X + view.Width - X) / tileWidth));
        var y1 = Math.Min(Options.Instance.Map.MapHeight - 1, (int)MathF.Floor((view.Y + view.Height - Y) / tileHeight));
        // An inverted range means the view does not overlap this map.
        if (x0 > x1 || y0 > y1)
        {
            return;
        }

        var halfWidth = tileWidth / 2f;
        var halfHeight = tileHeight / 2f;
        // Computed once and shared by every layer drawn in this call.
        var casses = CasseAuDessin();

        foreach (var layer in layers)
        {
            // Un calque peint d'une pièce remplace ses tuiles, dès que son image est posée.
            if (SolsPeints.Texture(Id, layer) is { } peint)
            {
                // The whole painted texture is stretched over the map's bounds.
                Graphics.DrawGameTexture(peint, new FloatRect(0, 0, peint.Width, peint.Height), Bounds, Color.White);
                continue;
            }

            // A layer draws only when both its tiles and its autotiles exist, so it stays blank
            // until InitAutotiles has run.
            if (!Layers.TryGetValue(layer, out var tiles) || !Autotiles.Layers.TryGetValue(layer, out var autotiles))
            {
                continue;
            }

            for (var y = y0; y <= y1; y++)
            {
                for (var x = x0; x <= x1; x++)
                {
                    var tile = tiles[x, y];
                    // The == true also covers a null casses, which leaves every cell drawable.
                    if (tile.TilesetTexture is not IGameTexture tileset || casses?.Cases.Contains((layer, x, y)) == true)
                    {
                        continue;
                    }

                    var left = X + x * tileWidth;
                    var top = Y + y * tileHeight;
                    var autotile = autotiles[x, y];

                    if (autotile.RenderState == MapAutotiles.RENDER_STATE_NORMAL)
                    {
                        var (planche, caseX, caseY) = (tileset, tile.X, tile.Y);
                        // An animated tile swaps in the frame for the current global time; if the
                        // content manager or the frame texture is missing, the original tileset is
                        // kept.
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
                        // Runs on the sheet and cell actually drawn, so an animation frame can
                        // also carry a waterfall.
                        DrawFallingWater(planche, caseX, caseY, left, top, tileWidth, tileHeight);

                        continue;
                    }

                    if (autotile.RenderState != MapAutotiles.RENDER_STATE_AUTOTILE)
                    {
                        continue;
                    }

                    // QuarterTile entries 1 to 4 hold source pixel corners; quarters 2 and 4 land
                    // in the right half, and quarters 3 and 4 in the lower half.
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

            // Drawn after this layer's cells, so the objects cover the cells that were skipped.
            if (casses is { } objets)
            {
                foreach (var objet in objets.Objets)
                {
                    Casse.DessinerObjet(this, objets.Carte, objet, layer);
                }
            }

            if (Options.Instance.Map.Layers.LowerLayers.Contains(layer))
            {
                Meteo.DessinerChutesDeLaCouche(this, layer);
            }
        }
    }

    /// <summary>
    /// Les objets touchés que la casse dessine à la place de leurs tuiles (ceux dont le rendu est prêt), et les
    /// cases qu'ils couvrent ; nul sans casse sur cette carte.
    /// </summary>
    private (CasseCarte Carte, List<int> Objets, HashSet<(string, int, int)> Cases)? CasseAuDessin()
    {
        // With nothing touched or no casse map, no object counts as drawn and every tile draws
        // normally.
        if (_casseObjets.Length == 0 || Casse.CarteDe(this) is not { } carte)
        {
            _casseDessines.Clear();
            return null;
        }

        var objets = new List<int>();
        var cases = new HashSet<(string, int, int)>();
        foreach (var objet in _casseObjets)
        {
            // An index outside carte.Objets or an object not yet prepared leaves its tiles to the
            // normal path.
            if (objet < 0 || objet >= carte.Objets.Length || !Casse.Preparer(this, carte, objet))
            {
                _casseDessines.Remove(objet);
                continue;
            }

            _casseDessines.Add(objet);
            objets.Add(objet);
            cases.UnionWith(carte.Objets[objet].Cases);
        }

        return (carte, objets, cases);
    }

    /// <summary>
    /// Le rideau d'une chute d'eau coule : les lignes de la tuile que la météo fait défiler sont redessinées
    /// depuis la tuile du rideau, décalées du glissement de l'instant.
    /// </summary>
    private static void DrawFallingWater(IGameTexture planche, int caseX, int caseY, float left, float top, int tileWidth, int tileHeight)
    {
        // Only tiles that Meteo gives a scrolling band for, looked up by the sheet's file name,
        // get the curtain.
        if (Meteo.DefilementDeChute(Path.GetFileName(planche.Name ?? string.Empty), caseX, caseY) is not var (premiere, derniere, rideau))
        {
            return;
        }

        var glissement = Meteo.GlissementDesChutes(tileHeight);
        var ligne = premiere;
        while (ligne <= derniere)
        {
            // La ligne lue dans le rideau remonte du glissement ; elle reboucle en haut de la tuile.
            var source = ((ligne - glissement) % tileHeight + tileHeight) % tileHeight;
            // With 32-pixel tiles, rows 8 to 23 and a shift of 20: source is 20, so 12 rows fit
            // before the tile's end; the next pass starts at row 20 with source 0 and draws the
            // remaining 4.
            var suite = Math.Min(derniere - ligne + 1, tileHeight - source);
            Graphics.DrawGameTexture(
                planche,
                new FloatRect(caseX * tileWidth, rideau * tileHeight + source, tileWidth, suite),
                new FloatRect(left, top + ligne, tileWidth, suite),
                Color.White
            );
            // Each pass draws at least one row, so the loop always ends.
            ligne += suite;
        }
    }
}
