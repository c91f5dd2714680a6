using System.ComponentModel.DataAnnotations.Schema;

using Newtonsoft.Json;

namespace Intersect.Models;

/// <summary>
/// A game data record (item, spell, quest...) known by its id; each kind keeps the records it has
/// received in its <see cref="Lookup"/>.
/// </summary>
public abstract class DatabaseObject<TObject> : IDatabaseObject where TObject : DatabaseObject<TObject>
{
    protected DatabaseObject() : this(Guid.NewGuid())
    {
    }

    [JsonConstructor]
    protected DatabaseObject(Guid id)
    {
        Id = id;
    }

    [JsonProperty(Order = -5)]
    public Guid Id { get; set; }

    [JsonProperty(Order = -4)]
    public string Name { get; set; } = string.Empty;

    [NotMapped, JsonIgnore]
    public static DatabaseObjectLookup<TObject> Lookup { get; } = new();

    /// <summary>The record with this id, or null when none is known.</summary>
    public static TObject? Get(Guid id) => Lookup.Get(id);

    public static TObject? FromId(Guid id) => Get(id);

    public static bool TryGet(Guid id, out TObject? objet)
    {
        objet = Get(id);
        return objet != null;
    }

    /// <summary>The record's name, or an empty string when none is known.</summary>
    public static string GetName(Guid id) => Get(id)?.Name ?? string.Empty;

    public override string ToString() => Name;
}
