using Intersect.Client.Core;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.Entities;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.Items;
using Intersect.Client.General;
using Intersect.Client.Maps;
using Intersect.Enums;
using Intersect.Framework.Core;
using Intersect.Framework.Core.GameObjects.Items;
using Intersect.Framework.Core.GameObjects.Maps.Attributes;

namespace Intersect.Client.Entities;

/// <summary>
/// Ce qui vit sur les cartes : sa place dans la grille des cases, son pas d'une case à l'autre, sa planche
/// dessinée selon la direction et l'image, ses vitaux et ses statistiques.
/// </summary>
public partial class Entity : IEntity
{
    public Entity(Guid id, EntityType type)
    {
        Id = id;
        Type = type;
        Vital = new long[Enum.GetValues<Vital>().Length];
        MaxVital = new long[Vital.Length];
        Stat = new int[Enum.GetValues<Stat>().Length];
        Equipment = new Guid[Options.Instance.Equipment.Slots.Count];
        MyEquipment = Enumerable.Repeat(-1, Equipment.Length).ToArray();
    }

    public Guid Id { get; }

    public EntityType Type { get; set; }

    public string Name { get; set; } = string.Empty;

    public string Face { get; set; } = string.Empty;

    public Gender Gender { get; set; }

    public int Level { get; set; }

    public Color Color { get; set; } = Color.White;

    public bool IsHidden { get; set; }

    /// <summary>Il se montre : sur sa carte, rien ne le cache.</summary>
    public virtual bool ShouldDraw => !IsHidden;

    /// <summary>La souris est sur son image.</summary>
    public bool IsHovered { get; set; }

    public bool IsDisposed { get; private set; }

    #region La place

    public Guid MapId { get; set; }

    /// <summary>La carte où se tient l'entité, quand elle est chargée.</summary>
    public MapInstance? MapInstance => MapInstance.Get(MapId);

    /// <summary>La dernière carte chargée où l'entité s'est tenue.</summary>
    public MapInstance? LatestMap { get; set; }

    public int X { get; set; }

    public int Y { get; set; }

    public int Z { get; set; }

    /// <summary>Le décalage du dessin depuis la case, en pixels : va de ±une case à 0 pendant un pas.</summary>
    public float OffsetX { get; set; }

    public float OffsetY { get; set; }

    public Direction DirectionFacing { get; set; } = Direction.Down;

    public Direction DirectionMoving { get; set; } = Direction.None;

    public bool IsMoving { get; set; }

    /// <summary>La fin du pas en cours (<see cref="Timing.Global"/>, MillisecondsUtc).</summary>
    public long MoveTimer { get; set; }

    /// <summary>La durée du pas en cours, en millisecondes.</summary>
    protected float StepDuration { get; set; }

    #endregion

    #region Les vitaux

    public long[] Vital { get; set; }

    public long[] MaxVital { get; set; }

    public int[] Stat { get; set; }

    public List<IStatus> Status { get; } = [];

    public IItem[] Inventory { get; set; } = [];

    /// <summary>L'objet porté à chaque emplacement d'équipement.</summary>
    public Guid[] Equipment { get; set; }

    /// <summary>La case du sac portée à chaque emplacement d'équipement, -1 sans objet.</summary>
    public int[] MyEquipment { get; set; }

    public bool IsDying { get; set; }

    public long DyingAt { get; set; }

    public long DeathDurationMs { get; set; }

    /// <summary>Vrai quand la santé est à zéro.</summary>
    public bool IsDead => Vital.Length > (int)Enums.Vital.Health && Vital[(int)Enums.Vital.Health] <= 0 && MaxVital[(int)Enums.Vital.Health] > 0;

    #endregion

    /// <summary>
    /// Le pas d'une case, en millisecondes : 400 sans vitesse, que la vitesse raccourcit jusqu'à 150.
    /// </summary>
    public virtual float GetMovementTime()
    {
        var speed = Stat.Length > (int)Enums.Stat.Speed ? Stat[(int)Enums.Stat.Speed] : 0;
        var time = 400f * 10f / (10f + Math.Max(0, speed));

        if (IsSprinting)
        {
            time *= 0.6f;
        }

        return Math.Clamp(time, 150f, 400f);
    }

