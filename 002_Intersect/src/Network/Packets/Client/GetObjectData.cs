using MessagePack;

namespace Intersect.Network.Packets.Client;

/// <summary>
/// Client asks for objects of type <typeparamref name="T"/> (maps), each with the copy it holds in its cache.
/// </summary>
[MessagePackObject]
public class GetObjectData<T> : IntersectPacket
{
    public GetObjectData() { }

    public GetObjectData(ObjectCacheKey<T>[] keys)
    {
        Keys = keys;
    }

    [Key(0)]
    public ObjectCacheKey<T>[] Keys { get; set; } = [];
}
