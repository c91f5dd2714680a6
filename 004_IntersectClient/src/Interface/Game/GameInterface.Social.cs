using Intersect.Client.Core;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Input;
using Intersect.Client.General;
using Intersect.Client.Interface.Game.Chat;
using Intersect.Client.Interface.Game.Crafting;
using Intersect.Client.Interface.Game.Emote;
using Intersect.Client.Interface.Game.Familiar;
using Intersect.Client.Interface.Game.Metiers;
using Intersect.Client.Interface.Game.Rankings;
using Intersect.Client.Interface.Game.Recompenses;
using Intersect.Client.Interface.Game.Succes;
using Intersect.Client.Interface.Shared;
using Intersect.Client.Localization;

using Base = Intersect.Client.Framework.Gwen.Control.Base;

namespace Intersect.Client.Interface.Game;

/// <summary>
/// The social and progression side of the game interface: the chat, the quest tracker, the menu
/// dock at the bottom right with its two dropdowns (progression, social), the gamepad's menu wheel,
/// the emote and familiar popups the dock opens, the progression's windows (achievements, daily
/// rewards, professions, rankings) and the workshop a crafting table opens.
/// </summary>
public sealed partial class GameInterface
{
    /// <summary>Between the dock's cases.</summary>
    private const int DockGap = 2;

    private readonly List<(MenuDockCase Case, Func<bool> Open, Func<int> Badge)> _dockCases = [];

    private Base? _dock;

    public Chatbox? Chatbox { get; private set; }

    public ProgressionMenu? ProgressionMenu { get; private set; }

    public SocialMenu? SocialMenu { get; private set; }

    /// <summary>The gamepad's menu wheel (the controller opens it).</summary>
    public RoueDesMenus? RoueDesMenus { get; private set; }

    public EmoteWindow? EmoteWindow { get; private set; }

    public FamiliarWindow? FamiliarWindow { get; private set; }

    public QuestTrackerPanel? QuestTracker { get; private set; }

    private FenetreSucces? _succes;

    private FenetreRecompenses? _recompenses;

    private FenetreMetiers? _metiers;

    private FenetreClassements? _classements;

    /// <summary>The workshop of the crafting table the server opened, until it closes it.</summary>
    internal FenetreAtelier? Atelier { get; private set; }

    public void ToggleAchievementsWindow() => (_succes ??= new FenetreSucces(GameCanvas)).Toggle();

    public void ToggleDailyRewardWindow() => (_recompenses ??= new FenetreRecompenses(GameCanvas)).Toggle();

    public void ToggleProfessionsWindow() => (_metiers ??= new FenetreMetiers(GameCanvas)).Toggle();

    public void ToggleRankingsScreen() => (_classements ??= new FenetreClassements(GameCanvas)).Toggle();

    /// <summary>
    /// The server opened a crafting table (its recipes only, in journal mode) or closed it: a new
    /// workshop takes the place of the last one.
    /// </summary>
    public void OpenWorkshop(bool journal, bool close)
    {
        Atelier?.Detach();
        Atelier = close ? null : new FenetreAtelier(GameCanvas, journal);
    }

    /// <summary>The quests' column, under the minimap it follows (so created after it).</summary>
    private void CreateQuestTracker() => QuestTracker = new QuestTrackerPanel(GameCanvas, MiniMapPanel);

    private void CreateSocialHud()
    {
        Input.KeyDown += OnSocialKey;
        Chatbox = new Chatbox(GameCanvas);
        ProgressionMenu = new ProgressionMenu(GameCanvas);
        SocialMenu = new SocialMenu(GameCanvas);
        EmoteWindow = new EmoteWindow(GameCanvas);
        FamiliarWindow = new FamiliarWindow(GameCanvas);
        RoueDesMenus = new RoueDesMenus(GameCanvas, this);
        CreateDock();
    }

