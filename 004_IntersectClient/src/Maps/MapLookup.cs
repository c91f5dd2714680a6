using System.Collections.Concurrent;

namespace Intersect.Client.Maps;

/// <summary>Les cartes chargées, par identifiant ; lues par les tâches de chargement comme par le fil du jeu.</summary>
public sealed class MapLookup
{
    private readonly ConcurrentDictionary<Guid, MapInstance> _maps = new();

    public ICollection<MapInstance> Values => _maps.Values;

    public int Count => _maps.Count;

    public void Set(Guid id, MapInstance map) => _maps[id] = map;

    public bool TryGetValue(Guid id, out MapInstance map) => _maps.TryGetValue(id, out map!);

    public bool Remove(Guid id) => _maps.TryRemove(id, out _);

    public void Clear() => _maps.Clear();
}
