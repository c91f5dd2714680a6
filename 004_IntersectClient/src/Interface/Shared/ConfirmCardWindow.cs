using System.Linq;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.Gwen;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Control.EventArguments;
using Intersect.Client.General;
using Intersect.Client.Interface.Game.EntityPanel;
using Intersect.Client.Localization;
using Intersect.Config;
using Intersect.Framework.Core;

namespace Intersect.Client.Interface.Shared;

/// <summary>
/// Modal confirmation card shown over the game for social requests, notices and quit/logout
/// confirmations. The player answers with confirm or cancel; an answer after the card has
/// finished is ignored.
/// </summary>
public sealed class ConfirmCardWindow : WindowControl
{
    private const int CardWidth = 460;
    private const int CardHeight = 244;
    private const int RestY = 150;
    private const long SlideMs = 220;

    private static readonly Color White = new(255, 242, 242, 242);
    private static readonly Color Muted = new(255, 176, 184, 200);
    private static readonly Color Orange = new(255, 255, 122, 26);
    private static readonly Color Night = new(255, 11, 14, 23);
    private static readonly Color GoldLight = new(255, 255, 226, 150);
    private static readonly Color RedLight = new(255, 255, 150, 140);

    private static ConfirmCardWindow? _open;

    private readonly ConfirmCardRequest _request;
    private readonly System.Action _onConfirm;
    private readonly System.Action? _onCancel;
    private readonly IFont _body;
    private readonly IFont _strong;
    private readonly ImagePanel _icon;
    private readonly Label _title;
    private readonly Button _close;
    private readonly HexPortrait _portrait;
    private readonly Label _heading;
    private readonly Label _prompt;
    private readonly Label _detail;
    private readonly ImagePanel _chip;
    private readonly ImagePanel _chipOrb;
    private readonly Label _chipText;
    private readonly Button _cancel;
    private readonly (ImagePanel Panel, Label Text) _cancelKey;
    private readonly Button _confirm;
    private readonly (ImagePanel Panel, Label Text) _confirmKey;
    private readonly long _openedAt;
    private bool _finished;

    // Cache the last-laid-out title-bar height so the frame can track a runtime re-measure
    // (the title-bar image can load after layout) without re-laying-out every frame. The
    // window rect includes the title-bar strip, so CardHeight carries no allowance for it.
    private int _laidOutTitleBarHeight = -1;

