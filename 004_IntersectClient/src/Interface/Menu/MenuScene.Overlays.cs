/*
 * Draws the menu's overlay layer and handles its input: the status chips at top right, the paged
 * news card, the footer with the version and key hints, the toast, and the confirmation dialogs.
 * Each draw method reads an animated value at `now`, returns early once its alpha is near zero,
 * draws through MenuDraw and registers hit areas by string id through Hit. OnOverlayClick and
 * OnOverlayKey later act on those ids and keys. Dialog state is split: `_modal` is the dialog that
 * is open and takes input, while `_modalShown` is the one drawn, so a closing dialog keeps
 * rendering as it fades out. UpdateOverlays has to run every frame to fade the toast and to end
 * the run after a quit.
 */
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Control.EventArguments;
using Intersect.Client.Framework.Gwen.Input;
using Intersect.Client.Framework.Gwen.Renderer;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;
using Intersect.Client.Localization;
using Intersect.Network;

namespace Intersect.Client.Interface.Menu;

// The status chips, the news card, the footer, and the dialogs and toasts drawn over the menu.
internal sealed partial class MenuScene
{
    private void DrawChips(long now)
    {
        // Below the threshold nothing is drawn and no hit area is registered, so a hidden chip
        // cannot be clicked.
        var alpha = _chips.Value(now);
        if (alpha <= 0.001f)
        {
            return;
        }

        var right = MenuDraw.Width - 64f;
        // The chips slide down into place as they fade in: at alpha 0 they sit SwatchCut higher,
        // and at alpha 1 they rest at 48.
        var y = 48f - (1f - alpha) * SwatchCut;

        // Discord first — it stays put while the server state moves around it.
        var discord = MenuContent.Current.Discord;
        if (!string.IsNullOrWhiteSpace(discord))
        {
            var caption = MenuDraw.Upper(Strings.MenuScene.Discord);
            var captionWidth = MenuDraw.Measure(caption, MenuFont.Chakra, 15f, 0.16f).Width;
            // The width is 54 for the icon and left padding, plus the caption, plus 22 of right
            // padding; a 100-wide caption gives a 176-wide chip.
            var width = 54f + captionWidth + 22f;
            var x = right - width;
            Chip(x, y, width, 48f, alpha, IsHovered("chip:discord"));

            DrawSpeechIcon(x + 22f, y + SwatchGap, MenuDraw.Alpha(MenuDraw.White, alpha));
            MenuDraw.Text(caption, MenuFont.Chakra, 15f, x + 22f + 20 + SwatchCut, y, MenuDraw.Alpha(MenuDraw.White, alpha), MenuAlign.Left, 0.16f, 48f);
            Hit("chip:discord", x, y, width, 48f);
            // The status chip is laid out to the left of the Discord chip with a SwatchCut gap;
            // with no Discord link it right-aligns at Width - 64 instead.
            right = x - SwatchCut;
        }

        // For an instant after the click, whatever the last poll said, it is always "connecting…".
        var (text, color, pulses) = MainMenu.ActiveNetworkStatus switch
        {
            NetworkStatus.Online => (Strings.MenuScene.ServerOnline.ToString(), MenuDraw.Green, true),
            NetworkStatus.Connecting => (Strings.MenuScene.ServerConnecting.ToString(), MenuDraw.Ki, true),
            NetworkStatus.ServerFull => (Strings.MenuScene.ServerFull.ToString(), MenuDraw.Ki, false),
            NetworkStatus.VersionMismatch => (Strings.MenuScene.ServerVersion.ToString(), MenuDraw.Red, false),
            NetworkStatus.Offline or NetworkStatus.Failed or NetworkStatus.HandshakeFailure
                => (Strings.MenuScene.ServerOffline.ToString(), MenuDraw.Red, false),
            _ => (Strings.MenuScene.ServerConnecting.ToString(), MenuDraw.Steel, true),
        };

        // While a request is waiting and the server is not yet online, only the text and colour
        // are forced; `pulses` keeps the value the switch chose.
        if (Globals.WaitingOnServer && MainMenu.ActiveNetworkStatus != NetworkStatus.Online)
        {
            text = Strings.MenuScene.ServerConnecting;
            color = MenuDraw.Ki;
        }

        // "Online – Limited Access" is only worth saying if the server is actually answering; a dead
        // server is just a dead server.
        var reserved = !Globals.WaitingOnServer &&
                       MainMenu.ServerAdminOnly &&
                       MainMenu.ActiveNetworkStatus is NetworkStatus.Online or NetworkStatus.ServerFull;
        // A reserved server also stops pulsing, because the diamond then shows a steady state
        // rather than activity.
        if (reserved)
        {
            text = Strings.MenuScene.ServerReserved;
            color = MenuDraw.Ki;
            pulses = false;
        }

        // The player count is appended only when the server reports a positive maximum and the
        // text is not the reserved one, giving for example "Online — 12 / 50".
        if (!reserved &&
            !Globals.WaitingOnServer &&
            MainMenu.ServerMaxCount > 0 &&
            MainMenu.ActiveNetworkStatus is NetworkStatus.Online or NetworkStatus.ServerFull)
        {
            text = $"{text} — {MainMenu.ServerOnlineCount} / {MainMenu.ServerMaxCount}";
        }

        var statusLabel = MenuDraw.Upper(text);
        var textWidth = MenuDraw.Measure(statusLabel, MenuFont.Chakra, 15f, 0.16f).Width;
        // The status chip has 44 on the left for the diamond and 22 on the right around the
        // measured label.
        var statusWidth = 44f + textWidth + 22f;
        var statusX = right - statusWidth;

        Chip(statusX, y, statusWidth, 48f, alpha, false);

        // The pulse follows a cosine with a 2400 ms period and swings between 0.7 and 1.0; at now
        // = 1200 it reaches cos(π) = -1, so the pulse is 0.7.
        var pulse = pulses ? 0.85f + 0.15f * MathF.Cos(now / 2400f * MathF.PI * 2f) : 1f;
        if (MenuTextures.Radial is { } glow)
        {
            // The radial glow is drawn only when that texture is loaded, at 55% of the diamond's
            // opacity and offset by SwatchCut from the diamond's centre.
            MenuDraw.Texture(glow, statusX + 22f + 5f - SwatchCut, y + 24f - SwatchCut, 24f, 24f, MenuDraw.Alpha(color, 0.55f * alpha * pulse), GameBlendModes.None, 0f);
        }

        Diamond(statusX + 22f + 5f, y + 24f, 10f, MenuDraw.Alpha(color, alpha * pulse));

        MenuDraw.Text(statusLabel, MenuFont.Chakra, 15f, statusX + 22f + 10f + SwatchCut, y, MenuDraw.Alpha(MenuDraw.White, alpha), MenuAlign.Left, 0.16f, 48f);
    }

