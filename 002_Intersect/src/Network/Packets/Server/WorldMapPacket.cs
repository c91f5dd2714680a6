/*
 * Server world map data: an array of WorldMapDestination entries, an array of visited map ids and
 * a RetourDEnma flag.
 */
using Intersect.Framework.Core.GameObjects.WorldMap;
using MessagePack;

namespace Intersect.Network.Packets.Server;

[MessagePackObject]
public class WorldMapPacket : IntersectPacket
{
    public WorldMapPacket()
    {
    }

    /// <summary>
    /// retourDEnma is optional and false when omitted. Both arrays are stored as passed, so a null
    /// argument replaces the empty default.
    /// </summary>
    public WorldMapPacket(WorldMapDestination[] destinations, Guid[] visitedMaps, bool retourDEnma = false)
    {
        Destinations = destinations;
        VisitedMaps = visitedMaps;
        RetourDEnma = retourDEnma;
    }

    [Key(0)]
    public WorldMapDestination[] Destinations { get; set; } = System.Array.Empty<WorldMapDestination>();

    [Key(1)]
    public Guid[] VisitedMaps { get; set; } = System.Array.Empty<Guid>();

    [Key(2)]
    public bool RetourDEnma { get; set; }
}
