using Intersect.Client.General;
using Intersect.Network.Packets.Server;

namespace Intersect.Client.Networking;

/// <summary>
/// The map events: a dialogue waits in <see cref="Globals.EventDialogs"/> for the player's answer and
/// shows in the event window; a hold keeps the player in place (<see cref="Globals.EventHolds"/>) until released.
/// </summary>
public static partial class PacketHandler
{
    static partial void RegisterEvents()
    {
        On<EventDialogPacket>(packet =>
        {
            Globals.EventDialogs.Add(new EventDialog
            {
                EventId = packet.EventId, Prompt = packet.Prompt ?? string.Empty, Face = packet.Face ?? string.Empty, Options = packet.Options ?? [],
            });
            Interface.Interface.GameUi?.OpenEventWindow();
        });
        On<EventHoldPacket>(packet =>
        {
            if (packet.Released)
            {
                Globals.EventHolds.Remove(packet.EventId);
            }
            else
            {
                Globals.EventHolds[packet.EventId] = packet.MapId;
            }
        });
    }
}
