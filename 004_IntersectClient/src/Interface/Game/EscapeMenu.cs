using Intersect.Client.Framework.Gwen;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Localization;

namespace Intersect.Client.Interface.Game;

/// <summary>
/// The game's own menu, which the menu key opens when nothing else is open: the options over the
/// game, the HUD's layout, back to the character list or to the login, and the quit card. It stands
/// in the middle of the screen, drawn like the dock's dropdowns, and closes like them.
/// </summary>
public sealed class EscapeMenu : Framework.Gwen.Control.Menu
{
    private readonly DropdownPanel _content;

    public EscapeMenu(Canvas gameCanvas, GameMenu menu) : base(gameCanvas, nameof(EscapeMenu))
    {
        IconMarginDisabled = true;
        Padding = Padding.Zero;
        Overflow = OverflowBehavior.TransparentChildren;
        ClearChildren(false);
        _content = new DropdownPanel(this, "Content")
        {
            Title = Strings.GameMenu.Menu.ToString().ToUpperInvariant(),
            HeaderHeight = 30,
            MinimumWidth = 260,
        };
        _content.SetRows(
        [
            new DropdownRow { Label = Strings.GameMenu.Options, Action = menu.OpenSettings },
            new DropdownRow { Label = Strings.GameMenu.Disposition, Action = () => Interface.GameUi?.DispositionEditeur?.Ouvrir() },
            new DropdownRow { Label = Strings.GameMenu.CharacterSelect, SeparatorAbove = true, Action = () => menu.Logout(true) },
            new DropdownRow { Label = Strings.GameMenu.Logout, Action = () => menu.Logout(false) },
            new DropdownRow { Label = Strings.GameMenu.Quit, IsDanger = true, Action = menu.AskQuit },
        ]);
    }

    /// <summary>The menu opens in the middle of its canvas, at the size of its rows.</summary>
    protected override void OnPositioningBeforeOpen()
    {
        var size = _content.Fit();
        SetBounds(((Base)Canvas!).Width / 2 - size.X / 2, ((Base)Canvas).Height / 2 - size.Y / 2, size.X, size.Y);
    }

    protected override void Render(Framework.Gwen.Skin.Base skin)
    {
    }

    protected override void RenderUnder(Framework.Gwen.Skin.Base skin) => DropdownPanel.DrawPlate(skin.Renderer, Width, Height);
}
