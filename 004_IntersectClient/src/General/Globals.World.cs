using Intersect.Client.Entities;
using Intersect.Client.Entities.Events;
using Intersect.Client.Maps;

namespace Intersect.Client.General;

/// <summary>
/// Le monde que le client connaît : le joueur, les entités que le serveur montre, la grille des cartes
/// autour du joueur.
/// </summary>
public static partial class Globals
{
    /// <summary>Le joueur de ce client.</summary>
    public static Player? Me { get; set; }

    /// <summary>Les entités que le serveur montre (joueurs, monstres, ressources, projectiles), par identifiant.</summary>
    public static Dictionary<Guid, Entity> Entities { get; } = [];

    /// <summary>La grille des cartes autour du joueur : l'identifiant de chaque carte, par colonne et rangée.</summary>
    public static Guid[,]? MapGrid { get; private set; }

    public static int MapGridWidth { get; private set; }

    public static int MapGridHeight { get; private set; }

    /// <summary>La place de chaque carte de la grille.</summary>
    public static Dictionary<Guid, Point> GridMaps { get; } = [];

    /// <summary>La grille a changé : les cartes autour du joueur sont à demander.</summary>
    public static bool NeedsMaps { get; set; } = true;

    /// <summary>Les événements reçus avant leur carte : par carte, puis par identifiant.</summary>
    public static Dictionary<Guid, Dictionary<Guid, Event>> PendingEvents { get; } = [];

    /// <summary>La carte à la place (x, y) de la grille, <see cref="Guid.Empty"/> hors de la grille.</summary>
    public static Guid MapAt(int x, int y)
    {
        var grid = MapGrid;

        return grid == null || x < 0 || y < 0 || x >= grid.GetLength(0) || y >= grid.GetLength(1) ? Guid.Empty : grid[x, y];
    }

    /// <summary>Pose la grille des cartes que le serveur envoie, et la place de chacune.</summary>
    public static void SetMapGrid(Guid[,] grid)
    {
        MapGrid = grid;
        MapGridWidth = grid.GetLength(0);
        MapGridHeight = grid.GetLength(1);
        GridMaps.Clear();

        for (var x = 0; x < MapGridWidth; x++)
        {
            for (var y = 0; y < MapGridHeight; y++)
            {
                if (grid[x, y] != Guid.Empty)
                {
                    GridMaps[grid[x, y]] = new Point(x, y);
                }
            }
        }

        // Les cartes déjà chargées prennent leur nouvelle place ; celles qui sont sorties de la grille
        // s'oublient, avec ce qui s'y tenait.
        foreach (var map in MapInstance.Lookup.Values.ToArray())
        {
            if (GridMaps.TryGetValue(map.Id, out var position))
            {
                map.GridX = position.X;
                map.GridY = position.Y;

                continue;
            }

            MapInstance.Lookup.Remove(map.Id);
            map.Dispose();
        }

        foreach (var entity in Entities.Values.ToArray())
        {
            if (entity != Me && !GridMaps.ContainsKey(entity.MapId))
            {
                RemoveEntity(entity.Id);
            }
        }

        NeedsMaps = true;
    }

    /// <summary>Une entité que le serveur montre : elle remplace celle du même identifiant.</summary>
    public static void AddEntity(Entity entity)
    {
        if (Entities.TryGetValue(entity.Id, out var previous) && previous != entity)
        {
            previous.Dispose();
        }

        Entities[entity.Id] = entity;
    }

    /// <summary>Oublie une entité que le serveur ne montre plus.</summary>
    public static void RemoveEntity(Guid id)
    {
        if (Me?.Id == id)
        {
            return;
        }

        if (Entities.Remove(id, out var entity))
        {
            entity.Dispose();
        }
    }

    /// <summary>Oublie tout le monde (la déconnexion, le retour au menu).</summary>
    public static void ClearWorld()
    {
        foreach (var entity in Entities.Values)
        {
            entity.Dispose();
        }

        Entities.Clear();
        PendingEvents.Clear();
        EventDialogs.Clear();
        EventHolds.Clear();
        Me = null;
        MapGrid = null;
        MapGridWidth = 0;
        MapGridHeight = 0;
        GridMaps.Clear();
        QuestTargets.Clear();
        Networking.PacketHandler.ListsReceived.Clear();
        NeedsMaps = true;
        ChargementDesCartes.Vider();
        Casse.Oublier();
        MapInstance.ClearAll();
        OnWorldCleared();
        OnKiWorldCleared();
        OnWorldClearedLife();
    }

    /// <summary>Ce que les traits du monde oublient avec lui (le combat : ses effets, ses états, ses mots).</summary>
    static partial void OnWorldCleared();

    /// <summary>Le ki, le vol et les formes oublient le monde quitté.</summary>
    static partial void OnKiWorldCleared();

    /// <summary>Ce que la vie du monde oublie avec lui (les donjons, les maisons).</summary>
    static partial void OnWorldClearedLife();
}
