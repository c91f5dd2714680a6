namespace Intersect.Enums;

/// <summary>What an entity is; monsters and NPCs are global entities.</summary>
public enum EntityType
{
    GlobalEntity = 0,

    Player = 1,

    Resource = 2,

    Projectile = 3,

    Event = 4,

    Npc = GlobalEntity,

    Monster = GlobalEntity,
}
