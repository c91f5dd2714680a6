using Intersect.Enums;

using Newtonsoft.Json;

namespace Intersect.Client.Maps;

public partial class MapInstance
{
    /// <summary>Whether players may fight here, as the map's settings say.</summary>
    [JsonProperty]
    public MapZone ZoneType { get; set; }
}
