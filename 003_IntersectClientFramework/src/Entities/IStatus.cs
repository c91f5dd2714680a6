using Intersect.GameObjects;

namespace Intersect.Client.Framework.Entities;

/// <summary>A spell's effect lasting on an entity.</summary>
public interface IStatus
{
    Guid SpellId { get; }

    SpellEffect Type { get; }
}
