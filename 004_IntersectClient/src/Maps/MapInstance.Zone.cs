using Intersect.Enums;

namespace Intersect.Client.Maps;

public partial class MapInstance
{
    /// <summary>Whether players may fight here, as the map's settings say.</summary>
    public MapZone ZoneType { get; set; }
}
