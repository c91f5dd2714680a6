using System.Net;
using System.Net.Sockets;
using System.Reflection;

using Intersect.Client.Core;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.General;
using Intersect.Client.Interface.Menu;
using Intersect.Client.Interface.Shared;
using Intersect.Client.Framework.Input;
using Intersect.Client.Localization;
using Intersect.Client.MonoGame.Input;
using Intersect.Client.Networking;
using Intersect.Configuration;
using Intersect.Network;
using Intersect.Network.Packets.Client;
using Intersect.Network.Packets.Server;

using Xunit;

using Base = Intersect.Client.Framework.Gwen.Control.Base;
using ClientNetwork = Intersect.Client.Networking.Network;
using Ui = Intersect.Client.Interface.Interface;

namespace Intersect.Tests.Interface;

/// <summary>The interface, its owners and the network are static: these tests run alone.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class InterfaceCollection
{
    public const string Name = "Interface";
}

/// <summary>
/// The main menu as the program runs it: opened by the interface, fed by the packet handler, driven
/// by the keys, talking to a server on this machine.
/// </summary>
[Collection(InterfaceCollection.Name)]
public sealed class MenuTests : IDisposable
{
    private readonly TestScreen _screen = new("hero.png");

    private readonly ServerNetwork _server;

    private readonly List<IntersectPacket> _received = [];

    /// <summary>The keyboard, as the game reads it: each key goes to the menu's canvas, then to the scene.</summary>
    private readonly MonoInput _keyboard = new(null) { Active = false };

    public MenuTests()
    {
        int port;
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        {
            port = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
        }

        _server = new ServerNetwork("127.0.0.1", port);
        _server.PacketReceived += (_, packet) => _received.Add(packet);
        Assert.True(_server.Start());
        ClientConfiguration.Instance.Port = (ushort)port;

        Globals.GameState = GameStates.Menu;
        Globals.WaitingOnServer = false;
        Globals.JoiningGame = false;
        ClientNetwork.Close();
        ClientNetwork.Connect();
        Pump(() => ClientNetwork.IsConnected);
        Globals.InputManager = _keyboard;
        Input.Attach(_keyboard);
        Ui.OpenMenu();
    }

    public void Dispose()
    {
        Ui.OpenMenu();
        ClientNetwork.Close();
        _server.Dispose();
        _screen.Dispose();
    }

    /// <summary>Runs the frames (network, interface) until <paramref name="done"/> or 5 seconds.</summary>
    private void Pump(Func<bool> done)
    {
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (!done() && DateTime.UtcNow < deadline)
        {
            ClientNetwork.Update();
            _server.Update();
            Ui.Update(0.016f);
            Thread.Sleep(5);
        }
    }

    /// <summary>Runs the frames for a while: the panels come in, the answers arrive.</summary>
    private void Wait(int milliseconds)
    {
        var until = DateTime.UtcNow.AddMilliseconds(milliseconds);
        Pump(() => DateTime.UtcNow >= until);
    }

    private void Press(Keys key)
    {
        _keyboard.ExtraKeys.Add(key);
        _keyboard.Update();
        _keyboard.ExtraKeys.Remove(key);
        _keyboard.Update();
        Wait(600);
    }

    /// <summary>The menu's text fields, in the order the scene makes them: login name and password, registration name, e-mail, password and confirmation...</summary>
    private static List<TextBox> Fields => Ui.MenuUi!.MenuCanvas.Children.OfType<TextBox>().ToList();

    /// <summary>A click on the scene's control of this id, as its hit test hands it on.</summary>
    private static void Click(string id) =>
        typeof(MenuScene).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(Ui.MenuUi!.Scene, [id, MenuDraw.Maintenant]);

    private List<string> Drawn()
    {
        _screen.Clear(Color.Black);
        Ui.Draw();
        return _screen.Texts;
    }

    [Fact]
    public void TheLoginRefusesAnEmptyNameWithItsMessageAndSendsNothing()
    {
        Ui.MenuUi!.Scene.ShowLogin();
        Wait(600);
        Fields[0].Text = "  ";
        Fields[1].Text = "secret123";

        Press(Keys.Return);

        Assert.Contains(Drawn(), text => text == Strings.Compte.NomInvalide.ToString());
        Assert.DoesNotContain(_received, packet => packet is LoginPacket);
        Assert.False(Globals.WaitingOnServer);

        // A name and a password go to the server, the password as its hash.
        Fields[0].Text = "hero01";
        Press(Keys.Return);
        Pump(() => _received.Count > 0);

        var login = Assert.IsType<LoginPacket>(Assert.Single(_received));
        Assert.Equal(("hero01", MenuScene.HashPassword("secret123")), (login.Username, login.Password));
        Assert.True(Globals.WaitingOnServer);
    }

