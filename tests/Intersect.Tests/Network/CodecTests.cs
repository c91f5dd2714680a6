/*
 * Checks that MessagePacker encodes and decodes network packets. RoundTrip encodes a packet,
 * decodes the bytes and asserts the result has the same type, returning it typed for field checks.
 * The other tests read a packet's cached Data back and hand Decode frames that name types it must
 * refuse.
 */
using Intersect.Framework;
using Intersect.Framework.Core.GameObjects.Maps;
using Intersect.Network;
using Intersect.Network.Packets.Client;
using Intersect.Network.Packets.Server;

using MessagePack;

using Xunit;

namespace Intersect.Tests.Network;

public class CodecTests
{
    private static T RoundTrip<T>(T packet) where T : IntersectPacket =>
        Assert.IsType<T>(MessagePacker.Instance.Decode(MessagePacker.Instance.Encode(packet)));

    [Fact]
    public void GamePacketsComeBackWithTheirTypeAndFields()
    {
        var casino = RoundTrip(new CasinoPacket(Guid.NewGuid(), 10, 500, false));
        Assert.Equal((10, 500, false), (casino.MinBet, casino.MaxBet, casino.Close));

        // Built through its primary constructor, with a key set only afterwards.
        var attacker = Guid.NewGuid();
        // Genre is set after the constructor, and the round trip must keep it along with the
        // constructor's values.
        var guard = RoundTrip(new GuardPacket(Guid.NewGuid(), true, 40, default, attacker, 250) { Genre = 2 });
        Assert.Equal((true, (byte)40, attacker, 250, (byte)2), (guard.IsBlocking, guard.GuardPercent, guard.AttackerId, guard.DurationMs, guard.Genre));

        var board = RoundTrip(
            new WantedBoardPacket
            {
                Criminals = [new WantedCriminalEntryPacket { Name = "Raditz", Bounty = 1200, OfflineMinutes = 5 }],
                Reputation = 7,
            }
        );
        Assert.Equal(("Raditz", 1200L, 5, 7), (board.Criminals[0].Name, board.Criminals[0].Bounty, board.Criminals[0].OfflineMinutes, board.Reputation));

        // A generic packet goes with its type argument (the map request).
        var map = Guid.NewGuid();
        // A generic packet closed over MapDescriptor must decode with its type argument, keeping
        // the id, checksum and version.
        var request = RoundTrip(new GetObjectData<MapDescriptor>([new ObjectCacheKey<MapDescriptor>(new Id<MapDescriptor>(map), "abc", 3)]));
        Assert.Equal((map, "abc", (int?)3), (request.Keys[0].Id.Guid, request.Keys[0].Checksum, request.Keys[0].Version));
    }

    [Fact]
    public void ACachedPayloadReadsBackAsItsPacketAndUnreadableDataAsNull()
    {
        var packet = new CasinoPacket(Guid.NewGuid(), 3, 9, true);

        // Data is the packet's own encoding; reading it back gives the same fields. The two bytes
        // below cannot be read, and they give null instead of an exception.
        var read = MessagePacker.Instance.Deserialize<CasinoPacket>(packet.Data, true);

        Assert.Equal((packet.CurrencyItemId, 9, true), (read!.CurrencyItemId, read.MaxBet, read.Close));
        Assert.Null(MessagePacker.Instance.Deserialize<CasinoPacket>([0xc1, 0x00], true));
    }

    [Theory]
    [InlineData("Intersect.Network.Packets.Server.NoSuchPacket")]
    [InlineData("System.String")]
    [InlineData("Intersect.Network.IntersectPacket")]
    [InlineData("Intersect.Network.Packets.Client.GetObjectData`1")]
    [InlineData("Intersect.Network.Packets.Client.GetObjectData`1[System.String]")]
    public void AFrameOfAnUnknownTypeIsRefused(string key)
    {
        // Writes a frame by hand: a two-element array of a type name and a CasinoPacket body. The
        // names cover an unknown type, a non-packet type, the base packet type, an open generic
        // and a generic closed over a string.
        var buffer = new System.Buffers.ArrayBufferWriter<byte>();
        var writer = new MessagePackWriter(buffer);
        writer.WriteArrayHeader(2);
        writer.Write(key);
        writer.Write(MessagePackSerializer.Serialize(new CasinoPacket()));
        writer.Flush();

        Assert.Throws<InvalidDataException>(() => MessagePacker.Instance.Decode(buffer.WrittenMemory));
        // Two raw bytes that form no such frame are refused as well.
        Assert.Throws<InvalidDataException>(() => MessagePacker.Instance.Decode(new byte[] { 0x01, 0x02 }));
    }
}
