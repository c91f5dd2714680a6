using Intersect.Client.Entities;
using Intersect.Client.Entities.Projectiles;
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
