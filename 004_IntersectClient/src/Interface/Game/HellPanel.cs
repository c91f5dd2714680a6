/*
 * Keeps a centred notice card near the top of the screen with the detention time left and the
 * bail. Update is meant to be called repeatedly. It hides the card when there is no player or the
 * player is not detained. Otherwise it rewrites the two labels, sizes the card to fit the wider
 * label plus padding (with a minimum width), and centres both the card and the labels. SetText
 * only re-measures a label when its text actually changed.
 */
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.Gwen;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.General;
using Intersect.Client.Interface.Shared;
using Intersect.Client.Localization;
using Intersect.Config;

using Color = Intersect.Color;

namespace Intersect.Client.Interface.Game;

/// <summary>
/// A notice pinned near the top of the screen while the player is detained,
/// showing the time left and the bail.
/// </summary>
public sealed class HellPanel
{
    private const int MinWidth = 320;

    private const int PaddingX = 24;

    private const int Height = 54;

    private const int Top = 112;

    private static readonly Color Red = new(255, 232, 64, 64);

    private static readonly Color LightGrey = new(255, 196, 204, 220);

    private readonly Canvas _canvas;

    private readonly ImagePanel _panel;

    private readonly Label _sentence;

    private readonly Label _bail;

    /// <summary>
    /// Gives other code in the assembly the card control itself.
    /// </summary>
    internal Base Fenetre => _panel;

    public HellPanel(Canvas canvas)
    {
        _canvas = canvas;

        _panel = new ImagePanel(canvas, nameof(HellPanel))
        {
            Texture = Globals.ContentManager.GetTexture(TextureType.Gui, "galvoria_card.png"),
            TextureNinePatchMargin = new Margin(8),
            // Passive: Base self-adds a hover handler that would swallow
            // clicks on whatever sits under it.
            MouseInputEnabled = false,
            IsHidden = true,
        };

        _sentence = new Label(_panel, "HellSentence", false)
        {
            Font = Globals.ContentManager.GetFont("rajdhanibold"),
            FontSize = 14,
            AutoSizeToContents = true,
            MouseInputEnabled = false,
        };
        _sentence.SetTextColor(Red, ComponentState.Normal);

        _bail = new Label(_panel, "HellBail", false)
        {
            Font = Globals.ContentManager.GetFont("chakrapetch"),
            FontSize = 10,
            AutoSizeToContents = true,
            MouseInputEnabled = false,
        };
        _bail.SetTextColor(LightGrey, ComponentState.Normal);
    }

    public void Update()
    {
        var me = Globals.Me;
        if (me is null || !me.IsDetained)
        {
            _panel.IsHidden = true;
            return;
        }

        var isPrison = me.DetentionPlace == DetentionPlace.Prison;

        var remaining = me.HellSentenceRemainingMs;
        var minutes = remaining / 60_000;
        // 95000 ms gives 1 minute and 95 % 60 = 35 seconds, shown as "01:35".
        var seconds = (remaining / 1000) % 60;

        SetText(
            _sentence,
            (isPrison ? Strings.Hell.PrisonSentence : Strings.Hell.Sentence)
            .ToString($"{minutes:00}:{seconds:00}")
        );
        SetText(
            _bail,
            (isPrison ? Strings.Hell.PrisonBail : Strings.Hell.Bail)
            .ToString(MarketWindow.FormatAmount(me.HellBail))
        );

        // Labels 200 and 150 wide give max(320, 248) = 320. A 300-wide label gives 348.
        var width = Math.Max(
            MinWidth,
            Math.Max(_sentence.Width, _bail.Width) + PaddingX * 2
        );
        // Recomputed on every call, so the card stays centred when the canvas width changes.
        _panel.SetBounds((_canvas.Width - width) / 2, Top, width, Height);
        _sentence.SetPosition((width - _sentence.Width) / 2, 6);
        _bail.SetPosition((width - _bail.Width) / 2, 30);
        _panel.IsHidden = false;
    }

    private static void SetText(Label label, string text)
    {
        if (label.Text == text)
        {
            return;
        }

        label.Text = text;
        // Measures right away, so the widths Update reads just after this reflect the new text.
        label.SizeToContents();
    }
}
