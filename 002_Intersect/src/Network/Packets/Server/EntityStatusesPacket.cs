using MessagePack;
using Intersect.GameObjects;

namespace Intersect.Network.Packets.Server;

/// <summary>Les effets qu'une entité porte, tels que le serveur les dit ; une transformation y nomme la planche de sa forme.</summary>
[MessagePackObject]
public class EntityStatusesPacket : IntersectPacket
{
    public EntityStatusesPacket()
    {
    }

    public EntityStatusesPacket(Guid id, StatusPacket[] statuses)
    {
        Id = id;
        Statuses = statuses;
    }

    /// <summary>L'entité.</summary>
    [Key(0)]
    public Guid Id { get; set; }

    /// <summary>Tous ses effets : une liste vide les lui retire.</summary>
    [Key(1)]
    public StatusPacket[] Statuses { get; set; } = [];
}

/// <summary>Un effet : le sort qui l'a laissé, son type, la forme prise et ses durées en millisecondes.</summary>
[MessagePackObject]
public class StatusPacket
{
    [Key(0)]
    public Guid SpellId { get; set; }

    [Key(1)]
    public SpellEffect Type { get; set; }

    /// <summary>La planche de la forme prise, pour une transformation.</summary>
    [Key(2)]
    public string TransformSprite { get; set; } = string.Empty;

    [Key(3)]
    public int Sequence { get; set; }

    [Key(4)]
    public long TotalDuration { get; set; }

    [Key(5)]
    public long TimeRemaining { get; set; }
}
