/*
 * Runs the main layer of the full-screen menu scene: screen changes, intro timing, pointer and key
 * routing, and the order in which each frame is drawn. Go sets every tween's target for the new
 * screen and then hands off to the main, account and character handlers. Update advances the
 * intro, converts the mouse into scene units and runs each section's update. Draw paints backdrop,
 * stage, logo, sections, overlays and fades, and records the clickable rectangles that the next
 * Update tests. Clicks and keys pass through a chain of section handlers, and the first handler
 * that claims one stops it there.
 */
using System.Numerics;

using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Control.EventArguments;
using Intersect.Client.Framework.Gwen.DragDrop;
using Intersect.Client.Framework.Input;
using Intersect.Client.General;
using Intersect.Client.Localization;
using Intersect.Client.Networking;
using Intersect.Client.Core;
using Input = Intersect.Client.Core.Input;
using Intersect.Core;
using Intersect.Network.Packets.Client;
using Intersect.Network.Packets.Server;
using Microsoft.Extensions.Logging;

using Framework = Intersect.Client.Framework.Gwen.Control;
using GwenButton = Intersect.Client.Framework.Gwen.Control.Button;
using GwenControl = Intersect.Client.Framework.Gwen.Control.Control;
using GwenLabel = Intersect.Client.Framework.Gwen.Control.Label;
using GwenTextBox = Intersect.Client.Framework.Gwen.Control.TextBox;
using GwenPanel = Intersect.Client.Framework.Gwen.Control.Panel;

namespace Intersect.Client.Interface.Menu;

internal sealed partial class MenuScene : IDisposable
{
    /// <summary>
    /// Per-panel state for the four account panels, one slot per panel and kept index-aligned
    /// across these arrays.
    /// </summary>
    private readonly SceneTween[] _panelAlpha = [new(0f), new(0f), new(0f), new(0f)];
    private readonly SceneTween[] _panelSlide = [new(0f), new(0f), new(0f), new(0f)];
    private readonly string[] _panelErrors = [string.Empty, string.Empty, string.Empty, string.Empty];
    /// <summary>
    /// A start time of long.MinValue / 4 means "long ago", so that now minus it stays far past any
    /// effect's length without overflowing a long, and the shake stays idle until it is first set.
    /// </summary>
    private readonly long[] _panelShakeAt = [long.MinValue / 4, long.MinValue / 4, long.MinValue / 4, long.MinValue / 4];
    private readonly List<MenuField> _fields = [];
    private string _savedPasswordHash = string.Empty;
    private float _busyDuration = 1500f;
    private string _busyText = string.Empty;
    private readonly SceneTween _stageAlpha = new(0f);
    private readonly SceneTween _headerAlpha = new(0f);
    private readonly SceneTween _headerSlide = new(0f);
    private readonly SceneTween _selectionAlpha = new(0f);
    private readonly SceneTween _ficheSlide = new(0f);
    private readonly SceneTween _creationAlpha = new(0f);
    private readonly SceneTween _turnAlpha = new(0f);
    private readonly SceneTween _comingAlpha = new(0f);
    private readonly SceneTween _classBandY = new(9f);
    private readonly SceneTween _classBandWidth = new(PanelWidth / 3f);
    private SceneTween[] _classShift = [];
    private List<CreationClass> _classes = [];
    private MenuScreen _lastCharacterScreen = MenuScreen.Selection;
    private long _materializedAt = long.MinValue / 4;
    private float _stageX = 960f;
    private int _lastWheel = int.MinValue;
    private string _creationError = string.Empty;
    private long _creationShakeAt = long.MinValue / 4;
    private readonly MenuBackdrop _backdrop = new();
    private readonly MenuLogo _logo = new();
    private readonly MenuCharacterStage _stage = new();
    private readonly Random _random = new();
    /// <summary>
    /// Hit rectangles tested by this frame's mouse handling, copied from _drawnHits at the start of
    /// UpdateMouse.
    /// </summary>
    private readonly List<(string Id, FloatRect Rect)> _hits = [];
    /// <summary>
    /// Filled by Hit during Draw and cleared at the start of each Draw, so it always holds the
    /// layout last shown on screen.
    /// </summary>
    private readonly List<(string Id, FloatRect Rect)> _drawnHits = [];
    /// <summary>
    /// Draw resets this to true each frame, so code that switches it off stops registration only
    /// for the rest of that frame.
    /// </summary>
    private bool _hitsEnabled = true;
    private readonly SceneTween _veil = new(0.42f);
    private readonly SceneTween _blur = new(0f);
    private readonly SceneTween _spotlight = new(0f);
    private readonly SceneTween _focusX = new(960f);
    private readonly SceneTween _logoPose = new(0f);
    private readonly SceneTween _logoAlpha = new(1f);
    private readonly SceneTween _invite = new(0f);
    private readonly SceneTween _chips = new(0f);
    private readonly SceneTween _version = new(0f);
    private readonly SceneTween _keys = new(0f);
    /// <summary>
    /// Full-screen black fade drawn over everything. It starts opaque so the first frame is black
    /// until the intro or a resume clears it.
    /// </summary>
    private readonly SceneTween _black = new(1f);
    private readonly SceneTween _farewell = new(0f);
    /// <summary>
    /// Stays long ago until Flash is called, so the flash age in Draw starts far above 1 and no
    /// flash is drawn.
    /// </summary>
    private long _flashAt = long.MinValue / 4;
    private readonly SceneTween[] _navItems = [new(0f), new(0f), new(0f), new(0f), new(0f)];
    private readonly SceneTween[] _navShift = [new(0f), new(0f), new(0f), new(0f), new(0f)];
    private readonly SceneTween _bandY = new(0f);
    private readonly SceneTween _bandWidth = new(320f);
    private readonly SceneTween _bandAlpha = new(0f);
    private readonly SceneTween _navHint = new(0f);
    private readonly SceneTween _newsAlpha = new(0f);
    private readonly SceneTween _articleIn = new(1f);
    /// <summary>
    /// A value of -1 means the news clock is running. Any other value is the time the pointer began
    /// resting on the news.
    /// </summary>
    private long _newsPausedAt = -1;
    private readonly SceneTween _modalAlpha = new(0f);
    private readonly SceneTween _modalLift = new(0f);
    private readonly SceneTween _toastAlpha = new(0f);
    private string _modalName = string.Empty;
    private string _toastText = string.Empty;
    private long _toastAt = long.MinValue / 4;

