using System;

using MessagePack;

namespace Intersect.Framework.Core.GameObjects.Rankings;

/// <summary>One member of an entry's team, with the name, sprite and class inlined.</summary>
[MessagePackObject]
public sealed class RankingMemberInfo
{
    /// <summary>
    /// Key order is the wire layout and must stay stable.
    /// </summary>
    [Key(0)]
    public Guid PlayerId { get; set; }

    [Key(1)]
    public string Name { get; set; } = string.Empty;

    [Key(2)]
    public string Sprite { get; set; } = string.Empty;

    [Key(3)]
    public Guid ClassId { get; set; }
}
