/*
 * Sends packets through MessagePack and back to check their fields survive, and checks that
 * Sanitize brings out-of-range fields back into range and returns what it changed.
 */
using Intersect.Admin.Actions;
using Intersect.Enums;
using Intersect.Network.Packets.Client;
using Intersect.Network.Packets.Server;

using MessagePack;

using Xunit;

namespace Intersect.Tests.Core;

public class PacketTests
{
    private static T RoundTrip<T>(T packet) =>
        MessagePackSerializer.Deserialize<T>(MessagePackSerializer.Serialize(packet));

    [Fact]
    public void GamePacketsCrossTheWireWithTheirFields()
    {
        var garde = RoundTrip(new GuardPacket(Guid.NewGuid(), true, 40, GuardEvent.Break, Guid.NewGuid(), 750) { Genre = 2 });
        Assert.True(garde.IsBlocking);
        Assert.Equal((byte)40, garde.GuardPercent);
        Assert.Equal(GuardEvent.Break, garde.Event);
        Assert.Equal(750, garde.DurationMs);
        Assert.Equal((byte)2, garde.Genre);

        var phrase = RoundTrip(new ChatPhrasePacket(CanalDeTchat.Groupe, "merci", null));
        Assert.Equal("merci", phrase.PhraseId);
        // A null name comes back as an empty string.
        Assert.Equal(string.Empty, phrase.PhraseNom);

        var membre = RoundTrip(new GuildMember { Name = "Goku", Rank = 2, Online = true, Equipment = [Guid.Empty] });
        Assert.Equal("Goku", membre.Name);
        Assert.Single(membre.Equipment);

        var don = RoundTrip(new GiveItemAction("Goku", Guid.NewGuid(), 3));
        // The admin action keeps its name and quantity, and the GiveItem action it sets for
        // itself.
        Assert.Equal(("Goku", 3, Intersect.Enums.AdminAction.GiveItem), (don.Name, don.Quantity, don.Action));
    }

    [Fact]
    public void SanitizeBringsHostileFieldsBackAndReportsThem()
    {
        var mouvement = new MouvementLibrePacket { Direction = (Direction)42, X = float.NaN, Y = 12f };
        // The unknown direction 42 becomes DownRight and NaN becomes -100000. Only the changed
        // fields are reported, each with its value from before.
        var changes = mouvement.Sanitize();
        Assert.Equal(Direction.DownRight, mouvement.Direction);
        Assert.Equal(-100000f, mouvement.X);
        Assert.Equal(12f, mouvement.Y);
        Assert.Equal(["Direction", "X"], changes.Keys.Order());
        Assert.Equal(42, changes["Direction"].Before);

        var sort = new EvolveSpellPacket(-3);
        // A negative slot is set to 0; a valid slot is left alone and gives an empty report.
        Assert.Equal(-3, sort.Sanitize()["Slot"].Before);
        Assert.Equal(0, sort.Slot);
        Assert.Empty(new EvolveSpellPacket(2).Sanitize());
    }
}
