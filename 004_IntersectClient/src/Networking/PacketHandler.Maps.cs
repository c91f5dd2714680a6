using Intersect.Client.Maps;
using Intersect.Network.Packets.Server;

namespace Intersect.Client.Networking;

/// <summary>Ce que le serveur dit des cartes : les cartes elles-mêmes, lues hors du fil du jeu, et leur casse.</summary>
public static partial class PacketHandler
{
    private static void RegisterMaps()
    {
        On<MapPacket>(packet => ChargementDesCartes.LireDuServeur(packet, true));
        On<MapAreaPacket>(packet =>
        {
            foreach (var map in packet.Maps ?? [])
            {
                ChargementDesCartes.LireDuServeur(map, false);
            }
        });
        On<CasseEtatsPacket>(Casse.Recevoir);
        On<CasseCoupPacket>(Casse.Recevoir);
        On<CasseSillonPacket>(Casse.Recevoir);
    }
}