    /// <summary>
    /// A shared chip background: translucent glass plus a 1 px outline that turns orange when
    /// hovered, with both scaled by the chip's alpha.
    /// </summary>
    private static void Chip(float x, float y, float width, float height, float alpha, bool hovered)
    {
        MenuDraw.Glass(x, y, width, height, 0, MenuDraw.Rgba(10, 13, 22, 0.55f), alpha);
        OutlineRect(x, y, width, height, hovered ? MenuDraw.Rgba(255, 172, 82, 0.55f * alpha) : MenuDraw.Rgba(255, 255, 255, 0.12f * alpha), 1f);
    }

    // A speech bubble, stroked.
    private static void DrawSpeechIcon(float x, float y, Color color)
    {
        // Five strokes trace the bubble outline, with its tail running from (8, SwatchGap) down to
        // (3, 18); the two 2 px squares are the dots inside it.
        MenuDraw.Line(x + 3, y + 3, x + 17, y + 3, 2f, color);
        MenuDraw.Line(x + 17, y + 3, x + 17, y + SwatchGap, 2f, color);
        MenuDraw.Line(x + 17, y + SwatchGap, x + 8, y + SwatchGap, 2f, color);
        MenuDraw.Line(x + 8, y + SwatchGap, x + 3, y + 18, 2f, color);
        MenuDraw.Line(x + 3, y + 18, x + 3, y + 3, 2f, color);
        MenuDraw.Rect(x + 7, y + 7, 2f, 2f, color);
        MenuDraw.Rect(x + SwatchCut, y + 7, 2f, 2f, color);
    }

    private bool NewsVisible(long now)
    {
        // Uses the same condition as the early return in DrawNews, so callers can check visibility
        // without drawing.
        return _newsAlpha.Value(now) > 0.001f && MenuContent.Current.News.Count > 0;
    }

