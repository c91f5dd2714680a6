using Intersect.Framework.Core.GameObjects.Maps;

namespace Intersect.Client.Maps;

/// <summary>
/// Comment se dessine une tuile d'un calque : entière, ou en quatre quarts choisis selon ses voisines quand
/// c'est une autotuile.
/// </summary>
public sealed class Autotile
{
    /// <summary>
    /// Le coin, dans la planche, de chaque quart dessiné (en pixels) : 1 en haut à gauche, 2 en haut à droite,
    /// 3 en bas à gauche, 4 en bas à droite.
    /// </summary>
    public Point[] QuarterTile { get; } = [new(0, 0), new(0, 0), new(0, 0), new(0, 0), new(0, 0)];

    /// <summary>
    /// <see cref="MapAutotiles.RENDER_STATE_NONE"/>, <see cref="MapAutotiles.RENDER_STATE_NORMAL"/> ou
    /// <see cref="MapAutotiles.RENDER_STATE_AUTOTILE"/>.
    /// </summary>
    public byte RenderState { get; set; }
}

/// <summary>
/// Les autotuiles d'une carte : pour chaque calque et chaque case, les quarts de planche qui la dessinent,
/// d'après les tuiles voisines (jusque dans les cartes voisines).
/// </summary>
/// <remarks>
/// Une autotuile occupe deux tuiles sur trois dans sa planche : en haut, la tuile seule et les coins
/// intérieurs ; dessous, un carré de deux tuiles sur deux qui porte les coins, les bords et le plein.
/// </remarks>
public sealed class MapAutotiles
{
    public const byte RENDER_STATE_NONE = 0;

    public const byte RENDER_STATE_NORMAL = 1;

    public const byte RENDER_STATE_AUTOTILE = 2;

    public const byte AUTOTILE_NONE = 0;

    public const byte AUTOTILE_NORMAL = 1;

    public const byte AUTOTILE_FAKE = 2;

    public const byte AUTOTILE_ANIM = 3;

    public const byte AUTOTILE_CLIFF = 4;

    public const byte AUTOTILE_WATERFALL = 5;

    private readonly MapInstance _map;

    public MapAutotiles(MapInstance map)
    {
        _map = map;
    }

    /// <summary>Les autotuiles de chaque calque.</summary>
    public Dictionary<string, Autotile[,]> Layers { get; private set; } = [];

    /// <summary>
    /// Le demi-pas de chaque quart dans le bloc de l'autotuile (en demi-tuiles), selon ses voisines : seul,
    /// avec un bord en haut, avec un bord sur le côté, plein, coin intérieur.
    /// </summary>
    private static readonly (int Corner, int Vertical, int Horizontal, int Full, int Inner)[] Quarters =
    [
        // Quart 1, en haut à gauche : (demi-colonne, demi-rangée) codées colonne * 8 + rangée.
        (0 * 8 + 2, 0 * 8 + 4, 2 * 8 + 2, 2 * 8 + 4, 2 * 8 + 0),

        // Quart 2, en haut à droite.
        (3 * 8 + 2, 3 * 8 + 4, 1 * 8 + 2, 1 * 8 + 4, 3 * 8 + 0),

        // Quart 3, en bas à gauche.
        (0 * 8 + 5, 0 * 8 + 3, 2 * 8 + 5, 2 * 8 + 3, 2 * 8 + 1),

        // Quart 4, en bas à droite.
        (3 * 8 + 5, 3 * 8 + 3, 1 * 8 + 5, 1 * 8 + 3, 3 * 8 + 1),
    ];

    /// <summary>Le voisin vertical puis horizontal de chaque quart.</summary>
    private static readonly (int Dx, int Dy)[] QuarterSides = [(-1, -1), (1, -1), (-1, 1), (1, 1)];

    /// <summary>Refait les autotuiles de tous les calques, avec les cartes voisines de la grille (3×3).</summary>
    public void InitAutotiles(MapInstance?[,] grid)
    {
        var width = Options.Instance.Map.MapWidth;
        var height = Options.Instance.Map.MapHeight;
        var layers = new Dictionary<string, Autotile[,]>();

        foreach (var (name, tiles) in _map.Layers)
        {
            var autotiles = new Autotile[width, height];
            for (var x = 0; x < width; x++)
            {
                for (var y = 0; y < height; y++)
                {
                    autotiles[x, y] = Compute(name, tiles, x, y, grid);
                }
            }

            layers[name] = autotiles;
        }

        Layers = layers;
    }

    private static Autotile Compute(string layer, Tile[,] tiles, int x, int y, MapInstance?[,] grid)
    {
        var autotile = new Autotile();
        var tile = tiles[x, y];

        if (tile.TilesetId == Guid.Empty)
        {
            autotile.RenderState = RENDER_STATE_NONE;

            return autotile;
        }

        if (tile.Autotile == AUTOTILE_NONE)
        {
            autotile.RenderState = RENDER_STATE_NORMAL;

            return autotile;
        }

        autotile.RenderState = RENDER_STATE_AUTOTILE;
        var tileWidth = Options.Instance.Map.TileWidth;
        var tileHeight = Options.Instance.Map.TileHeight;

        for (var quarter = 0; quarter < 4; quarter++)
        {
            var (dx, dy) = QuarterSides[quarter];
            var vertical = Same(layer, tile, x, y + dy, tiles, grid);
            var horizontal = Same(layer, tile, x + dx, y, tiles, grid);
            var diagonal = Same(layer, tile, x + dx, y + dy, tiles, grid);
            var pieces = Quarters[quarter];

            var piece = (vertical, horizontal) switch
            {
                (false, false) => pieces.Corner,
                (true, false) => pieces.Vertical,
                (false, true) => pieces.Horizontal,
                _ => diagonal ? pieces.Full : pieces.Inner,
            };

            autotile.QuarterTile[quarter + 1] = new Point(
                tile.X * tileWidth + piece / 8 * tileWidth / 2,
                tile.Y * tileHeight + piece % 8 * tileHeight / 2
            );
        }

        return autotile;
    }

    /// <summary>
    /// Si la case (x, y), au besoin dans une carte voisine, porte la même autotuile. Hors des cartes connues,
    /// la case compte comme pareille : le bord du monde ne dessine pas de bordure.
    /// </summary>
    private static bool Same(string layer, Tile tile, int x, int y, Tile[,] tiles, MapInstance?[,] grid)
    {
        var width = tiles.GetLength(0);
        var height = tiles.GetLength(1);
        var gridX = x < 0 ? 0 : x >= width ? 2 : 1;
        var gridY = y < 0 ? 0 : y >= height ? 2 : 1;

        var neighbours = tiles;
        if (gridX != 1 || gridY != 1)
        {
            if (grid[gridX, gridY] is not { } map || !map.Layers.TryGetValue(layer, out var other))
            {
                return true;
            }

            neighbours = other;
            x -= (gridX - 1) * width;
            y -= (gridY - 1) * height;
            if (x < 0 || y < 0 || x >= neighbours.GetLength(0) || y >= neighbours.GetLength(1))
            {
                return true;
            }
        }

        var neighbour = neighbours[x, y];

        return neighbour.TilesetId == tile.TilesetId && neighbour.X == tile.X && neighbour.Y == tile.Y && neighbour.Autotile == tile.Autotile;
    }
}