    /// <summary>
    /// The dock's cases: the same entries as the menu wheel, then the emotes and the familiars.
    /// </summary>
    private void CreateDock()
    {
        _dock = new Base(GameCanvas, "MenuDock") { MouseInputEnabled = false };
        AddDockCase(Strings.GameMenu.Items, "inventory", Control.OpenInventory, () => GameMenu.ToggleInventoryWindow());
        AddDockCase(Strings.GameMenu.Spells, "spell", null, () => GameMenu.ToggleSpellsWindow());
        AddDockCase(Strings.GameMenu.Character, "character", Control.OpenCharacterInfo, () => GameMenu.ToggleCharacterWindow());
        AddDockCase(
            Strings.MenuWheel.Quests, "quests", Control.OpenQuests, () => GameMenu.ToggleQuestsWindow(),
            open: () => GameMenu.JournalOpen,
            badge: () => GameMenu.HasNews(MenuBadge.Quests) ? -1 : 0
        );
        AddDockCase(Strings.MenuWheel.Map, "map", Control.OpenMap, ToggleWorldMapWindow);
        AddDockCase(
            Strings.GameMenu.Progression, "progression", null, null,
            dropdown: ProgressionMenu,
            badge: () => Globals.DailyRewardCanClaim || GameMenu.HasNews(MenuBadge.Progression) ? -1 : 0
        );
        AddDockCase(
            Strings.GameMenu.Social, "social", null, null,
            dropdown: SocialMenu,
            badge: () => GameMenu.HasNews(MenuBadge.Friends) || GameMenu.HasNews(MenuBadge.Party) || GameMenu.HasNews(MenuBadge.Guild) ? -1 : 0
        );
        AddDockCase("Emotes", "emote", null, null, popup: EmoteWindow);
        AddDockCase("Familier", "familiar", null, () => FamiliarWindow?.ToggleVisibility(), open: () => FamiliarWindow is { IsHidden: false });
        PlaceDock();
    }

    private void AddDockCase(
        string label,
        string icon,
        Control? key,
        Action? action,
        AnchoredMenu? dropdown = null,
        EmoteWindow? popup = null,
        Func<bool>? open = null,
        Func<int>? badge = null
    )
    {
        MenuDockCase? dockCase = null;
        dockCase = new MenuDockCase(_dock!, $"Dock_{icon}")
        {
            Label = label,
            Icon = icon,
            Key = key is { } control ? DropdownPanel.KeyOf(control) ?? string.Empty : string.Empty,
            Action = () =>
            {
                action?.Invoke();
                dropdown?.ToggleHidden(dockCase!);
                if (popup != null)
                {
                    popup.ToggleVisibility();
                    popup.PositionAboveButton(dockCase!);
                }
            },
        };
        open ??= dropdown != null ? () => !dropdown.IsHidden : popup != null ? () => !popup.IsHidden : () => false;
        _dockCases.Add((dockCase, open, badge ?? (() => 0)));
    }

    /// <summary>
    /// Keeps the dock where the layout puts it (the Menus piece: at the bottom right of the canvas,
    /// above the hotbar and the life it would cover), or hidden.
    /// </summary>
    private void PlaceDock()
    {
        if (_dock == null)
        {
            return;
        }

        var width = _dockCases.Count * MenuDockCase.Side + (_dockCases.Count - 1) * DockGap;
        var x = GameCanvas.Width - width - 4;
        var y = Disposition.AuDessusDe(x, width, GameCanvas.Height - MenuDockCase.Height - 10, MenuDockCase.Height, Disposition.Piece.Raccourcis, Disposition.Piece.VieEtKi);
        _dock.IsHidden = Disposition.Masquee(Disposition.Piece.Menus);
        var place = Disposition.Poser(Disposition.Piece.Menus, width, MenuDockCase.Height, x, y, GameCanvas, !_dock.IsHidden);
        if (_dock.X != place.X || _dock.Y != place.Y || _dock.Width != width)
        {
            _dock.SetBounds(place.X, place.Y, width, MenuDockCase.Height);
            for (var index = 0; index < _dockCases.Count; index++)
            {
                _dockCases[index].Case.SetPosition(index * (MenuDockCase.Side + DockGap), 0);
            }
        }
    }

    /// <summary>
    /// Enter, while nothing else has the keyboard: the card in front (its confirm button wears the
    /// Enter key), the day's reward when its window is open and it can be claimed, the dungeon's or
    /// the house's screen, otherwise the chat's field.
    /// </summary>
    private void OnSocialKey(Keys modifier, Keys key)
    {
        if (key != Keys.Return || modifier != Keys.None || Globals.GameState != GameStates.InGame ||
            Interface.GameUi != this || Interface.HasInputFocus())
        {
            return;
        }

        if (ConfirmCardWindow.Current is { } card)
        {
            card.Confirm();
            return;
        }

        if (_recompenses is { IsOpen: true } recompenses && recompenses.Reclamer() || ConfirmWorldScreen())
        {
            return;
        }

        Chatbox?.Open();
    }

    /// <summary>Each frame: the chat and the dock follow the layout, the dock's cases their windows, the familiars their list.</summary>
    private void UpdateSocial(float elapsedSeconds)
    {
        Chatbox?.Place();
        PlaceDock();
        foreach (var (dockCase, open, badge) in _dockCases)
        {
            dockCase.IsOpen = open();
            dockCase.Badge = badge();
            dockCase.Advance(elapsedSeconds);
        }

        FamiliarWindow?.Update();
        QuestTracker?.Update();
        _succes?.Update();
        _recompenses?.Update();
        _metiers?.Update();
        _classements?.Update();
    }
}
