/*
 * The account side of the menu scene: the text fields that float over drawn form boxes, the login,
 * registration and forgotten-password forms, and the requests they send. While drawing, FieldBox
 * records where a field's box is this frame, and LayoutFields then moves each placed field onto
 * screen pixels and hides every unplaced one. A submit checks its form and either calls Fail,
 * which shows the error under the form, shakes it and plays a sound, or starts the busy charge and
 * stores the request in _pendingAction. UpdateAccount sends that request once the network is
 * connected. OnNetworkStatus turns a connection failure during a busy form into a failure of that
 * form.
 */
using System.Security.Cryptography;
using System.Text;

using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.General;
using Intersect.Client.Localization;
using Intersect.Client.Networking;
using Intersect.Network;
using Keys = Intersect.Client.Framework.GenericClasses.Keys;
using Intersect.Utilities;

namespace Intersect.Client.Interface.Menu;

/// <summary>
/// The scene's state and its account side: the text fields laid over the drawn panels, the login,
/// registration and forgotten-password forms and the requests they send, the busy charge while
/// the server answers, and the errors shown under a form.
/// </summary>
internal sealed partial class MenuScene
{
    private const float PanelWidth = 600f;

    private const float PanelPadX = 46f;

    /// <summary>
    /// Room inside a panel between its paddings: 600 - 2 × 46 = 508 design units.
    /// </summary>
    private const float PanelInner = PanelWidth - 2 * PanelPadX;

    /// <summary>
    /// FieldBox also uses this as the horizontal inset of a field's text, on both sides of the box.
    /// </summary>
    private const float LabelPx = 16f;

    private const float FieldHeight = 56f;

    private const float SwatchSize = 60f;

    private const float SwatchGap = 14f;

    /// <summary>
    /// The cut corner of the beveled boxes, shared by the field boxes.
    /// </summary>
    private const float SwatchCut = 12f;

    private const float NavTop = 330f;

    private const float NavItemHeight = 72f;

    private const float CreditsViewport = 520f;

    private const float StageGround = 830f;

    /// <summary>The welcome notice's version: a new text shows again to those who hid the old one.</summary>
    private const string VersionBienvenue = "alpha-1";

    private const string PreferenceBienvenue = "BienvenueAlpha";

    /// <summary>
    /// Preference keys for the remembered account; an empty string saved under them means nothing
    /// is remembered.
    /// </summary>
    private const string PreferenceUsername = "Username";

    private const string PreferencePassword = "Password";

    /// <summary>Left edge of the account panels, in design units.</summary>
    private const float PanelLeft = 96f;

    private const float ErrorPx = 17f;

    /// <summary>
    /// 17 × 1.45 = 24.65 design units between the baselines of error lines.
    /// </summary>
    private const float ErrorLineHeight = ErrorPx * 1.45f;

    /// <summary>
    /// Length of the shake a failed form gets, read by ShakeOffset.
    /// </summary>
    private const long ShakeMs = 420;

    /// <summary>
    /// Static state is shared by every scene instance and outlives a disposed menu.
    /// </summary>
    private static bool _introPlayed;

    private static bool _sessionActive;

    private static string? _pendingToast;

    private static List<CreditsRow>? _creditsRows;

    private static float _creditsHeight;

    private readonly MainMenu _mainMenu;

    private readonly Canvas _canvas;

    private MenuScreen _screen = MenuScreen.Intro;

    private long _screenSince;

    private bool _disposed;

    private bool _quitting;

    private long _quitAt;

    private string? _hovered;

    private long _hoveredSince;

    private string? _pressed;

    private int _navIndex;

    private long _introStart;

    private bool _bienvenueFaite;

    private bool _bienvenueNePlus;

    private ModalKind _modal = ModalKind.None;

    private ModalKind _modalShown = ModalKind.None;

    private float _flashStrength;

    private float _mouseX;

    private float _mouseY;

    private bool _mouseInside;

    private int _newsPage;

    private long _newsPageSince;

    private float _creditsOffset;

    private long _creditsHoldUntil;

    private bool _creditsRewind;

