/*
 * MessagePack record of one person inside a house. The integer keys fix the wire layout, so they
 * must not be renumbered.
 */
using System;
using MessagePack;

namespace Intersect.Framework.Core.GameObjects.Housing;

[MessagePackObject]
public sealed class HouseVisitorInfo
{
    [Key(0)]
    public Guid Id { get; set; }

    [Key(1)]
    public string Name { get; set; } = string.Empty;

    [Key(2)]
    public HouseVisitorRelation Relation { get; set; }

    [Key(3)]
    public bool Female { get; set; }

    [Key(4)]
    public long SecondsInside { get; set; }
}
