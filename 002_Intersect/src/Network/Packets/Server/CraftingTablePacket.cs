using MessagePack;

namespace Intersect.Network.Packets.Server;

/// <summary>
/// Server opens a crafting table, or closes the one open; in journal mode it only shows the
/// recipes.
/// </summary>
[MessagePackObject]
public class CraftingTablePacket : IntersectPacket
{
    public CraftingTablePacket() { }

    public CraftingTablePacket(Guid tableId, bool journalMode, bool close)
    {
        TableId = tableId;
        JournalMode = journalMode;
        Close = close;
    }

    [Key(0)]
    public Guid TableId { get; set; }

    [Key(1)]
    public bool JournalMode { get; set; }

    [Key(2)]
    public bool Close { get; set; }
}