    private ConfirmCardWindow(ConfirmCardRequest request, System.Action onConfirm, System.Action? onCancel)
        : base(Interface.CurrentInterface.Root, string.Empty, false, nameof(ConfirmCardWindow))
    {
        _request = request;
        _onConfirm = onConfirm;
        _onCancel = onCancel;
        _openedAt = Timing.Global.MillisecondsUtc;
        var content = GameContentManager.Current;
        _body = content.GetFont("chakrapetch");
        _strong = content.GetFont("rajdhanibold");

        // Closing deletes the control, so a card is never reused; Open always builds a new one.
        DeleteOnClose = true;
        this.DisableResizing();
        // The window's own close is disabled; every exit goes through Finish so the callbacks run
        // exactly once.
        IsClosable = false;
        // The inherited title label is hidden; the card header carries its own title.
        Titlebar.ShouldDrawBackground = false;
        TitleLabel.IsHidden = true;
        // The same frame image serves both window states.
        SetSize(CardWidth, CardHeight);
        var frame = content.GetTexture(TextureType.Gui, "galvoria_carte_invitation.png");
        SetImage(frame, "galvoria_carte_invitation.png", ControlState.Active);
        SetImage(frame, "galvoria_carte_invitation.png", ControlState.Inactive);

        _icon = MakeImage(this, "Icon", request.Icon, 28, 24);
        _title = MakeLabel(this, "Title", 9, GoldLight, _body);
        _title.Text = request.Title;
        _close = new Button(this, "Close", true);
        _close.SetStateTexture(ComponentState.Normal, "galvoria_close.png");
        _close.SetStateTexture(ComponentState.Hovered, "galvoria_close_hover.png");
        _close.SetStateTexture(ComponentState.Pressed, "galvoria_close_clicked.png");
        _close.Clicked += (_, _) => Cancel();

        // The portrait frames the request's emblem, the local player (ShowMe) or the
        // requesting player.
        _portrait = new HexPortrait(this, "Portrait", 35)
        {
            Accent = Orange,
            Icon = request.Emblem,
        };
        RefreshPortrait();
        _heading = MakeLabel(this, "Heading", 19, White, _strong);
        _heading.Text = request.Heading;
        _prompt = MakeLabel(this, "Prompt", 11, White, _body);
        _prompt.Text = request.Prompt;
        _detail = MakeLabel(this, "Detail", 10, Muted, _body);
        _detail.Text = request.Detail ?? string.Empty;
        // A whitespace-only detail is hidden, though its text is still assigned.
        _detail.IsHidden = string.IsNullOrWhiteSpace(request.Detail);

        var danger = request.ChipDanger;
        _chip = MakeImage(this, "Chip", danger ? "galvoria_carte_puce_danger.png" : "galvoria_carte_puce.png", 24, 24);
        _chip.TextureNinePatchMargin = new Margin(5);
        _chipOrb = MakeImage(this, "ChipOrb", danger ? "galvoria_carte_orbe_danger.png" : "galvoria_carte_orbe.png", 12, 12);
        _chipText = MakeLabel(this, "ChipText", 9, danger ? RedLight : GoldLight, _body);
        _chipText.Text = request.Chip ?? string.Empty;
        // The chip, its orb and its text show or hide together, only when Chip has visible text.
        var hasChip = !string.IsNullOrWhiteSpace(request.Chip);
        _chip.IsHidden = !hasChip;
        _chipOrb.IsHidden = !hasChip;
        _chipText.IsHidden = !hasChip;

        _cancel = MakeButton("Cancel", "galvoria_carte_refuser", 150, 42, Muted, White);
        _cancel.Text = request.CancelLabel ?? Strings.ConfirmCard.Cancel;
        _cancel.Clicked += (_, _) => Cancel();
        _cancelKey = MakeKeyCap(_cancel, "galvoria_touche_sombre.png", Strings.RequestCard.KeyDecline, Muted);

        _confirm = request.Danger
            ? MakeButton("Confirm", "galvoria_carte_danger", 258, 42, White, White)
            : MakeButton("Confirm", "galvoria_carte_accepter", 258, 42, Night, Night);
        _confirm.Text = request.ConfirmLabel;
        _confirm.Clicked += (_, _) => Confirm();
        _confirmKey = MakeKeyCap(_confirm, "galvoria_touche_claire.png", Strings.RequestCard.KeyAccept, request.Danger ? White : Night);
        // Notice cards hide cancel, and Layout centres the confirm button instead.
        _cancel.IsHidden = request.Notice;
        Layout();
        // Entrance: rises from 24 px below its target over 220 ms, decelerating.
        // Centered cards come to rest mid-screen; the others dock at RestY.
        this.SetPosition(System.Math.Max(0, (Interface.CurrentInterface.Root.Width - CardWidth) / 2), RestTop() - 24);
        Show();
        BringToFront();
    }

    /// <summary>The currently open modal card or <c>null</c>.</summary>
    public static ConfirmCardWindow? Current
    {
        get
        {
            var card = _open;
            // A hidden or finished card is reported as no card, even if the static slot still
            // holds it.
            return card is null || card.IsHidden || card._finished ? null : card;
        }
    }

    /// <summary>Opens a card, replacing any open one.</summary>
    public static void Open(ConfirmCardRequest request, System.Action onConfirm, System.Action? onCancel = null)
    {
        // Cancelling the previous card runs its cancel callback before the new card is built; it
        // never runs its confirm callback.
        _open?.Cancel();
        _open = new ConfirmCardWindow(request, onConfirm, onCancel);
    }

    /// <summary>Opens the card's notice form: one OK button, the cancel button is hidden.</summary>
    public static void OpenNotice(string title, string heading, string prompt,
        IGameTexture? emblem = null, string? detail = null)
    {
        Open(new ConfirmCardRequest
        {
            Title = title,
            Heading = heading,
            Prompt = prompt,
            Detail = detail,
            ConfirmLabel = Strings.InputBox.Okay.ToString().ToUpperInvariant(),
            Emblem = emblem,
            Notice = true,
        }, () => { });
    }

