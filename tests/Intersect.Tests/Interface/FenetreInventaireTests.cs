/*
 * Drives the in-game bag and character windows the way a player would. Server packets are fed
 * straight to the client's packet handler, clicks and mouse moves go through the input handler
 * onto the canvas, and the results are read from the requests the local server recorded, from the
 * windows' state and from the drawn text. Each test gets its own InGame, built and entered as a
 * player in the constructor, and it goes back to the menu on disposal.
 */
using System.Reflection;

using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Input;
using Intersect.Client.General;
using Intersect.Client.Interface.Game.Inventaire;
using Intersect.Client.Interface.Game.Personnage;
using Intersect.Client.Networking;
using Intersect.Enums;
using Intersect.Framework.Core.GameObjects.Items;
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
        // The experience packet grants the free points that the strength box is capped to below.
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

        // ClickZone draws the window first, so the zone it clicks comes from the latest layout.
        _game.ClickZone(window, "valider");

        // Sent waits until the request arrives and fails unless exactly one of that kind was
        // received.
        var upgrade = _game.Sent<UpgradeStatPacket>();
        Assert.Equal(((byte)Stat.Attack, 5), (upgrade.Stat, upgrade.Points));
        Assert.Equal(string.Empty, box.Text);

        // The bag's entry shows the bag tab; the menu key closes the window.
        _game.Game.GameMenu.ToggleInventoryWindow();
        Assert.Equal(FenetreInventaire.Onglet.Sac, window.OngletActif);
        _game.Game.GameMenu.OpenMenu();
        Assert.False(window.IsVisible());
    }

    [Fact]
    public void TheCharacterScreensRibbonLeadsBackToTheEquipmentTab()
    {
        var screen = new PersonnageScreen(_game.Canvas);
        screen.Open(PersonnageScreen.Onglet.Caracteristiques);

        // The ribbon's tab is a hit zone of the full-screen screen, so it is clicked by its key
        // rather than as a control.
        _game.ClickHit(screen, "onglet:Equipement");

        Assert.Equal(PersonnageScreen.Onglet.Equipement, screen.OngletActif);
    }

    [Fact]
    public void AnItemComesWithItsRollsWhichItsTooltipAddsToItsStatAndRatesItsRarityBy()
    {
        var baton = Guid.NewGuid();
        PacketHandler.HandlePacket(new GameObjectPacket("ItemDescriptor", [$$"""
            {"Id":"{{baton}}","Name":"Bâton magique","ItemType":1,"Rarity":3,"EquipmentSlot":4,"StatsGiven":[12,0,0,0,0],
             "EquipmentProperties":{"StatRanges":{"Attack":{"LowRange":0,"HighRange":6} } } }
            """]));
        PacketHandler.HandlePacket(new InventoryPacket([new InventorySlotPacket(0, baton, 1, new ItemProperties { StatModifiers = [2, 0, 0, 0, 0] })]));
        _game.Game.GameMenu.ToggleInventoryWindow();
        var window = _game.Game.FenetreInventaire;
        // The first drawing lays out the bag's slots, which the private list read below holds as
        // rectangle and inventory index pairs.
        _game.Drawn();

        var cases = (List<(Rectangle, int)>)typeof(FenetreInventaire).GetField("_cases", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(window)!;
        var slot = cases.Single(entry => entry.Item2 == 0).Item1;
        // Moving the mouse to the centre of slot 0, in canvas coordinates, brings up that item's
        // tooltip on the next drawing.
        var over = window.ToCanvas(new Point(slot.X + slot.Width / 2, slot.Y + slot.Height / 2));
        InputHandler.OnMouseMoved(_game.Canvas, over.X, over.Y);

        // A third of the range rolled: 12 + 2 strength, two stars of the three the staff can reach.
        var drawn = _game.Drawn();
        Assert.Contains("+14", drawn);
        // The kind and rarity line is drawn letter by letter.
        Assert.Contains(PersonnageScreen.NomRarete(2).ToUpperInvariant().Replace(" ", ""), string.Concat(drawn));
    }
}
