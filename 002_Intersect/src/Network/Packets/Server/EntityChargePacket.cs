using MessagePack;
using Intersect.Config;
using Intersect.Network;

namespace Intersect.Network.Packets.Server;

/// <summary>Charge d'une entité sur une attaque qui en a une ; faux pour l'arrêter. Le client la dessine.</summary>
[MessagePackObject]
public class EntityChargePacket : IntersectPacket
{
    public EntityChargePacket()
    {
    }

    /// <summary>
    /// The same constructor starts a charge (true) and stops it (false).
    /// </summary>
    public EntityChargePacket(Guid id, Intersect.Enums.EntityType type, Guid mapId, bool charging)
    {
        Id = id;
        Type = type;
        MapId = mapId;
        Charging = charging;
    }

    /// <summary>L'entité.</summary>
    [Key(0)]
    public Guid Id { get; set; }

    /// <summary>Son type.</summary>
    [Key(1)]
    public Intersect.Enums.EntityType Type { get; set; }

    /// <summary>La carte.</summary>
    [Key(2)]
    public Guid MapId { get; set; }

    /// <summary>Vrai pendant la charge, faux quand elle s'arrête.</summary>
    [Key(3)]
    public bool Charging { get; set; }
}