    /// <summary>
    /// Creates the fields and subscribes to key input, then decides between playing the intro and
    /// restoring the screen the player left. Dispose undoes the subscription.
    /// </summary>
    public MenuScene(MainMenu mainMenu, Canvas canvas)
    {
        _mainMenu = mainMenu;
        _canvas = canvas;
        var now = Now;
        CreateFields();
        Input.KeyDown += OnKeyDown;

        // While the client is joining a game the loading screen stays up. Otherwise it is stopped
        // here.
        if (!Globals.JoiningGame)
        {
            MenuLoadingScreen.Stop();
        }

        // The intro is shown only once. Later scenes start with the logo settled, no black fade
        // and a backdrop whose intro is already 5000 ticks in the past.
        if (_introPlayed)
        {
            // Coming back after the intro already played.
            _logo.ShowSettled(now);
            _black.Snap(0f);
            _backdrop.IntroStart = now - 5000;

            var resume = _lastScreen;
            // A character screen is resumed only while the session is flagged active and the
            // network is still connected. Otherwise the session is dropped together with its
            // previews.
            var sessionResumes = resume is MenuScreen.Selection or MenuScreen.Creation && _sessionActive && Networking.Network.IsConnected;

            if (sessionResumes)
            {
                Go(resume, now, sound: false);
                SnapTweens();
            }
            else
            {
                _sessionActive = false;
                _previews = [];

                // When the player left from a character screen, the scene first appears settled on
                // that screen and then animates back to Main from it. For any other screen it
                // settles on Main.
                Go(resume is MenuScreen.Selection or MenuScreen.Creation ? resume : MenuScreen.Main, now, sound: false);
                SnapTweens();
                Go(MenuScreen.Main, now, sound: false);
            }

            // A message queued before this scene existed is shown once and then cleared.
            if (_pendingToast is { } message)
            {
                Toast(message);
                _pendingToast = null;
            }
        }
        else
        {
            // For a first launch the intro clock starts now. The black fade holds for 100 ticks
            // and then clears over 1300.
            _introStart = now;
            _backdrop.IntroStart = now;
            _black.Snap(1f);
            _black.Set(0f, now + 100, 1300f);
        }
    }

    /// <summary>
    /// One clock read by every timing in the scene, so tween values and hit tests agree within a
    /// frame.
    /// </summary>
    private static long Now => MenuDraw.Maintenant;

    public MenuScreen Screen => _screen;

