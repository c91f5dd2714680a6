namespace Intersect.Config;

/// <summary>
/// The tile layers of a map, by the pass they are drawn in: below the bodies, among them, above them.
/// </summary>
public class MapLayerOptions
{
    public List<string> LowerLayers { get; set; } = ["Ground", "Mask 1", "Mask 2"];

    public List<string> MiddleLayers { get; set; } = ["Fringe"];

    public List<string> UpperLayers { get; set; } = ["Fringe 2"];

    /// <summary>Every layer, bottom to top.</summary>
    [Newtonsoft.Json.JsonIgnore]
    public List<string> All => [.. LowerLayers, .. MiddleLayers, .. UpperLayers];
}