    private void DrawNews(long now)
    {
        var news = MenuContent.Current.News;
        var alpha = _newsAlpha.Value(now);
        if (alpha <= 0.001f || news.Count == 0)
        {
            return;
        }

        // Clamping the page means an out-of-range `_newsPage` shows the nearest entry instead of
        // indexing past the list.
        var entry = news[Math.Clamp(_newsPage, 0, news.Count - 1)];
        const float CardWidth = 540f;
        const float TextWidth = 374f;
        var lines = MenuDraw.Wrap(entry.Text, MenuFont.ChakraMedium, 17f, TextWidth, 0);
        // The text column needs 63 for the tag and title plus 24.65 per wrapped line. The body is
        // never shorter than the 92 px icon box; three lines give 136.95, which exceeds 92.
        var column = 63f + lines.Count * 24.65f;
        var bodyHeight = Math.Max(92f, column);
        var height = NavItemHeight + bodyHeight + 28f;
        var x = MenuDraw.Width - 64f - CardWidth;
        // The card's bottom is anchored 104 above the screen bottom and sinks 26 px as it fades
        // out; a taller body grows the card upward.
        var baseline = MenuDraw.Height - 104f - height + (1f - alpha) * 26f;

        GlassPanel(x, baseline, CardWidth, height, 20f, 0.58f, alpha, false);
        Hit("news:card", x, baseline, CardWidth, height);

        Diamond(x + 26f + 4, baseline + 22f + 17, 8f, MenuDraw.Alpha(MenuDraw.Gold, alpha));
        MenuDraw.Text(MenuDraw.Upper(Strings.MenuScene.News), MenuFont.Saira, 19f, x + 26f + 20, baseline + 22f, MenuDraw.Alpha(MenuDraw.White, alpha), MenuAlign.Left, 0.2f, 34f);

        // Pagination on the right, the arrows hugging it.
        var counter = $"{_newsPage + 1} / {news.Count}";
        // The counter is measured so the controls can be laid out from the right: the next arrow
        // sits 26 in from the edge, the counter 8 to its left, and the previous arrow 8 further
        // left.
        var counterWidth = MenuDraw.Measure(counter, MenuFont.Chakra, 15f, 0.08f).Width;
        var nextArrow = x + CardWidth - 26f - 34f;
        var slot = nextArrow - 8f - counterWidth;
        var prevArrow = slot - 8f - 34f;
        ArrowButton("news:prev", prevArrow, baseline + 22f, true, alpha);
        MenuDraw.Text(counter, MenuFont.Chakra, 15f, slot, baseline + 22f, MenuDraw.Alpha(MenuDraw.Steel, alpha), MenuAlign.Left, 0.08f, 34f);
        ArrowButton("news:next", nextArrow, baseline + 22f, false, alpha);

        // The icon and the text are both centred in the body column.
        var progress = _articleIn.Value(now);
        // The article content fades with both the card alpha and `_articleIn`, and slides in from
        // LabelPx to the left as progress reaches 1.
        var today = alpha * progress;
        var inset = (1f - progress) * LabelPx;
        var top = baseline + 22f + 34f + LabelPx;
        // Centres the 92 px icon box inside the body; when the body is exactly 92 the offset is
        // zero.
        var columnTop = top + (bodyHeight - 92f) / 2f;

        // SlotRamp fills the icon box from a 1 × 256 source strip stretched over it; every
        // position is converted to screen pixels through MenuDraw.Scale.
        MenuDraw.Renderer.DrawTexture(SlotRamp, 0f, 0f, 1f, 256f, (x + 26f + inset) * MenuDraw.Scale, columnTop * MenuDraw.Scale, 92f * MenuDraw.Scale, 92f * MenuDraw.Scale, MenuDraw.Alpha(Color.White, today));

        OutlineRect(x + 26f + inset, columnTop, 92f, 92f, MenuDraw.Rgba(255, 255, 255, 0.13f * today), 1f);

        // The "meteo" icon uses a dedicated texture, and any other icon is looked up as an item
        // texture. A lookup that returns null skips the icon but still draws the box.
        var icon = entry.Icon == "meteo" ? MenuTextures.WeatherIcon : GameContentManager.Current.GetTexture(TextureType.Item, entry.Icon);
        if (icon is not null)
        {
            DrawPixelArt(icon, x + 26f + inset + SwatchGap, columnTop + SwatchGap, 64f, 64f, today);
        }

        var textLeft = x + 140f + inset;
        // The text is centred against the body the same way as the icon; when the text is the
        // taller part, (bodyHeight - column) is zero.
        var textTop = top + (bodyHeight - column) / 2f;
        MenuDraw.Text(MenuDraw.Upper(Strings.MenuScene.NewsTag), MenuFont.Chakra, 13f, textLeft, textTop, MenuDraw.Alpha(MenuDraw.Gold, today), MenuAlign.Left, 0.22f, 13f);
        MenuDraw.Text(MenuDraw.Upper(entry.Title), MenuFont.Saira, 34f, textLeft, textTop + 21f, MenuDraw.Alpha(MenuDraw.White, today), MenuAlign.Left, 0.01f, 34f);
        for (var index = 0; index < lines.Count; index++)
        {
            MenuDraw.Text(lines[index], MenuFont.ChakraMedium, 17f, textLeft, textTop + 63f + index * 24.65f, MenuDraw.Alpha(MenuDraw.Mist, today), MenuAlign.Left, 0, 24.65f);
        }

        // While paused, the elapsed time is frozen at the pause moment, so the progress bar stops
        // instead of continuing to grow.
        var hold = _newsPausedAt >= 0 ? _newsPausedAt - _newsPageSince : now - _newsPageSince;
        // The bar fills over 7000 ms; after 3500 ms the fraction is 0.5.
        var fraction = MenuDraw.Clamp01(hold / 7000f);
        MenuDraw.Rect(x + 18f, baseline + height - 3f, CardWidth - 18f, 3f, MenuDraw.Rgba(255, 255, 255, 0.07f * alpha));

        // The bar starts 18 px in from the card edge, so its fill is 540 × fraction - 18. It only
        // appears once the fraction passes 18/540 ≈ 0.033.
        var fill = CardWidth * fraction - 18f;
        if (fill > 0 && KiRamp is { } ramp)
        {
            // The source offset crops the part of the ramp that would lie under the skipped 18 px;
            // at fraction 1 it is 18/540 × 255 ≈ 8.5, and the source width never drops below 1.
            var offset = 18f / (CardWidth * fraction) * 255f;
            MenuDraw.Renderer.DrawTexture(ramp, offset, 0, MathF.Max(1, 255f - offset), 1f, (x + 18f) * MenuDraw.Scale, (baseline + height - 3f) * MenuDraw.Scale, fill * MenuDraw.Scale, 3f * MenuDraw.Scale, MenuDraw.Alpha(Color.White, alpha));
        }
    }