    [Fact]
    public void RegisteringRefusesAShortOrUnconfirmedPasswordThenAsksForTheAccount()
    {
        Ui.MenuUi!.Scene.ShowRegister();
        Wait(600);
        var fields = Fields;
        fields[2].Text = "hero01";
        fields[3].Text = "hero@example.fr";
        fields[4].Text = "short";
        fields[5].Text = "short";

        Press(Keys.Return);
        Assert.Contains(Drawn(), text => text == Strings.Compte.MotDePasseTropCourt.ToString(8));

        fields[4].Text = "secret123";
        Press(Keys.Return);
        Assert.Contains(Drawn(), text => text == Strings.Compte.MotsDePasseDifferents.ToString());

        fields[5].Text = "secret123";
        Press(Keys.Return);
        Pump(() => _received.Count > 0);

        var account = Assert.IsType<CreateAccountPacket>(Assert.Single(_received));
        Assert.Equal("hero01", account.Username);
        Assert.Equal("hero@example.fr", account.Email);
    }

    [Fact]
    public void TheForgottenPasswordFormAsksTheServerAndItsAnswerBringsBackTheLogin()
    {
        Ui.MenuUi!.Scene.ShowForgot();
        Wait(600);
        Fields[6].Text = "hero@example.fr";
        Press(Keys.Return);
        Pump(() => _received.Count > 0);

        Assert.Equal("hero@example.fr", Assert.IsType<RequestPasswordResetPacket>(Assert.Single(_received)).NameOrEmail);
        PacketHandler.HandlePacket(new PasswordResetSentPacket());
        Wait(600);
        Assert.Contains(Drawn(), text => text == Strings.MenuScene.ForgotSent.ToString());
        Assert.False(Globals.WaitingOnServer);
    }

    [Fact]
    public void TheCharactersTheServerSendsAreShownAndTheOneChosenEntersTheGame()
    {
        var id = Guid.NewGuid();
        PacketHandler.HandlePacket(new CharactersPacket("hero01", [new CharacterPacket(id, "Sangoku", "hero.png", "", 12, "Guerrier", [])], true));
        Wait(800);

        Assert.Contains(Drawn(), text => text == "SANGOKU");

        // The first Return closes the welcome notice shown on arriving, the second plays.
        Press(Keys.Return);
        Assert.Empty(_received);
        Press(Keys.Return);
        Pump(() => _received.Count > 0);

        Assert.Equal(id, Assert.IsType<SelectCharacterPacket>(Assert.Single(_received)).CharacterId);
        Assert.True(Globals.WaitingOnServer);

        // The server lets the character in: the menu's loading screen hands over to the game's interface.
        PacketHandler.HandlePacket(new JoinGamePacket());
        Pump(() => Ui.HasInGameUI);
        Assert.True(Ui.HasInGameUI);
        Assert.Null(Ui.MenuUi);
    }

    [Fact]
    public void DeletingAsksForConfirmationThenSendsTheCharactersId()
    {
        var id = Guid.NewGuid();
        PacketHandler.HandlePacket(new CharactersPacket("hero01", [new CharacterPacket(id, "Sangoku", "hero.png", "", 12, "Guerrier", [])], false));
        Wait(800);

        Click("select:delete");
        Assert.Empty(_received);
        Click("modal:confirm");
        Pump(() => _received.Count > 0);

        Assert.Equal(id, Assert.IsType<DeleteCharacterPacket>(Assert.Single(_received)).CharacterId);
    }

    [Fact]
    public void TheOptionsOpenOverTheMenuAndAChipTakesTheNextKey()
    {
        Ui.MenuUi!.OpenSettings();
        Assert.True(Ui.MenuUi.IsEngineWindowOpen);

        var sheet = Descendants(Ui.MenuUi.MenuCanvas).OfType<OptionsSheet>().Single();
        var controls = Intersect.Client.Core.Controls.Controls.ActiveControls = new();
        sheet.KeyPicked!(Control.Jump, 1);
        Assert.True(sheet.IsListening!(Control.Jump, 1));
        _keyboard.ExtraKeys.Add(Keys.LShiftKey);
        _keyboard.Update();
        Assert.True(sheet.IsListening(Control.Jump, 1));
        _keyboard.ExtraKeys.Add(Keys.J);
        _keyboard.Update();

        Assert.False(sheet.IsListening(Control.Jump, 1));
        Assert.True(controls.TryGetMappingFor(Control.Jump, out var mapping));
        Assert.Equal((Keys.Shift, Keys.J), (mapping.Bindings[1].Modifier, mapping.Bindings[1].Key));
        Assert.Equal("Maj + J", sheet.KeyLabel!(Control.Jump, 1).Text);
    }

    private static IEnumerable<Base> Descendants(Base root) =>
        root.Children.SelectMany(child => Descendants(child).Prepend(child));
}
