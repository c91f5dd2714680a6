using Intersect.Client.Framework.Entities;
using Intersect.Client.General;
using Intersect.Client.Maps;
using Intersect.Enums;
using Intersect.Framework.Core;
using Intersect.Framework.Core.GameObjects.Maps.Attributes;

namespace Intersect.Client.Entities;

/// <summary>
/// Une petite bête du décor, que la carte fait naître sur ses cases de bestioles : le serveur n'en sait rien.
/// Elle fait un pas au hasard de temps en temps, ou se tourne, selon son attribut.
/// </summary>
public partial class Critter : Entity
{
    /// <summary>L'attribut marche au hasard.</summary>
    public const int RandomWalk = 0;

    /// <summary>L'attribut se tourne au hasard, sans marcher.</summary>
    public const int RandomTurn = 1;

    /// <summary>L'attribut reste en place : ses pas viennent d'ailleurs.</summary>
    public const int StandStill = 2;

    private readonly MapCritterAttribute _attribute;

    private long _nextDecision;

    private static readonly Direction[] Directions = [Direction.Up, Direction.Down, Direction.Left, Direction.Right];

    public Critter(MapInstance map, byte x, byte y, MapCritterAttribute attribute) : base(Guid.NewGuid(), EntityType.GlobalEntity)
    {
        _attribute = attribute;
        MapId = map.Id;
        LatestMap = map;
        X = x;
        Y = y;
        Z = attribute.Layer;
        DirectionFacing = Enum.IsDefined((Direction)attribute.Direction) && (Direction)attribute.Direction != Direction.None
            ? (Direction)attribute.Direction
            : Direction.Down;
        Sprite = attribute.Sprite ?? string.Empty;
        Bleeds = false;
        _nextDecision = Timing.Global.MillisecondsUtc + Globals.Random.Next(Math.Max(1, attribute.Frequency));
    }

    /// <summary>Le pas d'une bête : sa vitesse est la durée d'un pas, en millisecondes.</summary>
    public override float GetMovementTime() => Math.Max(50, _attribute.Speed);

    protected override bool BlocksTile(bool ignoreAliveResources, bool ignoreDeadResources, bool projectileTrigger) =>
        _attribute.BlockPlayers;

    protected override bool ShowsName => false;

    public override bool Update()
    {
        if (!base.Update())
        {
            return false;
        }

        if (IsMoving || _attribute.Movement == StandStill)
        {
            return true;
        }

        var now = Timing.Global.MillisecondsUtc;
        if (now < _nextDecision)
        {
            return true;
        }

        _nextDecision = now + Math.Max(100, _attribute.Frequency) + Globals.Random.Next(Math.Max(1, _attribute.Frequency));
        var direction = Directions[Globals.Random.Next(Directions.Length)];

        if (_attribute.Movement == RandomTurn)
        {
            DirectionFacing = direction;

            return true;
        }

        var (dx, dy) = Delta(direction);
        var x = X + dx;
        var y = Y + dy;
        IEntity? blockedBy = null;

        DirectionFacing = direction;
        if (IsTileBlocked(new Point(x, y), Z, MapId, ref blockedBy, true, true, _attribute.IgnoreNpcAvoids) == -1 &&
            !PlayerOnTile(MapId, x, y))
        {
            StartStep(direction, MapId, x, y);
        }

        return true;
    }
}
