namespace Intersect.Client.Framework.Entities;

/// <summary>Something on the map: a player, a monster, an event...</summary>
public interface IEntity
{
    Guid Id { get; }

    /// <summary>The sprite of the form the entity has taken, or empty when it has none.</summary>
    string TransformedSprite { get; }
}
