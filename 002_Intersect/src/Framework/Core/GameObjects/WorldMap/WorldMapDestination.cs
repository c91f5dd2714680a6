using System;

using MessagePack;

using Newtonsoft.Json;

namespace Intersect.Framework.Core.GameObjects.WorldMap;

/// <summary>
/// A world-map destination: a pin pair (meta-map + its point inside it).
/// The JSON keeps the original FR keys (format unchanged); the C# names are English.
/// </summary>

[MessagePackObject]
public class WorldMapDestination
{
    [Key(0)]
    [JsonProperty("id")]
    public string Id { get; set; } = string.Empty;

    [Key(1)]
    [JsonProperty("nom")]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Serialised to JSON only; MessagePack skips it, so the client never receives it.
    /// </summary>
    [IgnoreMember]
    [JsonProperty("x")]
    public byte X { get; set; }

    [IgnoreMember]
    [JsonProperty("y")]
    public byte Y { get; set; }

    [Key(2)]
    [JsonProperty("marqueurX")]
    public int MarkerX { get; set; }

    [Key(3)]
    [JsonProperty("marqueurY")]
    public int MarkerY { get; set; }

    [IgnoreMember]
    [JsonProperty("carte")]
    public string Map { get; set; } = string.Empty;

    /// <summary>
    /// Sent to the client only, never written to the JSON file; set per player.
    /// </summary>
    [Key(4)]
    [JsonIgnore]
    public bool Unlocked { get; set; }

    /// <summary>
    /// Server-side only, excluded from the MessagePack payload.
    /// </summary>
    [IgnoreMember]
    [JsonProperty("variableDeblocage")]
    public Guid UnlockVariableId { get; set; }
}
