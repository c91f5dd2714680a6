using Intersect.Enums;
using Intersect.Framework.Core.Entities;
using MessagePack;

namespace Intersect.Network.Packets.Server;

/// <summary>
/// Server slides an entity to a tile without walking (a dash, a push, a throw, a rush...): X and Y are
/// the tile where the slide ends.
/// </summary>
[MessagePackObject]
public class EntityDashPacket : IntersectPacket
{
    public EntityDashPacket() { }

    public EntityDashPacket(Guid id, Guid mapId, int x, int y, Direction direction, NatureDeGlissade nature, Guid auteurId, int dureeMs)
    {
        Id = id;
        MapId = mapId;
        X = x;
        Y = y;
        Direction = direction;
        Nature = nature;
        AuteurId = auteurId;
        DureeMs = dureeMs;
    }

    [Key(0)]
    public Guid Id { get; set; }

    [Key(1)]
    public Guid MapId { get; set; }

    [Key(2)]
    public int X { get; set; }

    [Key(3)]
    public int Y { get; set; }

    [Key(4)]
    public Direction Direction { get; set; }

    [Key(5)]
    public NatureDeGlissade Nature { get; set; }

    /// <summary>
    /// Who caused it: the striker of a throw, the entity itself for a dash, the target of a rush.
    /// </summary>
    [Key(6)]
    public Guid AuteurId { get; set; }

    [Key(7)]
    public int DureeMs { get; set; }

    /// <summary>
    /// The traits of the heavy strike that causes it.
    /// </summary>
    [Key(8)]
    public FormeDeLancer Forme { get; set; }

    /// <summary>
    /// What it stops on, and the damage of the stop.
    /// </summary>
    [Key(9)]
    public MatiereDArret Arret { get; set; }

    [Key(10)]
    public int DegatsDArret { get; set; }
}