    /// <summary>
    /// Commence un pas d'une case dans une direction : la case visée est déjà la nouvelle place, le
    /// décalage part de la case quittée.
    /// </summary>
    public void StartStep(Direction direction, Guid mapId, int x, int y)
    {
        var (dx, dy) = Delta(direction);
        var tileWidth = Options.Instance.Map.TileWidth;
        var tileHeight = Options.Instance.Map.TileHeight;

        MapId = mapId;
        X = x;
        Y = y;
        DirectionMoving = direction;
        DirectionFacing = direction;
        OffsetX = -dx * tileWidth;
        OffsetY = -dy * tileHeight;
        IsMoving = true;
        StepDuration = GetMovementTime();
        MoveTimer = Timing.Global.MillisecondsUtc + (long)StepDuration;
    }

    /// <summary>Le pas d'une case dans cette direction.</summary>
    public static (int X, int Y) Delta(Direction direction) => direction switch
    {
        Direction.Up => (0, -1),
        Direction.Down => (0, 1),
        Direction.Left => (-1, 0),
        Direction.Right => (1, 0),
        Direction.UpLeft or Direction.LeftUp => (-1, -1),
        Direction.UpRight or Direction.RightUp => (1, -1),
        Direction.DownLeft or Direction.LeftDown => (-1, 1),
        Direction.DownRight or Direction.RightDown => (1, 1),
        _ => (0, 0),
    };

    /// <summary>La direction d'un pas (dx, dy), <see cref="Direction.None"/> sans pas.</summary>
    public static Direction DirectionOf(int dx, int dy) => (Math.Sign(dx), Math.Sign(dy)) switch
    {
        (0, -1) => Direction.Up,
        (0, 1) => Direction.Down,
        (-1, 0) => Direction.Left,
        (1, 0) => Direction.Right,
        (-1, -1) => Direction.UpLeft,
        (1, -1) => Direction.UpRight,
        (-1, 1) => Direction.DownLeft,
        (1, 1) => Direction.DownRight,
        _ => Direction.None,
    };

    /// <summary>
    /// La case où mène un pas depuis (x, y) sur une carte : sur la carte voisine quand le pas passe le bord.
    /// Faux quand aucune carte n'est de l'autre côté.
    /// </summary>
    public static bool TryStep(Guid mapId, int x, int y, Direction direction, out Guid toMapId, out int toX, out int toY)
    {
        var (dx, dy) = Delta(direction);
        toMapId = mapId;
        toX = x + dx;
        toY = y + dy;

        var width = Options.Instance.Map.MapWidth;
        var height = Options.Instance.Map.MapHeight;
        var gridX = toX < 0 ? -1 : toX >= width ? 1 : 0;
        var gridY = toY < 0 ? -1 : toY >= height ? 1 : 0;

        if (gridX == 0 && gridY == 0)
        {
            return true;
        }

        if (!Globals.GridMaps.TryGetValue(mapId, out var position))
        {
            return false;
        }

        var neighbour = Globals.MapAt(position.X + gridX, position.Y + gridY);
        if (neighbour == Guid.Empty)
        {
            return false;
        }

        toMapId = neighbour;
        toX -= gridX * width;
        toY -= gridY * height;

        return true;
    }

    /// <summary>
    /// Ce qui bloque une case : -1 libre ; -2 un attribut bloquant ; -3 hors des cartes ; -4 une entité ;
    /// -5 la carte n'est pas chargée. <paramref name="blockedBy"/> reçoit l'entité qui bloque.
    /// </summary>
    public int IsTileBlocked(
        Point position,
        int z,
        Guid mapId,
        ref IEntity? blockedBy,
        bool ignoreAliveResources = true,
        bool ignoreDeadResources = true,
        bool ignoreNpcAvoids = true,
        bool projectileTrigger = false
    )
    {
        var width = Options.Instance.Map.MapWidth;
        var height = Options.Instance.Map.MapHeight;

        if (position.X < 0 || position.Y < 0 || position.X >= width || position.Y >= height)
        {
            return -3;
        }

        if (!MapInstance.TryGet(mapId, out var map))
        {
            return -5;
        }

        switch (map.AttributeAt(position.X, position.Y))
        {
            case MapBlockedAttribute:
            case MapAnimationAttribute { IsBlock: true }:
                return -2;
            case MapCritterAttribute when !ignoreNpcAvoids:
                return -2;
        }

        foreach (var entity in Globals.Entities.Values.Concat(map.LocalCritters.Values))
        {
            if (entity == this || entity.IsDisposed || entity.MapId != mapId || entity.X != position.X || entity.Y != position.Y || entity.Z != z)
            {
                continue;
            }

            if (!entity.BlocksTile(ignoreAliveResources, ignoreDeadResources, projectileTrigger))
            {
                continue;
            }

            blockedBy = entity;

            return -4;
        }

        return -1;
    }

