using Intersect.Client.Maps;
using Intersect.Enums;
using Intersect.Framework.Core;
using Intersect.Framework.Core.GameObjects.Animations;
using Intersect.GameObjects;

namespace Intersect.Client.Entities.Projectiles;

/// <summary>
/// Un projectile tiré par une entité : sa boule part de la case du tireur, file dans sa direction jusqu'à sa
/// portée, puis finit.
/// </summary>
public partial class Projectile : Entity
{
    private readonly List<ProjectileSpawns> _spawns = [];

    private readonly long _firedAt = Timing.Global.Milliseconds;

    public Projectile(Guid id, Guid descriptorId, Guid ownerId, Guid targetId) : base(id, EntityType.Projectile)
    {
        DescriptorId = descriptorId;
        OwnerId = ownerId;
        TargetId = targetId;
        Bleeds = false;
    }

    public Guid DescriptorId { get; }

    public ProjectileDescriptor? Descriptor => ProjectileDescriptor.TryGet(DescriptorId, out var descriptor) ? descriptor : null;

    /// <summary>Le tireur.</summary>
    public Guid OwnerId { get; }

    public Guid TargetId { get; }

    public IReadOnlyList<ProjectileSpawns> Spawns => _spawns;

    protected override bool ShowsName => false;

    protected override bool BlocksTile(bool ignoreAliveResources, bool ignoreDeadResources, bool projectileTrigger) => false;

    /// <summary>La boule <paramref name="index"/>, quand elle existe.</summary>
    public ProjectileSpawns? SpawnAt(int index) => index >= 0 && index < _spawns.Count ? _spawns[index] : null;

    /// <summary>Lance une boule depuis la place du projectile, dans sa direction.</summary>
    public ProjectileSpawns AddSpawn(int rangeBonus = 0)
    {
        var descriptor = Descriptor;
        Animation? animation = null;
        if (descriptor != null && AnimationDescriptor.TryGet(descriptor.AnimationId, out var animationDescriptor))
        {
            animation = new Animation(animationDescriptor, true);
        }

        var spawn = new ProjectileSpawns(DirectionFacing, X, Y, MapId, descriptor, animation) { RangeBonus = rangeBonus };
        _spawns.Add(spawn);

        return spawn;
    }

    public override bool Update()
    {
        if (!base.Update())
        {
            return false;
        }

        if (_spawns.Count == 0)
        {
            AddSpawn();
        }

        var descriptor = Descriptor;
        var tileTime = Math.Max(1, descriptor?.Speed ?? 200);
        var range = Math.Max(1, descriptor?.Range ?? 1);
        var travelled = (Timing.Global.Milliseconds - _firedAt) / (float)tileTime;

        foreach (var spawn in _spawns.ToArray())
        {
            spawn.Distance = Math.Min(travelled, range + spawn.RangeBonus);
            if (!TryGetPosition(spawn, out var x, out var y))
            {
                continue;
            }

            spawn.Anim?.SetPosition(x, y);

            if (travelled < range + spawn.RangeBonus)
            {
                OnSpawnFlight(spawn, x, y);

                continue;
            }

            OnSpawnEnd(spawn);
            spawn.Anim?.Dispose();
            _spawns.Remove(spawn);
        }

        if (_spawns.Count == 0)
        {
            Dispose();

            return false;
        }

        return true;
    }

    /// <summary>Ce que les traits du monde font d'une boule à chaque image de son vol.</summary>
    partial void OnSpawnFlight(ProjectileSpawns spawn, float x, float y);

    /// <summary>Ce que les traits du monde font d'une boule qui finit.</summary>
    partial void OnSpawnEnd(ProjectileSpawns spawn);

    /// <summary>La place d'une boule dans le monde : le milieu de sa case, plus le chemin fait.</summary>
    public static bool TryGetPosition(ProjectileSpawns spawn, out float x, out float y)
    {
        x = 0;
        y = 0;
        if (!MapInstance.TryGet(spawn.MapId, out var map))
        {
            return false;
        }

        var (dx, dy) = Delta(spawn.Dir);
        var tileWidth = Options.Instance.Map.TileWidth;
        var tileHeight = Options.Instance.Map.TileHeight;
        x = map.X + (spawn.X + 0.5f + dx * spawn.Distance) * tileWidth;
        y = map.Y + (spawn.Y + 0.5f + dy * spawn.Distance) * tileHeight;

        return true;
    }

    public override void Draw()
    {
        foreach (var spawn in _spawns)
        {
            // Une boule de ki en vol se dessine entre les corps, à la rangée de son sol (KiBlast).
            if (spawn.KiStarted && !spawn.KiImpacted)
            {
                continue;
            }

            spawn.Anim?.Draw(false);
            spawn.Anim?.Draw(true);
        }
    }

    public override void Dispose()
    {
        foreach (var spawn in _spawns)
        {
            spawn.Anim?.Dispose();
        }

        base.Dispose();
    }
}
