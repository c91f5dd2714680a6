using Intersect.Enums;

using MessagePack;

namespace Intersect.Network.Packets.Server;

/// <summary>One member of a guild, as the guild window shows them.</summary>
[MessagePackObject]
public class GuildMember
{
    [Key(0)]
    public Guid Id { get; set; }

    [Key(1)]
    public string Name { get; set; } = string.Empty;

    /// <summary>The member's rank, an index in the guild options' ranks; 0 is the leader.</summary>
    [Key(2)]
    public int Rank { get; set; }

    [Key(3)]
    public bool Online { get; set; }

    [Key(4)]
    public int Level { get; set; }

    [Key(5)]
    public Guid ClassId { get; set; }

    [Key(6)]
    public string ClassName { get; set; } = string.Empty;

    /// <summary>The map the member is on; empty when offline.</summary>
    [Key(7)]
    public string MapName { get; set; } = string.Empty;

    /// <summary>The experience the member has brought to the guild.</summary>
    [Key(8)]
    public long Contribution { get; set; }

    [Key(9)]
    public string Sprite { get; set; } = string.Empty;

    [Key(10)]
    public Gender Gender { get; set; }

    /// <summary>The item worn in each equipment slot, by slot; Guid.Empty for none.</summary>
    [Key(11)]
    public Guid[] Equipment { get; set; } = [];
}
