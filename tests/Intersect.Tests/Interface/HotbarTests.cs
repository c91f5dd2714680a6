/*
 * Checks that hotbar keys cast the technique or use the item their case holds, once per press.
 * They must fire nothing when a window takes the key, while the player is in an event dialog, or
 * while a beam case is charging. The constructor enters a player, installs fresh controls and
 * routes the game's keyboard to _keys. Hold then changes the set of held keys, lets _keys read it,
 * and waits so the press and any resulting request reach the local server. Requests and Sent read
 * what that server received, after a wait.
 */
using System.Reflection;

using Intersect.Client.Core;
using Intersect.Client.Core.Controls;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Input;
using Intersect.Client.Framework.Gwen.Input;
using Intersect.Client.General;
using Intersect.Client.Interface.Game.Techniques;
using Intersect.Client.MonoGame.Input;
using Intersect.Client.Networking;
using Intersect.Network.Packets.Client;
using Intersect.Network.Packets.Server;

using Xunit;

namespace Intersect.Tests.Interface;

/// <summary>The hotbar's keys: each fires the case it names, in the world, once a press.</summary>
[Collection(InterfaceCollection.Name)]
public sealed class HotbarTests : IDisposable
{
    private readonly InGame _game = new();

    /// <summary>The keyboard, as the game reads it: held keys, and each press handed to the interface then the game.</summary>
    private readonly MonoInput _keys = new(null) { Active = false };

    public HotbarTests()
    {
        // The player must exist first, because Kikoho and the bindings write to Globals.Me.
        _game.EnterAsPlayer();
        // A new Controls per test keeps a rebinding, such as Shift+D1 on Hotkey2, from carrying
        // into the next test.
        Controls.ActiveControls = new Controls();
        Globals.InputManager = _keys;
        Input.Attach(_keys);
    }

    public void Dispose()
    {
        // A test that adds an event dialog leaves the player busy unless the list is emptied here,
        // even when it fails before clearing it.
        Globals.EventDialogs.Clear();
        _game.Dispose();
    }

    /// <summary>A technique in the book's slot 2, bound to the bar's case <paramref name="hotbarSlot"/>.</summary>
    private static void Kikoho(int hotbarSlot)
    {
        // A new id per call keeps each test's descriptor apart from those of earlier tests.
        var id = Guid.NewGuid();
        PacketHandler.HandlePacket(new GameObjectPacket("SpellDescriptor", [$$"""{"Id":"{{id}}","Name":"Kikoho"}"""]));
        PacketHandler.HandlePacket(new SpellsPacket([new SpellSlotPacket(2, id)]));
        // A negative slot leaves the bar empty, for the test that binds through the techniques
        // window instead.
        if (hotbarSlot >= 0)
        {
            // The middle argument is 1 with a book slot here, while the bag cases use 0 with a bag
            // slot.
            Globals.Me!.AddToHotbar(hotbarSlot, 1, 2);
        }
    }

    private void Hold(Keys key, bool down)
    {
        if (down)
        {
            _keys.ExtraKeys.Add(key);
        }
        else
        {
            _keys.ExtraKeys.Remove(key);
        }

        // Update makes _keys read the changed set, and the wait gives the game a frame to turn it
        // into a press or release.
        _keys.Update();
        _game.Wait(100);
    }

    [Fact]
    public void ACaseKeyCastsTheTechniqueItHoldsOnceAPress()
    {
        // Case 1 answers to D2 under the fresh controls, and the asserted slot 2 is the book slot,
        // not the case.
        Kikoho(1);

        Hold(Keys.D2, true);
        Assert.Equal(2, _game.Sent<UseSpellPacket>().Slot);

        // Held on, the key casts nothing more; pressed again, it casts again.
        Assert.Single(_game.Requests<UseSpellPacket>());
        // Releasing and pressing again is what allows a second cast, so the count goes from 1 to
        // 2.
        Hold(Keys.D2, false);
        Hold(Keys.D2, true);
        Assert.Equal(2, _game.Requests<UseSpellPacket>().Count);
    }