    /// <summary>The outlaw-logout note for the quit/logout card, or null when logging out
    /// here carries no outlaw risk.</summary>
    public static string? OutlawChip()
    {
        var karma = Options.Instance?.Karma;
        var me = karma is null ? null : Globals.Me;
        // Only Suspect and Criminal tiers carry the note. A detained player, a zero or negative
        // OutlawLogoutSeconds, or standing in a hideout map yields null.
        if (karma is null || me is null || karma.OutlawLogoutSeconds <= 0 || me.IsDetained ||
            me.KarmaTier is not (KarmaTier.Suspect or KarmaTier.Criminal) ||
            karma.IsHideout(me.MapInstance?.Name))
        {
            return null;
        }

        return me.KarmaTier == KarmaTier.Criminal
            ? Strings.ConfirmCard.QuitCriminal.ToString(karma.OutlawLogoutSeconds)
            : Strings.ConfirmCard.QuitSuspect.ToString(karma.OutlawLogoutSeconds);
    }

    /// <summary>Opens the quit-confirmation card. Quit and cancel are the card's only exits.</summary>
    public static void OpenQuit(bool inCombat, System.Action onConfirm, System.Action? onCancel = null)
    {
        var outlawChip = OutlawChip();
        Open(new ConfirmCardRequest
        {
            Title = Strings.ConfirmCard.QuitTitle,
            Icon = "galvoria_carte_icone_quitter.png",
            Heading = Globals.Me?.Name is { Length: > 0 } name ? name : Strings.ConfirmCard.GameName.ToString(),
            Prompt = Strings.ConfirmCard.QuitPrompt,
            Detail = Strings.ConfirmCard.QuitGoodbye,
            Chip = inCombat
                ? Strings.ConfirmCard.QuitInCombat
                : outlawChip ?? Strings.ConfirmCard.QuitSaved,
            // Combat or an outlaw's logout risk turns the chip red.
            ChipDanger = inCombat || outlawChip is not null,
            ConfirmLabel = Strings.ConfirmCard.Quit,
            CancelLabel = Strings.ConfirmCard.Stay,
            Danger = true,
            ShowMe = true,
            Centered = true,
        }, onConfirm, onCancel);
    }

    /// <summary>Opens the card for exits that keep the game running: logout and
    /// character select. Quit uses <see cref="OpenQuit"/>.</summary>
    public static void OpenLogoutInCombat(bool toCharacterSelect, System.Action onConfirm)
    {
        Open(new ConfirmCardRequest
        {
            Title = toCharacterSelect ? Strings.ConfirmCard.CharacterSelectTitle : Strings.ConfirmCard.LogoutTitle,
            Icon = "galvoria_carte_icone_quitter.png",
            Heading = Globals.Me?.Name ?? string.Empty,
            Prompt = toCharacterSelect ? Strings.ConfirmCard.CharacterSelectPrompt : Strings.ConfirmCard.LogoutPrompt,
            Chip = (Globals.Me?.CombatTimer ?? 0) > Timing.Global.Milliseconds
                ? Strings.ConfirmCard.QuitInCombat
                : OutlawChip() ?? Strings.ConfirmCard.QuitInCombat,
            ChipDanger = true,
            ConfirmLabel = toCharacterSelect ? Strings.ConfirmCard.CharacterSelect : Strings.ConfirmCard.Logout,
            Danger = true,
            ShowMe = true,
            Centered = true,
        }, onConfirm);
    }

    public void Confirm() => Finish(true);

    public void Cancel() => Finish(false);

    private void Finish(bool confirmed)
    {
        if (_finished)
        {
            return;
        }

        // Set before Close and the callbacks so a re-entrant Confirm or Cancel (for example, a
        // callback that opens another card, which cancels _open) is ignored.
        _finished = true;
        // Only clear the slot when it still points here; a newer card may already occupy it.
        if (ReferenceEquals(_open, this))
        {
            _open = null;
        }

        // Closed before the callback runs, so a callback that opens a new card does not find this
        // one still showing.
        Close();
        if (confirmed)
        {
            _onConfirm();
        }
        else
        {
            _onCancel?.Invoke();
        }
    }

