using Intersect.Collections;

using MessagePack;

namespace Intersect.Network;

/// <summary>
/// The base of every packet between the client and the server. Packets are MessagePack objects;
/// the codec in Intersect.Network writes the packet's type before its body.
/// </summary>
public abstract class IntersectPacket
{
    /// <summary>
    /// Brings out-of-range fields back into range before the packet is acted on, and returns the
    /// fields it changed (none by default).
    /// </summary>
    public virtual Dictionary<string, SanitizedValue<object>> Sanitize() => null;

    /// <summary>The packet's body as MessagePack writes it (what a cache keeps of it).</summary>
    [IgnoreMember]
    public byte[] Data => MessagePackSerializer.Serialize(GetType(), this, MessagePackSerializerOptions.Standard);
}