    [Fact]
    public void OfTwoCasesWhoseKeysAreHeldTogetherTheOneBoundWithTheModifierAloneFires()
    {
        Kikoho(1);
        var senzu = Guid.NewGuid();
        PacketHandler.HandlePacket(new GameObjectPacket("ItemDescriptor", [$$"""{"Id":"{{senzu}}","Name":"Senzu","ItemType":2}"""]));
        PacketHandler.HandlePacket(new InventoryPacket([new InventorySlotPacket(3, senzu, 2)]));
        Globals.Me!.AddToHotbar(0, 0, 3);
        // Hotkey2's first binding becomes Shift+D1, so holding Shift and D1 matches both this and
        // case 0's plain D1.
        Controls.ActiveControls.Bind(Control.Hotkey2, 0, Keys.Shift, Keys.D1);

        // Shift goes in without an Update so it is already held when D1's update is read, and both
        // arrive in the same frame.
        _keys.ExtraKeys.Add(Keys.Shift);
        Hold(Keys.D1, true);

        Assert.Equal(2, _game.Sent<UseSpellPacket>().Slot);
        Assert.Empty(_game.Requests<UseItemPacket>());
    }

    [Fact]
    public void AKeyPressedOverARowOfTheTechniquesWindowBindsTheTechniqueWithoutCastingIt()
    {
        Kikoho(-1);
        _game.Game.GameMenu.ToggleSpellsWindow();
        _game.Wait(50);
        var window = _game.Game.FenetreTechniques;
        // Drawing lays out the window, which fills the _rangees rows read next.
        _game.Drawn();
        var rows = (List<(Rectangle Rect, int Slot)>)window.GetType().GetField("_rangees", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(window)!;
        var row = rows.Single(row => row.Slot == 2).Rect;
        // This takes the middle of book slot 2's row, turned from window to canvas coordinates.
        var over = window.ToCanvas(new Point(row.X + row.Width / 2, row.Y + row.Height / 2));
        InputHandler.OnMouseMoved(_game.Canvas, over.X, over.Y);

        Hold(Keys.D1, true);
        // D1 is case 0's key, so case 0 now holds the spell in book slot 2.
        Assert.Equal(Globals.Me!.Spells[2]!.Id, Globals.Me.Hotbar[0]!.ItemOrSpellId);

        // The key stays held by the window while the pointer leaves it: it casts neither then nor on release.
        InputHandler.OnMouseMoved(_game.Canvas, 5, 5);
        Hold(Keys.D1, false);
        Assert.Empty(_game.Requests<UseSpellPacket>());
    }

    [Fact]
    public void AKeyPressedWhileThePlayerIsBusyCastsNothingNorOnceHeIsFree()
    {
        Kikoho(0);
        // An open event dialog makes the player busy.
        Globals.EventDialogs.Add(new EventDialog());

        Hold(Keys.D1, true);
        // The dialog closes while D1 is still held, so the release after it must not cast either.
        Globals.EventDialogs.Clear();
        _game.Wait(100);
        Hold(Keys.D1, false);

        Assert.Empty(_game.Requests<UseSpellPacket>());
    }

    [Fact]
    public void ABeamCaseChargesWhileItsKeyIsHeldFiresWhenLetGoAndTheCancelKeyDropsIt()
    {
        // Taking the first of the configured beam spells makes this technique a beam.
        var kamehameha = Options.Instance.Beam.SpellIds[0];
        PacketHandler.HandlePacket(new GameObjectPacket("SpellDescriptor", [$$"""{"Id":"{{kamehameha}}","Name":"Kamehameha"}"""]));
        PacketHandler.HandlePacket(new SpellsPacket([new SpellSlotPacket(4, kamehameha)]));
        Globals.Me!.AddToHotbar(2, 1, 4);

        Hold(Keys.D3, true);
        Hold(Keys.D3, false);
        Hold(Keys.D3, true);
        Hold(Keys.Back, true);
        Hold(Keys.D3, false);

        var beams = _game.Requests<BeamRequestPacket>().Select(beam => (beam.Slot, beam.Charging, beam.Cancel)).ToList();
        // Press, release, press and Back give charging, fire, charging and cancel. The last
        // release of D3 adds no fifth request.
        Assert.Equal([(4, true, false), (4, false, false), (4, true, false), (4, false, true)], beams);
        // Beams report only through BeamRequestPacket.
        Assert.Empty(_game.Requests<UseSpellPacket>());
    }
}
