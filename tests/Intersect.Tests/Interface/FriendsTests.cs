/*
 * Tests the friends window. The constructor enters as a player, feeds three friends, one of them
 * offline, and presses O to open FenetreAmis. Names picks the friends' names out of the drawn
 * texts in drawing order, so the assertions see the order of the list.
 */
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Interface.Game.Friends;
using Intersect.Client.Interface.Shared;
using Intersect.Client.Networking;
using Intersect.Network.Packets.Client;
using Intersect.Network.Packets.Server;

using Xunit;

namespace Intersect.Tests.Interface;

/// <summary>The friends' window, opened by its key: adding, the filters and sorts, a friend's actions.</summary>
[Collection(InterfaceCollection.Name)]
public sealed class FriendsTests : IDisposable
{
    private readonly InGame _game = new();

    public FriendsTests()
    {
        _game.EnterAsPlayer();
        PacketHandler.HandlePacket(new FriendsPacket([
            new FriendEntryPacket("Yamcha", false, string.Empty, "yamcha.png", string.Empty, 20, 90),
            new FriendEntryPacket("Krilin", true, "Village du Sud", "krilin.png", string.Empty, 12, 0),
            new FriendEntryPacket("Tenshinhan", true, "Plaine de l'Est", "ten.png", string.Empty, 30, 0),
        ]));
        _game.Press(Keys.O);
    }

    public void Dispose() => _game.Dispose();

    private FenetreAmis Window => _game.Canvas.Children.OfType<FenetreAmis>().Single();

    /// <summary>
    /// Distinct keeps a name drawn twice, in the list and on the sheet, once at its first place.
    /// </summary>
    private List<string> Names() => _game.Drawn().Where(text => text is "Yamcha" or "Krilin" or "Tenshinhan").Distinct().ToList();

    [Fact]
    public void ANameTypedInTheFieldIsAskedForOnceItHasThreeLetters()
    {
        Assert.True(_game.Game.GameMenu.FriendsOpen);
        var field = Window.Children.OfType<TextBox>().Single(box => box.Name == "Ajout");
        _game.Click(field);
        _game.Type("Bu");
        _game.Press(Keys.Return);
        // Two letters are not enough, so nothing is sent and the text stays in the field for more
        // letters.
        Assert.Empty(_game.Requests<AddFriendPacket>());

        _game.Type("lma");
        _game.Press(Keys.Return);
        // With five letters the name goes out and the field is emptied.
        Assert.Equal("Bulma", _game.Sent<AddFriendPacket>().Name);
        Assert.Equal(string.Empty, field.Text);
    }

    [Fact]
    public void TheRailFiltersByPresenceAndTheOnlineComeFirstInEachSort()
    {
        // The online friends come first and the offline one last.
        Assert.Equal(["Krilin", "Tenshinhan", "Yamcha"], Names());

        _game.ClickZone(Window, "outil:tri");
        // The sort tool swaps the two online friends, and the offline one stays last.
        Assert.Equal(["Tenshinhan", "Krilin", "Yamcha"], Names());

        // The sheet keeps the friend chosen (Krilin, the first); the list holds the filter's.
        _game.ClickZone(Window, "rail-2");
        Assert.Equal(["Yamcha", "Krilin"], Names());
        _game.ClickZone(Window, "rail-1");
        Assert.Equal(["Tenshinhan", "Krilin"], Names());
    }

    [Fact]
    public void AFriendsCardWhispersInvitesAndRemovesAfterTheCard()
    {
        // The card's message action focuses the chat. Its group action sends an invite, and its
        // remove action waits for the confirmation card.
        _game.ClickZone(Window, "carte-Krilin:message");
        Assert.True(_game.Game.ChatFocussed);

        _game.ClickZone(Window, "carte-Krilin:groupe");
        Assert.Equal("Krilin", _game.Sent<PartyInvitePacket>().TargetName);

        _game.ClickZone(Window, "carte-Yamcha:retirer");
        ConfirmCardWindow.Current!.Confirm();
        Assert.Equal("Yamcha", _game.Sent<RemoveFriendPacket>().Name);
    }
}