    protected override void Dispose(bool disposing)
    {
        // A card torn down without Finish (for example, deleted with its parent) must not stay as
        // the open card.
        if (ReferenceEquals(_open, this))
        {
            _open = null;
        }

        base.Dispose(disposing);
    }

    /// <inheritdoc />
    public override void Think()
    {
        base.Think();
        if (_finished || IsHidden)
        {
            return;
        }

        // Re-lay out only if the title bar's height changed since the last layout (a runtime
        // re-measure / late image load), so the frame never mis-frames a taller title bar.
        if (TitleBarBounds.Height != _laidOutTitleBarHeight)
        {
            // Layout records the new height first, so every FrameY in it uses the same value.
            Layout();
        }

        // Refresh the framed face every frame, so a player who appears or leaves while the
        // card is open re-resolves. A ShowMe card frames Globals.Me.
        RefreshPortrait();
        var elapsed = Timing.Global.MillisecondsUtc - _openedAt;
        // The slide runs 20 ms past SlideMs so the last frame lands on the rest position even when
        // frames skip; after that the position is no longer rewritten each frame.
        if (elapsed <= SlideMs + 20)
        {
            var progress = System.Math.Clamp(elapsed / (float)SlideMs, 0, 1);
            // Cubic ease-out, 1 - (1 - p)^3. At p = 0.5, eased = 0.875, so the card sits 24 *
            // 0.125 = 3 px below rest; at p = 1 the offset is 0.
            var eased = 1 - (1 - progress) * (1 - progress) * (1 - progress);
            // The offset shrinks from 24 px to 0. The horizontal centre is recomputed each frame,
            // so a root resize during the slide is followed; Max(0, ...) pins the card to the left
            // edge when the root is narrower than CardWidth.
            this.SetPosition(System.Math.Max(0, (Interface.CurrentInterface.Root.Width - CardWidth) / 2), RestTop() - (int)System.MathF.Round(24 * (1 - eased)));
        }
    }

    // Centered cards land dead-center; the entrance then rises 24 px from below.
    // Other cards keep RestY.
    private int RestTop() => !_request.Centered
        ? RestY
        : System.Math.Max(0, (Interface.CurrentInterface.Root.Height - CardHeight) / 2);

    private void RefreshPortrait()
    {
        // An emblem takes precedence over ShowMe and PlayerName; the portrait then never binds to
        // an entity.
        if (_request.Emblem is not null)
        {
            return;
        }

        if (_request.ShowMe)
        {
            _portrait.Entity = Globals.Me;
            return;
        }

        // Matching is by exact name among the currently known players. If none matches, the last
        // bound entity stays in place rather than being cleared.
        if (!string.IsNullOrWhiteSpace(_request.PlayerName))
        {
            _portrait.Entity = Globals.Entities.Values.OfType<Intersect.Client.Entities.Player>()
                .FirstOrDefault(player => player.Name == _request.PlayerName);
        }
    }

    // Maps a CARD-local y (title 8, portrait 66, chip 144, key row 186) to the frame-
    // relative y the window parent expects by backing out the live title height
    // (WindowControl parents its content BELOW the title bar).
    // Self-correcting: the window rect already includes the strip, so the composed
    // card size stays CardWidth x CardHeight; the next Think re-layouts if the height
    // changes.
    private int FrameY(int cardY) => cardY - _laidOutTitleBarHeight;

    private void Layout()
    {
        _laidOutTitleBarHeight = TitleBarBounds.Height;
        _icon.SetPosition(12, FrameY(8));
        _title.SetSize(360, 24);
        _title.SetPosition(46, FrameY(8));
        _close.SetSize(24, 24);
        _close.SetPosition(424, FrameY(8));
        _portrait.SetPosition(24, FrameY(66));
        _heading.SetSize(320, 32);
        _heading.SetPosition(124, FrameY(52));
        _prompt.SetSize(326, 22);
        _prompt.SetPosition(124, FrameY(90));
        _detail.SetSize(326, 20);
        _detail.SetPosition(124, FrameY(112));
        // The chip hugs its text: measured width plus 30 px for the orb and padding, capped at
        // 320. A 150 px text gives a 180 px chip; with no renderer or empty text it falls back to
        // 30 px.
        var chipWidth = System.Math.Min(320, MeasureWidth(_body, _chipText.FontSize, _chipText.Text) + 30);
        _chip.SetSize(chipWidth, 24);
        _chip.SetPosition(124, FrameY(144));
        _chipOrb.SetPosition(131, FrameY(RestY));
        // 22 px of the chip's width sit to the left of the text, which starts at x 146 against the
        // chip's 124.
        _chipText.SetSize(chipWidth - 22, 24);
        _chipText.SetPosition(146, FrameY(144));
        _cancel.SetPosition(20, FrameY(186));
        _confirm.SetPosition(_request.Notice ? (CardWidth - _confirm.Width) / 2 : 182, FrameY(186));
        PlaceKeyCap(_cancel, _cancelKey);
        PlaceKeyCap(_confirm, _confirmKey);
    }

