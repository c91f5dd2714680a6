using Intersect.Client.Core;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Input;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Control.Control;
using Intersect.Client.General;
using Intersect.Client.Interface.Shared;
using Intersect.Framework.Core;

namespace Intersect.Client.Interface.Game;

/// <summary>
/// What opens the game's windows: the player's keys for them, and the menus' entries. Each window
/// it opens has one field and one Toggle here; the windows of the interface itself are toggled on
/// <see cref="GameInterface"/>.
/// </summary>
public sealed partial class GameMenu : IDisposable
{
    private readonly GameInterface _ui;

    private readonly HashSet<MenuBadge> _news = [];

    private EscapeMenu? _escapeMenu;

    private SettingsWindow? _settings;

    public GameMenu(GameInterface ui)
    {
        _ui = ui;
        Input.KeyDown += OnKeyDown;
    }

    /// <summary>Whether an entry has something new the player has not opened yet.</summary>
    public bool HasNews(MenuBadge badge) => _news.Contains(badge);

    /// <summary>Marks or clears an entry's news badge.</summary>
    public void SetNews(MenuBadge badge, bool news)
    {
        if (news)
        {
            _news.Add(badge);
        }
        else
        {
            _news.Remove(badge);
        }
    }

    public void ToggleInventoryWindow() => _ui.ToggleInventaire(Inventaire.FenetreInventaire.Onglet.Sac);

    public void ToggleSpellsWindow() => _ui.ToggleTechniques();

    public void ToggleCharacterWindow() => _ui.ToggleInventaire(Inventaire.FenetreInventaire.Onglet.Caracteristiques);

    /// <summary>
    /// The menu key: it closes what is open on top (the card, a dropdown, the layout editor, then
    /// the front window), and with nothing open it shows the game's menu.
    /// </summary>
    public void OpenMenu()
    {
        if (ConfirmCardWindow.Current is { } card)
        {
            card.Cancel();
            return;
        }

        if (_ui.GameCanvas.Children.Any(child => child is Framework.Gwen.Control.Menu { IsHidden: false }))
        {
            _ui.GameCanvas.CloseMenus();
            return;
        }

        if (_ui.DispositionEditeur is { IsHidden: false } editeur)
        {
            editeur.Fermer();
            return;
        }

        // The charte windows (Fenetre*) are no WindowControls: the front one is hidden. A modal window stands on
        // its layer, and closes there only if it may be closed; the radar's own close (its cross) clears its search.
        if (_ui.GameCanvas.Children.LastOrDefault(child => child is WindowControl or Techniques.FenetreCharte && child.IsVisibleInTree ||
                                                           child is Modal && child.Children.Any(window => !window.IsHidden)) is { } front)
        {
            if (front is Modal)
            {
                var modal = front.Children.OfType<WindowControl>().FirstOrDefault(window => !window.IsHidden);
                if (modal is TrackingRadarWindow radar)
                {
                    radar.CloseRadar();
                }
                else if (modal is { IsClosable: true })
                {
                    modal.Close();
                }
            }
            else if (front is WindowControl window)
            {
                window.Close();
            }
            else
            {
                front.Hide();
            }

            return;
        }

        _escapeMenu ??= new EscapeMenu(_ui.GameCanvas, this);
        _escapeMenu.Open(Framework.Gwen.Pos.None);
    }

    private static bool InCombat => (Globals.Me?.CombatTimer ?? 0) > Timing.Global.Milliseconds;

    /// <summary>The quit card.</summary>
    public void AskQuit() => ConfirmCardWindow.OpenQuit(InCombat, () => Globals.IsRunning = false);

    /// <summary>Back to the character list or to the login: in combat the card asks first.</summary>
    public void Logout(bool characterSelect)
    {
        if (InCombat)
        {
            ConfirmCardWindow.OpenLogoutInCombat(characterSelect, () => Main.Logout(characterSelect));
        }
        else
        {
            Main.Logout(characterSelect);
        }
    }

    /// <summary>The options, over the game.</summary>
    public void OpenSettings()
    {
        _settings ??= new SettingsWindow(_ui.GameCanvas);
        _settings.Show();
    }

    /// <summary>Each frame, with the interface.</summary>
    public void Update()
    {
        UpdateSocial();
    }

    /// <summary>The keys bound to the windows, when nothing else has the keyboard.</summary>
    private void OnKeyDown(Keys modifier, Keys key)
    {
        if (Globals.GameState != GameStates.InGame || Interface.GameUi?.GameMenu != this || Interface.HasInputFocus() ||
            _ui.HandleWindowKey(modifier, key) || GameInterface.HandleWorldKey(modifier, key))
        {
            return;
        }

        var pressed = Core.Controls.Controls.GetControlsFor(modifier, key).ToHashSet();

        // A blocking window keeps the window keys from the game; the menu key still closes it.
        if (Interface.InputBlockingComponents.Any(component => component.IsVisibleInTree) && !pressed.Contains(Control.OpenMenu))
        {
            return;
        }

        foreach (var (control, open) in Bindings)
        {
            if (pressed.Contains(control))
            {
                open();
                return;
            }
        }
    }

    /// <summary>Each control that opens a window, and what it opens.</summary>
    private IEnumerable<(Control Control, Action Open)> Bindings =>
    [
        (Control.OpenMenu, OpenMenu),
        (Control.OpenInventory, ToggleInventoryWindow),
        (Control.OpenQuests, ToggleQuestsWindow),
        (Control.OpenCharacterInfo, ToggleCharacterWindow),
        (Control.OpenMap, _ui.ToggleWorldMapWindow),
        (Control.OpenCalendar, _ui.ToggleCalendarWindow),
        (Control.Party, TogglePartyWindow),
        (Control.Friends, ToggleFriendsWindow),
        (Control.Guild, ToggleGuildWindow),
        (Control.OpenRankingsKey, _ui.ToggleRankingsScreen),
        (Control.OpenProfessionsDialogKey, _ui.ToggleProfessionsWindow),
        (Control.OpenDailyRewardsDialogKey, _ui.ToggleDailyRewardWindow),
        (Control.OpenAchievementsDialogKey, _ui.ToggleAchievementsWindow),
    ];

    public void Dispose() => Input.KeyDown -= OnKeyDown;
}
