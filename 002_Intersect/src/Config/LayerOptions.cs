using Newtonsoft.Json;

namespace Intersect.Config;

/// <summary>The tile layers of a map: drawn under the bodies, between them, and over them.</summary>
public class LayerOptions
{
    public List<string> LowerLayers { get; set; } = ["Ground", "Mask 1", "Mask 2"];

    public List<string> MiddleLayers { get; set; } = ["Fringe"];

    public List<string> UpperLayers { get; set; } = ["Fringe 2"];

    /// <summary>Every layer, bottom to top.</summary>
    [JsonIgnore]
    public List<string> All => [.. LowerLayers, .. MiddleLayers, .. UpperLayers];
}
