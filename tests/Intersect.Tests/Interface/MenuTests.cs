/*
 * Runs the main menu end to end against a TestClient. The constructor resets the menu globals,
 * connects, installs a MonoInput as the game's input and opens the menu. Each test shows a screen,
 * fills the text fields, and presses keys through the same input path the game reads. It then
 * checks the packets the client sent or the text drawn. Server answers go straight to the packet
 * handler, and the client's Wait and Pump let the menu run between steps.
 */
using System.Reflection;

using Intersect.Client.Core;
using Intersect.Configuration;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.General;
using Intersect.Client.Interface.Menu;
using Intersect.Client.Interface.Shared;
using Intersect.Client.Framework.Input;
using Intersect.Client.Localization;
using Intersect.Client.MonoGame.Input;
using Intersect.Client.Networking;
using Intersect.Network.Packets.Client;
using Intersect.Network.Packets.Server;

using Xunit;

using Base = Intersect.Client.Framework.Gwen.Control.Base;
using Ui = Intersect.Client.Interface.Interface;

namespace Intersect.Tests.Interface;

/// <summary>The interface, its owners and the network are static: these tests run alone.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class InterfaceCollection
{
    /// <summary>
    /// Each interface test class names this in its Collection attribute, so they all share this one
    /// collection.
    /// </summary>
    public const string Name = "Interface";
}

/// <summary>
/// The main menu as the program runs it: opened by the interface, fed by the packet handler, driven
/// by the keys, talking to a server on this machine.
/// </summary>
[Collection(InterfaceCollection.Name)]
public sealed class MenuTests : IDisposable
{
    private readonly TestClient _client = new();

    /// <summary>The keyboard, as the game reads it: each key goes to the menu's canvas, then to the scene.</summary>
    private readonly MonoInput _keyboard = new(null) { Active = false };

    public MenuTests()
    {
        // These globals are static and an earlier test may leave them set, so each test starts on
        // the menu, neither waiting on the server nor joining.
        Globals.GameState = GameStates.Menu;
        Globals.WaitingOnServer = false;
        Globals.JoiningGame = false;
        _client.Connect();
        Globals.InputManager = _keyboard;
        Input.Attach(_keyboard);
        Ui.OpenMenu();
    }

    public void Dispose()
    {
        // This brings the interface back to the menu before the client closes, since some tests
        // end inside the game.
        Ui.OpenMenu();
        _client.Dispose();
    }

    private void Press(Keys key)
    {
        // ExtraKeys is read as held keys, so one Update sees the key go down and the next sees it
        // go up: one press and release.
        _keyboard.ExtraKeys.Add(key);
        _keyboard.Update();
        _keyboard.ExtraKeys.Remove(key);
        _keyboard.Update();
        // The client runs for 600 ms so the press has taken effect before the next check.
        _client.Wait(600);
    }

    /// <summary>The menu's text fields, in the order the scene makes them: login name and password, registration name, e-mail, password and confirmation...</summary>
    private static List<TextBox> Fields => Ui.MenuUi!.MenuCanvas.Children.OfType<TextBox>().ToList();

    /// <summary>A click on the scene's control of this id, as its hit test hands it on.</summary>
    private static void Click(string id) =>
        typeof(MenuScene).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(Ui.MenuUi!.Scene, [id, MenuDraw.Maintenant]);

    [Fact]
    public void TheLoginRefusesAnEmptyNameWithItsMessageAndSendsNothing()
    {
        Ui.MenuUi!.Scene.ShowLogin();
        _client.Wait(600);
        // A name of spaces alone counts as empty.
        Fields[0].Text = "  ";
        Fields[1].Text = "secret123";

        Press(Keys.Return);

        // The invalid-name message is drawn, no login goes out, and the client is not left
        // waiting.
        Assert.Contains(_client.Drawn(), text => text == Strings.Compte.NomInvalide.ToString());
        Assert.DoesNotContain(_client.Received, packet => packet is LoginPacket);
        Assert.False(Globals.WaitingOnServer);

        // A name and a password go to the server, the password as its hash.
        Fields[0].Text = "hero01";
        Press(Keys.Return);
        // Pump runs the client until the login shows up in Received.
        _client.Pump(() => _client.Received.Count > 0);

        var login = Assert.IsType<LoginPacket>(Assert.Single(_client.Received));
        // The password travels as HashPassword's result, not as typed.
        Assert.Equal(("hero01", MenuScene.HashPassword("secret123")), (login.Username, login.Password));
        Assert.True(Globals.WaitingOnServer);
    }

