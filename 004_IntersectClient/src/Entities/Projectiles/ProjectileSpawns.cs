using Intersect.Enums;
using Intersect.GameObjects;

namespace Intersect.Client.Entities.Projectiles;

/// <summary>
/// Une des boules d'un projectile : sa case de départ, sa direction, le chemin déjà fait, et l'animation qui la
/// montre. Les traits du ki y notent sa course (Ki*).
/// </summary>
public sealed class ProjectileSpawns
{
    public ProjectileSpawns(Direction dir, int x, int y, Guid mapId, ProjectileDescriptor? descriptor, Animation? anim)
    {
        Dir = dir;
        X = x;
        Y = y;
        MapId = mapId;
        ProjectileDescriptor = descriptor;
        Anim = anim;
    }

    public Direction Dir { get; }

    /// <summary>La case de départ.</summary>
    public int X { get; }

    public int Y { get; }

    public Guid MapId { get; }

    public ProjectileDescriptor? ProjectileDescriptor { get; }

    public Animation? Anim { get; }

    /// <summary>Le chemin fait, en cases.</summary>
    public float Distance { get; set; }

    /// <summary>Les cases de portée que le tireur ajoute à celle du projectile.</summary>
    public int RangeBonus { get; set; }

    #region La course du ki

    public bool KiStarted { get; set; }

    public bool KiImpacted { get; set; }

    public float KiX { get; set; }

    public float KiY { get; set; }

    public float KiHeadingX { get; set; }

    public float KiHeadingY { get; set; }

    /// <summary>La force de la boule, de 0,2 à 1.</summary>
    public float KiStrength { get; set; } = 1f;

    public Guid KiTireur { get; set; }

    /// <summary>Le moment du choc avec une autre boule, 0 sans choc.</summary>
    public long KiClashedAt { get; set; }

    /// <summary>Les objets du décor sous la boule au départ, qu'elle traverse.</summary>
    public HashSet<(Guid, int)>? KiDecorSous { get; set; }

    #endregion
}
