/*
 * Drives the party window in a game entered as a player, with the window opened by P in the
 * constructor, and checks the requests the client sends. One test types names into the invitation
 * field. The other feeds party lists through the packet handler and clicks the leave and kick
 * zones.
 */
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Interface.Game.Groupe;
using Intersect.Client.Networking;
using Intersect.Network.Packets.Client;
using Intersect.Network.Packets.Server;

using Xunit;

namespace Intersect.Tests.Interface;

/// <summary>The party's window, opened by its key: inviting, the leader's kick, leaving.</summary>
[Collection(InterfaceCollection.Name)]
public sealed class PartyTests : IDisposable
{
    private readonly InGame _game = new();

    private readonly Guid _me;

    private readonly Guid _krilin = Guid.NewGuid();

    public PartyTests()
    {
        // The player's id is kept so that Party can tell the local member from Krilin.
        _me = _game.EnterAsPlayer();
        _game.Press(Keys.P);
    }

    public void Dispose() => _game.Dispose();

    private FenetreGroupe Window => _game.Canvas.Children.OfType<FenetreGroupe>().Single();

    /// <summary>
    /// Builds a party from the given ids in the given order. The second test relies on that order:
    /// with Krilin first the kick is refused, and with the player first it is offered.
    /// </summary>
    private void Party(params Guid[] members) => PacketHandler.HandlePacket(new PartyPacket(
        members.Select(id => new PartyMemberPacket(id, id == _me ? "Sangoku" : "Krilin", 5, [10, 10], [10, 10], Guid.Empty)).ToArray()
    ));

    [Fact]
    public void ANameTypedIsInvitedAndTheFieldStaysReadyForTheNext()
    {
        Assert.True(_game.Game.GameMenu.PartyOpen);
        var field = Window.Children.OfType<TextBox>().Single(box => box.Name == "Invitation");
        _game.Click(field);
        // A name made only of spaces sends no invitation.
        _game.Type("  ");
        _game.Press(Keys.Return);
        Assert.Empty(_game.Requests<PartyInvitePacket>());

        // The surrounding spaces are trimmed, so " Krilin " goes out as "Krilin".
        _game.Type(" Krilin ");
        _game.Press(Keys.Return);
        Assert.Equal("Krilin", _game.Sent<PartyInvitePacket>().TargetName);
        Assert.Equal(string.Empty, field.Text);
        Assert.True(field.HasFocus);
    }

    [Fact]
    public void OnlyTheLeaderMayKickAndAnyMemberMayLeave()
    {
        Party(_krilin, _me);
        _game.ClickZone(Window, "quitter");
        // The return value is unused; the call stands as the check that a leave request went out.
        _game.Sent<PartyLeavePacket>();
        // With Krilin listed first, clicking his kick zone throws.
        Assert.Throws<InvalidOperationException>(() => _game.ClickZone(Window, $"membre-{_krilin}:exclure"));

        Party(_me, _krilin);
        _game.ClickZone(Window, $"membre-{_krilin}:exclure");
        Assert.Equal(_krilin, _game.Sent<PartyKickPacket>().MemberId);
    }
}
