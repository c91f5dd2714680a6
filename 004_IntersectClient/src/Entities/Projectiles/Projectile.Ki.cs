namespace Intersect.Client.Entities.Projectiles;

/// <summary>Les boules d'un projectile sont des boules de ki : leur vol et leur fin passent par <see cref="KiBlast"/>.</summary>
public partial class Projectile
{
    partial void OnSpawnFlight(ProjectileSpawns spawn, float x, float y) => KiBlast.OnFlight(spawn, x, y, OwnerId, TargetId);

    partial void OnSpawnEnd(ProjectileSpawns spawn) => KiBlast.OnEnd(spawn, OwnerId, TargetId);
}