    /// <summary>
    /// A 34 × 34 square button with a chevron; hovering changes both its outline and chevron
    /// colours, and its hit area covers the whole square.
    /// </summary>
    private void ArrowButton(string id, float x, float y, bool left, float alpha)
    {
        var hovered = IsHovered(id);
        MenuDraw.Rect(x, y, 34f, 34f, MenuDraw.Rgba(255, 255, 255, 0.05f * alpha));
        OutlineRect(x, y, 34f, 34f, hovered ? MenuDraw.Rgba(255, 172, 82, 0.6f * alpha) : MenuDraw.Rgba(255, 255, 255, 0.14f * alpha), 1f);
        Chevron(x + 17f, y + 17f, LabelPx, left, MenuDraw.Alpha(hovered ? MenuDraw.KiLight : MenuDraw.White, alpha), 2.6f);
        Hit(id, x, y, 34f, 34f);
    }

    /// <summary>
    /// Draws nearest-neighbour art with its destination rounded to whole pixels. With no source
    /// size given it crops a square of min(width, height) by the full height from the top-left,
    /// which for a strip is its first frame.
    /// </summary>
    private static void DrawPixelArt(IGameTexture texture, float x, float y, float width, float height, float alpha, float sourceX = 0, float sourceY = 0, float sourceWidth = -1, float sourceHeight = -1)
    {
        var renderer = MenuDraw.Renderer;
        // Filtering is switched off only for this draw and then set back to true afterwards,
        // whatever it was before.
        renderer.LinearFiltering = false;
        var cropWidth = sourceWidth > 0 ? sourceWidth : Math.Min(texture.Width, texture.Height);
        var cropHeight = sourceHeight > 0 ? sourceHeight : texture.Height;
        renderer.DrawTexture(texture, sourceX, sourceY, cropWidth, cropHeight, MathF.Round(x * MenuDraw.Scale), MathF.Round(y * MenuDraw.Scale), MathF.Round(width * MenuDraw.Scale), MathF.Round(height * MenuDraw.Scale), MenuDraw.Alpha(Color.White, alpha));
        renderer.LinearFiltering = true;
    }

