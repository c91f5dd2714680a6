using Intersect.Client.Entities;
using Intersect.Network.Packets.Server;

namespace Intersect.Client.Networking;

/// <summary>
/// The world's life as the server tells it: crafting at the workbenches, profession levels and what is picked
/// up, the maps where movement is free.
/// </summary>
public static partial class PacketHandler
{
    static partial void RegisterLife()
    {
        On<CraftingActivityPacket>(Artisanat.SurActivite);
        On<MetierNiveauPacket>(packet => WithEntity(packet.EntityId, entity => ProfessionLevelUp.Begin(entity, packet.Metier, packet.Niveau)));
        On<ItemPickedUpPacket>(packet => LootFeedback.OnCrafted(packet.ItemId, packet.Quantity, packet.Properties, packet.Precise));
        On<CartesLibresPacket>(packet => DeplacementLibre.RecevoirCartes(packet.Cartes, packet.CartesMonstres));
        On<EntitesLibresPacket>(packet => DeplacementLibre.NoterTempsServeur(packet.Temps));
        RegisterPlaces();
    }

    /// <summary>The dungeons' and the houses' packets (PacketHandler.Places.cs).</summary>
    static partial void RegisterPlaces();
}
