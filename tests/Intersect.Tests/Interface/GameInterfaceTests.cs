using Intersect.Client.Core;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.General;
using Intersect.Client.Interface.Shared;

using Xunit;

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
        Globals.IsRunning = true;
        Globals.GameState = GameStates.Menu;
        Ui.OpenMenu();
        _screen.Dispose();
    }

    [Fact]
    public void TheMenuKeyAsksToQuitAndClosesTheCardItOpened()
    {
        Input.OnKeyDown(Keys.None, Keys.Escape);
        var card = ConfirmCardWindow.Current;
        Assert.NotNull(card);

        Input.OnKeyDown(Keys.None, Keys.Escape);
        Assert.Null(ConfirmCardWindow.Current);
        Assert.True(Globals.IsRunning);

        Input.OnKeyDown(Keys.None, Keys.Escape);
        ConfirmCardWindow.Current!.Confirm();
        Assert.False(Globals.IsRunning);
    }

    [Fact]
    public void ACardAnswersOnceAndANewCardCancelsTheOneOpen()
    {
        var answers = new List<string>();
        ConfirmCardWindow.Open(Request("first"), () => answers.Add("first confirmed"), () => answers.Add("first cancelled"));
        ConfirmCardWindow.Open(Request("second"), () => answers.Add("second confirmed"), () => answers.Add("second cancelled"));

        var second = ConfirmCardWindow.Current!;
        second.Confirm();
        second.Confirm();
        second.Cancel();

        Assert.Equal(["first cancelled", "second confirmed"], answers);
        Assert.Null(ConfirmCardWindow.Current);
    }

    private static ConfirmCardRequest Request(string heading) => new()
    {
        Title = heading,
        Heading = heading,
        Prompt = heading,
        ConfirmLabel = "OK",
    };
}