    /// <summary>Si l'entité empêche les autres de marcher sur sa case.</summary>
    protected virtual bool BlocksTile(bool ignoreAliveResources, bool ignoreDeadResources, bool projectileTrigger) =>
        Type is EntityType.Player or EntityType.GlobalEntity;

    /// <summary>Un joueur se tient sur cette case.</summary>
    public bool PlayerOnTile(Guid mapId, int x, int y) =>
        Globals.Entities.Values.Any(entity => entity is Player && !entity.IsDisposed && entity.MapId == mapId && entity.X == x && entity.Y == y);

    /// <summary>
    /// La mise à jour d'une image : le pas en cours, la glissade, l'image de la planche. Faux quand l'entité
    /// n'est plus.
    /// </summary>
    public virtual bool Update()
    {
        if (IsDisposed)
        {
            return false;
        }

        var now = Timing.Global.Milliseconds;

        if (MapInstance is { } map)
        {
            LatestMap = map;
        }

        UpdateStep();
        UpdateDash(now);
        UpdateSpriteFrame(now);
        var mouse = Globals.InputManager is { } input ? Graphics.ConvertToWorldPoint(input.GetMousePosition()) : (Pointf?)null;
        IsHovered = mouse is { } point && WorldPos.Contains(point.X, point.Y);
        ChatBubbles.RemoveAll(bubble => bubble.ExpiresAt <= now);
        OnUpdated(now);
        OnKiUpdated(now);

        return true;
    }

    /// <summary>Ce que les traits du monde font de l'entité à chaque image (après le pas et la glissade).</summary>
    partial void OnUpdated(long now);

    /// <summary>Ce que le ki, le vol et les formes suivent de l'entité à chaque image.</summary>
    partial void OnKiUpdated(long now);

    private void UpdateStep()
    {
        if (!IsMoving)
        {
            return;
        }

        var remaining = MoveTimer - Timing.Global.MillisecondsUtc;
        if (remaining <= 0)
        {
            IsMoving = false;
            OffsetX = 0;
            OffsetY = 0;
            DirectionMoving = Direction.None;

            return;
        }

        var duration = StepDuration > 0 ? StepDuration : GetMovementTime();
        var left = Math.Clamp(remaining / duration, 0f, 1f);
        var (dx, dy) = Delta(DirectionMoving);
        OffsetX = -dx * Options.Instance.Map.TileWidth * left;
        OffsetY = -dy * Options.Instance.Map.TileHeight * left;
    }

    /// <summary>Oublie le pas en cours : l'entité se tient sur sa case.</summary>
    public void StopMoving()
    {
        IsMoving = false;
        OffsetX = 0;
        OffsetY = 0;
        DirectionMoving = Direction.None;
    }

    /// <summary>
    /// La position dite par le serveur : un pas quand c'est la case voisine, sinon l'entité y est posée.
    /// </summary>
    public virtual void MoveTo(Guid mapId, int x, int y, Direction direction)
    {
        var step = Direction.None;
        foreach (var candidate in StepDirections)
        {
            if (TryStep(MapId, X, Y, candidate, out var toMap, out var toX, out var toY) && toMap == mapId && toX == x && toY == y)
            {
                step = candidate;

                break;
            }
        }

        if (step != Direction.None && !IsDisposed)
        {
            StartStep(step, mapId, x, y);
        }
        else
        {
            MapId = mapId;
            X = x;
            Y = y;
            StopMoving();
        }

        if (direction != Direction.None)
        {
            DirectionFacing = direction;
        }
    }

