using System.Collections.Concurrent;
using System.Text;
using Intersect.Client.Core;
using Intersect.Client.Core.Sounds;
using Intersect.Client.Entities;
using Intersect.Client.Entities.Events;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.Maps;
using Intersect.Client.General;
using Intersect.Client.Networking;
using Intersect.Configuration;
using Intersect.Framework;
using Intersect.Framework.Core;
using Intersect.Framework.Core.GameObjects.Mapping.Tilesets;
using Intersect.Framework.Core.GameObjects.Maps;
using Intersect.Framework.Core.GameObjects.Maps.Attributes;
using Intersect.Network;
using Intersect.Network.Packets.Server;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Intersect.Client.Maps;

/// <summary>
/// Une carte du monde, telle que le serveur l'envoie : ses calques de tuiles, ses attributs, sa place dans la
/// grille des cartes ; et ce qui vit avec elle seule (ses événements, ses bestioles, ses sons).
/// </summary>
[JsonObject(MemberSerialization.OptIn)]
public partial class MapInstance : IMapInstance
{
    /// <summary>Les cartes chargées, par identifiant.</summary>
    public static MapLookup Lookup { get; } = new();

    /// <summary>Quand chaque carte a été demandée au serveur en dernier (<see cref="Timing.Global"/>, Milliseconds).</summary>
    private static readonly ConcurrentDictionary<Guid, long> RequestedAt = new();

    /// <summary>Une carte demandée attend sa réponse ce temps avant d'être redemandée.</summary>
    private const long RequestTimeoutMs = 5000;

    public MapInstance(Guid id)
    {
        Id = id;
        Autotiles = new MapAutotiles(this);
    }

    public Guid Id { get; }

    /// <summary>Le verrou de la lecture et de l'installation de la carte.</summary>
    public object MapLock { get; } = new();

    [JsonProperty]
    public string Name { get; set; } = string.Empty;

    /// <summary>La musique de la carte.</summary>
    [JsonProperty]
    public string Music { get; set; } = string.Empty;

    /// <summary>Le son d'ambiance de la carte, joué en boucle.</summary>
    [JsonProperty]
    public string Sound { get; set; } = string.Empty;

    /// <summary>La clarté de la carte, de 0 (la nuit noire) à 100.</summary>
    [JsonProperty]
    public int Brightness { get; set; } = 100;

    [JsonProperty]
    public bool IsIndoors { get; set; }

    /// <summary>On ne vole pas au-dessus de cette carte.</summary>
    [JsonProperty]
    public bool VolInterdit { get; set; }

    /// <summary>Les personnages n'y montrent pas l'équipement qu'ils portent.</summary>
    [JsonProperty]
    public bool HideEquipment { get; set; }

    [JsonProperty]
    public int Revision { get; set; }

    /// <summary>Les lumières posées sur la carte.</summary>
    [JsonProperty]
    public List<MapLight> Lights { get; set; } = [];

    /// <summary>Les calques de tuiles, par nom de calque.</summary>
    public Dictionary<string, Tile[,]> Layers { get; set; } = [];

    /// <summary>L'attribut de chaque case, null sans attribut.</summary>
    public MapAttribute?[,] Attributes { get; private set; } = new MapAttribute?[0, 0];

    public MapAutotiles Autotiles { get; }

    /// <summary>Ce qui bloque la caméra à chaque bord : haut, bas, gauche, droite.</summary>
    public bool[] CameraHolds { get; set; } = [false, false, false, false];

    public bool IsLoaded { get; private set; }

    public bool IsDisposed { get; private set; }

    /// <summary>Les événements de la carte, par identifiant.</summary>
    public Dictionary<Guid, Entity> LocalEntities { get; } = [];

    /// <summary>Les bestioles de la carte : le client les fait vivre seul.</summary>
    public Dictionary<Guid, Critter> LocalCritters { get; } = [];

    /// <summary>Les mots qui montent au-dessus des entités de la carte (dégâts, soins...).</summary>
    public List<IActionMessage> ActionMessages { get; } = [];

    private readonly List<MapSound> _sounds = [];

    #region La place dans la grille

    public int GridX { get; set; }

    public int GridY { get; set; }

    /// <summary>Le bord gauche de la carte dans le monde, en pixels.</summary>
    public int X => GridX * Options.Instance.Map.MapWidth * Options.Instance.Map.TileWidth;

    /// <summary>Le bord haut de la carte dans le monde, en pixels.</summary>
    public int Y => GridY * Options.Instance.Map.MapHeight * Options.Instance.Map.TileHeight;

