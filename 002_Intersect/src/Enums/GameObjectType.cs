namespace Intersect.Enums;

/// <summary>The kinds of game data record the server sends.</summary>
public enum GameObjectType
{
    Animation = 0,

    Class,

    Item,

    Npc,

    Projectile,

    Quest,

    Resource,

    Shop,

    Spell,

    CraftTables,

    Crafts,

    Map,

    Event,

    Tileset,

    Bank,

    Slider,

    ShopCurrency,

    Counter,

    Job,

    Disease,
}
