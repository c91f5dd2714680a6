using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Housing;
using Intersect.Framework.Core.GameObjects.Housing;

namespace Intersect.Client.Interface.Game.Housing;

/// <summary>
/// Owns the housing overlay, the housing HUD and the housing windows, rebuilding them whenever
/// the game canvas changes.
/// </summary>
internal static class HouseInterface
{
    private static Canvas _canvas;
    private static HouseOverlay _overlay;
    private static HouseHud _hud;
    private static HouseBuyWindow _buy;
    private static HouseDoorWindow _door;
    private static DecorationScreen _decoration;

    private static bool Ready(out Canvas canvas)
    {
        // The out value stays null on every early return; callers must not touch it unless true is
        // returned.
        canvas = null;
        if (!Interface.HasInGameUI || Interface.GameUi?.GameCanvas is not { } current)
        {
            return false;
        }

        // A new canvas means the old overlay, HUD and windows belonged to the discarded tree, so
        // every cached control is dropped here.
        if (!ReferenceEquals(current, _canvas))
        {
            _canvas = current;
            // Rebuilding the parent takes the children with it, so the windows are re-created on demand.
            _overlay = new HouseOverlay(current);
            // Sent to the back so the world-space plates never cover the HUD or any housing
            // window.
            _overlay.SendToBack();
            _hud = new HouseHud(current);
            _buy = null;
            _door = null;
            _decoration = null;
        }

        canvas = current;
        return true;
    }

    /// <summary>Keeps the overlay and HUD up to date and closes windows whose situation no longer holds.</summary>
    public static void Update()
    {
        if (!Ready(out var canvas))
        {
            return;
        }

        _overlay?.Update();
        // The HUD is told whether the door window is open.
        _hud?.Update(_door is { IsHidden: false });
        // Closing is driven by state rather than events: each frame, a window whose condition has
        // lapsed is hidden.
        if (_decoration is { IsHidden: false } && !Decoration.Active)
        {
            _decoration.Hide();
        }

        if (_door is { IsHidden: false } && (!Houses.InHouse || !Houses.Interior.IsOwner))
        {
            _door.Hide();
        }

        // Only an upgrade card depends on being inside an owned, upgradable house; a plain
        // purchase card stays open here.
        if (_buy is { IsHidden: false, IsUpgrade: true } &&
            (!Houses.InHouse || !Houses.Interior.IsOwner || !Houses.Interior.CanUpgrade))
        {
            _buy.Hide();
        }
    }

    public static void OpenBuy(Houses.Plot plot)
    {
        if (!Ready(out var canvas))
        {
            return;
        }

        _buy ??= new HouseBuyWindow(canvas);
        _buy.Open(plot);
    }

    public static void OpenUpgrade()
    {
        if (!Ready(out var canvas))
        {
            return;
        }

        // The door window and the upgrade card are not left open together.
        _door?.Hide();
        _buy ??= new HouseBuyWindow(canvas);
        _buy.OpenUpgrade();
    }

    public static void CloseBuy()
    {
        _buy?.Hide();
    }

    public static void RefreshBuy()
    {
        _buy?.Refresh();
    }

    public static void ToggleDoor()
    {
        if (!Ready(out var canvas))
        {
            return;
        }

        _door ??= new HouseDoorWindow(canvas);
        if (_door.IsHidden)
        {
            _door.Show();
        }
        else
        {
            _door.Hide();
        }
    }

    public static void ShowDecoration(bool show)
    {
        if (!Ready(out var canvas))
        {
            return;
        }

        if (show)
        {
            // The door window is hidden before decoration begins, so the two never show at once.
            _door?.Hide();
            _decoration ??= new DecorationScreen(canvas);
            _decoration.Show();
        }
        else
        {
            _decoration?.Hide();
        }
    }

    /// <summary>
    /// Decoration mode is stopped before its screen is hidden.
    /// </summary>
    public static void CloseInside()
    {
        _door?.Hide();
        if (Decoration.Active)
        {
            Decoration.Stop();
        }

        _decoration?.Hide();
    }

    /// <summary>Returns true when open chrome was dismissed, so the caller can swallow the key.</summary>
    public static bool CloseOnEscape()
    {
        // The order sets priority: decoration first, then the purchase card, then the door window,
        // one layer per key press.
        if (_decoration is { IsHidden: false })
        {
            // One step at a time: a raised object is set down first; gripping nothing closes.
            if (!Decoration.Drop())
            {
                Decoration.Stop();
            }

            return true;
        }

        if (_buy is { IsHidden: false })
        {
            _buy.Hide();
            return true;
        }

        if (_door is { IsHidden: false })
        {
            _door.Hide();
            return true;
        }

        return false;
    }

    /// <summary>Enter acts only from an open purchase card.</summary>
    public static bool ConfirmOnEnter()
    {
        // Short-circuits, so TryConfirm is never reached while the card is hidden or was never
        // created.
        return _buy is { IsHidden: false } && _buy.TryConfirm();
    }
}