    private void DrawFooter(long now)
    {
        var y = MenuDraw.Height - 34f;

        var version = _version.Value(now);
        if (version > 0.001f)
        {
            var versionY = y - 30f + 7.5f;
            var produces = MenuDraw.Upper(Strings.Main.GameName);
            // Text returns the drawn width, which places the diamond and the version string right
            // after the game name.
            var producesWidth = MenuDraw.Text(produces, MenuFont.Chakra, 15f, 96f, versionY, MenuDraw.Alpha(MenuDraw.Mist, version), MenuAlign.Left, 0.16f, 15f);
            Diamond(96f + producesWidth + SwatchCut + 2.5f, versionY + 7.5f, 5f, MenuDraw.Alpha(MenuDraw.Ki, version));
            MenuDraw.Text(MenuDraw.Upper(MenuContent.Current.Version), MenuFont.Chakra, 15f, 96f + producesWidth + 29f, versionY, MenuDraw.Alpha(MenuDraw.Steel, version), MenuAlign.Left, 0.16f, 15f);
        }

        var keys = _keys.Value(now);
        if (keys <= 0.001f)
        {
            return;
        }

        (string[] Keys, string Action)[] hints = _screen switch
        {
            MenuScreen.Login or MenuScreen.Register or MenuScreen.Forgot or MenuScreen.Credits => [([Strings.MenuScene.KeyTab], Strings.MenuScene.HintNextField), ([Strings.MenuScene.KeyEnter], Strings.MenuScene.HintConfirm), ([Strings.MenuScene.KeyEscape], Strings.MenuScene.HintBack)],
            MenuScreen.Selection when _previews.Length > 1 => [(["↑", "↓"], Strings.MenuScene.HintCharacters), (["←", "→"], Strings.MenuScene.HintTurn), ([Strings.MenuScene.KeyEnter], Strings.MenuScene.HintPlay), ([Strings.MenuScene.KeyEscape], Strings.MenuScene.HintLogout)],
            MenuScreen.Selection => [(["←", "→"], Strings.MenuScene.HintTurn), ([Strings.MenuScene.KeyEnter], Strings.MenuScene.HintPlay), ([Strings.MenuScene.KeyEscape], Strings.MenuScene.HintLogout)],
            MenuScreen.Creation when CreatorMode => [(["↑", "↓"], Strings.MenuScene.HintCoiffure), (["C"], Strings.MenuScene.HintCheveux), (["1-4"], Strings.MenuScene.HintPeau), (["←", "→"], Strings.MenuScene.HintTurn), ([Strings.MenuScene.KeyEscape], Strings.MenuScene.HintBack)],
            MenuScreen.Creation => [(["↑", "↓"], Strings.MenuScene.HintClass), (["1-4"], Strings.MenuScene.HintOutfit), (["←", "→"], Strings.MenuScene.HintTurn), ([Strings.MenuScene.KeyEscape], Strings.MenuScene.HintBack)],
            _ => [(["↑", "↓"], Strings.MenuScene.HintNavigate), ([Strings.MenuScene.KeyEnter], Strings.MenuScene.HintConfirm), ([Strings.MenuScene.KeyEscape], Strings.MenuScene.HintQuit)],
        };

        var hintY = y - 30f;
        // Lay runs twice with identical arithmetic: the first pass only measures to find the left
        // edge for the background, and the second draws on top of that background.
        float Lay(bool draw)
        {
            var cursor = MenuDraw.Width - 64f;
            // Hints are placed from right to left starting at Width - 64: each label first, then a
            // 10 px gap, then its keycaps 6 px apart, with 28 px between groups.
            for (var index = hints.Length - 1; index >= 0; index--)
            {
                var (keyGroup, action) = hints[index];
                var label = MenuDraw.Upper(action);
                var labelWidth = MenuDraw.Measure(label, MenuFont.Chakra, SwatchGap, 0.14f).Width;
                cursor -= labelWidth;
                if (draw)
                {
                    MenuDraw.Text(label, MenuFont.Chakra, SwatchGap, cursor, hintY, MenuDraw.Alpha(MenuDraw.Mist, keys), MenuAlign.Left, 0.14f, 30f);
                }

                cursor -= 10f;
                for (var key = keyGroup.Length - 1; key >= 0; key--)
                {
                    cursor -= KeyCapWidth(keyGroup[key]);
                    if (draw)
                    {
                        KeyCap(keyGroup[key], cursor, hintY, keys);
                    }

                    if (key > 0)
                    {
                        cursor -= 6f;
                    }
                }

                if (index > 0)
                {
                    cursor -= 28f;
                }
            }

            // Returns the leftmost x reached, which is where the first hint begins.
            return cursor;
        }

        var left = Lay(false);
        // The background is drawn from the measured left edge before the second pass, so the
        // keycaps and labels end up above it.
        MenuDraw.Bevel(left - LabelPx, hintY - 6f, MenuDraw.Width - 64f - left + 32f, 42f, 8f, MenuDraw.Alpha(MenuDraw.Night, 0.68f * keys));
        Lay(true);
    }

