using Intersect.Client.Entities;
using Intersect.Network.Packets.Server;

namespace Intersect.Client.Networking;

/// <summary>
/// The world's life as the server tells it: crafting at the workbenches, the maps where movement is free.
/// </summary>
public static partial class PacketHandler
{
    static partial void RegisterLife()
    {
        On<CraftingActivityPacket>(Artisanat.SurActivite);
        On<CartesLibresPacket>(packet => DeplacementLibre.RecevoirCartes(packet.Cartes, packet.CartesMonstres));
        On<EntitesLibresPacket>(packet => DeplacementLibre.NoterTempsServeur(packet.Temps));
    }
}