    [Fact]
    public void RegisteringRefusesAShortOrUnconfirmedPasswordThenAsksForTheAccount()
    {
        Ui.MenuUi!.Scene.ShowRegister();
        _client.Wait(600);
        var fields = Fields;
        fields[2].Text = "hero01";
        fields[3].Text = "hero@example.fr";
        fields[4].Text = "short";
        fields[5].Text = "short";

        Press(Keys.Return);
        // Five letters fall under the minimum of 8 that the message is built with.
        Assert.Contains(_client.Drawn(), text => text == Strings.Compte.MotDePasseTropCourt.ToString(8));

        fields[4].Text = "secret123";
        Press(Keys.Return);
        // A long enough password that differs from its confirmation is the next refusal.
        Assert.Contains(_client.Drawn(), text => text == Strings.Compte.MotsDePasseDifferents.ToString());

        fields[5].Text = "secret123";
        Press(Keys.Return);
        _client.Pump(() => _client.Received.Count > 0);

        var account = Assert.IsType<CreateAccountPacket>(Assert.Single(_client.Received));
        Assert.Equal("hero01", account.Username);
        Assert.Equal("hero@example.fr", account.Email);
    }

    [Fact]
    public void TheForgottenPasswordFormAsksTheServerAndItsAnswerBringsBackTheLogin()
    {
        Ui.MenuUi!.Scene.ShowForgot();
        _client.Wait(600);
        // Index 6 is the field of the forgotten-password form.
        Fields[6].Text = "hero@example.fr";
        Press(Keys.Return);
        _client.Pump(() => _client.Received.Count > 0);

        Assert.Equal("hero@example.fr", Assert.IsType<RequestPasswordResetPacket>(Assert.Single(_client.Received)).NameOrEmail);
        PacketHandler.HandlePacket(new PasswordResetSentPacket());
        _client.Wait(600);
        Assert.Contains(_client.Drawn(), text => text == Strings.MenuScene.ForgotSent.ToString());
        // The server's answer ends the wait and shows the sent notice.
        Assert.False(Globals.WaitingOnServer);
    }

    [Fact]
    public void TheCharactersTheServerSendsAreShownAndTheOneChosenEntersTheGame()
    {
        var id = Guid.NewGuid();
        PacketHandler.HandlePacket(new CharactersPacket("hero01", [new CharacterPacket(id, "Sangoku", "hero.png", "", 12, "Guerrier", [])], true));
        _client.Wait(800);

        // Character names are drawn in capitals.
        Assert.Contains(_client.Drawn(), text => text == "SANGOKU");

        // The first Return closes the welcome notice shown on arriving, the second plays.
        Press(Keys.Return);
        Assert.Empty(_client.Received);
        Press(Keys.Return);
        _client.Pump(() => _client.Received.Count > 0);

        Assert.Equal(id, Assert.IsType<SelectCharacterPacket>(Assert.Single(_client.Received)).CharacterId);
        Assert.True(Globals.WaitingOnServer);

        // The server lets the character in: the menu's loading screen hands over to the game's interface.
        PacketHandler.HandlePacket(new JoinGamePacket());
        // Pump runs until the game's interface exists; by then the menu's interface is gone.
        _client.Pump(() => Ui.HasInGameUI);
        Assert.True(Ui.HasInGameUI);
        Assert.Null(Ui.MenuUi);
    }

    [Fact]
    public void LoggingOutOfTheCharacterListBringsBackTheMainMenuThenTheNextAccountsCharacters()
    {
        Ui.MenuUi!.Scene.ShowLogin();
        PacketHandler.HandlePacket(new CharactersPacket("hero01", [new CharacterPacket(Guid.NewGuid(), "Sangoku", "hero.png", "", 12, "Guerrier", [])], false));
        _client.Wait(800);

        // The first Escape closes the welcome notice, the second logs out.
        Press(Keys.Escape);
        Press(Keys.Escape);
        _client.Pump(() => _client.Received.Count > 0);

        // Logging out from the list does not ask to return to character select.
        Assert.False(Assert.IsType<LogoutPacket>(Assert.Single(_client.Received)).ReturnToCharacterSelect);
        Assert.Equal(MenuScreen.Main, Ui.MenuUi!.Scene.Screen);
        Assert.Contains(Strings.MenuScene.LoggedOut.ToString(), _client.Drawn());

        // A second account's list replaces the first, so only its character is drawn.
        PacketHandler.HandlePacket(new CharactersPacket("hero02", [new CharacterPacket(Guid.NewGuid(), "Vegeta", "hero.png", "", 3, "Guerrier", [])], false));
        _client.Wait(800);
        var drawn = _client.Drawn();
        Assert.Contains("VEGETA", drawn);
        Assert.DoesNotContain("SANGOKU", drawn);
    }