    private long _creditsLastUpdate;

    private FloatRect _creditsViewportRect;

    private string? _pendingDeleteName;

    private Guid _pendingDeleteId;

    private string? _deleteMessage;

    private bool _forceCreation;

    /// <summary>A request held until the connection is up; sent by <see cref="UpdateAccount"/>.</summary>
    private Action? _pendingAction;

    /// <summary>
    /// The screen whose submit is charging, or null when no form is busy; OnNetworkStatus only
    /// fails a form while this is set.
    /// </summary>
    private MenuScreen? _busyScreen;

    private long _busyStartedAt;

    private bool _cameFromRegistration;

    private int _previewIndex;

    private int _classIndex;

    private int _outfitIndex;

    private int _hairstyle;

    private int _hairColor;

    private int _skin;

    private MenuCharacterLook? _stageLook;

    private bool _stageGreen;

    private long _stageLastUpdate;

    /// <summary>
    /// Flipped by the "login:remember" click; it starts on only when a name was saved.
    /// </summary>
    private bool _rememberMe;

    /// <summary>The login stands on the password saved by "remember me" until the field is typed in.</summary>
    private bool _useSavedPassword;

    /// <summary>
    /// Which screen each field belongs to; LayoutFields uses it to take the keyboard from a focused
    /// field whose screen is no longer current.
    /// </summary>
    private readonly Dictionary<MenuField, MenuScreen> _fieldScreens = [];

    /// <summary>
    /// Assigned by CreateFields, which must run before any of these fields is read.
    /// </summary>
    private MenuField _loginName = null!;

    private MenuField _loginPassword = null!;

    private MenuField _registerName = null!;

    private MenuField _registerEmail = null!;

    private MenuField _registerPassword = null!;

    private MenuField _registerConfirm = null!;

    private MenuField _forgotName = null!;

    private MenuField _characterName = null!;

    private bool AnyFieldFocused => _fields.Any(menuField => menuField.HasFocus);

