/*
 * MessagePack record of one placed furniture piece. The integer Key attributes fix each field's
 * wire position, so keys must not be renumbered or reused.
 */
using System;
using MessagePack;

namespace Intersect.Framework.Core.GameObjects.Housing;

[MessagePackObject]
public sealed class HouseFurnitureInfo
{
    [Key(0)]
    public Guid Id { get; set; }

    [Key(1)]
    public Guid ItemId { get; set; }

    [Key(2)]
    public int X { get; set; }

    [Key(3)]
    public int Y { get; set; }

    [Key(4)]
    public int Variant { get; set; }

    [Key(5)]
    public bool Mirror { get; set; }
}
