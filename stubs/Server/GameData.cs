using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Intersect.Server;

/// <summary>
/// The stand-in's game data, read from its JSON file. "Descriptors" holds the game's descriptors by
/// the name of their class, sent to the client as they are; the other sections hold what the stand-in's answers draw
/// from (the start, the maps and what stands on them, the contents of each window).
/// </summary>
public sealed class GameData
{
    private GameData(JObject root)
    {
        Root = root;
        foreach (var property in (root["Descriptors"] as JObject)?.Properties() ?? [])
        {
            Descriptors[property.Name] = property.Value.Children<JObject>().ToList();
        }
    }

    public JObject Root { get; }

    public Dictionary<string, List<JObject>> Descriptors { get; } = [];

    public static GameData Load(string path) => new(JObject.Parse(File.ReadAllText(path)));

    /// <summary>
    /// The descriptors of one kind.
    /// </summary>
    public IReadOnlyList<JObject> Of(string kind) => Descriptors.TryGetValue(kind, out var list) ? list : [];

    /// <summary>
    /// A descriptor by its id, or null.
    /// </summary>
    public JObject? Find(string kind, Guid id) =>
        Of(kind).FirstOrDefault(descriptor => descriptor.Value<string>("Id") is { } text && Guid.TryParse(text, out var found) && found == id);

    /// <summary>
    /// A descriptor by its name, or null.
    /// </summary>
    public JObject? Named(string kind, string name) =>
        Of(kind).FirstOrDefault(descriptor => string.Equals(descriptor.Value<string>("Name"), name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A section of the data read as a typed value, or a new one when absent.
    /// </summary>
    public T Section<T>(string name) where T : class, new() => Root[name]?.ToObject<T>() ?? new T();

    /// <summary>
    /// A section of the data as it stands in the file.
    /// </summary>
    public JToken? Raw(string name) => Root[name];

    public static Guid IdOf(JObject descriptor) => Guid.TryParse(descriptor.Value<string>("Id"), out var id) ? id : Guid.Empty;

    public static string Json(JObject descriptor) => descriptor.ToString(Formatting.None);
}

/// <summary>
/// The descriptor classes the stand-in reads from.
/// </summary>
public static class Kinds
{
    public const string Class = "ClassDescriptor";

    public const string Item = "ItemDescriptor";

    public const string Spell = "SpellDescriptor";

    public const string Npc = "NPCDescriptor";

    public const string Resource = "ResourceDescriptor";

    public const string Crafts = "CraftingRecipeDescriptor";

    public const string CraftTables = "CraftingTableDescriptor";

    public const string Title = "TitleDescriptor";

    public const string Ornament = "OrnamentDescriptor";

    public const string Emote = "EmoteDescriptor";

    public const string Familiar = "FamiliarDescriptor";

    public const string Waypoint = "WaypointDescriptor";

    public const string Capsule = "CapsuleDescriptor";

    public const string Dungeon = "DungeonDescriptor";
}
