/*
 * Keeps one kind's records in a concurrent dictionary keyed by id, so threads can read, replace
 * and remove them without locks.
 */
using System.Collections;
using System.Collections.Concurrent;

namespace Intersect.Models;

/// <summary>The records of one kind that this program knows, by id.</summary>
public class DatabaseObjectLookup<TObject> : IEnumerable<KeyValuePair<Guid, TObject>>
    where TObject : class
{
    private readonly ConcurrentDictionary<Guid, TObject> _objets = new();

    public int Count => _objets.Count;

    public ICollection<TObject> Values => _objets.Values;

    public ICollection<Guid> Keys => _objets.Keys;

    public TObject? this[Guid id] => Get(id);

    /// <summary>
    /// An unknown id gives null instead of throwing, unlike a dictionary indexer.
    /// </summary>
    public TObject? Get(Guid id) => _objets.TryGetValue(id, out var objet) ? objet : null;

    public bool TryGetValue(Guid id, out TObject objet) => _objets.TryGetValue(id, out objet!);

    /// <summary>Adds or replaces the record under this id.</summary>
    public void Set(Guid id, TObject objet) => _objets[id] = objet;

    /// <summary>
    /// Returns false when no record had this id.
    /// </summary>
    public bool Delete(Guid id) => _objets.TryRemove(id, out _);

    public void Clear() => _objets.Clear();

    /// <summary>
    /// Enumerating while other threads change the records does not throw, but may not reflect a
    /// single moment.
    /// </summary>
    public IEnumerator<KeyValuePair<Guid, TObject>> GetEnumerator() => _objets.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
