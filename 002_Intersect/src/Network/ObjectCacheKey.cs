using Intersect.Framework;

using MessagePack;

namespace Intersect.Network;

/// <summary>
/// An object the client asks for, with the checksum and version of the copy it holds in its cache (none when
/// it holds no copy): the server sends the object again only when they differ from its own.
/// </summary>
[MessagePackObject]
public class ObjectCacheKey<T>
{
    [SerializationConstructor]
    public ObjectCacheKey(Id<T> id, string? checksum, int? version)
    {
        Id = id;
        Checksum = checksum;
        Version = version;
    }

    [Key(0)]
    public Id<T> Id { get; }

    [Key(1)]
    public string? Checksum { get; }

    [Key(2)]
    public int? Version { get; }
}