    private void Toast(string message)
    {
        // UpdateOverlays fades the toast 3200 ms after `_toastAt`; a new toast restarts both the
        // text and that timer.
        var now = Now;
        _toastText = message;
        _toastAt = now;
        _toastAlpha.Set(1, now, 250f, 0);
    }

    private void OpenModal(ModalKind kind, long now, bool sound = true)
    {
        // Setting `_modalShown` along with `_modal` chooses what DrawModal renders; CloseModal
        // clears only `_modal`, so the dialog stays drawn while it fades.
        _modal = kind;
        _modalShown = kind;
        // The name of the current preview is captured at opening time for the delete title, and is
        // empty when there is no preview.
        _modalName = CurrentPreview?.Name ?? string.Empty;
        _modalAlpha.Set(1, now, 250f, 0);
        _modalLift.Set(1, now, 350f, 0, MenuDraw.EaseSlide);
        if (sound)
        {
            Sound("menu_open.wav");
        }

        // Nothing under the dialog takes the keyboard while it is open.
        foreach (var field in _fields)
        {
            if (field.HasFocus)
            {
                field.Blur();
            }
        }
    }

    private void CloseModal(long now, bool sound = true)
    {
        // Closing when nothing is open does nothing, so repeated calls neither replay the sound
        // nor restart the fade.
        if (_modal == ModalKind.None)
        {
            return;
        }

        if (sound)
        {
            Sound("menu_back.wav");
        }

        if (_modal == ModalKind.Bienvenue)
        {
            // Every close of the Bienvenue dialog that passes through here calls RetenirBienvenue,
            // whether it came from the cancel button or from a key.
            RetenirBienvenue();
        }

        _modal = ModalKind.None;
        _modalAlpha.Set(0, now, 250f, 0);
        _modalLift.Set(0, now, 350f, 0, MenuDraw.EaseSlide);
    }

    private void StartQuit(long now)
    {
        // The dialog closes silently so that only one back sound plays. The screen then fades to
        // black over 700 ms, and UpdateOverlays stops the run once `_quitAt`, 2000 ms later, has
        // passed.
        CloseModal(now, false);
        Sound("menu_back.wav");
        _quitting = true;
        _quitAt = now + 2000;
        _black.Set(1, now, 700f, 0);
        _farewell.Set(1, now, PanelWidth, 300f);
    }

    private void UpdateOverlays(long now)
    {
        // Checking Target > 0 means the fade-out is started only once and not restarted every
        // frame.
        if (_toastAlpha.Target > 0 && now - _toastAt > 3200)
        {
            _toastAlpha.Set(0, now, 250f, 0);
        }

        if (_quitting && now >= _quitAt)
        {
            // Clearing Globals.IsRunning is how the quit sequence ends the run after the farewell.
            Globals.IsRunning = false;
        }
    }

    // ------------------------------------------------------------------ dialogs & toasts

    private bool OnOverlayClick(string id, long now)
    {
        // Returns true when the id belongs to the overlay. The backdrop case only consumes the
        // click, so nothing under an open dialog reacts to it.
        switch (id)
        {
            case "modal:backdrop":
                return true;
            case "modal:cancel":
                CloseModal(now);
                return true;
            case "modal:bienvenue:case":
                Sound("menu_click.wav");
                _bienvenueNePlus = !_bienvenueNePlus;
                return true;
            case "modal:discord":
                Sound("menu_click.wav");
                OpenLink(MenuContent.Current.Discord);
                return true;
            case "modal:confirm":
                // Confirm acts according to the open dialog; any other kind does nothing, but the
                // click is still consumed.
                switch (_modal)
                {
                    case ModalKind.Quit:
                        StartQuit(now);
                        break;
                    case ModalKind.Delete:
                        ConfirmDelete(now);
                        break;
                }

                return true;
        }

        return false;
    }