    /// <summary>The hash the password travels and is remembered as.</summary>
    internal static string HashPassword(string password) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password ?? string.Empty)));

    private void CreateFields()
    {
        // The last argument is each field's maximum length: 32 for the login name, 64 for the
        // password, email and forgot fields, 20 for a character name.
        _loginName = AddField(MenuScreen.Login, false, 32);
        _loginPassword = AddField(MenuScreen.Login, true, 64);
        _registerName = AddField(MenuScreen.Register, false, 32);
        _registerEmail = AddField(MenuScreen.Register, false, 64);
        _registerPassword = AddField(MenuScreen.Register, true, 64);
        _registerConfirm = AddField(MenuScreen.Register, true, 64);
        _forgotName = AddField(MenuScreen.Forgot, false, 64);
        _characterName = AddField(MenuScreen.Creation, false, 20);

        // A remembered account fills the login: its name, and its password's hash in place of the
        // password.
        var savedName = Globals.Database?.LoadPreference(PreferenceUsername) ?? string.Empty;
        // The remembered password is only its hash, never the typed text.
        _savedPasswordHash = Globals.Database?.LoadPreference(PreferencePassword) ?? string.Empty;
        // "Remember me" starts on only when a name was saved before.
        _rememberMe = savedName.Length > 0;
        // The saved hash is used only when a name was also saved and the hash is not empty.
        _useSavedPassword = _rememberMe && _savedPasswordHash.Length > 0;
        _loginName.Text = savedName;
        // Typing a password of one's own drops the remembered one.
        _loginPassword.TextChanged += (_, _) => _useSavedPassword = false;

        // The event is static, so DetachNetworkEvents has to remove this handler, or the static
        // event keeps the scene reachable after it is gone.
        MainMenu.NetworkStatusChanged += OnNetworkStatus;
    }

    private MenuField AddField(MenuScreen screen, bool masked, int maximumLength)
    {
        // Every field is created on the menu canvas and listed with its screen, so that
        // DisposeFields and LayoutFields can reach it.
        var field = new MenuField(_canvas, masked, maximumLength);
        _fields.Add(field);
        _fieldScreens[field] = screen;
        return field;
    }

    private void DetachNetworkEvents() => MainMenu.NetworkStatusChanged -= OnNetworkStatus;

    private void DisposeFields()
    {
        foreach (var field in _fields)
        {
            // Each field leaves Interface.FocusComponents before it is disposed.
            Interface.FocusComponents.Remove(field);
            field.Dispose();
        }

        _fields.Clear();
        _fieldScreens.Clear();
    }

    /// <summary>
    /// Puts each field drawn this frame over its box, in screen pixels, and hides the others, so a
    /// field only takes keys and clicks while its panel is up.
    /// </summary>
    private void LayoutFields(long now)
    {
        // While the loading screen, quitting, a modal or an engine window is up, every field is
        // hidden and loses the keyboard.
        var blocked = MenuLoadingScreen.IsActive || _quitting || _modal != ModalKind.None || EngineWindowOpen;
        foreach (var field in _fields)
        {
            // A null Placement means FieldBox did not draw this field's box this frame.
            if (blocked || field.Placement is not { } placement)
            {
                // A field keeps the keyboard while its panel is still coming in.
                if (field.HasFocus && (blocked || _fieldScreens[field] != _screen))
                {
                    field.Blur();
                }

                field.IsHidden = true;
                continue;
            }

            var (x, y, width, height) = placement;
            var scale = MenuDraw.Scale;
            // Design units become screen pixels. At scale 0.5, a box at x 142 and 56 high lands at
            // x 71 and is 28 pixels high.
            field.SetBounds((int)MathF.Round(x * scale), (int)MathF.Round(y * scale), (int)MathF.Round(width * scale), (int)MathF.Round(height * scale));
            // The 20-unit font scales with the menu but never goes below 8 pixels; at scale 0.3 it
            // would be 6, so it stays at 8.
            field.FontSize = Math.Max(8, (int)MathF.Round(20f * scale));
            field.IsHidden = false;
            // The placement is used up here, so a field whose box is not drawn next frame is
            // hidden then.
            field.Placement = null;
        }
    }

    /// <summary>A field with its label above it; returns where the next block starts.</summary>
    private float FieldBlock(MenuField field, string label, float x, float y, float width, float alpha, bool interactive, string placeholder, string? eye = null)
    {
        Label(label, x, y, alpha, null, 0.18f);
        FieldBox(field, x, y + 23f, width, alpha, interactive, placeholder, eye);
        // The label takes 23 units and the gap after the box 20, so the next block starts 23 + 56
        // + 20 = 99 units lower.
        return y + 23f + FieldHeight + 20f;
    }

    /// <summary>
    /// The box a field is typed in: its plate, its outline lit while it has the keyboard, its
    /// placeholder while empty, and the eye that shows a masked field's text.
    /// </summary>
    private void FieldBox(MenuField field, float x, float y, float width, float alpha, bool active, string placeholder, string? eye = null)
    {
        // A fully faded box draws nothing and sets no placement, so its field stays hidden.
        if (alpha <= 0.001f)
        {
            return;
        }

        // A hidden field may keep focus for a moment, but its box is only lit while the field is
        // actually shown.
        var focused = field.HasFocus && !field.IsHidden;
        MenuDraw.Bevel(x, y, width, FieldHeight, SwatchCut, MenuDraw.Rgba(4, 6, 11, 0.62f * alpha));
        MenuDraw.BevelOutline(
            x,
            y,
            width,
            FieldHeight,
            SwatchCut,
            focused ? MenuDraw.Alpha(MenuDraw.KiLight, alpha) : MenuDraw.Rgba(255, 255, 255, 0.22f * alpha),
            focused ? 1.5f : 1f
        );

        // Width left for typing: the box minus both insets and 40 units for the eye. A 508-wide
        // box with an eye leaves 508 - 32 - 40 = 436.
        var inner = width - 2 * LabelPx - (eye == null ? 0f : 40f);
        var text = field.Text ?? string.Empty;
        // While the saved hash stands in for the password, eight dots replace the placeholder, so
        // the field does not look empty.
        var shown = field == _loginPassword && _useSavedPassword && text.Length == 0 ? new string('•', 8) : placeholder;
        // The placeholder only shows while the field is empty and does not have the keyboard.
        if (text.Length == 0 && !focused && shown.Length > 0)
        {
            MenuDraw.Text(shown, MenuFont.ChakraMedium, 20f, x + LabelPx, y, MenuDraw.Rgba(190, 199, 217, 0.55f * alpha), MenuAlign.Left, 0f, FieldHeight);
        }

        if (eye != null)
        {
            // The eye is drawn open when the field's text is unmasked.
            EyeButton(eye, x + width - 32f, y + FieldHeight / 2f, !field.Masked, alpha);
        }

        // The field itself is laid over the box once the panel is nearly in place.
        if (active && alpha > 0.5f)
        {
            // The placement starts at the left inset, so typed text lines up with the placeholder
            // drawn above.
            field.Placement = (x + LabelPx, y, inner, FieldHeight);
        }
    }

    /// <summary>
    /// The panel's fade and slide come from its own animations. At slide 0 its left edge sits 40
    /// units left of PanelLeft, at slide 1 it sits on 96, and the shake is added on top.
    /// </summary>
    private (float X, float Top, float Alpha) PanelFrame(Panel panel, float top, long now)
    {
        var index = (int)panel;
        var alpha = _panelAlpha[index].Value(now);
        var slide = _panelSlide[index].Value(now);
        var x = PanelLeft - (1f - slide) * 40f + ShakeOffset(_panelShakeAt[index], now);
        return (x, top + Middle, alpha);
    }

    private static float ShakeOffset(long at, long now)
    {
        var age = now - at;
        // A shake stamped in the future, or older than 420 ms, moves nothing.
        if (age < 0 || age >= ShakeMs)
        {
            return 0f;
        }

        // Three swings that die away over the shake.
        var k = age / (float)ShakeMs;
        // sin(6πk) makes three full swings as k goes from 0 to 1, while the amplitude falls from
        // 10 units to 0. At 105 ms, k = 0.25, the sine is -1 and the offset is -7.5.
        return MathF.Sin(k * MathF.PI * 6f) * 10f * (1f - k);
    }

    /// <summary>A panel's big title, shrunk until it fits the width.</summary>
    private static void PanelTitle(string text, float x, float y, float width, float alpha, float px)
    {
        var title = MenuDraw.Upper(text);
        var size = px;
        // The size steps down by 2 until the title fits, but never below 24. The line height stays
        // at the first size, so the layout below does not move.
        while (size > 24f && MenuDraw.Measure(title, MenuFont.Saira, size, 0.01f).Width > width)
        {
            size -= 2f;
        }

        MenuDraw.Text(title, MenuFont.Saira, size, x, y, MenuDraw.Alpha(MenuDraw.White, alpha), MenuAlign.Left, 0.01f, px);
    }

    /// <summary>A question and its link, right-aligned on <paramref name="right"/>.</summary>
    private void QuestionAndLink(string question, string link, string id, float right, float y, float alpha)
    {
        var linkWidth = MenuDraw.Measure(link, MenuFont.Chakra, 17f).Width;
        var questionWidth = MenuDraw.Measure(question, MenuFont.ChakraMedium, 17f).Width;
        // The link ends on the right edge, and the question ends 8 units left of the link.
        var linkX = right - linkWidth;
        MenuDraw.Text(question, MenuFont.ChakraMedium, 17f, linkX - 8f - questionWidth, y, MenuDraw.Alpha(MenuDraw.Mist, alpha), MenuAlign.Left, 0f, 17f * 1.2f);
        Link(id, link, linkX, y, alpha);
    }

    private static List<string> ErrorLines(string message, float width) =>
        string.IsNullOrWhiteSpace(message) ? [] : MenuDraw.Wrap(message, MenuFont.ChakraMedium, ErrorPx, width);

    /// <summary>
    /// For example, two lines take 2 × 24.65 = 49.3 units.
    /// </summary>
    private static float ErrorHeight(List<string> lines) => lines.Count * ErrorLineHeight;

    private static void DrawErrorLines(List<string> lines, float x, float y, float alpha)
    {
        for (var index = 0; index < lines.Count; index++)
        {
            MenuDraw.Text(lines[index], MenuFont.ChakraMedium, ErrorPx, x, y + index * ErrorLineHeight, MenuDraw.Alpha(MenuDraw.Red, alpha), MenuAlign.Left, 0f, ErrorLineHeight);
        }
    }

    private void StartBusy(MenuScreen screen, long now, string text, float durationMs)
    {
        _busyScreen = screen;
        _busyText = text;
        _busyDuration = durationMs;
        _busyStartedAt = now;
    }

    /// <summary>
    /// Only the screen is cleared; the text and duration stay until the next StartBusy.
    /// </summary>
    private void ClearBusy() => _busyScreen = null;

    /// <summary>How far the busy button has charged, 0 to 1, while the server is asked.</summary>
    private float BusyCharge(long now) => MenuDraw.EaseOut((now - _busyStartedAt) / _busyDuration);

    /// <summary>Refuses a form: its message under it, a shake, and the form free again.</summary>
    private void Fail(Panel panel, string message, long now)
    {
        _panelErrors[(int)panel] = message;
        _panelShakeAt[(int)panel] = now;
        // Dropping the pending request means a request that has not gone out yet never will.
        _pendingAction = null;
        ClearBusy();
        Sound("menu_back.wav");
    }

    internal void ShowToast(string message) => Toast(message);

    /// <summary>
    /// Credits has a panel but no form, so only login, register and forgot can be submitted; any
    /// other screen has no panel.
    /// </summary>
    private static Panel? PanelOf(MenuScreen screen) => screen switch
    {
        MenuScreen.Login => Panel.Login,
        MenuScreen.Register => Panel.Register,
        MenuScreen.Forgot => Panel.Forgot,
        MenuScreen.Credits => Panel.Credits,
        _ => null,
    };

    private void OnAccountScreen(MenuScreen previous, MenuScreen screen, long now)
    {
        var shown = PanelOf(screen);
        // Every panel is set on each screen change: the opened one heads to 1 and all others to 0,
        // so the panels swap by fading and sliding.
        for (var index = 0; index < _panelAlpha.Length; index++)
        {
            var on = shown is { } panel && (int)panel == index;
            _panelAlpha[index].Set(on ? 1f : 0f, now, on ? 350f : 250f, on ? 120f : 0f);
            _panelSlide[index].Set(on ? 1f : 0f, now, 500f, on ? 120f : 0f, MenuDraw.EaseSlide);
        }

        // Coming back to the same screen keeps its error and its focus as they are.
        if (shown is not { } opened || previous == screen)
        {
            return;
        }

        _panelErrors[(int)opened] = string.Empty;
        switch (screen)
        {
            case MenuScreen.Login:
                (string.IsNullOrEmpty(_loginName.Text) ? _loginName : _loginPassword).Focus();
                break;
            case MenuScreen.Register:
                _registerName.Focus();
                break;
            case MenuScreen.Forgot:
                _forgotName.Focus();
                break;
            case MenuScreen.Credits:
                // The credits start again from the top and hold still until 1800 ms from now.
                _creditsOffset = 0;
                _creditsRewind = false;
                _creditsHoldUntil = now + 1800;
                break;
        }
    }

    private bool AccountGlassVisible(long now) => _panelAlpha.Any(alpha => alpha.Value(now) > 0.001f);

    private void OpenAccountScreen(MenuScreen screen, long now)
    {
        Sound("menu_click.wav");
        // Playing with a session still open goes back to its characters.
        if (screen == MenuScreen.Login && _sessionActive && _previews.Length > 0 && Networking.Network.IsConnected)
        {
            Go(MenuScreen.Selection, now, false);
            return;
        }

        Go(screen, now);
    }

    private void UpdateAccount(long now)
    {
        UpdateCredits(now);

        // A request waits for the connection; the busy charge runs meanwhile.
        if (_pendingAction is { } action && Networking.Network.IsConnected)
        {
            _pendingAction = null;
            action();
            Globals.WaitingOnServer = true;
        }
    }

    private void OnNetworkStatus(NetworkStatus status)
    {
        // Status changes only matter while a form with a panel is charging.
        if (_busyScreen is not { } screen || PanelOf(screen) is not { } panel)
        {
            return;
        }

        // Any other status, connecting included, leaves the charge running.
        var message = status switch
        {
            NetworkStatus.ServerFull => Strings.MenuScene.ServerFull.ToString(),
            NetworkStatus.VersionMismatch => Strings.MenuScene.ServerVersion.ToString(),
            NetworkStatus.Offline or NetworkStatus.Failed or NetworkStatus.HandshakeFailure => Strings.MenuScene.ServerOffline.ToString(),
            _ => null,
        };

        if (message != null)
        {
            Globals.WaitingOnServer = false;
            // Fail also clears the pending request, so a request that waited for a connection that
            // failed is never sent.
            Fail(panel, message, Now);
        }
    }

    private void DrawAccount(long now)
    {
        DrawLoginPanel(now);
        DrawRegisterPanel(now);
        DrawForgotPanel(now);
        DrawCreditsPanel(now);
        _hitsEnabled = true;
    }

    private bool OnAccountClick(string id, long now)
    {
        // The ids not handled here return false, so the caller can look for them elsewhere.
        switch (id)
        {
            case "login:submit":
                SubmitLogin(now);
                return true;
            case "register:submit":
                SubmitRegister(now);
                return true;
            case "forgot:submit":
                SubmitForgot(now);
                return true;
            case "login:back":
            case "register:back":
            case "forgot:back":
            case "credits:back":
                Back(now);
                return true;
            case "login:register":
                ActivateNav(1, now);
                return true;
            case "register:login":
                OpenAccountScreen(MenuScreen.Login, now);
                return true;
            case "login:forgot":
                Sound("menu_click.wav");
                Go(MenuScreen.Forgot, now);
                return true;
            case "login:remember":
                Sound("menu_click.wav");
                _rememberMe = !_rememberMe;
                return true;
            case "eye:login":
                _loginPassword.Masked = !_loginPassword.Masked;
                return true;
            case "eye:register":
                _registerPassword.Masked = !_registerPassword.Masked;
                // The confirmation always follows the password's masking, so both are shown or
                // hidden together.
                _registerConfirm.Masked = _registerPassword.Masked;
                return true;
        }

        return false;
    }

    private bool OnAccountKey(Keys key, long now)
    {
        var panel = PanelOf(_screen);
        // Keys only go to this form handling on a screen with a panel.
        if (panel == null)
        {
            return false;
        }

        switch (key)
        {
            case Keys.Escape:
                Back(now);
                return true;
            case Keys.Return:
                // On the credits, Return matches no form here: it is consumed and does nothing.
                switch (panel)
                {
                    case Panel.Login:
                        SubmitLogin(now);
                        break;
                    case Panel.Register:
                        SubmitRegister(now);
                        break;
                    case Panel.Forgot:
                        SubmitForgot(now);
                        break;
                }

                return true;
        }

        return false;
    }

    private void Back(long now)
    {
        Sound("menu_back.wav");
        _pendingAction = null;
        ClearBusy();
        // The forgot form goes back to the login, every other account screen to the main menu.
        Go(_screen == MenuScreen.Forgot ? MenuScreen.Login : MenuScreen.Main, now, false);
    }

    /// <summary>
    /// A form counts as busy while it charges, while a request waits for the connection, or while
    /// the server's answer is awaited.
    /// </summary>
    private bool Busy => _busyScreen != null || _pendingAction != null || Globals.WaitingOnServer;

    private void SubmitLogin(long now)
    {
        if (Busy)
        {
            return;
        }

        // The name is trimmed and the password is not, so spaces in a password count.
        var name = _loginName.Text?.Trim() ?? string.Empty;
        var password = _loginPassword.Text ?? string.Empty;
        if (!FieldChecking.IsValidUsername(name, Strings.Regex.Username))
        {
            Fail(Panel.Login, Strings.Compte.NomInvalide, now);
            return;
        }

        // An empty password is allowed only while the remembered hash stands in for it.
        if (password.Length == 0 && !_useSavedPassword)
        {
            Fail(Panel.Login, Strings.Compte.MotDePasseVide, now);
            return;
        }

        var hash = _useSavedPassword && password.Length == 0 ? _savedPasswordHash : HashPassword(password);
        // The account is saved or forgotten at submit, before the server answers.
        Remember(name, hash);
        _panelErrors[(int)Panel.Login] = string.Empty;
        _sessionUsername = name;
        Sound("menu_click.wav");
        StartBusy(MenuScreen.Login, now, Strings.MenuScene.LoginButton, 1300f);
        // The closure keeps this name and hash, so edits made to the fields while it waits change
        // nothing.
        _pendingAction = () => PacketSender.SendLogin(name, hash);
    }

    private void SubmitRegister(long now)
    {
        if (Busy)
        {
            return;
        }

        var name = _registerName.Text?.Trim() ?? string.Empty;
        var email = _registerEmail.Text?.Trim() ?? string.Empty;
        var password = _registerPassword.Text ?? string.Empty;
        if (!FieldChecking.IsValidUsername(name, Strings.Regex.Username))
        {
            Fail(Panel.Register, Strings.Compte.NomInvalide, now);
            return;
        }

        if (!FieldChecking.IsValidEmail(email))
        {
            Fail(Panel.Register, Strings.Compte.EmailInvalide, now);
            return;
        }

        if (MotDePasse.TropCourt(password))
        {
            // The message is filled in with MotDePasse.Minimum.
            Fail(Panel.Register, Strings.Compte.MotDePasseTropCourt.ToString(MotDePasse.Minimum), now);
            return;
        }

        // The two passwords must match exactly and case-sensitively, and neither is trimmed.
        if (!string.Equals(password, _registerConfirm.Text, StringComparison.Ordinal))
        {
            Fail(Panel.Register, Strings.Compte.MotsDePasseDifferents, now);
            return;
        }

        var hash = HashPassword(password);
        _panelErrors[(int)Panel.Register] = string.Empty;
        _sessionUsername = name;
        _cameFromRegistration = true;
        Sound("menu_click.wav");
        StartBusy(MenuScreen.Register, now, Strings.MenuScene.RegisterButton, 1300f);
        _pendingAction = () => PacketSender.SendCreateAccount(name, hash, email);
    }

    private void SubmitForgot(long now)
    {
        if (Busy)
        {
            return;
        }

        var name = _forgotName.Text?.Trim() ?? string.Empty;
        // Only emptiness is checked here; the field takes a name or an email as it stands.
        if (name.Length == 0)
        {
            Fail(Panel.Forgot, Strings.Compte.NomOuEmailVide, now);
            return;
        }

        _panelErrors[(int)Panel.Forgot] = string.Empty;
        Sound("menu_click.wav");
        StartBusy(MenuScreen.Forgot, now, Strings.MenuScene.ForgotButton, 1300f);
        _pendingAction = () => PacketSender.SendRequestPasswordReset(name);
    }

    /// <summary>The reset is on its way: back to the login, which says so.</summary>
    internal void ShowPasswordResetSent()
    {
        _pendingAction = null;
        ClearBusy();
        // The switch to the login skips the click sound; the toast then says the reset was sent.
        Go(MenuScreen.Login, Now, false);
        Toast(Strings.MenuScene.ForgotSent);
    }

    /// <summary>Keeps or forgets the account for the next login, as "remember me" says.</summary>
    private void Remember(string name, string hash)
    {
        // With "remember me" off, empty strings are saved, and CreateFields reads empty strings as
        // nothing remembered.
        _savedPasswordHash = _rememberMe ? hash : string.Empty;
        Globals.Database?.SavePreference(PreferenceUsername, _rememberMe ? name : string.Empty);
        Globals.Database?.SavePreference(PreferencePassword, _savedPasswordHash);
    }
}
