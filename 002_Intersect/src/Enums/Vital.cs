namespace Intersect.Enums;

/// <summary>Health and ki, the two pools; Mana is the engine's name for ki.</summary>
public enum Vital
{
    Health = 0,

    Mana = 1,

    Ki = Mana,
}
