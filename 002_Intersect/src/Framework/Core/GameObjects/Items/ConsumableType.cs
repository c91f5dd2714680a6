namespace Intersect.Framework.Core.GameObjects.Items;

/// <summary>The pool a consumable restores; Mana is the engine's name for ki.</summary>
public enum ConsumableType
{
    Health = 0,

    Mana = 1,

    Ki = Mana,
}