    [Fact]
    public void ALogoutFromAGameEnteredFromCreationShowsTheMainMenu()
    {
        Ui.MenuUi!.Scene.ShowLogin();
        PacketHandler.HandlePacket(new CharacterCreationPacket(true));
        _client.Wait(600);
        PacketHandler.HandlePacket(new JoinGamePacket());
        _client.Pump(() => Ui.HasInGameUI);

        Main.Logout(false);
        // Pump waits for the menu interface to come back, and 300 ms more pass before its screen
        // is read.
        _client.Pump(() => Ui.MenuUi != null);
        _client.Wait(300);
        Assert.Equal(MenuScreen.Main, Ui.MenuUi!.Scene.Screen);
    }

    [Fact]
    public void TheCreditsShowTheLinesOfTheirFile()
    {
        // The credits file is copied from the client project's resources, found by a path relative
        // to the test binaries, into the resources directory the client reads.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "../../../../../004_IntersectClient/resources/credits.json"), Path.Combine(ClientConfiguration.ResourcesDirectory, "credits.json"));
        Ui.MenuUi!.Scene.ShowCredits();
        _client.Wait(600);

        var drawn = _client.Drawn();
        Assert.Contains("MONDE EXEMPLE", drawn);
        Assert.Contains("Merci d'avoir joué !", drawn);
    }

    [Fact]
    public void DeletingAsksForConfirmationThenSendsTheCharactersId()
    {
        var id = Guid.NewGuid();
        PacketHandler.HandlePacket(new CharactersPacket("hero01", [new CharacterPacket(id, "Sangoku", "hero.png", "", 12, "Guerrier", [])], false));
        _client.Wait(800);

        // select:delete only asks; nothing goes out until modal:confirm.
        Click("select:delete");
        Assert.Empty(_client.Received);
        Click("modal:confirm");
        _client.Pump(() => _client.Received.Count > 0);

        Assert.Equal(id, Assert.IsType<DeleteCharacterPacket>(Assert.Single(_client.Received)).CharacterId);
    }

    [Fact]
    public void TheOptionsOpenOverTheMenuAndAChipTakesTheNextKey()
    {
        Ui.MenuUi!.OpenSettings();
        Assert.True(Ui.MenuUi.IsEngineWindowOpen);

        var sheet = Descendants(Ui.MenuUi.MenuCanvas).OfType<OptionsSheet>().Single();
        // A new controls set becomes the active one, so the picked binding is read from a known
        // start.
        var controls = Intersect.Client.Core.Controls.Controls.ActiveControls = new();
        // Picking binding 1 of Jump starts listening for its key.
        sheet.KeyPicked!(Control.Jump, 1);
        Assert.True(sheet.IsListening!(Control.Jump, 1));
        // Shift alone is only a modifier, so listening goes on.
        _keyboard.ExtraKeys.Add(Keys.LShiftKey);
        _keyboard.Update();
        Assert.True(sheet.IsListening(Control.Jump, 1));
        // Shift is still held in ExtraKeys when J goes down, so the binding takes both keys.
        _keyboard.ExtraKeys.Add(Keys.J);
        _keyboard.Update();

        Assert.False(sheet.IsListening(Control.Jump, 1));
        Assert.True(controls.TryGetMappingFor(Control.Jump, out var mapping));
        Assert.Equal((Keys.Shift, Keys.J), (mapping.Bindings[1].Modifier, mapping.Bindings[1].Key));
        // Maj is the label drawn for Shift.
        Assert.Equal("Maj + J", sheet.KeyLabel!(Control.Jump, 1).Text);
    }

    /// <summary>
    /// Walks depth first, putting each child before its own descendants; the root itself is not
    /// returned.
    /// </summary>
    private static IEnumerable<Base> Descendants(Base root) =>
        root.Children.SelectMany(child => Descendants(child).Prepend(child));
}
