/*
 * Drives the gamepad layer frame by frame. Read passes a pad state and the one before it to
 * Manette.Lire, using a half-second frame unless told otherwise, and keeps the new state as the
 * next "before". Play hands that result to MonoInput.ApplyGamePad and then calls Update, as the
 * game loop does. The constructor resets the active controls, the keyboard focus and the pad's
 * static state. Dispose restores the game state, clears the input manager and resets the pad
 * again.
 */
using Intersect.Client.Core.Controls;
using Intersect.Client.Framework.Gwen.Input;
using Intersect.Client.General;
using Intersect.Client.MonoGame.Input;
using Intersect.Tests.Interface;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;
using ClientInput = Intersect.Client.Core.Input;
using Keys = Intersect.Client.Framework.GenericClasses.Keys;
using MouseButton = Intersect.Client.Framework.Input.MouseButton;

namespace Intersect.Tests.ClientCore;

/// <summary>The gamepad, read each frame and played into the game's input.</summary>
[Collection(InterfaceCollection.Name)]
public sealed class ManetteTests : IDisposable
{
    /// <summary>
    /// Half a second, so the pointer test's speeds per second become per-frame amounts at half
    /// their value.
    /// </summary>
    private static readonly TimeSpan Frame = TimeSpan.FromSeconds(0.5);

    private readonly GameStates _state = Globals.GameState;

    /// <summary>
    /// The previous frame's pad: Lire compares against it to tell presses from holds, which is why
    /// tests first read a pad at rest.
    /// </summary>
    private GamePadState _before;

    public ManetteTests()
    {
        Controls.ActiveControls = new Controls();
        InputHandler.SetKeyboardFocus(null);
        Manette.Reinitialiser();
    }

    public void Dispose()
    {
        Globals.GameState = _state;
        Globals.InputManager = null;
        Manette.Reinitialiser();
    }

    private static GamePadState Pad(Vector2 left = default, Vector2 right = default, float lt = 0, float rt = 0, params Buttons[] buttons) =>
        new(left, right, lt, rt, buttons);

    /// <summary>One frame of the pad, after the frame before.</summary>
    private Manette.Sortie Read(GamePadState pad, TimeSpan? elapsed = null)
    {
        var sortie = Manette.Lire(pad, _before, elapsed ?? Frame);
        _before = pad;
        return sortie;
    }

    /// <summary>One frame of the pad played into the input, as the game's loop does.</summary>
    private void Play(MonoInput input, GamePadState pad)
    {
        input.ApplyGamePad(Read(pad));
        input.Update();
    }

    [Fact]
    public void APadPressInTheGamePlaysItsControlAndOpensItsWindow()
    {
        using var game = new InGame();
        game.EnterAsPlayer();
        var input = new MonoInput(null) { Active = false };
        ClientInput.Attach(input);
        Globals.InputManager = input;

        // A neutral first frame, so the D-pad press below is seen as new.
        Play(input, Pad());
        Play(input, Pad(buttons: Buttons.DPadDown));
        game.Wait(50);

        Assert.True(input.IsKeyDown(Keys.I));
        Assert.True(game.Game.FenetreInventaire.IsVisible());
        Assert.True(Manette.EnUsage);
    }

    [Fact]
    public void TheLeftStickWalksFirmerToStartAndKeepsItsDirectionThroughDrift()
    {
        using var game = new InGame();
        game.EnterAsPlayer();
        Read(Pad());

        // 0.3 does not start a walk; once walking, 0.3 keeps it.
        Assert.Empty(Read(Pad(new Vector2(0.3f, 0))).Touches);
        Assert.Equal([Keys.Right], Read(Pad(new Vector2(1, 0))).Touches);
        Assert.Equal([Keys.Right], Read(Pad(new Vector2(0.3f, 0))).Touches);

        // Right drifting to 30° stays right; from rest, 30° is up-right.
        Assert.Equal([Keys.Right], Read(Pad(new Vector2(MathF.Cos(MathF.PI / 6), MathF.Sin(MathF.PI / 6)))).Touches);
        Read(Pad());
        Assert.Equal([Keys.Right, Keys.Up], Read(Pad(new Vector2(MathF.Cos(MathF.PI / 6), MathF.Sin(MathF.PI / 6)))).Touches);
    }

    [Fact]
    public void AButtonHeldWhenAScreenOpensPlaysOnlyOnceReleasedAndPressedAgain()
    {
        Globals.GameState = GameStates.Menu;
        var input = new MonoInput(null) { Active = false };

        // A and Y held from the first frame are ignored even on the second frame. Only after a
        // frame with nothing pressed does pressing them again give the left click and Shift.
        Play(input, Pad(buttons: [Buttons.A, Buttons.Y]));
        Play(input, Pad(buttons: [Buttons.A, Buttons.Y]));
        Assert.False(input.IsMouseButtonDown(MouseButton.Left));
        Assert.False(input.IsKeyDown(Keys.Shift));

        Play(input, Pad());
        Play(input, Pad(buttons: [Buttons.A, Buttons.Y]));
        Assert.True(input.IsMouseButtonDown(MouseButton.Left));
        Assert.True(input.IsKeyDown(Keys.Shift));
    }

    [Fact]
    public void TheStickMovesThePointerPastItsDeadZoneFasterTheFurtherItLeans()
    {
        Globals.GameState = GameStates.Menu;
        Read(Pad());

        // 0.2 on the right stick sits inside the dead zone, so the pointer does not move.
        var rest = Read(Pad(right: new Vector2(0.2f, 0)));
        Assert.Equal((0f, 0f), (rest.CurseurX, rest.CurseurY));

        // Full tilt: 1760 px/s; half a tilt up: 635 px/s, up the screen.
        Assert.Equal(880f, Read(Pad(right: new Vector2(1, 0))).CurseurX, 0.01f);
        Assert.Equal(-317.5f, Read(Pad(right: new Vector2(0, 0.5f))).CurseurY, 0.01f);
    }

    [Fact]
    public void TheTriggersScrollOneNotchAtMostEvery110Milliseconds()
    {
        Globals.GameState = GameStates.Menu;
        Read(Pad());
        // Notch spacing runs on real time: the second read still gets a half-second elapsed yet
        // scrolls nothing, so only the sleeps let a new notch through.
        Thread.Sleep(120);

        Assert.Equal(1, Read(Pad(lt: 1)).Molette);
        Assert.Equal(0, Read(Pad(lt: 1)).Molette);
        Thread.Sleep(120);
        Assert.Equal(1, Read(Pad(lt: 1)).Molette);

        Read(Pad());
        Thread.Sleep(120);
        // The left trigger scrolls +1 and the right trigger -1.
        Assert.Equal(-1, Read(Pad(rt: 1)).Molette);
    }

    [Fact]
    public void ThePadsNameChoosesItsGlyphs()
    {
        Manette.Nommer("Sony DualSense Wireless Controller");
        Assert.Equal("manette_ps_croix.png", Manette.Glyphe(Manette.Bouton.A));

        // A null name leaves the style chosen before it in place.
        Manette.Nommer(null);
        Assert.Equal(Manette.Genre.PlayStation, Manette.Style);

        Manette.Nommer("Xbox Wireless Controller");
        Assert.Equal("manette_xbox_a.png", Manette.Glyphe(Manette.Bouton.A));
    }
}
