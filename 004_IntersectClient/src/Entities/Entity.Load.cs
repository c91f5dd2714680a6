using Intersect.Client.Entities.Events;
using Intersect.Client.Entities.Projectiles;
using Intersect.Client.General;
using Intersect.Client.Maps;
using Intersect.Enums;
using Intersect.Framework.Core;
using Intersect.Framework.Core.GameObjects.Events;
using Intersect.Network.Packets.Server;

namespace Intersect.Client.Entities;

/// <summary>
/// Les entités telles que le serveur les montre : chacune naît ou se met à jour d'un paquet d'entité, et suit
/// les pas qu'il en dit.
/// </summary>
public partial class Entity
{
    /// <summary>Prend ce que le serveur dit de l'entité : son nom, sa planche, sa place, ses vitaux.</summary>
    public virtual void Load(EntityPacket packet)
    {
        Type = packet.Type;
        Name = packet.Name ?? string.Empty;
        Face = packet.Face ?? string.Empty;
        Level = packet.Level;
        Gender = packet.Gender;
        Sprite = packet.Sprite ?? string.Empty;
        Aggression = packet.Aggression;
        CanBeAttacked = packet.CanBeAttacked;
        if (packet.FlightMode != FlightMode)
        {
            Flight.SetState(this, packet.FlightMode);
        }

        CopyInto(packet.Vital, Vital);
        CopyInto(packet.MaxVital, MaxVital);
        CopyInto(packet.Stats, Stat);
        CopyInto(packet.Equipment, Equipment);

        if (IsDisposed || MapId == Guid.Empty)
        {
            MapId = packet.MapId;
            X = packet.X;
            Y = packet.Y;
            StopMoving();
            DirectionFacing = packet.Direction == Direction.None ? Direction.Down : packet.Direction;
        }
        else
        {
            MoveTo(packet.MapId, packet.X, packet.Y, packet.Direction);
        }
    }

    /// <summary>Les valeurs reçues, à leur place ; celles qui manquent gardent la leur.</summary>
    private static void CopyInto<T>(T[]? from, T[] into)
    {
        if (from != null)
        {
            Array.Copy(from, into, Math.Min(from.Length, into.Length));
        }
    }

    /// <summary>
    /// Une entité que le serveur montre : celle qui porte cet identifiant se met à jour, sinon elle naît (un
    /// joueur, une ressource, un événement de carte, un projectile ou une autre entité). Le joueur local devient
    /// <see cref="Globals.Me"/> ; un événement va à sa carte, ou attend qu'elle soit chargée.
    /// </summary>
    public static Entity Receive(EntityPacket packet)
    {
        if (packet.Type == EntityType.Event)
        {
            return ReceiveEvent(packet);
        }

        if (!Globals.Entities.TryGetValue(packet.Id, out var entity) || entity.Type != packet.Type)
        {
            entity = packet.Type switch
            {
                EntityType.Player => new Player(packet.Id),
                EntityType.Resource => new Resource(packet.Id, packet.DescriptorId),
                EntityType.Projectile => new Projectile(packet.Id, packet.DescriptorId, Guid.Empty, Guid.Empty),
                _ => new Entity(packet.Id, packet.Type),
            };
            Globals.AddEntity(entity);
        }

        entity.Load(packet);

        if (entity is Player player)
        {
            player.Class = packet.ClassId;
            player.AccessLevel = (Access)packet.AccessLevel;

            if (packet.IsLocal)
            {
                Globals.Me = player;
            }
        }

        return entity;
    }

    private static Event ReceiveEvent(EntityPacket packet)
    {
        MapInstance.TryGet(packet.MapId, out var map);
        if (map?.LocalEntities.TryGetValue(packet.Id, out var known) != true || known is not Event evt)
        {
            evt = new Event(packet.Id, packet.MapId);
        }

        evt.Load(packet);
        evt.QuestMarker = packet.QuestMarker;
        evt.Graphic = string.IsNullOrEmpty(packet.Sprite) ? null : new EventGraphic { Type = EventGraphicType.Sprite, Filename = packet.Sprite };

        if (map != null)
        {
            map.AddEvent(packet.Id, evt);
        }
        else
        {
            if (!Globals.PendingEvents.TryGetValue(packet.MapId, out var pending))
            {
                Globals.PendingEvents[packet.MapId] = pending = [];
            }

            pending[packet.Id] = evt;
        }

        return evt;
    }

    /// <summary>
    /// Tout ce qui se tient sur une carte, selon le serveur : chacun naît ou se met à jour, et ceux de la carte
    /// qui n'y sont plus s'effacent (sauf le joueur local).
    /// </summary>
    public static void ReceiveMapEntities(MapEntitiesPacket packet)
    {
        var shown = new HashSet<Guid>();
        foreach (var entity in packet.Entities)
        {
            Receive(entity);
            shown.Add(entity.Id);
        }

        foreach (var entity in Globals.Entities.Values.ToArray())
        {
            if (entity.MapId == packet.MapId && !shown.Contains(entity.Id) && entity != Globals.Me)
            {
                Globals.RemoveEntity(entity.Id);
            }
        }
    }

    /// <summary>
    /// Un pas que le serveur dit d'une entité. Le joueur local ne suit que les corrections : ses pas, il les fait
    /// lui-même.
    /// </summary>
    public static void ReceiveMove(EntityMovePacket packet)
    {
        if (!Globals.Entities.TryGetValue(packet.Id, out var entity))
        {
            return;
        }

        if (entity == Globals.Me && !packet.Correction)
        {
            return;
        }

        if (entity.Dashing != null || entity.DashQueue.Count > 0)
        {
            entity.PendingDashMove = (packet.MapId, packet.X, packet.Y, packet.Direction);

            return;
        }

        // A position from the server ends the push a blow predicted.
        if (Heritage.Poussee.IgnoreLaPosition(entity, (long)DeplacementLibre.TempsServeur))
        {
            return;
        }

        if (packet.Correction)
        {
            entity.MapId = packet.MapId;
            entity.X = packet.X;
            entity.Y = packet.Y;
            entity.StopMoving();
            entity.DirectionFacing = packet.Direction == Direction.None ? entity.DirectionFacing : packet.Direction;

            return;
        }

        entity.MoveTo(packet.MapId, packet.X, packet.Y, packet.Direction);
    }
}