    float IMapInstance.X => X;

    float IMapInstance.Y => Y;

    /// <summary>Les cartes voisines dans la grille, <see cref="Guid.Empty"/> sans voisine.</summary>
    public Guid Up => Globals.MapAt(GridX, GridY - 1);

    public Guid Down => Globals.MapAt(GridX, GridY + 1);

    public Guid Left => Globals.MapAt(GridX - 1, GridY);

    public Guid Right => Globals.MapAt(GridX + 1, GridY);

    #endregion

    #region Les cartes chargées

    public static MapInstance? Get(Guid id) => Lookup.TryGetValue(id, out var map) ? map : null;

    public static bool TryGet(Guid id, out MapInstance map)
    {
        if (Lookup.TryGetValue(id, out var found))
        {
            map = found;

            return true;
        }

        map = null!;

        return false;
    }

    /// <summary>Note que ces cartes viennent d'être demandées au serveur.</summary>
    public static void UpdateMapRequestTime(params Guid[] ids)
    {
        var now = Timing.Global.Milliseconds;
        foreach (var id in ids)
        {
            RequestedAt[id] = now;
        }
    }

    /// <summary>Si la carte n'a pas été demandée depuis le temps d'attente d'une réponse.</summary>
    public static bool MapNotRequested(Guid id) =>
        !RequestedAt.TryGetValue(id, out var at) || Timing.Global.Milliseconds - at > RequestTimeoutMs;

    /// <summary>Demande ces cartes au serveur, sans copie en cache.</summary>
    public static void Request(Guid[] ids)
    {
        UpdateMapRequestTime(ids);
        PacketSender.SendNeedMap(ids.Select(id => new ObjectCacheKey<MapDescriptor>(new Id<MapDescriptor>(id), null, null)).ToArray());
    }

    /// <summary>
    /// Une carte reçue du serveur : elle est lue, prend sa place dans la grille, remplace l'ancienne copie, puis
    /// ses sons, ses autotuiles et les événements qui l'attendaient s'installent.
    /// </summary>
    public static MapInstance Receive(MapPacket packet)
    {
        var map = new MapInstance(packet.MapId);
        lock (map.MapLock)
        {
            map.LireDonnees(packet.Data);
            map.LoadTileData(packet.TileData);
            map.AttributeData = packet.AttributeData;
        }

        if (TryGet(packet.MapId, out var previous))
        {
            previous.Dispose();
        }

        Lookup.Set(packet.MapId, map);
        RequestedAt.TryRemove(packet.MapId, out _);
        lock (map.MapLock)
        {
            map.FinirChargement();
            map.CreateMapSounds();

            if (packet.MapId == Globals.Me?.MapId)
            {
                Audio.PlayMusic(map.Music, ClientConfiguration.Instance.MusicFadeTimer, ClientConfiguration.Instance.MusicFadeTimer, true);
            }

            var position = Globals.GridMaps.TryGetValue(packet.MapId, out var onGrid) ? onGrid : new Point(packet.GridX, packet.GridY);
            map.GridX = position.X;
            map.GridY = position.Y;
            map.CameraHolds = packet.CameraHolds ?? [false, false, false, false];
            map.Autotiles.InitAutotiles(map.GenerateAutotileGrid());

            if (Globals.PendingEvents.Remove(packet.MapId, out var pending))
            {
                foreach (var (id, evt) in pending)
                {
                    map.AddEvent(id, evt);
                }
            }
        }

        map.MarkLoadFinished();

        return map;
    }

    /// <summary>Oublie les cartes chargées qui ne touchent plus la case (gridX, gridY) de la grille.</summary>
    public static void ForgetFarMaps(int gridX, int gridY)
    {
        foreach (var map in Lookup.Values.ToArray())
        {
            if (Math.Abs(map.GridX - gridX) > 2 || Math.Abs(map.GridY - gridY) > 2)
            {
                Lookup.Remove(map.Id);
                map.Dispose();
            }
        }
    }

    /// <summary>Oublie toutes les cartes (la déconnexion, le changement de grille).</summary>
    public static void ClearAll()
    {
        foreach (var map in Lookup.Values.ToArray())
        {
            map.Dispose();
        }

        Lookup.Clear();
        RequestedAt.Clear();
    }

    #endregion

    #region La lecture

