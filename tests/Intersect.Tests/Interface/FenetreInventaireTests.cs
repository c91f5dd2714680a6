using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.General;
using Intersect.Client.Interface.Game.Inventaire;
using Intersect.Client.Networking;
using Intersect.Enums;
using Intersect.Network.Packets.Client;
using Intersect.Network.Packets.Server;

using Xunit;

namespace Intersect.Tests.Interface;

/// <summary>The bag window and its stats tab, opened by the game menu.</summary>
[Collection(InterfaceCollection.Name)]
public sealed class FenetreInventaireTests : IDisposable
{
    private readonly InGame _game = new();

    public FenetreInventaireTests() => _game.EnterAsPlayer();

    public void Dispose() => _game.Dispose();

    [Fact]
    public void TheCharacterEntryOpensTheStatsTabWherePointsPutAsideGoOutOnValidation()
    {
        PacketHandler.HandlePacket(new ExperiencePacket(3, 0, 100, 5));

        _game.Game.GameMenu.ToggleCharacterWindow();
        _game.Wait(50);
        var window = _game.Game.FenetreInventaire;
        Assert.True(window.IsVisible());
        Assert.Equal(FenetreInventaire.Onglet.Caracteristiques, window.OngletActif);

        // Nine points typed in the strength box: only the five free ones are held there, none sent.
        var box = window.Children.OfType<TextBox>().Single(child => child.Name == $"CasePoints{(int)Stat.Attack}");
        box.Text = "9";
        Assert.Equal("5", box.Text);
        Assert.Empty(_game.Requests<UpgradeStatPacket>());

        _game.ClickZone(window, "valider");

        var upgrade = _game.Sent<UpgradeStatPacket>();
        Assert.Equal(((byte)Stat.Attack, 5), (upgrade.Stat, upgrade.Points));
        Assert.Equal(string.Empty, box.Text);

        // The bag's entry shows the bag tab; the menu key closes the window.
        _game.Game.GameMenu.ToggleInventoryWindow();
        Assert.Equal(FenetreInventaire.Onglet.Sac, window.OngletActif);
        _game.Game.GameMenu.OpenMenu();
        Assert.False(window.IsVisible());
    }
}