    /// <summary>
    /// Guarded by _disposed, so a second call does nothing. Draw and OnKeyDown also check the flag
    /// and stop working after disposal.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Giving way to the game ends the session, even when the game opened before a frame saw
        // it joining (from creation, with no loading screen up).
        _sessionActive &= Globals.GameState != GameStates.InGame;
        Input.KeyDown -= OnKeyDown;
        DetachNetworkEvents();
        DisposeFields();
    }

    /// <summary>
    /// Brings every tween straight to its target, so a screen that is returned to appears complete rather than still
    /// gliding in.
    /// </summary>
    private void SnapTweens()
    {
        // Reflection picks up every private instance SceneTween field and SceneTween array of this
        // sealed class across all of its partial files. A tween added anywhere in the class is
        // therefore snapped without further changes.
        foreach (var field in GetType().GetFields(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance))
        {
            if (field.GetValue(this) is SceneTween single)
            {
                single.Snap(single.Target);
                continue;
            }

            if (field.GetValue(this) is SceneTween[] tweens)
            {
                foreach (var tween in tweens)
                {
                    tween.Snap(tween.Target);
                }
            }
        }
    }

    /// <summary>
    /// Records the new screen and its start time, retargets the shared tweens from the target and
    /// the previous screen, and lets each section react. _lastScreen keeps the screen so a later
    /// scene can resume it.
    /// </summary>
    public void Go(MenuScreen screen, long now, bool sound = true)
    {
        var previous = _screen;
        _screen = screen;
        _screenSince = now;
        _lastScreen = screen;

        var inAccount = screen is MenuScreen.Main or MenuScreen.Login or MenuScreen.Register or MenuScreen.Reset or MenuScreen.Sent or MenuScreen.Overlay;
        var inCharacter = screen is MenuScreen.Selection or MenuScreen.Creation;

        // The veil is 0.42 on Intro and Title and 1 on every other screen. Blur and spotlight are
        // on only for Selection and Creation.
        _veil.Set(screen is MenuScreen.Intro or MenuScreen.Title ? 0.42f : 1f, now, 700);
        _blur.Set(inCharacter ? 1 : 0, now, 700);
        _spotlight.Set(inCharacter ? 1 : 0, now, 700);
        _focusX.Set(screen == MenuScreen.Creation ? 960 : 760, now, (int)PanelWidth, Ease: MenuDraw.EaseSlide);
        _logoPose.Set(screen is MenuScreen.Intro or MenuScreen.Title ? 0 : 1, now, 780, Ease: MenuDraw.EaseSlide);
        _logoAlpha.Set(inCharacter ? 0 : 1, now, 400);

        _invite.Set(screen == MenuScreen.Title ? 1 : 0, now, 450);
        _chips.Set(screen != MenuScreen.Intro ? 1 : 0, now, 500);
        _version.Set(screen is not MenuScreen.Intro and not MenuScreen.Creation ? 1 : 0, now, 500);
        // Because && binds tighter than ||, key hints show on account screens other than Overlay,
        // or on character screens. Going from Title to Main delays them by 500 ticks so they
        // follow the nav entrance.
        _keys.Set(inAccount && screen != MenuScreen.Overlay || inCharacter ? 1 : 0, now, 400,
            Delay: screen == MenuScreen.Main && previous == MenuScreen.Title ? 500 : 0);

        // All three section handlers run on every change, because each must also fade out when its
        // screen is left.
        OnMainScreen(previous, screen, now);
        OnAccountScreen(previous, screen, now);
        OnCharacterScreen(previous, screen, now);

        // The open sound plays only on an actual change into one of the four account panels. Main,
        // Overlay and the character screens stay silent here.
        if (sound &&
            previous != screen &&
            screen is MenuScreen.Login or MenuScreen.Register or MenuScreen.Reset or MenuScreen.Sent)
        {
            Sound("menu_open.wav");
        }
    }

    private void Sound(string file) => Core.Audio.AddGameSound(file, false);

    private void Flash(float strength, long now)
    {
        _flashAt = now;
        _flashStrength = strength;
    }

    /// <summary>
    /// Called each frame before Draw. Mouse handling reads the hit rectangles that the previous
    /// Draw recorded.
    /// </summary>
    public void Update(float dt)
    {
        var now = Now;

        if (_screen == MenuScreen.Intro)
        {
            var elapsed = now - _introStart;
            // The logo appears at 950 ticks into the intro, and at 1950 the intro is marked played
            // and the title screen opens.
            if (elapsed >= 950 && !_logo.IsVisible)
            {
                RevealLogo(now);
            }

            if (elapsed >= 1950)
            {
                _introPlayed = true;
                Go(MenuScreen.Title, now);
            }
        }

        // The mouse is brought into scene units, the same space as the hit rectangles.
        var mousePosition = Globals.InputManager.GetMousePosition();
        var renderer = MenuDraw.Renderer;
        // The inside test uses window pixels, while the stored coordinates are divided by
        // MenuDraw.Scale to match the scene's fixed layout.
        _mouseInside = mousePosition.X >= 0 && mousePosition.Y >= 0 && mousePosition.X < renderer.ScreenWidth && mousePosition.Y < renderer.ScreenHeight;
        _mouseX = mousePosition.X / MenuDraw.Scale;
        _mouseY = mousePosition.Y / MenuDraw.Scale;

        _backdrop.Update(dt, _mouseX, _mouseY, _mouseInside);

        UpdateMouse(now);
        UpdateMain(now);
        UpdateAccount(now);
        UpdateCharacters(now);
        UpdateOverlays(now);
    }

    /// <summary>
    /// The logo entrance is paired with a backdrop shake, a 0.28 white flash and the open sound.
    /// </summary>
    private void RevealLogo(long now)
    {
        _logo.Appear(now);
        _backdrop.Shake(now);
        Flash(0.28f, now);
        Sound("menu_open.wav");
    }

    /// <summary>
    /// Brings the intro to its end without waiting. The next Update sees at least 1950 ticks
    /// elapsed and goes to Title.
    /// </summary>
    private void SkipIntro(long now)
    {
        if (!_logo.IsVisible)
        {
            // The reveal is backdated by 400 ticks, so the logo is drawn already part-way through
            // its entrance.
            RevealLogo(now - 400);
        }

        // Math.Min only moves the start earlier, so a skip late in the intro keeps its real start
        // time.
        _introStart = Math.Min(_introStart, now - 1950);
        _black.Snap(0f);
        _backdrop.IntroStart = Math.Min(_backdrop.IntroStart, now - 1950);
    }

    /// <summary>
    /// True while any visible window control sits on the canvas or the main menu reports its own
    /// window. The scene then gives up mouse and keys.
    /// </summary>
    private bool EngineWindowOpen => _canvas.Children.OfType<WindowControl>().Any(window => window.IsVisibleInTree) || _mainMenu.IsEngineWindowOpen;

    private void UpdateMouse(long now)
    {
        // Rectangles drawn last frame carry this frame's click. Most controls move in an entrance tween, so computing them here would
        // test a mouse-up against last frame's layout and miss.
        _hits.Clear();
        _hits.AddRange(_drawnHits);

        var input = Globals.InputManager;
        var isDown = input.IsMouseButtonDown(MouseButton.Left);
        var wasDown = input.WasMouseButtonDown(MouseButton.Left);

        // Any engine window, the loading screen or quitting clears hover and press, so no click
        // begun before it can complete underneath.
        if (EngineWindowOpen || MenuLoadingScreen.IsActive || _quitting)
        {
            SetHovered(null, now);
            _pressed = null;
            return;
        }

        string? hit = null;
        // The scan runs backwards because rectangles recorded later were drawn on top. The topmost
        // control under the pointer wins.
        for (var i = _hits.Count - 1; i >= 0; i--)
        {
            if (_hits[i].Rect.Contains(_mouseX, _mouseY))
            {
                hit = _hits[i].Id;
                break;
            }
        }

        SetHovered(hit, now);

        // A press only records the control. The click fires on release, and only if the pointer is
        // still over the same control.
        if (isDown && !wasDown)
        {
            _pressed = hit;

            // During the intro a click skips it; on the title screen a click outside any control enters the menu.
            if (_screen == MenuScreen.Intro)
            {
                SkipIntro(now);
                return;
            }

            if (_screen == MenuScreen.Title && hit is null)
            {
                EnterMenu(now);
            }

            return;
        }

        if (!isDown && wasDown)
        {
            // A release over a different control, or over nothing, cancels the press without a
            // click.
            if (_pressed is not null && _pressed == hit)
            {
                OnClick(_pressed, now);
            }

            _pressed = null;
        }
    }

    /// <summary>
    /// Fires OnHover only when the hovered id changes, so the hover sound and nav selection do not
    /// repeat every frame.
    /// </summary>
    private void SetHovered(string? id, long now)
    {
        if (id == _hovered)
        {
            return;
        }

        _hovered = id;
        _hoveredSince = now;

        if (id is not null)
        {
            OnHover(id, now);
        }
    }

    private bool IsHovered(string id) => _hovered == id;

    /// <summary>
    /// A control looks pressed only while the pointer stays on it, so dragging off shows it
    /// released before the mouse-up.
    /// </summary>
    private bool IsPressed(string id) => _pressed == id && _hovered == id;

    /// <summary>
    /// Rectangles are in scene units and join the list in draw order. That order decides which
    /// control wins where rectangles overlap.
    /// </summary>
    private void Hit(string id, float x, float y, float width, float height)
    {
        if (_hitsEnabled)
        {
            _drawnHits.Add((id, new FloatRect(x, y, width, height)));
        }
    }

    /// <summary>
    /// Hovering a nav entry on Main selects it with sound, so mouse and arrow keys move the same
    /// band. The text after "nav:" is the entry index.
    /// </summary>
    private void OnHover(string id, long now)
    {
        if (id.StartsWith("nav:", StringComparison.Ordinal) && _screen == MenuScreen.Main && int.TryParse(id[4..], out var index))
        {
            SelectNav(index, now, sound: true);
        }
    }

    /// <summary>
    /// Handlers are tried in the order main, account, character, overlay, and the first to return
    /// true claims the click.
    /// </summary>
    private void OnClick(string id, long now)
    {
        if (OnMainClick(id, now) || OnAccountClick(id, now) || OnCharacterClick(id, now) || OnOverlayClick(id, now))
        {
            return;
        }
    }

    /// <summary>
    /// Runs for every key the client sees, so it filters before touching any state.
    /// </summary>
    private void OnKeyDown(Keys modifier, Keys key)
    {
        // Mouse buttons also arrive as keys, and they are dropped before any other check.
        switch (key)
        {
            case Keys.None:
            case Keys.LButton:
            case Keys.RButton:
            case Keys.MButton:
                return;
        }

        // Keys after disposal or outside the menu game state belong to the game, not to the scene.
        if (_disposed || Globals.GameState != GameStates.Menu)
        {
            return;
        }

        // Modifier keys pressed alone do nothing, so Shift or Ctrl by themselves never skip the
        // intro or leave the title.
        switch (key)
        {
            case Keys.ShiftKey:
            case Keys.ControlKey:
            case Keys.Menu:
            case Keys.Capital:
            case Keys.LWin:
            case Keys.RWin:
            case Keys.LShiftKey:
            case Keys.RShiftKey:
            case Keys.LControlKey:
            case Keys.RControlKey:
            case Keys.LMenu:
            case Keys.RMenu:
                return;
        }

        var now = Now;

        // While the loading screen or an engine window is up, keys are not for the scene.
        if (MenuLoadingScreen.IsActive || EngineWindowOpen)
        {
            return;
        }

        // On Intro and Title any remaining key skips forward, as a click does.
        switch (_screen)
        {
            case MenuScreen.Intro:
                SkipIntro(now);
                return;
            case MenuScreen.Title:
                EnterMenu(now);
                return;
        }

        // Overlays get the key before any screen handler, so an open modal can take Escape or
        // Return ahead of the screen beneath it.
        if (OnOverlayKey(key, now))
        {
            return;
        }

        if (OnMainKey(key, now) || OnAccountKey(key, now) || OnCharacterKey(key, now))
        {
            return;
        }
    }

    /// <summary>
    /// Painting order is back to front: backdrop, stage, logo, sections, overlays, flash, black
    /// fade and farewell text.
    /// </summary>
    public void Draw()
    {
        if (_disposed)
        {
            return;
        }

        var now = Now;
        MenuDraw.Begin();
        MenuTextures.EnsureSourceTextures();
        // The hit list is rebuilt from scratch while drawing, so only controls drawn this frame
        // can be clicked on the next Update.
        _drawnHits.Clear();
        _hitsEnabled = true;

        var veil = _veil.Value(now);
        var blur = _blur.Value(now);
        // The glass layer is painted only while something that uses it is visible. Otherwise
        // GlassReady is cleared so the frame does not use a stale glass image.
        if (NeedsGlass(now))
        {
            _backdrop.PaintGlass(now, veil, blur);
        }
        else
        {
            MenuDraw.GlassReady = false;
        }

        _backdrop.Draw(now, veil, blur, _spotlight.Value(now), _focusX.Value(now));
        DrawStage(now);

        var pose = _logoPose.Value(now);
        // As pose goes from 0 on Intro and Title to 1 elsewhere, the three logo values move from
        // 50, 26 and 1 to 36, -14 and 0.6. Idle bolts stop on the character screens.
        _logo.Draw(now, MenuDraw.Lerp(50f, 36f, pose), MenuDraw.Lerp(26f, -14f, pose), MenuDraw.Lerp(1f, 0.6f, pose),
            _logoAlpha.Value(now), idleBolts: _screen is not MenuScreen.Creation and not MenuScreen.Selection);

        DrawTitle(now);
        DrawNav(now);
        DrawAccount(now);
        DrawCharacters(now);
        DrawChips(now);
        DrawNews(now);
        DrawFooter(now);

        DrawOverlays(now);

        // The flash lasts 400 ticks and fades with EaseOut. At 200 ticks the age is 0.5, and
        // additive white is drawn at strength times one minus EaseOut(0.5).
        var flashAge = (now - _flashAt) / 400f;
        if (flashAge is >= 0f and < 1f)
        {
            MenuDraw.Rect(0, 0, MenuDraw.Width, MenuDraw.Height, MenuDraw.Rgba(255, 255, 255, _flashStrength * (1f - MenuDraw.EaseOut(flashAge))),
                GameBlendModes.Add);
        }

        // Drawn after the flash, so a full black fade hides the flash as well.
        var fade = _black.Value(now);
        if (fade > 0.001f)
        {
            MenuDraw.Rect(0, 0, MenuDraw.Width, MenuDraw.Height, MenuDraw.Rgba(0, 0, 0, fade), GameBlendModes.Alpha);
        }

        var farewellAlpha = _farewell.Value(now);
        if (farewellAlpha > 0.001f)
        {
            MenuDraw.Text(MenuDraw.Upper(Strings.MenuScene.Farewell), MenuFont.Saira, 42f, MenuDraw.Width / 2f, MenuDraw.Height / 2f - 25f,
                MenuDraw.Alpha(MenuDraw.White, farewellAlpha), align: MenuAlign.Center, spacingEm: 0.30f, lineHeight: 50f);
        }

        MenuDraw.End();

        // The loading screen is drawn after End, outside the scene batch, so it sits above the
        // whole scene.
        MenuLoadingScreen.Draw();

        // Native text fields are laid out last, using this frame's tween values, so they line up
        // with what was just drawn.
        LayoutFields(now);
    }

    /// <summary>
    /// True while any glass user is at least faintly visible: chips, account panels, news or
    /// overlays.
    /// </summary>
    private bool NeedsGlass(long now) => _chips.Value(now) > 0.001f || AccountGlassVisible(now) || NewsVisible(now) || OverlaysVisible(now);

    /// <summary>
    /// The five entries are indexed the same way as _navItems, the nav hit ids and the cases of
    /// ActivateNav.
    /// </summary>
    private static (string Label, string Hint)[] NavEntries =>
    [
        (Strings.MenuScene.Play, Strings.MenuScene.PlayHint),
        (Strings.MenuScene.Register, Strings.MenuScene.RegisterHint),
        (Strings.MenuScene.Options, Strings.MenuScene.OptionsHint),
        (Strings.MenuScene.Credits, Strings.MenuScene.CreditsHint),
        (Strings.MenuScene.Quit, Strings.MenuScene.QuitHint),
    ];

    /// <summary>Vertical offset that centres the fixed scene in the framebuffer.</summary>
    private float Middle => MenuDraw.MiddleOffset;

    /// <summary>
    /// Entering Main staggers the five nav items 60 ticks apart, starting at 240, so item 4 starts
    /// at 480. Band, news and hint follow at 460, 520 and 620. Leaving fades all of them at once
    /// with no delay.
    /// </summary>
    private void OnMainScreen(MenuScreen previous, MenuScreen screen, long now)
    {
        var inMain = screen == MenuScreen.Main;

        for (var i = 0; i < _navItems.Length; i++)
        {
            _navItems[i].Set(inMain ? 1 : 0, now, inMain ? 340 : 260, Delay: inMain ? i * 60 + 240 : 0);
        }

        _bandAlpha.Set(inMain ? 1 : 0, now, 300, Delay: inMain ? 460 : 0);
        _navHint.Set(inMain ? 1 : 0, now, 300, Delay: inMain ? 620 : 0);
        _newsAlpha.Set(inMain ? 1 : 0, now, 450, Delay: inMain ? 520 : 0);

        // Forcing the selection puts the band back on the remembered entry. Restarting the news
        // clock gives the current article its full time.
        if (inMain)
        {
            SelectNav(_navIndex, now, sound: false, force: true);
            _newsPageSince = now;
        }
    }

    private void EnterMenu(long now)
    {
        if (_screen != MenuScreen.Title)
        {
            return;
        }

        Sound("menu_click.wav");
        Go(MenuScreen.Main, now);
    }

    /// <summary>
    /// Moves the band and the 18-unit indent to an entry, wrapping at both ends. Unless forced,
    /// picking the current entry does nothing.
    /// </summary>
    private void SelectNav(int index, long now, bool sound, bool force = false)
    {
        var count = _navItems.Length;
        // Wraps any index from -count upward. With 5 entries, -1 becomes 4 and 5 becomes 0.
        var next = (index + count) % count;
        if (next == _navIndex && !force)
        {
            return;
        }

        _navIndex = next;

        for (var i = 0; i < _navShift.Length; i++)
        {
            _navShift[i].Set(i == next ? 18 : 0, now, 240, Ease: MenuDraw.EaseSlide);
        }

        var width = MenuDraw.Measure(MenuDraw.Upper(NavEntries[next].Label), MenuFont.Saira, SwatchSize, 0.012f).Width;

        // The band sits 5 units below its row and is the label width plus 120 units wide.
        _bandY.Set(next * NavItemHeight + 5, now, 220, Ease: MenuDraw.EaseSlide);
        _bandWidth.Set(width + 120, now, 220, Ease: MenuDraw.EaseSlide);

        // When the band is still invisible, a forced selection snaps it into place, so it fades in
        // at the right row instead of sliding from an old position.
        if (force && _bandAlpha.Value(now) < 0.01f)
        {
            _bandY.Snap(next * NavItemHeight + 5);
            _bandWidth.Snap(width + 120);
        }

        if (sound)
        {
            Sound("menu_hover.wav");
        }
    }

    /// <summary>
    /// Runs the action for each of the five nav entries: log in, register, settings, credits and
    /// quit.
    /// </summary>
    private void ActivateNav(int index, long now)
    {
        switch (index)
        {
            case 0:
                OpenAccountScreen(MenuScreen.Login, now);
                break;
            case 1:
                // When loaded options block client registration, the Register entry only plays a
                // back sound and shows a toast.
                if (Options.IsLoaded && Options.Instance.BlockClientRegistrations)
                {
                    Sound("menu_back.wav");
                    Toast(Strings.MenuScene.RegistrationsClosed);
                    break;
                }

                OpenAccountScreen(MenuScreen.Register, now);
                break;
            case 2:
                Sound("menu_click.wav");
                // Settings opens as an engine window. The Overlay screen then holds the scene
                // until UpdateMain sees the window close.
                _mainMenu.OpenSettings();
                Go(MenuScreen.Overlay, now, sound: false);
                break;
            case 3:
                Go(MenuScreen.Credits, now);
                break;
            case 4:
                OpenModal(ModalKind.Quit, now);
                break;
        }
    }

    private void UpdateMain(long now)
    {
        // Settings runs as its own native window over the scene. When that goes, the scene takes the screen back.
        if (_screen == MenuScreen.Overlay && !EngineWindowOpen)
        {
            Go(MenuScreen.Main, now, sound: false);
        }

        // News cycles on its own. Holding the pointer over it stops the clock and leaves the controls to read.
        var news = MenuContent.Current.News;
        // With more than one article, the page advances every 7000 ticks unless the pointer is
        // resting on the news.
        if (_screen == MenuScreen.Main && news.Count > 1 && _newsPausedAt < 0 && now - _newsPageSince >= 7000)
        {
            ShowNews(_newsPage + 1, now);
        }

        // Resting on the card or either arrow starts the pause, and the first frame of hovering
        // stores its start time.
        if (_hovered is "news:card" or "news:prev" or "news:next")
        {
            if (_newsPausedAt < 0)
            {
                _newsPausedAt = now;
            }
        }
        else if (_newsPausedAt >= 0)
        {
            // Moving the page start forward by the paused time resumes the countdown. A page shown
            // at 0 and paused from 5000 to 9000 gets a start of 4000 and advances at 11000.
            _newsPageSince += now - _newsPausedAt;
            _newsPausedAt = -1;
        }
    }

    /// <summary>
    /// Shows an article by index with wrap-around and replays its entrance. With no articles it
    /// does nothing.
    /// </summary>
    private void ShowNews(int page, long now)
    {
        var count = MenuContent.Current.News.Count;

        if (count == 0)
        {
            return;
        }

        // The double modulo keeps negative pages in range. With 3 articles, page -1 becomes 2.
        _newsPage = ((page % count) + count) % count;
        _newsPageSince = now;
        _articleIn.Snap(0f);
        _articleIn.Set(1f, now, 380, Ease: MenuDraw.EaseSlide);
    }

    /// <summary>
    /// Returns true for every id this section owns, so later handlers in OnClick never see them.
    /// </summary>
    private bool OnMainClick(string id, long now)
    {
        if (id.StartsWith("nav:", StringComparison.Ordinal) && int.TryParse(id[4..], out var index))
        {
            if (_screen == MenuScreen.Main)
            {
                SelectNav(index, now, sound: false);
                ActivateNav(index, now);
            }

            // Nav ids are claimed even off Main, where they do nothing.
            return true;
        }

        switch (id)
        {
            case "news:prev":
                ShowNews(_newsPage - 1, now);
                return true;
            case "news:next":
                ShowNews(_newsPage + 1, now);
                return true;
            // The card itself claims the click so nothing beneath reacts, and it has no action of
            // its own.
            case "news:card":
                return true;
            case "chip:discord":
                Sound("menu_click.wav");
                OpenLink(MenuContent.Current.Discord);
                return true;
        }

        return false;
    }

    /// <summary>
    /// Opens a URL through the operating system's shell handler. Blank strings are ignored, and a
    /// failure is logged as a warning and not raised.
    /// </summary>
    private static void OpenLink(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception exception)
        {
            ApplicationContext.Context.Value?.Logger.LogWarning(exception, "Could not open {Url}", url);
        }
    }

    /// <summary>
    /// Keys for the Main screen only: arrows move the selection with wrap-around, Return and Space
    /// activate it, and Escape asks to quit.
    /// </summary>
    private bool OnMainKey(Keys key, long now)
    {
        if (_screen != MenuScreen.Main)
        {
            return false;
        }

        switch (key)
        {
            case Keys.Down:
                SelectNav(_navIndex + 1, now, sound: true);
                return true;
            case Keys.Up:
                SelectNav(_navIndex - 1, now, sound: true);
                return true;
            case Keys.Return or Keys.Space:
                ActivateNav(_navIndex, now);
                return true;
            case Keys.Escape:
                OpenModal(ModalKind.Quit, now);
                return true;
        }

        return false;
    }

    private void DrawTitle(long now)
    {
        var invite = _invite.Value(now);
        if (invite <= 0.001f)
        {
            return;
        }

        if (_screen == MenuScreen.Title)
        {
            // The invite pulses once it has been on Title for 600 ticks, with a 2800-tick cycle,
            // and its strength swings between 0.45 and 1 of its tween value.
            var beat = (now - _screenSince - 600) / 2800f;
            if (beat > 0f)
            {
                invite *= 0.725f + 0.275f * MathF.Cos(beat * MathF.PI * 2f);
            }
        }

        const float size = 30f;
        var label = MenuDraw.Upper(Strings.MenuScene.PressAnyKey);
        var width = MenuDraw.Measure(label, MenuFont.Saira, size, 0.36f).Width;

        // The line in and out and the word between them are one group, centred together rather than the word alone.
        const float gap = 24f;
        const float line = 96f;
        const float tick = 14f;
        // The group is two 96-unit lines, two 24-unit gaps and the label, centred on PanelWidth. A
        // 200-unit label gives a total of 440 and starts the group 220 left of PanelWidth.
        var total = line + gap + width + gap + line;
        var left = PanelWidth - total / 2;
        var y = 640f + Middle;

        // With nothing behind it the invite vanishes over bright parts of the backdrop.
        var backing = MenuTextures.Radial;
        if (backing != null)
        {
            MenuDraw.Texture(backing, left + line, y - 22f, width + 48f, 80f, MenuDraw.Rgba(0, 0, 0, 0.42f * invite), GameBlendModes.Add);
        }

        // One line leads in from the left to the word, another leads out on its right.
        MenuDraw.HorizontalRamp(LineInRamp, left, y + tick, line, 2f, MenuDraw.Alpha(Color.White, invite), GameBlendModes.Add);
        MenuDraw.Text(label, MenuFont.Saira, size, left + line + gap, y, MenuDraw.Alpha(MenuDraw.White, invite), align: MenuAlign.Left, spacingEm: 0.36f, lineHeight: 30f);

        var exit = left + line + gap + width + gap;
        MenuDraw.HorizontalRamp(LineOutRamp, exit, y + tick, line, 2f, MenuDraw.Alpha(Color.White, invite), GameBlendModes.Add);
    }

    /// <summary>
    /// Draws the band first and then the labels over it, and registers a hit row for each visible
    /// entry. The hint for the selected entry goes below the last row.
    /// </summary>
    private void DrawNav(long now)
    {
        var top = NavTop + Middle;
        var entries = NavEntries;

        var bandAlpha = _bandAlpha.Value(now);
        if (bandAlpha > 0.001f)
        {
            // The band's row and width come from the tweens set in SelectNav, so it glides between
            // entries.
            KiBand(96f, top + _bandY.Value(now), _bandWidth.Value(now), 62f, bandAlpha, now);
        }

        for (var i = 0; i < entries.Length; i++)
        {
            var itemAlpha = _navItems[i].Value(now);
            if (itemAlpha <= 0.001f)
            {
                continue;
            }

            // Each item drifts in from 48 units left as its alpha rises from 0 to 1.
            var drift = (1f - itemAlpha) * -48f;
            // The dark selected colour is used only once the band is more than half visible, so
            // the label never shows dark on an empty background.
            var selected = i == _navIndex && bandAlpha > 0.5f;
            var y = top + i * NavItemHeight;
            var x = 124f + drift + _navShift[i].Value(now);

            var label = MenuDraw.Upper(entries[i].Label);
            MenuDraw.Text(label, MenuFont.Saira, SwatchSize, x, y, selected ? MenuDraw.Alpha(MenuDraw.Night, itemAlpha) : MenuDraw.Rgba(0xF2, 0xF2, 0xF2, 0.70f * itemAlpha),
                align: MenuAlign.Left, spacingEm: 0.012f, lineHeight: NavItemHeight);

            // Rows are clickable only on Main once they are more than half faded in. Each row
            // spans 820 units from x 96, wider than its label.
            if (_screen == MenuScreen.Main && itemAlpha > 0.5f)
            {
                Hit($"nav:{i}", 96f, y, 820f, NavItemHeight);
            }
        }

        var hintAlpha = _navHint.Value(now);
        if (hintAlpha > 0.001f)
        {
            // The hint sits 24 units below the last nav row, with a 36-unit rule at its left.
            var hintY = top + entries.Length * NavItemHeight + 24f;
            MenuDraw.Rect(124f, hintY + 14f, 36f, 2f, MenuDraw.Alpha(MenuDraw.KiLight, hintAlpha), GameBlendModes.Add);
            MenuDraw.Text(entries[_navIndex].Hint, MenuFont.ChakraMedium, 21f, 174f, hintY, MenuDraw.Alpha(MenuDraw.Mist, hintAlpha),
                align: MenuAlign.Left, lineHeight: 29f);
        }
    }
}