    /// <summary>Lit les réglages de la carte : un objet JSON (nom, musique, son, clarté, lumières...).</summary>
    public void LireDonnees(string? data)
    {
        if (!string.IsNullOrWhiteSpace(data))
        {
            JsonConvert.PopulateObject(data, this, new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
        }
    }

    /// <summary>
    /// Lit les calques de tuiles : un objet JSON qui donne, par nom de calque, le tableau des tuiles par
    /// colonne puis par rangée.
    /// </summary>
    public void LoadTileData(byte[]? data)
    {
        Layers = [];
        if (data is not { Length: > 0 })
        {
            return;
        }

        var layers = JsonConvert.DeserializeObject<Dictionary<string, Tile[,]>>(Encoding.UTF8.GetString(data)) ?? [];
        var width = Options.Instance.Map.MapWidth;
        var height = Options.Instance.Map.MapHeight;
        foreach (var (name, tiles) in layers)
        {
            // Un calque d'une autre taille que les cartes est recopié dans une grille de la bonne taille.
            if (tiles.GetLength(0) == width && tiles.GetLength(1) == height)
            {
                Layers[name] = tiles;

                continue;
            }

            var fitted = new Tile[width, height];
            for (var x = 0; x < Math.Min(width, tiles.GetLength(0)); x++)
            {
                for (var y = 0; y < Math.Min(height, tiles.GetLength(1)); y++)
                {
                    fitted[x, y] = tiles[x, y];
                }
            }

            Layers[name] = fitted;
        }
    }

    private byte[]? _attributeData;

    /// <summary>
    /// Les attributs des cases, tels que le serveur les envoie : un tableau JSON d'attributs, chacun avec sa
    /// case (X, Y) et son genre (Type).
    /// </summary>
    public byte[]? AttributeData
    {
        get => _attributeData;
        set
        {
            _attributeData = value;
            Attributes = ReadAttributes(value);
        }
    }

    /// <summary>Les attributs d'un tableau JSON, chacun à sa case.</summary>
    public static MapAttribute?[,] ReadAttributes(byte[]? data)
    {
        var attributes = new MapAttribute?[Options.Instance.Map.MapWidth, Options.Instance.Map.MapHeight];
        if (data is not { Length: > 0 })
        {
            return attributes;
        }

        foreach (var entry in JArray.Parse(Encoding.UTF8.GetString(data)).OfType<JObject>())
        {
            var x = entry.Value<int?>("X") ?? -1;
            var y = entry.Value<int?>("Y") ?? -1;
            if (x < 0 || y < 0 || x >= attributes.GetLength(0) || y >= attributes.GetLength(1) ||
                entry["Type"]?.ToObject<MapAttributeType>() is not { } type ||
                !AttributeTypes.Value.TryGetValue(type, out var attributeType))
            {
                continue;
            }

            var attribute = (MapAttribute)Activator.CreateInstance(attributeType)!;
            entry.Remove("Type");
            JsonConvert.PopulateObject(entry.ToString(), attribute);
            attributes[x, y] = attribute;
        }

        return attributes;
    }

    /// <summary>La classe de chaque genre d'attribut.</summary>
    private static readonly Lazy<Dictionary<MapAttributeType, Type>> AttributeTypes = new(
        () => typeof(MapAttribute).Assembly.GetTypes()
            .Where(type => type.IsSubclassOf(typeof(MapAttribute)) && !type.IsAbstract && type.GetConstructor(Type.EmptyTypes) != null)
            .Select(type => (Attribute: (MapAttribute)Activator.CreateInstance(type)!, Type: type))
            .GroupBy(pair => pair.Attribute.Type)
            .ToDictionary(group => group.Key, group => group.First().Type)
    );

    /// <summary>L'attribut de la case, null sans attribut ou hors de la carte.</summary>
    public MapAttribute? AttributeAt(int x, int y) =>
        x >= 0 && y >= 0 && x < Attributes.GetLength(0) && y < Attributes.GetLength(1) ? Attributes[x, y] : null;

    /// <summary>
    /// La fin de la lecture, sur le fil du jeu : chaque tuile reçoit la planche de son jeu de tuiles, et les
    /// bestioles naissent sur leurs cases.
    /// </summary>
    public void FinirChargement()
    {
        foreach (var tiles in Layers.Values)
        {
            for (var x = 0; x < tiles.GetLength(0); x++)
            {
                for (var y = 0; y < tiles.GetLength(1); y++)
                {
                    var tile = tiles[x, y];
                    tiles[x, y].TilesetTexture = tile.TilesetId != Guid.Empty && TilesetDescriptor.TryGet(tile.TilesetId, out var tileset)
                        ? Globals.ContentManager?.GetTexture(TextureType.Tileset, tileset.Name)
                        : null;
                }
            }
        }

        SpawnCritters();
    }

    /// <summary>Si les planches des calques sont prêtes à dessiner (pour la carte locale).</summary>
    public bool PrepareLocalMapTextures() => IsLoaded && !IsDisposed && Autotiles.Layers.Count > 0;

    /// <summary>Les neuf cartes autour de celle-ci, pour les autotuiles qui passent le bord.</summary>
    public MapInstance?[,] GenerateAutotileGrid()
    {
        var grid = new MapInstance?[3, 3];
        for (var x = -1; x <= 1; x++)
        {
            for (var y = -1; y <= 1; y++)
            {
                grid[x + 1, y + 1] = x == 0 && y == 0 ? this : Get(Globals.MapAt(GridX + x, GridY + y));
            }
        }

        return grid;
    }

    /// <summary>La carte est prête : ses voisines refont leurs autotuiles du bord qui la touche.</summary>
    public void MarkLoadFinished()
    {
        IsLoaded = true;
        SolsPeints.Preparer(Id);
        CasseChangee();

        for (var x = -1; x <= 1; x++)
        {
            for (var y = -1; y <= 1; y++)
            {
                if ((x != 0 || y != 0) && Get(Globals.MapAt(GridX + x, GridY + y)) is { IsLoaded: true } neighbour)
                {
                    neighbour.Autotiles.InitAutotiles(neighbour.GenerateAutotileGrid());
                }
            }
        }
    }

    #endregion

    #region Ce qui vit avec la carte

    /// <summary>Un événement de la carte : il est rangé avec elle, un ancien du même identifiant s'efface.</summary>
    public void AddEvent(Guid id, Event evt)
    {
        if (LocalEntities.TryGetValue(id, out var previous) && previous != evt)
        {
            previous.Dispose();
        }

        evt.MapId = Id;
        evt.LatestMap = this;
        LocalEntities[id] = evt;
    }

    /// <summary>Oublie un événement de la carte.</summary>
    public void RemoveEvent(Guid id)
    {
        if (LocalEntities.Remove(id, out var previous))
        {
            previous.Dispose();
        }
    }

    /// <summary>Les bestioles naissent sur les cases qui en portent l'attribut.</summary>
    private void SpawnCritters()
    {
        foreach (var critter in LocalCritters.Values)
        {
            critter.Dispose();
        }

        LocalCritters.Clear();
        for (var x = 0; x < Attributes.GetLength(0); x++)
        {
            for (var y = 0; y < Attributes.GetLength(1); y++)
            {
                if (Attributes[x, y] is MapCritterAttribute attribute)
                {
                    var critter = new Critter(this, (byte)x, (byte)y, attribute);
                    LocalCritters[critter.Id] = critter;
                }
            }
        }
    }

    /// <summary>Le son d'ambiance de la carte, en boucle au milieu de la carte.</summary>
    public void CreateMapSounds()
    {
        ClearMapSounds();
        if (string.IsNullOrWhiteSpace(Sound))
        {
            return;
        }

        var range = Math.Max(Options.Instance.Map.MapWidth, Options.Instance.Map.MapHeight);
        if (Audio.AddMapSound(Sound, Options.Instance.Map.MapWidth / 2, Options.Instance.Map.MapHeight / 2, Id, true, 0, range) is { } sound)
        {
            _sounds.Add(sound);
        }
    }

    private void ClearMapSounds()
    {
        foreach (var sound in _sounds)
        {
            sound.Stop();
        }

        _sounds.Clear();
    }

    /// <summary>La vie de la carte à chaque image : ses événements, ses bestioles, ses mots qui montent.</summary>
    public void Update()
    {
        if (!IsLoaded || IsDisposed)
        {
            return;
        }

        foreach (var entity in LocalEntities.Values.ToArray())
        {
            entity.Update();
        }

        foreach (var critter in LocalCritters.Values.ToArray())
        {
            if (!critter.Update())
            {
                LocalCritters.Remove(critter.Id);
            }
        }

        ActionMessages.RemoveAll(message => message is ActionMessage { IsOver: true });
    }

    #endregion

    public void Dispose()
    {
        if (IsDisposed)
        {
            return;
        }

        IsDisposed = true;
        IsLoaded = false;
        ClearMapSounds();
        SolsPeints.Oublier(Id);

        foreach (var entity in LocalEntities.Values)
        {
            entity.Dispose();
        }

        foreach (var critter in LocalCritters.Values)
        {
            critter.Dispose();
        }

        LocalEntities.Clear();
        LocalCritters.Clear();
        ActionMessages.Clear();
    }
}
