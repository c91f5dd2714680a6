using System.Buffers;

using MessagePack;

namespace Intersect.Network;

/// <summary>
/// The packet codec. On the wire a packet is a MessagePack array of two: the key of its type in the
/// <see cref="PacketRegistry"/>, then its own MessagePack payload (what <see cref="IntersectPacket.Data"/>
/// holds). A key the registry does not know is refused.
/// </summary>
public sealed class MessagePacker
{
    private static readonly Lazy<MessagePacker> _instance = new(() => new MessagePacker(PacketRegistry.Instance));

    public static MessagePacker Instance => _instance.Value;

    public MessagePacker(PacketRegistry registry)
    {
        Registry = registry;
    }

    public PacketRegistry Registry { get; }

    /// <summary>
    /// Packets are keyed MessagePack objects; a nested value whose class carries no MessagePack
    /// attributes goes by its member names.
    /// </summary>
    public MessagePackSerializerOptions Options { get; } = MessagePack.Resolvers.ContractlessStandardResolver.Options;

    /// <summary>
    /// The packet framed for the wire, behind the key of its type.
    /// </summary>
    public byte[] Encode(IntersectPacket packet)
    {
        ArgumentNullException.ThrowIfNull(packet);

        var type = packet.GetType();
        var key = Registry.KeyOf(type);
        var payload = MessagePackSerializer.Serialize(type, packet, Options);

        var buffer = new ArrayBufferWriter<byte>(payload.Length + key.Length + 16);
        var writer = new MessagePackWriter(buffer);
        writer.WriteArrayHeader(2);
        writer.Write(key);
        writer.Write(payload);
        writer.Flush();

        return buffer.WrittenSpan.ToArray();
    }

    /// <summary>
    /// Reads a framed packet.
    /// </summary>
    /// <exception cref="InvalidDataException">The frame is malformed or names an unknown packet type.</exception>
    public IntersectPacket Decode(ReadOnlyMemory<byte> frame)
    {
        string? key;
        ReadOnlySequence<byte>? payload;
        try
        {
            var reader = new MessagePackReader(frame);
            if (reader.ReadArrayHeader() != 2)
            {
                throw new InvalidDataException("a packet frame holds a type key and a payload");
            }

            key = reader.ReadString();
            payload = reader.ReadBytes();
        }
        catch (MessagePackSerializationException exception)
        {
            throw new InvalidDataException("malformed packet frame", exception);
        }
        catch (EndOfStreamException exception)
        {
            throw new InvalidDataException("truncated packet frame", exception);
        }

        if (!Registry.TryGetType(key, out var type))
        {
            throw new InvalidDataException($"unknown packet type '{key}'");
        }

        if (payload == null)
        {
            throw new InvalidDataException($"packet '{key}' has no payload");
        }

        try
        {
            return (IntersectPacket)MessagePackSerializer.Deserialize(type, payload.Value, Options)!;
        }
        catch (MessagePackSerializationException exception)
        {
            throw new InvalidDataException($"unreadable packet '{key}'", exception);
        }
    }

    /// <summary>
    /// Reads the payload of a packet of a known type (a cached <see cref="IntersectPacket.Data"/>).
    /// </summary>
    /// <param name="data">The payload.</param>
    /// <param name="silent">True to get null for unreadable data rather than an exception.</param>
    public T? Deserialize<T>(byte[]? data, bool silent = false) where T : IntersectPacket
    {
        try
        {
            ArgumentNullException.ThrowIfNull(data);

            return MessagePackSerializer.Deserialize<T>(data, Options);
        }
        catch (Exception) when (silent)
        {
            return null;
        }
    }
}
