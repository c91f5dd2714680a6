using Intersect.Client.Dungeons;
using Intersect.Client.Housing;
using Intersect.Network.Packets.Server;

namespace Intersect.Client.Networking;

/// <summary>The dungeons (statuses, the run, the bosses' telegraphs, the end, the answers) and the houses (who holds the plots, the interior, a knock, the answers).</summary>
public static partial class PacketHandler
{
    static partial void RegisterPlaces()
    {
        On<DungeonStatusesPacket>(Dungeon.OnStatuses);
        On<DungeonRunPacket>(Dungeon.OnRun);
        On<DungeonTelegraphPacket>(Dungeon.OnTelegraph);
        On<DungeonCompletePacket>(Dungeon.OnComplete);
        On<DungeonResultPacket>(Dungeon.OnResult);

        On<HouseStatesPacket>(Houses.OnStates);
        On<HouseInteriorPacket>(Houses.OnInterior);
        On<HouseKnockPacket>(Houses.OnKnock);
        On<HouseResultPacket>(Houses.OnResult);
    }
}
