namespace Intersect.Models;

/// <summary>A game data record known by its id.</summary>
public interface IDatabaseObject
{
    Guid Id { get; }

    string Name { get; set; }
}
