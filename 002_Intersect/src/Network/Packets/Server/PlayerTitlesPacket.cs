/*
 * Carries a player's title ids and the active one. ActiveTitleId stays Guid.Empty unless set, and
 * the constructor keeps a reference to the passed array rather than copying it.
 */
using MessagePack;

namespace Intersect.Network.Packets.Server;

// A player's titles plus which one is active.
[MessagePackObject]
public class PlayerTitlesPacket : IntersectPacket
{
    [Key(0)]
    public Guid[] TitleIds { get; set; } = [];

    [Key(1)]
    public Guid ActiveTitleId { get; set; }

    public PlayerTitlesPacket()
    {
    }

    public PlayerTitlesPacket(Guid[] titleIds, Guid activeTitleId)
    {
        TitleIds = titleIds;
        ActiveTitleId = activeTitleId;
    }
}
