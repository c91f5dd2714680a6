namespace Intersect.Framework.Core.GameObjects.PlayerClass;

/// <summary>A technique a class learns, and at which level.</summary>
public class ClassSpell
{
    public Guid Id { get; set; }

    public int Level { get; set; }
}
