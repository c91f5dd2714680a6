/*
 * Tests the in-game chat through InGame, whose Requests, Sent and Drawn list the packets sent and
 * the texts drawn. Return focuses the chat field and sends the typed line as a ChatMsgPacket.
 * SetChatboxText starts a whisper addressed to a named player. Server chat packets handled by
 * PacketHandler show up among the drawn texts. Each test gets a new InGame, disposed afterwards.
 */
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Input;
using Intersect.Client.Networking;
using Intersect.Enums;
using Intersect.Network.Packets.Client;
using Intersect.Network.Packets.Server;

using Xunit;

namespace Intersect.Tests.Interface;

/// <summary>The chat of the game: what the player types goes to the server, what it says is shown.</summary>
[Collection(InterfaceCollection.Name)]
public sealed class ChatTests : IDisposable
{
    private readonly InGame _game = new();

    public void Dispose() => _game.Dispose();

    [Fact]
    public void EnterOpensTheFieldAndTheLineTypedGoesToTheLocalChannel()
    {
        _game.Press(Keys.Return);
        Assert.True(_game.Game.ChatFocussed);

        _game.Type("/aide");
        _game.Press(Keys.Return);

        var line = Assert.Single(_game.Requests<ChatMsgPacket>());
        Assert.Equal(("/aide", CanalDeTchat.Local, string.Empty), (line.Message, line.Channel, line.Target));
        // The keyboard goes back to the game, the field empty.
        Assert.False(_game.Game.ChatFocussed);
        // Two more Returns open and submit an empty field, so nothing more is sent.
        _game.Press(Keys.Return);
        _game.Press(Keys.Return);
        Assert.Single(_game.Requests<ChatMsgPacket>());
    }

    [Fact]
    public void AWhisperStartedFromAWindowGoesToThatPlayerAloneAndAnEmptyOneIsNotSent()
    {
        // SetChatboxText fills in the whisper prefix and focuses the field. Return with nothing
        // after the target sends nothing.
        _game.Game.SetChatboxText("/pm Krilin ");
        Assert.True(_game.Game.ChatFocussed);
        _game.Press(Keys.Return);
        Assert.Empty(_game.Requests<ChatMsgPacket>());

        _game.Game.SetChatboxText("/pm Krilin ");
        _game.Type("on se voit au Kame House");
        _game.Press(Keys.Return);

        var line = Assert.Single(_game.Requests<ChatMsgPacket>());
        // The prefix is stripped: the packet carries only the typed text, the private channel and
        // the target.
        Assert.Equal(("on se voit au Kame House", CanalDeTchat.Prive, "Krilin"), (line.Message, line.Channel, line.Target));
    }

    [Fact]
    public void TheServersLinesAreShownWithTheirSpeaker()
    {
        // A line with a speaker is drawn as "speaker : text"; one with an empty speaker is drawn
        // as the text alone.
        PacketHandler.HandlePacket(new ChatMessagePacket("Salut Goku !", ChatMessageType.Local, "Krilin"));
        PacketHandler.HandlePacket(new ChatMessagePacket("Commande inconnue : /x", ChatMessageType.StatusChannels, string.Empty));

        var drawn = _game.Drawn();
        Assert.Contains("Krilin : Salut Goku !", drawn);
        Assert.Contains("Commande inconnue : /x", drawn);
    }

    [Fact]
    public void ALongLineIsWrappedWholeAndTheWheelScrollsTheLogBackToTheFirstLines()
    {
        // Twelve short lines, then the long one, push the first line out of the visible log.
        for (var number = 1; number <= 12; number++)
        {
            PacketHandler.HandlePacket(new ChatMessagePacket($"ligne {number}", ChatMessageType.StatusChannels, string.Empty));
        }

        var longLine = string.Join(" ", Enumerable.Repeat("kamehameha", 20));
        PacketHandler.HandlePacket(new ChatMessagePacket(longLine, ChatMessageType.StatusChannels, string.Empty));

        // Each row is drawn twice, its shadow first.
        var drawn = _game.Drawn();
        // Every other row skips the shadows. Joined with spaces, the rows rebuild the whole line,
        // so wrapping only breaks between words and loses none.
        var rows = drawn.Where(text => text.StartsWith("kamehameha")).Where((_, index) => index % 2 == 0).ToList();
        Assert.True(rows.Count > 1);
        Assert.Equal(longLine, string.Join(" ", rows));
        Assert.DoesNotContain("ligne 1", drawn);

        var log = _game.Game.Chatbox!.Children.OfType<ScrollControl>().Single();
        var over = log.ToCanvas(new Point(10, 10));
        InputHandler.OnMouseMoved(_game.Canvas, over.X, over.Y);
        // A wheel of 20 over the log scrolls back far enough to draw the first line again.
        InputHandler.OnMouseWheel(_game.Canvas, 20);
        Assert.Contains("ligne 1", _game.Drawn());
    }

    [Fact]
    public void TheServersCorrectedTextReplacesTheLineOfItsIdAlone()
    {
        // MessageId 7 ties the line to later corrections; the second line has no id.
        PacketHandler.HandlePacket(new ChatMessagePacket("je sui la", ChatMessageType.Local, "Krilin") { MessageId = 7 });
        PacketHandler.HandlePacket(new ChatMessagePacket("sans numero", ChatMessageType.Local, "Yamcha"));

        PacketHandler.HandlePacket(new ChatReprisePacket(7, "je suis là"));
        // A correction for id 0 matches no line, so the line without an id stays as it was.
        PacketHandler.HandlePacket(new ChatReprisePacket(0, "rien"));

        var drawn = _game.Drawn();
        Assert.Contains("Krilin : je suis là", drawn);
        Assert.DoesNotContain("Krilin : je sui la", drawn);
        Assert.Contains("Yamcha : sans numero", drawn);
    }
}