    private bool OnOverlayKey(Keys key, long now)
    {
        // During the quit sequence every key is swallowed, so nothing can interrupt it.
        if (_quitting)
        {
            return true;
        }

        if (_modal == ModalKind.None)
        {
            return false;
        }

        // Escape, Return and Space all close the dialog, and none of them confirms it. Every key
        // is consumed while a dialog is open.
        switch (key)
        {
            case Keys.Escape:
            case Keys.Return:
            case Keys.Space:
                CloseModal(now);
                break;
        }

        return true;
    }

    private bool OverlaysVisible(long now)
    {
        // Stays true throughout both fade-outs, so the overlay keeps being drawn until it is fully
        // gone.
        return _modalAlpha.Value(now) > 0.001f || _toastAlpha.Value(now) > 0.001f;
    }

    private void DrawOverlays(long now)
    {
        // The toast is drawn first, so an open dialog covers it.
        DrawToast(now);
        DrawModal(now);
    }

    // The toast carries no tick.
    private void DrawToast(long now)
    {
        var alpha = _toastAlpha.Value(now);
        if (alpha <= 0.001f || _toastText.Length == 0)
        {
            return;
        }

        // The toast is 25 + text + 26 wide and centred horizontally; its bottom edge is 128 above
        // the screen bottom, and it sinks LabelPx as it fades.
        var textWidth = MenuDraw.Measure(_toastText, MenuFont.ChakraMedium, 19f, 0).Width;
        var width = 25f + textWidth + 26f;
        var x = MenuDraw.Width / 2f - width / 2;
        var y = MenuDraw.Height - 128 - 58.6f + (1f - alpha) * LabelPx;
        MenuDraw.Glass(x, y, width, 58.6f, 0, MenuDraw.Rgba(10, 13, 22, 0.82f), alpha);
        MenuDraw.Rect(x, y, 3f, 58.6f, MenuDraw.Alpha(MenuDraw.KiLight, alpha));
        MenuDraw.Text(_toastText, MenuFont.ChakraMedium, 19f, x + 25f, y + LabelPx, MenuDraw.Alpha(MenuDraw.White, alpha), MenuAlign.Left, 0, 26.6f);
    }

    // The quit and delete confirmations share one dialog; the welcome has its own.
    private void DrawModal(long now)
    {
        var alpha = _modalAlpha.Value(now);
        if (alpha <= 0.001f)
        {
            return;
        }

        // While a closed dialog is still fading, `_hitsEnabled` is false, so its buttons register
        // no hit areas. Both return paths set it back to true for whatever is drawn later.
        _hitsEnabled = _modal != ModalKind.None;
        MenuDraw.Rect(0, 0, MenuDraw.Width, MenuDraw.Height, MenuDraw.Rgba(4, 6, 11, 0.5f * alpha));
        // The backdrop hit covers the whole screen, so clicks outside the panel reach
        // OnOverlayClick as "modal:backdrop".
        Hit("modal:backdrop", 0, 0, MenuDraw.Width, MenuDraw.Height);
        if (_modalShown == ModalKind.Bienvenue)
        {
            DrawBienvenue(now, alpha);
            _hitsEnabled = true;
            return;
        }

        var deleting = _modalShown == ModalKind.Delete;
        var title = deleting ? Strings.MenuScene.DeleteTitle.ToString(_modalName) : Strings.MenuScene.QuitTitle.ToString();
        var body = deleting ? Strings.MenuScene.DeleteText.ToString() : Strings.MenuScene.QuitText.ToString();
        var confirm = deleting ? Strings.MenuScene.Delete.ToString() : Strings.MenuScene.QuitConfirm.ToString();
        var cancel = deleting ? Strings.MenuScene.Keep.ToString() : Strings.MenuScene.Stay.ToString();
        var lines = MenuDraw.Wrap(body, MenuFont.ChakraMedium, 20f, 540f, 0);
        // The height is 115.1 for the title, 29 per body line, a 32 gap, 64 for the buttons and 42
        // of bottom padding; two lines give 311.1.
        var height = 115.1f + lines.Count * 29 + 32f + 64f + 42f;
        var x = MenuDraw.Width / 2f - 320f;
        // The 640-wide panel is centred and rises 18 px into place as `_modalLift` goes from 0 to
        // 1.
        var y = MenuDraw.Height / 2f - height / 2f + (1f - _modalLift.Value(now)) * 18f;
        GlassPanel(x, y, 640f, height, 26f, 0.8f, alpha, true);

        var left = x + 50f;
        var cursor = y + PanelPadX;
        PanelTitle(title, left, cursor, 540f, alpha, 58f);
        cursor += 69.1f;
        for (var index = 0; index < lines.Count; index++)
        {
            MenuDraw.Text(lines[index], MenuFont.ChakraMedium, 20f, left, cursor + index * 29, MenuDraw.Alpha(MenuDraw.Mist, alpha), MenuAlign.Left, 0, 29f);
        }

        cursor += lines.Count * 29 + 32;
        // Confirm is drawn as the hollow button and cancel as the filled one beside it, LabelPx to
        // the right of confirm.
        Hollow("modal:confirm", left, cursor, 262f, 64f, confirm, 30f, alpha, LabelPx, true);
        Cta("modal:cancel", left + 262f + LabelPx, cursor, 262f, 64f, cancel, 30f, alpha, now, true, 0f);
        _hitsEnabled = true;
    }

