using MessagePack;
using Intersect.Config;
using Intersect.Enums;
using Intersect.Network;

namespace Intersect.Network.Packets.Server;

/// <summary>Faisceau d'un personnage en train de se charger ou de tirer. Le client le dessine.</summary>
[MessagePackObject]
public class EntityBeamPacket : IntersectPacket
{
    public EntityBeamPacket()
    {
    }

    /// <summary>
    /// The full argument list fills each keyed field, while Courbe stays 0 unless it is set
    /// afterwards.
    /// </summary>
    public EntityBeamPacket(Guid id, Intersect.Enums.EntityType type, Guid mapId, Intersect.Config.BeamPhase phase, float angle, int level, Guid targetId, float reachTiles)
    {
        Id = id;
        Type = type;
        MapId = mapId;
        Phase = phase;
        Angle = angle;
        Level = level;
        TargetId = targetId;
        ReachTiles = reachTiles;
    }

    [Key(0)]
    public Guid Id { get; set; }
    [Key(1)]
    public Intersect.Enums.EntityType Type { get; set; }
    [Key(2)]
    public Guid MapId { get; set; }
    [Key(3)]
    public Intersect.Config.BeamPhase Phase { get; set; }
    [Key(4)]
    public float Angle { get; set; }
    [Key(5)]
    public int Level { get; set; }
    [Key(6)]
    public Guid TargetId { get; set; }
    /// <summary>
    /// With Courbe at zero, the beam has no curve factor.
    /// </summary>
    [Key(7)]
    public float ReachTiles { get; set; }
    /// <summary>Facteur de courbe d'une cible qui se déplace (le faisceau visé s'incurve).</summary>
    [Key(8)]
    public float Courbe { get; set; }
}

/// <summary>Position d'une entité en cours de vol, pour que le client la transporte : elle ne suit ni la
/// marche ni l'IA du monstre, il faut un paquet dédié.</summary>
[MessagePackObject]
public class EntityFlightPacket : IntersectPacket
{
    public EntityFlightPacket()
    {
    }

    /// <summary>
    /// X and Y are whole tiles where the flight ends, not the current position.
    /// </summary>
    public EntityFlightPacket(Guid id, Guid mapId, int x, int y, FlightMode mode, FlightEvent flightEvent, long lockRemainingMs)
    {
        Id = id;
        MapId = mapId;
        X = x;
        Y = y;
        Mode = mode;
        Event = flightEvent;
        LockRemainingMs = lockRemainingMs;
    }

    /// <summary>L'entité qui descend ou remonte.</summary>
    [Key(0)]
    public Guid Id { get; set; }

    /// <summary>Carte actuelle, pour le bon calque au moment de l'atterrissage.</summary>
    [Key(1)]
    public Guid MapId { get; set; }

    /// <summary>Destination de fin de vol.</summary>
    [Key(2)]
    public int X { get; set; }

    /// <summary>Voir <see cref="X"/>.</summary>
    [Key(3)]
    public int Y { get; set; }

    /// <summary>Descente animée, remontée animée ou vol arrêté.</summary>
    [Key(4)]
    public FlightMode Mode { get; set; }

    /// <summary>Raison du vol.</summary>
    [Key(5)]
    public FlightEvent Event { get; set; }

    /// <summary>Reste du blocage de remontée, en ms.</summary>
    [Key(6)]
    public long LockRemainingMs { get; set; }
}
