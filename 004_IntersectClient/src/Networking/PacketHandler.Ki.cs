using Intersect.Client.Entities;
using Intersect.Client.Entities.Projectiles;
using Intersect.GameObjects;
using Intersect.Network.Packets.Server;

namespace Intersect.Client.Networking;

/// <summary>
/// Le ki, le vol, l'esquive et le sprint tels que le serveur les dit : qui charge, sprinte, vole ou tire un rayon,
/// les esquives et les chocs des boules de ki.
/// </summary>
public static partial class PacketHandler
{
    static partial void RegisterKi()
    {
        On<EntityChargePacket>(packet => WithEntity(packet.Id, entity =>
        {
            entity.IsCharging = packet.Charging;
            if (packet.Charging)
            {
                KiCharge.Start(entity);
            }
            else
            {
                KiCharge.Stop(entity);
            }
        }));
        On<EntityStatusesPacket>(packet => WithEntity(packet.Id, entity =>
        {
            // La forme prise change la planche du corps ; la transformation l'anime (Transformation.OnSpriteChanged).
            var statuses = packet.Statuses ?? [];
            entity.Status.Clear();
            entity.Status.AddRange(statuses.Select(status => new Status
            {
                SpellId = status.SpellId, Type = status.Type, Sequence = status.Sequence, TotalDuration = status.TotalDuration,
                TimeRemaining = status.TimeRemaining,
            }));
            entity.TransformedSprite = statuses.FirstOrDefault(status => status.Type == SpellEffect.Transform)?.TransformSprite is { Length: > 0 } forme ? forme : null;
        }));
        On<EntitySprintPacket>(packet => WithEntity(packet.Id, entity => entity.IsSprinting = packet.Sprinting));
        On<EntityFlightPacket>(packet => WithEntity(packet.Id, entity => Flight.OnPacket(entity, packet)));
        On<EntityBeamPacket>(KiBeam.OnPacket);
        On<VanishPacket>(packet =>
        {
            Vanish.OnPacket(packet);
            Heritage.Rang.SurEsquive(packet);
        });
        On<KiClashPacket>(KiBlast.OnClash);
    }
}
