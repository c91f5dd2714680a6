/*
 * Keeps one trial HUD for the current game canvas: it does nothing without an in-game UI and
 * builds a new HUD whenever the canvas instance changes, then updates it every call.
 */
namespace Intersect.Client.Interface.Game.Enseignements;

using Intersect.Client.Framework.Gwen.Control;

/// <summary>Owns the trial HUD against the canvas it was built on.</summary>
internal static class TrialInterface
{

    private static Canvas? _canvas;

    private static TrialHud? _hud;

    internal static Base? Hud => _hud;

    public static void Update()
    {
        if (!Interface.HasInGameUI || Interface.GameUi?.GameCanvas is not { } canvas)
        {
            return;
        }

        if (canvas != _canvas)
        {
            _canvas = canvas;
            _hud = new TrialHud(canvas);
        }

        _hud?.Update();
    }
}
