/*
 * Tests the HUD built by the game interface. It covers the life and ki readouts of the player
 * InGame announces, clicking and hovering hotbar cases, and dragging a bag item onto each case. It
 * also covers the layout Disposition restores, along with what spell and inventory packets update
 * on the client: TechniqueProgress's rank-ups and evolutions, swaps that carry equipment with
 * their bag slot, and the load LireLaCharge computes. Packets go straight into PacketHandler as if
 * the server had sent them. Descriptor registers a descriptor from JSON members and returns its
 * new id.
 */
using System.Reflection;

using Intersect.Client.Core;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Gwen.Input;
using Intersect.Client.Framework.Input;
using Intersect.Client.General;
using Intersect.Client.Interface.Game;
using Intersect.Client.Interface.Game.Chat;
using Intersect.Client.Interface.Game.DescriptionWindows;
using Intersect.Client.Interface.Game.Inventaire;
using Intersect.Client.Interface.Game.Techniques;
using Intersect.Client.Networking;
using Intersect.Framework.Core.GameObjects.Items;
using Intersect.Network.Packets.Client;
using Intersect.Network.Packets.Server;

using Xunit;

using Ui = Intersect.Client.Interface.Interface;

namespace Intersect.Tests.Interface;

/// <summary>
/// The HUD's player pieces as the game interface creates them, and what the bag and the spell book
/// learn from the server.
/// </summary>
[Collection(InterfaceCollection.Name)]
public sealed class HudTests : IDisposable
{
    private readonly InGame _game = new();

    public HudTests() => _game.EnterAsPlayer();

    public void Dispose() => _game.Dispose();

    /// <summary>
    /// json holds only the members after Id. ` "Name":"Senzu" ` becomes {"Id":"&lt;new id&gt;",
    /// "Name":"Senzu" }, because single braces stay literal in the $$ raw string.
    /// </summary>
    private static Guid Descriptor(string kind, string json)
    {
        var id = Guid.NewGuid();
        PacketHandler.HandlePacket(new GameObjectPacket(kind, [$$"""{"Id":"{{id}}",{{json}}}"""]));
        return id;
    }

    [Fact]
    public void TheHudShowsLifeAndKiAndAHotbarCaseFiresTheItemItHolds()
    {
        // These figures are the vitals EnterAsPlayer announces, 250 of 320 life and 80 of 120 ki.
        var drawn = _game.Drawn();
        Assert.Contains("250 / 320", drawn);
        Assert.Contains("80 / 120", drawn);

        var senzu = Descriptor("ItemDescriptor", """ "Name":"Senzu","ItemType":2,"Icon":"senzu.png" """);
        PacketHandler.HandlePacket(new InventoryPacket([new InventorySlotPacket(3, senzu, 2)]));
        // Hotbar case 0 is bound to bag slot 3, which holds 2 Senzu.
        Globals.Me!.AddToHotbar(0, 0, 3);

        _game.Click(Ui.GameUi!.Hotbar!.Items[0]);

        // The request names bag slot 3, not the hotbar case that was clicked.
        Assert.Equal(3, _game.Sent<UseItemPacket>().Slot);

        // Over a case that holds a technique, the technique's card shows above the bar, and goes.
        var kikoho = Descriptor("SpellDescriptor", """ "Name":"Kikoho" """);
        PacketHandler.HandlePacket(new SpellsPacket([new SpellSlotPacket(2, kikoho)]));
        Globals.Me.AddToHotbar(1, 1, 2);
        var hotbar = Ui.GameUi.Hotbar;
        // The point (10, 10) lies inside case 1, which now holds book slot 2.
        var over = hotbar.Items[1].ToCanvas(new Point(10, 10));
        InputHandler.OnMouseMoved(_game.Canvas, over.X, over.Y);
        var card = Assert.Single(_game.Canvas.Children.OfType<TechniqueTooltip>());
        // The card's bottom edge must be at or above the case's top edge on the canvas.
        Assert.True(card.Y + card.Height <= hotbar.Items[1].ToCanvas(new Point(0, 0)).Y);
        InputHandler.OnMouseMoved(_game.Canvas, 5, 5);
        Assert.Empty(_game.Canvas.Children.OfType<TechniqueTooltip>());
    }

