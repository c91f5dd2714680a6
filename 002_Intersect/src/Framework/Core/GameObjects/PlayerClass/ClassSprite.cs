using Intersect.Enums;

namespace Intersect.Framework.Core.GameObjects.PlayerClass;

/// <summary>A look a class offers: its sprite, its face and who wears it.</summary>
public class ClassSprite
{
    public string Sprite { get; set; } = string.Empty;

    public string Face { get; set; } = string.Empty;

    public Gender Gender { get; set; }
}
