/*
 * Tests the clan window through InGame. The constructor enters as a player, keeps that player's
 * id, and presses G, which opens FenetreClan on the canvas. Clicks go to named zones of the window
 * or to its controls. Sent reads back the packets that went out, and server packets fed through
 * PacketHandler change what the window shows.
 */
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Interface.Game.Clan;
using Intersect.Client.Interface.Shared;
using Intersect.Client.Networking;
using Intersect.Network.Packets.Client;
using Intersect.Network.Packets.Server;

using Xunit;

namespace Intersect.Tests.Interface;

/// <summary>The clan's window, opened by its key: the directory without a clan, the leader's tools in one.</summary>
[Collection(InterfaceCollection.Name)]
public sealed class ClanTests : IDisposable
{
    private readonly InGame _game = new();

    private readonly Guid _me;

    public ClanTests()
    {
        // The id is kept so the clan packet can list this player as a member.
        _me = _game.EnterAsPlayer();
        _game.Press(Keys.G);
    }

    public void Dispose() => _game.Dispose();

    private FenetreClan Window => _game.Canvas.Children.OfType<FenetreClan>().Single();

    [Fact]
    public void WithoutAClanTheDirectoryIsSearchedAndAClanAppliedToOnce()
    {
        Assert.True(_game.Game.GameMenu.GuildOpen);
        _game.Click(Window.Children.OfType<TextBox>().Single(box => box.Name == "Recherche"));
        _game.Type("kame");
        _game.ClickZone(Window, "chercher");
        var search = _game.Sent<GuildDirectoryRequestPacket>();
        // The typed query goes out with page 0.
        Assert.Equal(("kame", 0), (search.Query, search.Page));

        PacketHandler.HandlePacket(new GuildDirectoryPacket([new GuildDirectoryEntry("Kame Sennin", 4, "Tortue Géniale", 0)], "kame", 0, 1));
        Assert.Contains("Kame Sennin", _game.Drawn());
        _game.ClickZone(Window, "candidater");
        Assert.Equal("Kame Sennin", _game.Sent<GuildApplyPacket>().Guild);

        // Once the server has it, the application cannot be sent again.
        PacketHandler.HandlePacket(new GuildDirectoryPacket([new GuildDirectoryEntry("Kame Sennin", 4, "Tortue Géniale", 0)], "kame", 0, 1, "Kame Sennin"));
        // After the server's reply names the clan, its apply zone is gone, so ClickZone throws.
        Assert.Throws<InvalidOperationException>(() => _game.ClickZone(Window, "candidater"));
    }

    [Fact]
    public void AClanOfTheDirectoryTellsHowLongAgoItWasFounded()
    {
        // 386 days and one extra hour back, in Unix milliseconds. The extra hour keeps the
        // whole-day count at 386 whatever the exact moment of the check.
        var founded = DateTimeOffset.UtcNow.AddDays(-386).AddHours(-1).ToUnixTimeMilliseconds();
        PacketHandler.HandlePacket(new GuildDirectoryPacket([new GuildDirectoryEntry("Kame Sennin", 4, "Tortue Géniale", founded)], string.Empty, 0, 1));

        Assert.Contains("Fondé il y a 386 j", _game.Drawn());
    }

    [Fact]
    public void TheLeaderWritesTheMessageInItsBoxAndKicksAMemberAfterTheCard()
    {
        var krilin = Guid.NewGuid();
        // This player is rank 0 and gets the message and kick zones, while the other member is
        // rank 3.
        PacketHandler.HandlePacket(new GuildPacket
        {
            Name = "Kame Sennin",
            Rank = 0,
            Level = 1,
            Members =
            [
                new GuildMember { Id = _me, Name = "Sangoku", Rank = 0, Online = true },
                new GuildMember { Id = krilin, Name = "Krilin", Rank = 3, Online = true },
            ],
        });

        _game.ClickZone(Window, "motd");
        // The message box is an InputBox one level below the canvas's children, and it takes the
        // typed text.
        var box = _game.Canvas.Children.SelectMany(child => child.Children).OfType<InputBox>().Single();
        _game.Type("Rendez-vous au Kame House");
        _game.Press(Keys.Return);
        Assert.Equal("Rendez-vous au Kame House", _game.Sent<GuildMotdPacket>().Motd);
        // Return sends the message and hides the box.
        Assert.True(box.IsHidden);

        // Clicking a member opens its card. The kick action waits for the confirmation card, and
        // only Confirm sends the kick with that member's id.
        _game.ClickZone(Window, $"membre-{krilin}");
        _game.ClickZone(Window, "fiche:exclure");
        ConfirmCardWindow.Current!.Confirm();
        Assert.Equal(krilin, _game.Sent<GuildKickPacket>().MemberId);
    }
}
