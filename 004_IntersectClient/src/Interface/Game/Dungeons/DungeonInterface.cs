/*
 * Keeps one set of dungeon UI controls per game canvas. Update, OpenEntry and OpenEnd first call
 * Ready, which rebuilds the overlay and HUD and forgets the entry and end windows whenever the
 * in-game canvas is a different instance from the cached one. Those windows are then created
 * lazily the first time they are opened. Update refreshes the overlay and HUD and closes the entry
 * prompt once the player is no longer beside that dungeon's entrance. CloseOnEscape and
 * ConfirmOnEnter report whether they consumed the key.
 */
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.General;
using Intersect.Client.Dungeons;
using Intersect.Client.Localization;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Interface.Game.EntityPanel;
using Intersect.Client.Interface.Game.Techniques;
using static Intersect.Client.Interface.Game.Techniques.CharteScreen;
using Intersect.Framework.Core.GameObjects.Dungeons;
using Intersect.Client.Core;
using Intersect.Client.Maps;

namespace Intersect.Client.Interface.Game.Dungeons;

// Owns the dungeon overlay, HUD and windows on the game canvas, and rebuilds them whenever the canvas changes.
internal static class DungeonInterface
{
    private static Canvas _canvas;

    private static DungeonOverlay _overlay;

    private static DungeonHud _hud;

    private static DungeonEntryWindow _entry;

    private static DungeonEndWindow _end;

    internal static DungeonHud Hud => _hud;

    internal static Base Overlay => _overlay;

    /// <summary>
    /// Returns false with a null canvas when there is no in-game UI. The reference comparison means
    /// any new canvas instance triggers a rebuild, even one equal in value to the old.
    /// </summary>
    private static bool Ready(out Canvas canvas)
    {
        canvas = null;
        var gameCanvas = Interface.HasInGameUI ? Interface.GameUi?.GameCanvas : null;
        if (gameCanvas == null)
        {
            return false;
        }

        // The old windows were built on the old canvas, so they are dropped rather than reused.
        // The overlay is sent to the back so it draws beneath the other controls.
        if (!ReferenceEquals(gameCanvas, _canvas))
        {
            _canvas = gameCanvas;
            _overlay = new DungeonOverlay(gameCanvas);
            _overlay.SendToBack();
            _hud = new DungeonHud(gameCanvas);
            _entry = null;
            _end = null;
        }

        canvas = gameCanvas;

        return true;
    }

    public static void Update()
    {
        if (!Ready(out _))
        {
            return;
        }

        _overlay?.Update();
        _hud?.Update();

        if (_entry is { IsHidden: false })
        {
            // Leaving the anteroom by any other route must take the prompt with it.
            var me = Globals.Me;
            // Hides the prompt when there is no player, when a run has started, or when the
            // nearest entrance is missing or belongs to another dungeon.
            if (me == null || Dungeon.InRun || Dungeon.EntranceNear(me)?.Id != _entry.DungeonId)
            {
                _entry.Hide();
            }
        }
    }

    public static void OpenEntry(DungeonDescriptor dungeon)
    {
        if (!Ready(out var gameCanvas))
        {
            return;
        }

        _entry ??= new DungeonEntryWindow(gameCanvas);
        _entry.Open(dungeon);
    }

    public static void CloseEntry()
    {
        _entry?.Hide();
    }

    public static void OpenEnd()
    {
        if (!Ready(out var gameCanvas))
        {
            return;
        }

        // Hides the entry prompt before showing the end window, so the two never appear together.
        _entry?.Hide();
        _end ??= new DungeonEndWindow(gameCanvas);
        _end.Show();
    }

    public static void CloseInside()
    {
        _entry?.Hide();
    }

    /// <summary>
    /// The entry prompt is checked first, and one press closes at most one window.
    /// </summary>
    public static bool CloseOnEscape()
    {
        if (_entry is { IsHidden: false })
        {
            _entry.Hide();

            return true;
        }

        if (_end is { IsHidden: false })
        {
            _end.Hide();

            return true;
        }

        return false;
    }

    public static bool ConfirmOnEnter()
    {
        // Enter counts as handled only when the prompt is visible and TryConfirm accepts it.
        return _entry is { IsHidden: false } && _entry.TryConfirm();
    }
}
