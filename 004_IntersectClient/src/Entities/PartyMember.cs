using Intersect.Client.Framework.Entities;

namespace Intersect.Client.Entities;

/// <summary>Un membre du groupe du joueur, tel que le serveur le dit.</summary>
public sealed class PartyMember : IPartyMember
{
    public Guid Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public string Sprite { get; set; } = string.Empty;

    public int Level { get; set; }

    public long[] Vital { get; set; } = [];

    public long[] MaxVital { get; set; } = [];

    /// <summary>La carte où il se tient.</summary>
    public Guid MapId { get; set; }
}