    public bool TryShowErrorInline(string message)
    {
        // Returns true when the message is shown on a menu panel, and false when the caller has to
        // show it some other way.
        var now = Now;

        // A server error ends the busy state; anything it does after runs with the request done.
        _pendingAction = null;
        ClearBusy();

        // A failure while the loading screen is up, before joining, takes the loading screen down
        // and is left to be shown elsewhere.
        if (MenuLoadingScreen.IsActive && !Globals.JoiningGame)
        {
            MenuLoadingScreen.Stop();
            return false;
        }

        // Deleting has no panel of its own; it reads like the panel it was asked on, in front of it.
        if (_pendingDeleteName is not null && _screen == MenuScreen.Selection)
        {
            // The message is stored on the selection screen instead of moving to another panel.
            _deleteMessage = message;
            return true;
        }

        // With the password change open over the menu, the refusal is shown on the forgot panel.
        if (_screen == MenuScreen.Overlay && _mainMenu.IsPasswordChangeOpen)
        {
            // The screen switches to the forgot panel first, so the failure is attached to a panel
            // that is visible.
            Go(MenuScreen.Forgot, now, false);
            Fail(Panel.Forgot, message, now);
            return true;
        }

        switch (_screen)
        {
            case MenuScreen.Login:
                Fail(Panel.Login, message, now);
                return true;
            case MenuScreen.Register:
                Fail(Panel.Register, message, now);
                return true;
            case MenuScreen.Forgot:
                Fail(Panel.Forgot, message, now);
                return true;
            case MenuScreen.Creation:
                FailCreation(message, now);
                return true;
            default:
                return false;
        }
    }

    public void OnServerReset()
    {
        // Same reset as an error: the pending action and busy state are cleared. The loading
        // screen is stopped only while the game is not being joined.
        _pendingAction = null;
        ClearBusy();

        // A loading screen already joining the game is left to finish.
        if (!Globals.JoiningGame)
        {
            MenuLoadingScreen.Stop();
        }
    }

    public void ShowMain()
    {
        var now = Now;

        // The intro is not cut short.
        if (_screen is MenuScreen.Intro or MenuScreen.Schedule)
        {
            return;
        }

        _pendingAction = null;
        ClearBusy();
        Go(MenuScreen.Main, now, false);
    }

    // ------------------------------------------------------------------ driver hooks

    public void ShowLogin()
    {
        // From the intro or schedule screens the intro is marked as played, so the login screen
        // appears at once.
        var now = Now;
        if (_screen is MenuScreen.Intro or MenuScreen.Schedule)
        {
            // The intro is skipped and the logo shown settled rather than timed.
            _introPlayed = true;
            // The black cover is snapped away instead of faded, and the logo is shown already
            // settled unless it is visible.
            _black.Snap(0);
            if (!_logo.IsVisible)
            {
                _logo.ShowSettled(now);
            }
        }

        Go(MenuScreen.Login, now, false);
    }

    public void ShowForgot()
    {
        Go(MenuScreen.Forgot, Now, true);
    }

    public void ShowRegister()
    {
        Go(MenuScreen.Register, Now, true);
    }

}