    [Fact]
    public void AtTheDefaultSizeABagItemDroppedOnAnyHotbarCaseFillsItAndTheChatAndTheDockFollowTheLayout()
    {
        ((TestScreen)Graphics.Renderer!).Size = new Point(1280, 720);
        // The renderer's size is set to 1280 by 720 above, the size the layout's chat position is
        // given for.
        var senzu = Descriptor("ItemDescriptor", """ "Name":"Senzu","ItemType":2 """);
        PacketHandler.HandlePacket(new InventoryPacket([new InventorySlotPacket(0, senzu, 2)]));
        var game = Ui.GameUi!;
        game.GameMenu.ToggleInventoryWindow();
        _game.Wait(50);
        // Drawing fills the bag's _cases rectangles, read next by reflection.
        _game.Drawn();
        var bag = game.FenetreInventaire;
        var cases = (List<(Rectangle Rect, int Slot)>)typeof(FenetreInventaire).GetField("_cases", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(bag)!;
        var cell = cases.Single(cell => cell.Slot == 0).Rect;
        var from = bag.ToCanvas(new Point(cell.X + cell.Width / 2, cell.Y + cell.Height / 2));
        // Each case gets a full drag: pointer on bag slot 0, press, move to the case's centre,
        // release.
        foreach (var item in game.Hotbar!.Items)
        {
            var to = item.ToCanvas(new Point(item.Width / 2, item.Height / 2));
            InputHandler.OnMouseMoved(_game.Canvas, from.X, from.Y);
            InputHandler.OnMouseButton(_game.Canvas, MouseButton.Left, true);
            InputHandler.OnMouseMoved(_game.Canvas, to.X, to.Y);
            InputHandler.OnMouseButton(_game.Canvas, MouseButton.Left, false);
            // The hotbar is indexed by the case's SlotIndex, not by its position in Items.
            Assert.Equal(senzu, Globals.Me!.Hotbar[item.SlotIndex]?.ItemOrSpellId);

            // The next press on the bag is no double click, which would use the item.
            _game.Wait((int)InputHandler.DoubleClickMs);
        }

        // As the layout editor leaves them: the chat where it was put, the dock hidden.
        Disposition.Deplacer(Disposition.Piece.Tchat, new Rectangle(600, 300, Chatbox.BoxWidth, Chatbox.BoxHeight), 1280, 720);
        Disposition.Masquer(Disposition.Piece.Menus, true);
        _game.Wait(50);
        // ToutRemettre reapplies the saved layout, which should give back both the chat's place
        // and the hidden MenuDock.
        Disposition.ToutRemettre();
        Assert.Equal((600, 300), (game.Chatbox!.X, game.Chatbox.Y));
        Assert.True(_game.Canvas.Children.Single(child => child.Name == "MenuDock").IsHidden);
    }

    [Fact]
    public void ARankGainedAndAnEvolutionAreToldApartFromAnyOtherChangeOfTheBook()
    {
        var rafale = Descriptor("SpellDescriptor", """ "Name":"Rafale" """);
        // Boule names Rafale as the technique it evolves into.
        var boule = Descriptor("SpellDescriptor", $$""" "Name":"Boule","Mastery":{"ExperiencePerRank":20,"EvolvesIntoId":"{{rafale}}"} """);
        var other = Descriptor("SpellDescriptor", """ "Name":"Taiyoken" """);

        // The third value is the rank, so here Boule is rank 4 in book slot 0.
        PacketHandler.HandlePacket(new SpellsPacket([new SpellSlotPacket(0, boule, 4, 10)]));
        var before = TechniqueProgress.LastRankUp;
        // Only the last value changes, from 10 to 30, so no rank-up is recorded.
        PacketHandler.HandlePacket(new SpellsPacket([new SpellSlotPacket(0, boule, 4, 30)]));
        Assert.Same(before, TechniqueProgress.LastRankUp);

        // Rank 4 becoming 5 is recorded as a rank-up to 5.
        PacketHandler.HandlePacket(new SpellsPacket([new SpellSlotPacket(0, boule, 5, 0)]));
        Assert.Equal((boule, 5), (TechniqueProgress.LastRankUp!.SpellId, TechniqueProgress.LastRankUp.Rank));
        Assert.Equal((0, 5), (TechniqueProgress.SlotOf(boule), TechniqueProgress.RankOf(boule)));

        // Slot 0 going from Boule to Rafale, which Boule names as its evolution, is recorded as an
        // evolution.
        PacketHandler.HandlePacket(new SpellsPacket([new SpellSlotPacket(0, rafale, 1, 0)]));
        Assert.Equal((0, boule, rafale), (TechniqueProgress.LastEvolution!.Slot, TechniqueProgress.LastEvolution.FromId, TechniqueProgress.LastEvolution.ToId));

        // Another technique in the slot is no evolution, and a technique the book lacks reads rank 1.
        var evolution = TechniqueProgress.LastEvolution;
        PacketHandler.HandlePacket(new SpellsPacket([new SpellSlotPacket(0, other, 1, 0)]));
        Assert.Same(evolution, TechniqueProgress.LastEvolution);
        // Boule has left the book, so it has no slot (-1) and reads rank 1.
        Assert.Equal((-1, 1), (TechniqueProgress.SlotOf(boule), TechniqueProgress.RankOf(boule)));
    }

    [Fact]
    public void SwappingTwoBagSlotsMovesTheWornItemWithItsSlotAndTellsTheServer()
    {
        var gi = Descriptor("ItemDescriptor", """ "Name":"Gi","ItemType":1,"EquipmentSlot":2 """);
        var senzu = Descriptor("ItemDescriptor", """ "Name":"Senzu","ItemType":2 """);
        PacketHandler.HandlePacket(new InventoryPacket([new InventorySlotPacket(1, gi, 1), new InventorySlotPacket(4, senzu, 3)]));
        var me = Globals.Me!;
        // Equipment slot 2 points at bag slot 1, which holds the Gi.
        me.MyEquipment[2] = 1;

        me.SwapItems(1, 4);

        Assert.Equal((senzu, gi), (me.Inventory[1].ItemId, me.Inventory[4].ItemId));
        // The worn index follows the Gi from bag slot 1 to 4.
        Assert.Equal(4, me.MyEquipment[2]);
        var swap = _game.Sent<SwapItemsPacket>();
        Assert.Equal((1, 4), (swap.From, swap.To));
    }

    [Fact]
    public void TheLoadsPartsAddUpToTheCapacityAndTheBestCapsuleAloneCounts()
    {
        var capsule = Descriptor("ItemDescriptor", """ "Name":"Capsule","ItemType":6,"Rarity":2,"Poids":0 """);
        var small = Descriptor("ItemDescriptor", """ "Name":"Petite capsule","ItemType":6,"Rarity":1,"Poids":0 """);
        // Four rocks of 300 each make the 1200 carried, since both capsules weigh 0.
        var rock = Descriptor("ItemDescriptor", """ "Name":"Roche","ItemType":0,"Poids":300 """);
        PacketHandler.HandlePacket(new InventoryPacket([
            new InventorySlotPacket(0, capsule, 1), new InventorySlotPacket(1, small, 1), new InventorySlotPacket(2, rock, 4),
        ]));
        var me = Globals.Me!;
        // The profession levels feed NiveauxDeMetier and ParLesMetiers.
        me.ProfessionLevels = [1, 4, 2];

        var charge = me.LireLaCharge();

        Assert.Equal((30, 4, 20, 100), (charge.ParLeNiveau, charge.NiveauxDeMetier, charge.ParLesMetiers, charge.ParLaCapsule));
        // Capacity is Base plus the level, profession and capsule parts; NiveauxDeMetier is not
        // added.
        Assert.Equal(ReglesDeCharge.Base + charge.ParLeNiveau + charge.ParLesMetiers + charge.ParLaCapsule, charge.Capacite);
        // Of the two capsules, only the one of rarity 2 is kept.
        Assert.Equal((1200, capsule), (charge.Porte, charge.Capsule));
        // Pourcent is integer percent, 1200 times 100 divided by the capacity.
        Assert.Equal(1200 * 100 / charge.Capacite, charge.Pourcent);
    }
}