    private static readonly Direction[] StepDirections =
    [
        Direction.Up, Direction.Down, Direction.Left, Direction.Right,
        Direction.UpLeft, Direction.UpRight, Direction.DownLeft, Direction.DownRight,
    ];

    #region La position dans le monde

    /// <summary>La carte de l'entité, à défaut la dernière où elle s'est tenue.</summary>
    private MapInstance? DrawMap => MapInstance ?? LatestMap;

    /// <summary>Les pieds : le milieu du bas de la case, avec le décalage du pas.</summary>
    public Pointf Origin
    {
        get
        {
            var map = DrawMap;
            if (map == null)
            {
                return new Pointf(0, 0);
            }

            var x = map.X + X * Options.Instance.Map.TileWidth + Options.Instance.Map.TileWidth / 2f + OffsetX;
            var y = map.Y + Y * Options.Instance.Map.TileHeight + Options.Instance.Map.TileHeight + OffsetY;
            OnKiOrigin(ref x, ref y);

            return new Pointf(x, y);
        }
    }

    /// <summary>Où le vol porte les pieds : la glissade d'un déplacement reçu, et la hauteur.</summary>
    partial void OnKiOrigin(ref float x, ref float y);

    /// <summary>Le milieu du corps dessiné.</summary>
    public System.Numerics.Vector2 Center
    {
        get
        {
            var body = WorldPos;

            return new System.Numerics.Vector2(body.X + body.Width / 2f, body.Y + body.Height / 2f);
        }
    }

    /// <summary>Le cadre où la planche de l'entité est dessinée, dans le monde.</summary>
    public FloatRect WorldPos
    {
        get
        {
            var (width, height) = FrameSize();
            var origin = Origin;

            return new FloatRect(origin.X - width / 2f, origin.Y - height, width, height);
        }
    }

    /// <summary>Le cadre du corps : la planche sans les rangées vides au-dessus de la figure.</summary>
    public FloatRect BodyWorldPos
    {
        get
        {
            var world = WorldPos;
            var texture = Texture;
            var margin = texture == null ? 0 : SpriteMeasure.TopMargin(texture, Math.Max(1, Options.Instance.Sprites.NormalFrames), Math.Max(1, Options.Instance.Sprites.Directions));

            return new FloatRect(world.X, world.Y + margin, world.Width, Math.Max(1, world.Height - margin));
        }
    }

    /// <summary>La position des pieds dans le monde ; faux quand l'entité n'a pas de carte.</summary>
    public bool PositionMonde(out float x, out float y)
    {
        if (DrawMap == null)
        {
            x = 0;
            y = 0;

            return false;
        }

        var origin = Origin;
        x = origin.X;
        y = origin.Y;

        return true;
    }

    /// <summary>Le haut de la figure, dans le monde.</summary>
    public float GetTop() => BodyWorldPos.Y;

    #endregion

    /// <summary>
    /// Les colonnes d'une planche posée à côté de la planche de marche : autant que la largeur d'une image de
    /// marche y entre, à défaut <paramref name="frames"/>.
    /// </summary>
    public static int SheetColumns(IGameTexture sheet, IGameTexture walking, int frames)
    {
        var cell = walking.Width / Math.Max(1, Options.Instance.Sprites.NormalFrames);
        if (cell > 0 && sheet.Width >= cell && sheet.Width % cell == 0)
        {
            return sheet.Width / cell;
        }

        return frames;
    }

    /// <summary>La rangée de la planche qui regarde dans cette direction : bas, gauche, droite, haut.</summary>
    public static int SpriteRow(Direction direction) => direction switch
    {
        Direction.Left or Direction.UpLeft or Direction.DownLeft or Direction.LeftUp or Direction.LeftDown => 1,
        Direction.Right or Direction.UpRight or Direction.DownRight or Direction.RightUp or Direction.RightDown => 2,
        Direction.Up => 3,
        _ => 0,
    };

    public virtual void Dispose()
    {
        if (IsDisposed)
        {
            return;
        }

        IsDisposed = true;
        ChatBubbles.Clear();
    }
}
