/*
 * Tests the game interface as Interface.OpenGame builds it on a TestScreen. The constructor resets
 * the active controls, sets the in-game state and opens the game UI. Dispose reopens the menu, and
 * sets IsRunning back first so a quit test doesn't stop the rest. ConfirmCardWindow holds one open
 * card at a time in Current. QuantityWindow bounds a quantity and checks its price against the
 * wallet.
 */
using Intersect.Client.Core;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.General;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Interface.Game;
using Intersect.Client.Interface.Shared;
using Intersect.Client.Networking;
using Intersect.Enums;
using Intersect.Framework.Core.GameObjects.Items;
using Intersect.Network.Packets.Server;

using Xunit;

using Base = Intersect.Client.Framework.Gwen.Control.Base;
using Ui = Intersect.Client.Interface.Interface;

namespace Intersect.Tests.Interface;

/// <summary>The game's interface as the program opens it, and the cards it shows over the game.</summary>
[Collection(InterfaceCollection.Name)]
public sealed class GameInterfaceTests : IDisposable
{
    private readonly TestScreen _screen = new();

    public GameInterfaceTests()
    {
        Intersect.Client.Core.Controls.Controls.ActiveControls = new();
        Globals.GameState = GameStates.InGame;
        Ui.OpenGame();
    }

    public void Dispose()
    {
        // Set back because the quit test ends with IsRunning false.
        Globals.IsRunning = true;
        Globals.GameState = GameStates.Menu;
        Ui.OpenMenu();
        _screen.Dispose();
    }

    [Fact]
    public void TheMenuKeyClosesTheQuitCardAndEnterAnswersIt()
    {
        Ui.GameUi!.GameMenu.AskQuit();
        Assert.NotNull(ConfirmCardWindow.Current);

        // Escape closes the card without answering it, so the game keeps running.
        Input.OnKeyDown(Keys.None, Keys.Escape);
        Assert.Null(ConfirmCardWindow.Current);
        Assert.True(Globals.IsRunning);

        // Enter answers the card, the chat's field stays closed.
        Ui.GameUi.GameMenu.AskQuit();
        Input.OnKeyDown(Keys.None, Keys.Return);
        // Confirming the quit card clears IsRunning.
        Assert.False(Globals.IsRunning);
        Assert.False(Ui.HasInputFocus());
    }

    [Fact]
    public void ACardAnswersOnceAndANewCardCancelsTheOneOpen()
    {
        var answers = new List<string>();
        ConfirmCardWindow.Open(Request("first"), () => answers.Add("first confirmed"), () => answers.Add("first cancelled"));
        // Opening the second card cancels the first, whose cancel action runs at once.
        ConfirmCardWindow.Open(Request("second"), () => answers.Add("second confirmed"), () => answers.Add("second cancelled"));

        var second = ConfirmCardWindow.Current!;
        second.Confirm();
        // A card answers once: the repeated Confirm and the later Cancel add nothing.
        second.Confirm();
        second.Cancel();

        Assert.Equal(["first cancelled", "second confirmed"], answers);
        Assert.Null(ConfirmCardWindow.Current);
    }

    [Fact]
    public void AQuantityStaysWithinReachAndAPurchaseWithinTheWallet()
    {
        Globals.ClearWorld();
        // A player entity and a wallet of 1000 give the window a balance to check prices against.
        PacketHandler.HandlePacket(new EntityPacket(Guid.NewGuid(), EntityType.Player, true, "Goku", "goku.png", "", 7, Guid.NewGuid(), 3, 4, Direction.Down, [100, 50], [100, 50], [], Guid.Empty, Guid.Empty, Gender.Male, [], 0));
        PacketHandler.HandlePacket(new WalletPacket(1000, Guid.Empty));
        var potion = new ItemDescriptor(Guid.NewGuid()) { Name = "Potion" };
        var zeni = new ItemDescriptor(Guid.NewGuid()) { Name = "Zeni", ItemType = ItemType.Currency };
        int? bought = null;

        // 40 is the most that can be chosen, at 30 each in the currency item.
        var window = new QuantityWindow("Acheter", potion, "Acheter", 1, 40, quantity => bought = quantity, new QuantityPricing(zeni, 30, false));
        var field = Descendants(window).OfType<TextBox>().Single();
        var confirm = Descendants(window).OfType<Button>().Single(button => button.Name == "Confirm");
        var total = Descendants(window).OfType<Label>().Single(label => label.Name == "TotalAmount");

        // Typed past the reach, the quantity is brought back to it; 40 at 30 is past the wallet.
        field.Text = "500";
        // 500 is brought back to 40, and 40 × 30 = 1200 is past the 1000 held, so Confirm is
        // disabled and calling it passes nothing.
        Assert.Equal("40", field.Text);
        Assert.Equal(MarketWindow.FormatAmount(1200), total.Text);
        Assert.True(confirm.IsDisabled);
        window.Confirm();
        Assert.Null(bought);

        field.Text = "33";
        // 33 × 30 = 990 fits the wallet, so Confirm passes 33 to the callback and closes the
        // window.
        Assert.Equal(MarketWindow.FormatAmount(990), total.Text);
        Assert.False(confirm.IsDisabled);
        window.Confirm();
        Assert.Equal(33, bought);
        Assert.Null(QuantityWindow.Current);
        // Cleared again so the entity doesn't stay for later tests.
        Globals.ClearWorld();
    }

    /// <summary>
    /// Every control below root, each child listed before its own descendants.
    /// </summary>
    private static IEnumerable<Base> Descendants(Base root) =>
        root.Children.SelectMany(child => Descendants(child).Prepend(child));

    private static ConfirmCardRequest Request(string heading) => new()
    {
        Title = heading,
        Heading = heading,
        Prompt = heading,
        ConfirmLabel = "OK",
    };
}
