/*
 * Draws the login, registration, password-recovery and credits panels of the main menu and the
 * welcome modal, and routes server results into character selection or creation. Each panel draw
 * asks PanelFrame for its position and fade alpha, returns early when the panel is almost
 * invisible, and otherwise lays widgets out top-down with a running y cursor; the glass height is
 * computed beforehand from the same steps. Credits are parsed once into cached rows; UpdateCredits
 * moves the scroll offset and DrawCreditsPanel renders only the rows inside the viewport.
 * ShowCharacters and ShowCreation clear busy state and navigate, and OnCharacterScreen retargets
 * the stage tweens on each screen change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Intersect;
using Intersect.Configuration;
using Intersect.Core;
using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.General;
using Intersect.Client.Entities;
using Intersect.Client.Localization;
using Intersect.Framework.Core;
using Intersect.Network.Packets.Server;
using Microsoft.Extensions.Logging;
using Microsoft.Xna.Framework.Input;
using Newtonsoft.Json;
using Color = Intersect.Color;

namespace Intersect.Client.Interface.Menu;

internal sealed partial class MenuScene : IDisposable
{
    /// <summary>
    /// The fixed numbers in the height sum mirror the vertical steps below (title block, fields,
    /// checkbox row, gap, 64 px button, back row), so changing a step without changing the sum
    /// leaves the glass panel too short or too tall.
    /// </summary>
    private void DrawLoginPanel(long now)
    {
        var (x, top, alpha) = PanelFrame(Panel.Login, 364, now);
        // A panel at near-zero alpha draws nothing, so none of its widgets are placed on screen.
        if (alpha <= 0.001f)
        {
            return;
        }

        // _hitsEnabled is shared by every panel and reset by each draw, so a panel fading out
        // beside the current one is still drawn but does not react to the pointer.
        var interactive = _screen == MenuScreen.Login;
        _hitsEnabled = interactive;
        var innerX = x + PanelPadX;

        // _panelErrors is indexed per panel: 0 for login, 1 for register, 2 for forgot.
        var lines = ErrorLines(_panelErrors[0], PanelInner);
        var errorHeight = ErrorHeight(lines);
        var height = 389.1f + errorHeight + 10 + 64 + 22 + 22.1f + 34;
        GlassPanel(x, top, PanelWidth, height, 26, 0.6f, alpha, true);

        var y = top + 42f;
        Kicker(Strings.MenuScene.LoginKicker, innerX, y, alpha);
        y += 24;
        PanelTitle(Strings.MenuScene.LoginTitle, innerX, y, PanelInner, alpha, 58);
        y += 85.1f;
        y = FieldBlock(_loginName, Strings.MenuScene.Username, innerX, y, PanelInner, alpha, interactive, string.Empty);
        // No eye id is passed while the saved password is in use, so no reveal toggle is offered
        // for that field.
        y = FieldBlock(_loginPassword, Strings.MenuScene.Password, innerX, y, PanelInner, alpha, interactive, string.Empty, _useSavedPassword ? null : "eye:login");
        Checkbox("login:remember", innerX, y, _rememberMe, Strings.MenuScene.RememberMe, alpha);
        // The link is hidden only once options are loaded and report SMTP as not valid; before
        // options load it is shown.
        if (!Options.IsLoaded || Options.Instance.SmtpValid)
        {
            var forgot = Strings.MenuScene.ForgotPassword.ToString();
            // Measuring the label lets it be right-aligned by subtracting its width from the inner
            // right edge.
            var forgotWidth = MenuDraw.Measure(forgot, MenuFont.Chakra, 17, 0).Width;
            Link("login:forgot", forgot, innerX + PanelInner - forgotWidth, y + 0.8f, alpha, 17);
        }

        y += 40;
        DrawErrorLines(lines, innerX, y, alpha);
        y += errorHeight + 10;
        var busy = _busyScreen == MenuScreen.Login;
        // While this screen is busy the button shows _busyText and a charge from BusyCharge;
        // otherwise the charge is 0.
        Cta("login:submit", innerX, y, PanelInner, 64, busy ? _busyText : Strings.MenuScene.LoginButton, 30, alpha, now, enabled: true, busy ? BusyCharge(now) : 0);
        y += 86;
        BackButton("login:back", Strings.MenuScene.Back, innerX, y + 3, alpha);
        QuestionAndLink(Strings.MenuScene.NoAccount, Strings.MenuScene.CreateAccountLink, "login:register", innerX + PanelInner, y, alpha);
    }

    private void DrawRegisterPanel(long now)
    {
        var (x, top, alpha) = PanelFrame(Panel.Register, 340, now);
        if (alpha <= 0.001f)
        {
            return;
        }

        var interactive = _screen == MenuScreen.Register;
        _hitsEnabled = interactive;
        var innerX = x + PanelPadX;

        var lines = ErrorLines(_panelErrors[1], PanelInner);
        var errorHeight = ErrorHeight(lines);
        var height = 448.1f + errorHeight + 10 + 64 + 22 + 22.1f + 34;
        GlassPanel(x, top, PanelWidth, height, 26, 0.6f, alpha, true);

        var y = top + 42f;
        Kicker(Strings.MenuScene.RegisterKicker, innerX, y, alpha);
        y += 24;
        PanelTitle(Strings.MenuScene.RegisterTitle, innerX, y, PanelInner, alpha, 58);
        y += 85.1f;
        y = FieldBlock(_registerName, Strings.MenuScene.Username, innerX, y, PanelInner, alpha, interactive, Strings.MenuScene.UsernamePlaceholder);
        y = FieldBlock(_registerEmail, Strings.MenuScene.Email, innerX, y, PanelInner, alpha, interactive, Strings.MenuScene.EmailPlaceholder);
        // Password and confirmation share one row of two 246 px columns separated by LabelPx; this
        // call's returned y is discarded and the confirm field's return advances the cursor.
        FieldBlock(_registerPassword, Strings.MenuScene.Password, innerX, y, 246, alpha, interactive, Strings.MenuScene.PasswordPlaceholder.ToString(8), "eye:register");
        y = FieldBlock(_registerConfirm, Strings.MenuScene.ConfirmPassword, innerX + 246 + LabelPx, y, 246, alpha, interactive, Strings.MenuScene.ConfirmPlaceholder);

        // Unlike login there is no checkbox row here, so the error lines follow the last field
        // directly.
        DrawErrorLines(lines, innerX, y, alpha);
        y += errorHeight + 10;
        var busy = _busyScreen == MenuScreen.Register;
        Cta("register:submit", innerX, y, PanelInner, 64, busy ? _busyText : Strings.MenuScene.RegisterButton, 30, alpha, now, enabled: true, busy ? BusyCharge(now) : 0);
        y += 86;
        BackButton("register:back", Strings.MenuScene.Back, innerX, y + 3, alpha);
        QuestionAndLink(Strings.MenuScene.HaveAccount, Strings.MenuScene.LoginLink, "register:login", innerX + PanelInner, y, alpha);
    }

    private void DrawForgotPanel(long now)
    {
        var (x, top, alpha) = PanelFrame(Panel.Forgot, 364, now);
        if (alpha <= 0.001f)
        {
            return;
        }

        var interactive = _screen == MenuScreen.Forgot;
        _hitsEnabled = interactive;
        var innerX = x + PanelPadX;

        const float forgotPx = 20;
        // Each instruction line advances 20 × 1.45 = 29 px.
        const float forgotAdvance = forgotPx * 1.45f;
        var instructions = MenuDraw.Wrap(Strings.MenuScene.ForgotText, MenuFont.ChakraMedium, forgotPx, (int)PanelInner);
        var lines = ErrorLines(_panelErrors[2], PanelInner);
        var errorHeight = ErrorHeight(lines);
        // The height grows with the wrapped instruction count; three lines add 87 px.
        var height = 139.1f + instructions.Count * forgotAdvance + 26
            + 99 + errorHeight + 10 + 64 + 22 + 22.1f + 34;
        GlassPanel(x, top, PanelWidth, height, 26, 0.6f, alpha, true);

        var y = top + 42f;
        Kicker(Strings.MenuScene.ForgotKicker, innerX, y, alpha);
        y += 24;
        PanelTitle(Strings.MenuScene.ForgotTitle, innerX, y, PanelInner, alpha, 58);
        y += 73.1f;
        for (var index = 0; index < instructions.Count; index++)
        {
            MenuDraw.Text(
                instructions[index],
                MenuFont.ChakraMedium,
                forgotPx,
                innerX,
                y + index * forgotAdvance,
                MenuDraw.Alpha(MenuDraw.Mist, alpha),
                lineHeight: forgotAdvance
            );
        }

        y += instructions.Count * forgotAdvance + 26;
        y = FieldBlock(_forgotName, Strings.MenuScene.UsernameOrEmail, innerX, y, PanelInner, alpha, interactive, string.Empty);

        DrawErrorLines(lines, innerX, y, alpha);
        y += errorHeight + 10;
        var busy = _busyScreen == MenuScreen.Forgot;
        Cta("forgot:submit", innerX, y, PanelInner, 64, busy ? _busyText : Strings.MenuScene.ForgotButton,
            30, alpha, now, enabled: true, busy ? BusyCharge(now) : 0);
        y += 86;
        BackButton("forgot:back", Strings.MenuScene.Back, innerX, y + 3, alpha);
    }

    /// <summary>
    /// Builds the credits rows at most once; a non-null list, even an empty one left by a failed
    /// read, is never rebuilt.
    /// </summary>
    private static void EnsureCredits()
    {
        if (_creditsRows != null)
        {
            return;
        }

        var rows = new List<CreditsRow>();
        try
        {
            var path = Path.Combine(ClientConfiguration.ResourcesDirectory, "credits.json");
            // A missing file yields null data, which produces no rows.
            var data = Coffre.Existe(path) ? JsonConvert.DeserializeObject<Credits>(Coffre.LireTexte(path)) : null;
            foreach (var entry in data?.Lines ?? new List<Credits.CreditsLine>())
            {
                var value = entry.Text?.Trim() ?? string.Empty;
                // A given text colour is used with alpha forced to 255; otherwise Mist.
                var color = entry.TextColor is { } paint ? new Color(255, paint.R, paint.G, paint.B) : MenuDraw.Mist;
                // Any alignment other than "center" or "right", including null, falls back to
                // left.
                var align = entry.Alignment switch
                {
                    "center" => MenuAlign.Center,
                    "right" => MenuAlign.Right,
                    _ => MenuAlign.Left,
                };

                // Blank entries become spacer rows that take vertical space but are skipped by the
                // draw loop, which ignores empty text.
                if (value.Length == 0)
                {
                    rows.Add(new CreditsRow(string.Empty, MenuFont.ChakraMedium, 17, SwatchGap, 0, color, align, 0));
                    continue;
                }

                // Entries whose font name contains "refuel" become uppercase Saira headings: 40 px
                // when Size is at least 20, otherwise 26 px.
                if (entry.Font?.Contains("refuel", StringComparison.OrdinalIgnoreCase) == true)
                {
                    var large = entry.Size >= 20;
                    rows.Add(new CreditsRow(MenuDraw.Upper(value), MenuFont.Saira, large ? 40 : 26, large ? 44 : 30, large ? 0.02f : 0.04f, color, align, large ? 0 : 6));
                    continue;
                }

                int px;
                // Other entries use 15 px when Size is 11 or less, else 18 px, and each wrapped
                // line becomes its own row advancing px × 1.45 (21.75 or 26.1 px).
                if (entry.Size <= 11)
                {
                    px = 15;
                }
                else
                {
                    px = 18;
                }

                var advance = px * 1.45f;
                foreach (var wrapped in MenuDraw.Wrap(value, MenuFont.ChakraMedium, px, (int)PanelInner))
                {
                    rows.Add(new CreditsRow(wrapped, MenuFont.ChakraMedium, px, advance, 0, color, align, 0));
                }
            }
        }
        catch (Exception ex)
        {
            ApplicationContext.Context.Value?.Logger.LogWarning(ex, "Could not read the credits");
        }

        _creditsRows = rows;
        // The total of gaps and line heights defines the scroll range checked against
        // CreditsViewport.
        _creditsHeight = rows.Sum(row => row.Before + row.LineHeight);
    }

    private void UpdateCredits(long now)
    {
        // Frame time is 0 on the first call and capped at 100 ms, so a stall does not make the
        // credits jump.
        var delta = _creditsLastUpdate == 0 ? 0 : Math.Min(100, now - _creditsLastUpdate);
        _creditsLastUpdate = now;
        // The wheel baseline is updated even off the credits screen, so returning to it does not
        // replay accumulated wheel movement; int.MinValue marks the first read.
        var wheel = Mouse.GetState().ScrollWheelValue;
        var step = _lastWheel == int.MinValue ? 0 : wheel - _lastWheel;
        _lastWheel = wheel;
        if (_screen != MenuScreen.Credits || _creditsRows == null || _creditsHeight <= CreditsViewport)
        {
            return;
        }

        // drift is the largest offset, where the last row reaches the bottom of the viewport.
        var drift = _creditsHeight - CreditsViewport;
        // The wheel scrolls only while the pointer is over the viewport rect stored by the last
        // draw; a 120-unit step moves 48 px, and auto-scroll pauses for 2.5 s.
        if (step != 0 && _creditsViewportRect.Contains(_mouseX, _mouseY))
        {
            _creditsOffset = Math.Clamp(_creditsOffset - step * 0.4f, 0, drift);
            _creditsHoldUntil = now + 2500;
            _creditsRewind = false;
            return;
        }

        if (now < _creditsHoldUntil)
        {
            return;
        }

        // After reaching the bottom and waiting 3 s, the offset snaps back to the top and holds
        // 1.8 s before drifting again.
        if (_creditsRewind)
        {
            _creditsRewind = false;
            _creditsOffset = 0;
            _creditsHoldUntil = now + 1800;
            return;
        }

        // Auto-scroll runs at 0.024 px per ms, about 24 px per second.
        _creditsOffset += delta * 0.024f;
        if (_creditsOffset >= drift)
        {
            _creditsOffset = drift;
            _creditsRewind = true;
            _creditsHoldUntil = now + 3000;
        }
    }

    private void DrawCreditsPanel(long now)
    {
        var (x, top, alpha) = PanelFrame(Panel.Credits, 340, now);
        if (alpha <= 0.001f)
        {
            return;
        }

        _hitsEnabled = _screen == MenuScreen.Credits;
        EnsureCredits();
        // When the content is shorter than CreditsViewport the viewport shrinks to fit and no
        // scrolling or edge fading applies.
        var viewport = Math.Min(_creditsHeight, CreditsViewport);
        var innerX = x + PanelPadX;
        var height = 151.1f + viewport + 22 + 22.1f + 34;
        GlassPanel(x, top, PanelWidth, height, 26, 0.6f, alpha, true);

        var y = top + 42f;
        Kicker(Strings.MenuScene.CreditsKicker, innerX, y, alpha);
        y += 24;
        PanelTitle(Strings.MenuScene.CreditsTitle, innerX, y, PanelInner, alpha, 58);
        y += 85.1f;
        // The rect is kept for UpdateCredits, which uses it to test whether the wheel is over the
        // list.
        _creditsViewportRect = new Framework.GenericClasses.FloatRect(innerX, y, PanelInner, viewport);
        var scrolling = _creditsHeight > CreditsViewport;
        var cursor = y - (scrolling ? _creditsOffset : 0);
        foreach (var row in _creditsRows)
        {
            cursor += row.Before;
            var rowTop = cursor;
            cursor += row.LineHeight;
            // Spacer rows and rows lying wholly above or below the viewport are skipped, but their
            // heights have already advanced the cursor.
            if (row.Text.Length == 0 || rowTop + row.LineHeight < y || rowTop > y + viewport)
            {
                continue;
            }

            var rowAlpha = alpha;
            if (scrolling)
            {
                var middle = rowTop + row.LineHeight / 2f;
                // Rows fade over 30 px at both edges; a row whose middle is 15 px inside the top
                // edge draws at half alpha.
                rowAlpha *= MenuDraw.Clamp01((middle - y) / 30) * MenuDraw.Clamp01((y + viewport - middle) / 30);
            }

            // Centre and right alignments anchor the text at the middle or right edge of the inner
            // area.
            var rowX = row.Align switch
            {
                MenuAlign.Center => innerX + PanelInner / 2,
                MenuAlign.Right => innerX + PanelInner,
                _ => innerX,
            };
            MenuDraw.Text(row.Text, row.Font, row.Px, rowX, rowTop, MenuDraw.Alpha(row.Color, rowAlpha), row.Align, row.SpacingEm, row.LineHeight);
        }

        y += viewport + 22;
        BackButton("credits:back", Strings.MenuScene.Back, innerX, y + 3, alpha);
    }

    /// <summary>
    /// Runs at most once per scene; the modal opens unless the stored preference equals
    /// VersionBienvenue, and the "do not show again" box starts unticked.
    /// </summary>
    private void OuvrirBienvenueSiBesoin(long now)
    {
        if (_bienvenueFaite)
        {
            return;
        }

        _bienvenueFaite = true;
        if (string.Equals(Globals.Database?.LoadPreference(PreferenceBienvenue), VersionBienvenue, StringComparison.Ordinal))
        {
            return;
        }

        _bienvenueNePlus = false;
        OpenModal(ModalKind.Bienvenue, now, false);
    }

    /// <summary>
    /// Saves the version only when the box is ticked; since the check compares against
    /// VersionBienvenue, a new value shows the modal again.
    /// </summary>
    private void RetenirBienvenue()
    {
        if (_bienvenueNePlus)
        {
            Globals.Database?.SavePreference(PreferenceBienvenue, VersionBienvenue);
        }
    }

    private void DrawBienvenue(long now, float alpha)
    {
        var points = new[]
        {
            Strings.BienvenueAlpha.Point1,
            Strings.BienvenueAlpha.Point2,
            Strings.BienvenueAlpha.Point3,
            Strings.BienvenueAlpha.Point4,
        }.Select(point => MenuDraw.Wrap(point.ToString(), MenuFont.ChakraMedium, 20, 692, 0)).ToList();
        // Lines are 29 px with 14 px between points; four points of two lines give 8 × 29 + 3 × 14
        // = 274 px.
        var content = points.Sum(lines => lines.Count * 29f) + (points.Count - 1) * 14;
        var height = 64 + 57.1f + content + 30 + 22 + 30 + 64 + 42;
        var x = MenuDraw.Width / 2f - 410;
        // The 820 px panel is centred, and as _modalLift rises to 1 it moves up from 18 px below
        // centre.
        var top = MenuDraw.Height / 2f - height / 2 + (1 - _modalLift.Value(now)) * 18;
        GlassPanel(x, top, 820, height, 26, 0.8f, alpha, true);
        var innerX = x + 50;
        var y = top + 46f;
        PanelTitle(Strings.BienvenueAlpha.Titre, innerX, y, 720, alpha, 58);
        y += 57.1f + 18;
        foreach (var lines in points)
        {
            // The diamond sits 14.5 px down, half of one 29 px line, to line up with the first
            // line of the point.
            Diamond(innerX + 7, y + 14.5f, 9, MenuDraw.Alpha(MenuDraw.Ki, alpha));
            for (var index = 0; index < lines.Count; index++)
            {
                MenuDraw.Text(lines[index], MenuFont.ChakraMedium, 20, innerX + 28, y + index * 29, MenuDraw.Alpha(MenuDraw.Mist, alpha), lineHeight: 29);
            }

            y += lines.Count * 29f + 14;
        }

        y += 16;
        Checkbox("modal:bienvenue:case", innerX, y, _bienvenueNePlus, Strings.BienvenueAlpha.NePlusAfficher, alpha);
        y += 52;
        const float two = 352;
        // The two buttons are 352 px wide, separated by LabelPx.
        Hollow("modal:discord", innerX, y, two, 64, Strings.BienvenueAlpha.OuvrirDiscord, 30, alpha, LabelPx, false);
        Cta("modal:cancel", innerX + two + LabelPx, y, two, 64, Strings.BienvenueAlpha.Jouer, 30, alpha, now);
    }

    /// <summary>
    /// Up to eight rows get 78 px each; more rows share 632 px with a 52 px floor, so 10 rows give
    /// 63.2 px and 14 rows give 52 px.
    /// </summary>
    private float ClassRowHeight => ListRows <= 8 ? 78 : Math.Max(52, 632f / ListRows);

    /// <summary>
    /// In creator mode the list counts hairstyles instead of classes.
    /// </summary>
    private int ListRows => CreatorMode ? CreatorHairstyles.Length : _classes.Count;

    /// <summary>
    /// The index is clamped into range, and an empty list or a slot whose Id is Guid.Empty gives
    /// null.
    /// </summary>
    private CharacterSelectionPreviewMetadata? CurrentPreview =>
        _previews.Length == 0 ? null : _previews[Math.Clamp(_previewIndex, 0, _previews.Length - 1)] is { Id: var id } preview && id != Guid.Empty ? preview : null;

    /// <summary>
    /// Blank names give null, as does a name that no class info matches.
    /// </summary>
    private static MenuClassInfo ClassInfoFor(string className) => string.IsNullOrWhiteSpace(className)
        ? null
        : MenuContent.Current.Classes.FirstOrDefault(info => info.Matches(className));

    /// <summary>
    /// Thresholds are 75, 45 and 20; level 44 falls in the first-awakening tier.
    /// </summary>
    private static string TierOf(int level) => level >= 75
        ? Strings.MenuScene.TierSummit
        : level >= 45
            ? Strings.MenuScene.TierMastery
            : level >= 20
                ? Strings.MenuScene.TierFirstAwakening
                : Strings.MenuScene.TierBorrowedBody;

    private string RandomTip()
    {
        var tips = MenuContent.Current.Tips;
        // With no tips the result is an empty string.
        return tips.Count == 0 ? string.Empty : tips[_random.Next(tips.Count)];
    }

    private static MenuCharacterLook LookOf(CharacterSelectionPreviewMetadata preview)
    {
        // A null sprite becomes empty, null equipment gives no layers, and a null fragment maps
        // with an empty name and white colour.
        return new MenuCharacterLook(
            preview.Sprite ?? string.Empty,
            (preview.Equipment ?? Array.Empty<EquipmentFragment>())
                .Select(fragment => (Entities.Paperdolls.ForClassNamed(fragment?.Name ?? string.Empty, preview.Class), fragment?.RenderColor ?? Color.White))
                .ToList()
        );
    }

    public void ShowCharacters(IReadOnlyList<CharacterSelectionPreviewMetadata> previews, string username)
    {
        var now = Now;
        // The selected Id is read before the list is replaced, so a change of selection can be
        // detected below.
        var selected = CurrentPreview?.Id;
        _previews = previews.ToArray();
        if (!string.IsNullOrWhiteSpace(username))
        {
            _sessionUsername = username;
        }

        _sessionActive = true;
        _forceCreation = false;
        _pendingAction = null;
        ClearBusy();
        // While joining a game the loading screen is left running and the welcome modal is not
        // opened.
        if (!Globals.JoiningGame)
        {
            MenuLoadingScreen.Stop();
            OuvrirBienvenueSiBesoin(now);
        }

        if (_pendingDeleteName != null)
        {
            // When the pending deleted Id still appears in the new list and a message is stored,
            // that message is shown; otherwise the generic deletion toast is.
            var deleted = _previews.Any(preview => preview.Id == _pendingDeleteId);
            Toast(deleted && _deleteMessage != null ? _deleteMessage : Strings.MenuScene.Deleted.ToString(_pendingDeleteName));
            _pendingDeleteName = null;
            _deleteMessage = null;
        }

        // Selects the first non-empty slot; when none exists FindIndex returns -1 and the index
        // becomes 0.
        _previewIndex = Math.Max(0, Array.FindIndex(_previews, preview => preview.Id != Guid.Empty));
        // Already on selection, there is no navigation or sound, and the stage replays its
        // appearance only when the chosen character changed.
        if (_screen == MenuScreen.Selection)
        {
            if (CurrentPreview is { } chosen && chosen.Id != selected)
            {
                Materialize(now);
            }

            return;
        }

        if (_screen is MenuScreen.Login or MenuScreen.Register)
        {
            Flash(0.22f, now);
        }

        Sound("menu_open.wav");
        Go(MenuScreen.Selection, now);
    }

    public void ShowCreation(bool force)
    {
        var now = Now;
        _forceCreation = force;
        _sessionActive = true;
        _pendingAction = null;
        ClearBusy();
        OuvrirBienvenueSiBesoin(now);
        if (_screen is MenuScreen.Login or MenuScreen.Register)
        {
            Flash(0.22f, now);
        }

        // The account-created toast appears once, on the first creation screen after registering.
        if (_cameFromRegistration)
        {
            _cameFromRegistration = false;
            Toast(Strings.MenuScene.AccountCreated);
        }

        Sound("menu_open.wav");
        Go(MenuScreen.Creation, now);
    }

    private void OnCharacterScreen(MenuScreen previous, MenuScreen screen, long now)
    {
        var character = screen is MenuScreen.Selection or MenuScreen.Creation;
        // The header fades in after a 200 ms delay only when arriving from a non-character screen,
        // not when switching between selection and creation.
        var entering = character && previous is not (MenuScreen.Selection or MenuScreen.Creation);
        _stageAlpha.Set(character ? 1 : 0, now, 500);
        _headerAlpha.Set(character ? 1 : 0, now, 350, entering ? 200 : 0);
        _headerSlide.Set(character ? 1 : 0, now, 500, entering ? 200 : 0, MenuDraw.EaseSlide);
        _selectionAlpha.Set(screen == MenuScreen.Selection ? 1 : 0, now, 350);
        _ficheSlide.Set(screen == MenuScreen.Selection ? 1 : 0, now, 550, Ease: MenuDraw.EaseSlide);
        _creationAlpha.Set(screen == MenuScreen.Creation ? 1 : 0, now, 350);
        // Tweens are retargeted on every call, but the setup below runs only on a real change into
        // a character screen.
        if (previous == screen || !character)
        {
            return;
        }

        _lastCharacterScreen = screen;
        Materialize(now);
        if (screen != MenuScreen.Creation)
        {
            return;
        }

        _classes = BuildClasses();
        // Keeps the previous class choice if it is still in range; an empty list clamps it to 0.
        _classIndex = Math.Clamp(_classIndex, 0, Math.Max(0, _classes.Count - 1));
        // One shift tween is created per list row, so the count follows ListRows and therefore
        // CreatorMode.
        _classShift = Enumerable.Range(0, ListRows).Select(_ => new SceneTween(0f)).ToArray();
        ((Label)_characterName).Text = string.Empty;
        _creationError = string.Empty;
        SelectClass(_classIndex, now, sound: false);
    }

    /// <summary>
    /// Restarts the appearance timer from now and sets the stage direction to 0.
    /// </summary>
    private void Materialize(long now)
    {
        _materializedAt = now;
        _stage.Direction = 0;
    }
}