    private void PlaceKeyCap(Button button, (ImagePanel Panel, Label Text) key)
    {
        // Centre the action word and its key cap as one group: the right padding reserves the
        // key cap's width plus the gap, and the cap is placed right after the text.
        var textWidth = MeasureWidth(button.Font, button.FontSize, button.Text);
        var capGap = 10;
        // The cap is its key text plus 12 px, 6 px either side.
        var capWidth = MeasureWidth(_body, key.Text.FontSize, key.Text.Text) + 12;
        // With a 258 px button, 60 px text and a 32 px cap, groupLeft = (258 - 60 - 10 - 32) / 2 =
        // 78. It can go negative when the text is wider than the button.
        var groupLeft = (button.Width - textWidth - capGap - capWidth) / 2;
        // The right padding pushes the centred button text left by the cap's width plus the gap,
        // so the word and the cap sit as one centred group.
        button.Padding = new Padding(0, 0, capWidth + capGap, 0);
        key.Panel.SetSize(capWidth, 18);
        key.Panel.SetPosition(groupLeft + textWidth + capGap, (button.Height - 18) / 2);
        key.Text.SetSize(capWidth, 18);
        key.Text.SetPosition(groupLeft + textWidth + capGap, (button.Height - 18) / 2);
    }

    private static int MeasureWidth(IFont? font, int size, string text)
    {
        return font is null || string.IsNullOrEmpty(text) || Intersect.Client.Core.Graphics.Renderer is not { } renderer
            ? 0
            : (int)System.MathF.Ceiling(renderer.MeasureText(text, font, size, 1).X);
    }

    private static Label MakeLabel(Base parent, string name, int size, Color color, IFont font)
    {
        var label = new Label(parent, name)
        {
            Font = font,
            FontSize = size,
            AutoSizeToContents = false,
            MouseInputEnabled = false,
            TextAlign = Pos.Left | Pos.CenterV,
        };
        label.SetTextColor(color);
        return label;
    }

    private static ImagePanel MakeImage(Base parent, string name, string? texture, int width, int height)
    {
        var image = new ImagePanel(parent, name)
        {
            MouseInputEnabled = false,
            Texture = GameContentManager.Current.GetTexture(TextureType.Gui, texture),
        };
        image.SetSize(width, height);
        return image;
    }

    private (ImagePanel Panel, Label Text) MakeKeyCap(Button button, string texture, string text, Color ink)
    {
        var panel = MakeImage(button, "KeyCap", texture, 20, 18);
        panel.TextureNinePatchMargin = new Margin(4);
        var label = MakeLabel(button, "KeyText", 8, ink, _body);
        label.Text = text;
        label.TextAlign = Pos.Center;
        return (panel, label);
    }

    private Button MakeButton(string name, string key, int width, int height, Color ink, Color hoverInk)
    {
        var button = new Button(this, name)
        {
            Font = _strong,
            FontSize = 13,
            TextAlign = Pos.Center,
            UsesHeadingFace = false,
        };
        button.SetStateTexture(ComponentState.Normal, key + ".png");
        button.SetStateTexture(ComponentState.Hovered, key + "_hover.png");
        button.SetStateTexture(ComponentState.Pressed, key + "_clicked.png");
        button.SetTextColor(ink);
        button.SetTextColor(hoverInk, ComponentState.Hovered);
        button.SetTextColor(ink, ComponentState.Pressed);
        button.SetSize(width, height);
        return button;
    }
}
