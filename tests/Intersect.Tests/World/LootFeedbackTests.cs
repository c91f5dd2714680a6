/*
 * Checks that profession experience sent by the server adds one floating note per profession above
 * the local player, which is set up fresh in the constructor and cleared in Dispose.
 */
using Intersect.Client.Entities;
using Intersect.Client.General;
using Intersect.Client.Networking;
using Intersect.Network.Packets.Server;

using Xunit;

namespace Intersect.Tests.World;

[Collection(WorldCollection.Name)]
public sealed class LootFeedbackTests : IDisposable
{
    public LootFeedbackTests()
    {
        var me = new Player(Guid.NewGuid());
        Globals.Me = me;
        Globals.AddEntity(me);
    }

    public void Dispose() => Globals.ClearWorld();

    /// <summary>
    /// Sends a professions packet with fixed levels and totals; only the profession index and the
    /// experience gained vary.
    /// </summary>
    private static void Gain(int profession, long experience) =>
        PacketHandler.HandlePacket(new PlayerProfessionsPacket([1, 1, 1, 1], [0, 0, 0, 0], [100, 100, 100, 100], 50, 0.01, 0.01, profession, experience));

    [Fact]
    public void Profession_experience_from_the_server_stacks_one_note_per_profession_above_the_player()
    {
        // Height of the stack before any gain, used as the baseline.
        var avant = LootFeedback.StackHeight();

        Gain(3, 40);
        var une = LootFeedback.StackHeight();
        Assert.True(une > avant);

        // More of the same profession merges into its note; nothing gained, or no profession, adds none.
        Gain(3, 15);
        Gain(2, 0);
        Gain(-1, 30);
        Assert.Equal(une, LootFeedback.StackHeight());

        // A second profession with a real gain adds its own note on top.
        Gain(0, 12);
        Assert.True(LootFeedback.StackHeight() > une);
    }
}
