/*
 * Exercises the control layer on top of MonoInput. Hold builds an input that reads no window, so
 * its only pressed keys are those added to ExtraKeys, and installs it as Globals.InputManager.
 * Each test then asks Controls whether a control, a game control or a given binding is held. The
 * last test pushes raw mouse events through SDL instead. The tests that swap a global restore it
 * in finally.
 */
using System.Runtime.InteropServices;

using Intersect.Client.Core.Controls;
using Intersect.Client.Framework.Database;
using Intersect.Client.Framework.Gwen.Input;
using Intersect.Client.Framework.Input;
using Intersect.Client.General;
using Intersect.Client.MonoGame.Input;
using Xunit;
using Keys = Intersect.Client.Framework.GenericClasses.Keys;

namespace Intersect.Tests.ClientCore;

// Le clavier de l'interface décide si une touche joue : ces tests passent avec ceux de l'interface.
[Collection(nameof(InputHandler))]
public class ControlsTests
{
    private static MonoInput Hold(params Keys[] keys)
    {
        // Hors fenêtre, seules les touches que la manette ajoute comptent.
        InputHandler.SetKeyboardFocus(null);
        // Inactive, so the real keyboard is not read and the test's keys are the whole state.
        var input = new MonoInput(null) { Active = false };
        input.ExtraKeys.AddRange(keys);
        input.Update();
        Globals.InputManager = input;

        return input;
    }

    [Fact]
    public void AKeyPlaysItsControlAndInTheWorldOnly()
    {
        var state = Globals.GameState;
        Controls.ActiveControls = new Controls();

        try
        {
            Hold(Keys.Up);
            Globals.GameState = GameStates.Menu;

            Assert.True(Controls.IsControlPressed(Control.MoveUp));
            Assert.False(Controls.IsControlPressed(Control.MoveDown));
            // In the menu the key reads as the control but not as a game control; once the state
            // is InGame it counts as both.
            Assert.False(Controls.IsGameControlPressed(Control.MoveUp));
            Assert.Contains(Control.MoveUp, Controls.GetControlsFor(Keys.None, Keys.Up));

            Globals.GameState = GameStates.InGame;
            Assert.True(Controls.IsGameControlPressed(Control.MoveUp));
        }
        finally
        {
            Globals.GameState = state;
            Globals.InputManager = null;
        }
    }

    [Fact]
    public void ABindingWithAModifierWantsBothAndTellsWhichBindingIsHeld()
    {
        Controls.ActiveControls = new Controls();
        Controls.ActiveControls.Bind(Control.Vanish, 0, Keys.Shift, Keys.Q);

        try
        {
            Hold(Keys.Q);
            Assert.False(Controls.IsControlPressed(Control.Vanish));

            // Right shift satisfies a binding written with the generic Shift modifier, and the out
            // binding reports that binding as it was written.
            Hold(Keys.Q, Keys.RShiftKey);
            Assert.True(Controls.IsControlPressed(Control.Vanish, out _, out var binding));
            Assert.Equal((Keys.Shift, Keys.Q), (binding.Modifier, binding.Key));
        }
        finally
        {
            Globals.InputManager = null;
        }
    }

    [Fact]
    public void ARebindingOutlivesARestartThroughThePreferences()
    {
        var file = Path.Combine(Path.GetTempPath(), $"hcore-{Guid.NewGuid():N}.json");
        var database = Globals.Database;

        try
        {
            Globals.Database = new JsonDatabase(file);
            var controls = new Controls();
            controls.Bind(Control.OpenMap, 1, Keys.Control, Keys.W);
            controls.Save();

            // Au relancement : une base neuve relit le fichier.
            Globals.Database = new JsonDatabase(file);
            Assert.True(Controls.Load().TryGetMappingFor(Control.OpenMap, out var mapping));

            // Slot 0 keeps its default M while slot 1 carries the Ctrl+W saved above, so binding
            // one slot leaves the others as they were.
            Assert.Equal((Keys.None, Keys.M), (mapping.Bindings[0].Modifier, mapping.Bindings[0].Key));
            Assert.Equal((Keys.Control, Keys.W), (mapping.Bindings[1].Modifier, mapping.Bindings[1].Key));
        }
        finally
        {
            Globals.Database = database;
            File.Delete(file);
        }
    }

    /// <summary>
    /// Lets the test call SDL_PushEvent, passing each event as a raw byte buffer.
    /// </summary>
    private delegate int SdlPushEvent(byte[] sdlEvent);

    [Fact]
    public void AClickShorterThanAFrameIsPressedThatFrameAndLetGoTheNext()
    {
        var input = new MonoInput(null);
        var changes = new List<(MouseButton, bool)>();
        input.MouseButtonChanged += (button, down) => changes.Add((button, down));

        // Le bouton gauche descend puis remonte entre deux images, tel que SDL le voit.
        var sdl = NativeLibrary.Load("libSDL2-2.0.so.0", typeof(Microsoft.Xna.Framework.Game).Assembly, null);
        var push = Marshal.GetDelegateForFunctionPointer<SdlPushEvent>(NativeLibrary.GetExport(sdl, "SDL_PushEvent"));
        foreach (var type in new[] { 0x401, 0x402 })
        {
            // Each event is 56 zeroed bytes, with its type in the first four bytes and one byte
            // set at offset 16; both events are queued before any Update.
            var sdlEvent = new byte[56];
            BitConverter.GetBytes(type).CopyTo(sdlEvent, 0);
            sdlEvent[16] = 1;
            push(sdlEvent);
        }

        // Two updates: the first must report the press and the second the release, so a click
        // shorter than a frame is neither lost nor merged into one change.
        input.Update();
        input.Update();
        Assert.Equal([(MouseButton.Left, true), (MouseButton.Left, false)], changes);
    }
}
