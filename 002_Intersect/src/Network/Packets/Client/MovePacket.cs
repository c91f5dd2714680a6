/*
 * Sends the server the map, tile coordinates and facing of the player's step, packed by
 * MessagePack under fixed integer keys 0 to 3.
 */
using Intersect.Enums;
using MessagePack;

namespace Intersect.Network.Packets.Client;

/// <summary>
/// Client moved its player one tile.
/// </summary>
[MessagePackObject]
public class MovePacket : IntersectPacket
{
    public MovePacket() { }

    public MovePacket(Guid mapId, int x, int y, Direction direction)
    {
        MapId = mapId;
        X = x;
        Y = y;
        Direction = direction;
    }

    /// <summary>
    /// Each key fixes this field's wire slot, so renumbering one breaks decoding with peers built
    /// on the old numbering.
    /// </summary>
    [Key(0)]
    public Guid MapId { get; set; }

    [Key(1)]
    public int X { get; set; }

    [Key(2)]
    public int Y { get; set; }

    [Key(3)]
    public Direction Direction { get; set; }
}
