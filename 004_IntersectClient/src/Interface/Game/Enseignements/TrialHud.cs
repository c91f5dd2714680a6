/*
 * Draws a full-canvas overlay that shows the running trial and, after it ends, a fading result
 * banner. Update is called each frame: it matches the parent's size, sets visibility from
 * MasterTrial, and shows the leave button only while a trial is in progress. Render then draws the
 * panel through DrawPanel, which stacks one row per objective with DrawObjective. It also places
 * the leave button from the panel's bounds, publishes the panel's bottom in ReservedBottom, and
 * draws the banner through DrawResult when a result is visible.
 */
namespace Intersect.Client.Interface.Game.Enseignements;

using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.General;
using Intersect.Client.Interface.Game.Techniques;
using Intersect.Client.Localization;
using Intersect.Framework.Core;
using Intersect.GameObjects;
using Intersect.Network.Packets.Server;
using Renderer = Intersect.Client.Framework.Gwen.Renderer.Base;
using Skin = Intersect.Client.Framework.Gwen.Skin.Base;

/// <summary>The trial timer and objective checklist, plus the result banner once the trial ends.</summary>
internal sealed class TrialHud : Base
{

    /// <summary>
    /// Width in design units, scaled through d.L. DrawPanel centres the panel on design x 800.
    /// </summary>
    private const float PanelWidth = 560f;

    /// <summary>
    /// The button is created on the canvas rather than inside the HUD, so it is a separate control.
    /// The HUD drives its visibility in Update and its bounds in Render.
    /// </summary>
    private readonly TrialLeaveButton _leave;

    public TrialHud(Canvas canvas) : base(canvas, nameof(TrialHud))
    {
        // The HUD spans the whole canvas, so it takes no mouse or keyboard input of its own. Only
        // the leave button is clickable.
        MouseInputEnabled = false;
        KeyboardInputEnabled = false;
        IsHidden = true;
        SetBounds(0, 0, canvas.Width, canvas.Height);

        _leave = new TrialLeaveButton(canvas);
    }

    protected override bool ShouldClip => false;

    /// <summary>The bottom edge of the trial panel; zero while no trial is running.</summary>
    internal static int ReservedBottom { get; private set; }

    public void Update()
    {
        // Follows the parent's size whenever it changes, so design coordinates keep scaling to the
        // current screen.
        if (Parent is { } parent && (Width != parent.Width || Height != parent.Height))
        {
            SetBounds(0, 0, parent.Width, parent.Height);
        }

        // Shown only while a player exists and either a trial is running or a result is still
        // inside its display window.
        IsHidden = Globals.Me == null || (!MasterTrial.InTrial && !MasterTrial.ResultVisible(out _));
        // The leave button stays hidden during the result-only phase after a trial ends.
        _leave.IsHidden = IsHidden || !MasterTrial.InTrial;
        // Render sets ReservedBottom only while a trial packet exists. Resetting it here keeps a
        // stale bottom edge from outliving the trial.
        if (!MasterTrial.InTrial)
        {
            // No trial → nothing is reserved.
            ReservedBottom = 0;
        }
    }

    protected override void Render(Skin skin)
    {
        base.Render(skin);
        if (IsHidden)
        {
            return;
        }

        var renderer = skin.Renderer;
        // d maps the design coordinate space onto the HUD's actual size. Every position and font
        // size below goes through it.
        var d = CharteScreen.Design.For(Width, Height);
        var trial = MasterTrial.Current;
        if (trial != null)
        {
            // The panel is drawn first because the leave button takes its place from the panel: 8
            // units right of its edge, level with its top, 118 by 44 units.
            var panel = DrawPanel(renderer, d, trial);
            // The leave button sits just right of the panel.
            _leave.Place(new Framework.GenericClasses.Rectangle(panel.Right + d.L(8), panel.Y, d.L(118), d.L(44)));
            ReservedBottom = panel.Bottom;
        }

        // The banner is drawn after the panel, so it paints over the panel if both are visible.
        // Its opacity comes from the result's age.
        if (MasterTrial.ResultVisible(out var age) &&
            MasterTrial.Result is { } result)
        {
            DrawResult(renderer, d, result, MasterTrial.ResultFade(age));
        }
    }

    /// <summary>
    /// Master 0, or any value outside TeachingMaster, falls back to gold. Master 0 is excluded even
    /// if the enum defines it.
    /// </summary>
    private static Color MasterColor(int master) =>
        Enum.IsDefined((TeachingMaster)master) && master != 0
            ? TeachingTexts.Of((TeachingMaster)master).Color
            : TechniqueArt.Gold;

    /// <summary>
    /// Uses the same rule as MasterColor, but the fallback is an empty name.
    /// </summary>
    private static string MasterName(int master) =>
        Enum.IsDefined((TeachingMaster)master) && master != 0
            ? TeachingTexts.Of((TeachingMaster)master).Name
            : string.Empty;

    /// <summary>Draws the panel: master, name, clock and checklist; returns its bounds.</summary>
    private static Framework.GenericClasses.Rectangle DrawPanel(
        Renderer renderer, CharteScreen.Design d, TeachingTrialPacket trial
    )
    {
        var color = MasterColor(trial.Master);
        // Null objectives count as an empty list. The panel then holds only its header plus
        // padding: 70 + 12 units.
        var lines = trial.Objectives ?? Array.Empty<TeachingTrialObjective>();

        // Height is 70 for the header, 38 per bar row, 28 per plain row and 12 of padding. For
        // example, two kill rows with a Max and one plain row give 70 + 38 + 38 + 28 + 12 = 186
        // units. These sizes must match what DrawObjective returns.
        var height = d.L(70);
        foreach (var line in lines)
        {
            height += d.L(IsBar(line) ? 38 : 28);
        }
        height += d.L(12);

        var width = d.L(PanelWidth);
        // The panel is centred horizontally on design x 800 and sits 18 units below the top.
        var panel = new Framework.GenericClasses.Rectangle(d.X(800) - width / 2, d.Y(18), width, height);
        TechniqueArt.FillVertical(renderer, panel, new Color(236, 6, 8, 14), new Color(200, 6, 8, 14));
        TechniqueArt.Outline(renderer, panel, TechniqueArt.Line2);
        // A master-coloured accent strip across the top, at least 2 pixels thick at any scale.
        // Below it, a 48-unit tint fades from 12% opacity to transparent.
        TechniqueArt.Fill(renderer, new Framework.GenericClasses.Rectangle(panel.X, panel.Y, panel.Width, Math.Max(2, d.L(3))), color);
        TechniqueArt.FillVertical(
            renderer,
            new Framework.GenericClasses.Rectangle(panel.X + 1, panel.Y + d.L(3), panel.Width - 2, d.L(48)),
            TechniqueArt.Alpha(color, 0.12f), TechniqueArt.Alpha(color, 0f)
        );

        var left = panel.X + d.L(18);
        // The eyebrow line puts the master's name into the localized text, upper-cased. An unknown
        // master passes an empty name.
        TechniqueArt.Spaced(
            renderer, TechniqueArt.Label, d.Pt(12),
            Strings.TrialHud.Eyebrow.ToString(MasterName(trial.Master)).ToUpperInvariant(),
            left, panel.Y + d.L(18), d.Em(0.18f, 12), color
        );

        var name = trial.Name.ToUpperInvariant();
        // The name is measured so its vertical centre lands 47 units below the panel top.
        var nameSize = TechniqueArt.Measure(renderer, TechniqueArt.Display, d.Pt(24), name);
        TechniqueArt.Styled(
            renderer, TechniqueArt.Display, d.Pt(24), name,
            left, panel.Y + d.L(47) - nameSize.Y / 2,
            new TechniqueArt.Stops(TechniqueArt.White, 0.4f, TechniqueArt.Mix(color, TechniqueArt.White, 0.55f), 1f, color)
        );

        var left_ms = MasterTrial.RemainingMs;
        // Urgent at 10,000 ms or less, which includes zero and any negative remainder.
        var urgent = left_ms <= 10000;
        // When urgent, alpha follows 0.6 + 0.4·sin(ms/120), swinging between 0.2 and 1.0 about
        // every 754 ms, so the red clock pulses.
        var urgentAlpha = urgent ? 0.6f + 0.4f * MathF.Sin(Timing.Global.MillisecondsUtc / 120f) : 1f;
        var timerColor = urgent ? TechniqueArt.Alpha(TechniqueArt.Red, urgentAlpha) : TechniqueArt.Gold;
        var rightEdge = panel.Right - d.L(18);
        TechniqueArt.TextRight(renderer, TechniqueArt.Label, d.Pt(12), Strings.TrialHud.Hourglass.ToString(), rightEdge, panel.Y + d.L(18), TechniqueArt.Dim);
        TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, d.Pt(24), MasterTrial.Clock(left_ms), rightEdge, panel.Y + d.L(45), timerColor);

        // A 1-pixel divider at 66 units, just above where the rows start at 70.
        TechniqueArt.Fill(renderer, new Framework.GenericClasses.Rectangle(panel.X + d.L(14), panel.Y + d.L(66), panel.Width - d.L(28), 1), TechniqueArt.Line);

        var top = panel.Y + d.L(70);
        // Each row returns the top of the next one. The stacked heights must equal those summed
        // above, or rows spill past the panel's bottom.
        foreach (var line in lines)
        {
            top = DrawObjective(renderer, d, line, left, panel.Right - d.L(18), top, color);
        }

        return panel;
    }

    /// <summary>
    /// A row gets a progress bar for Meter and Exchange objectives, and for Kill only when Max is
    /// positive. A Kill row without a Max is a plain counter.
    /// </summary>
    private static bool IsBar(TeachingTrialObjective line) =>
        (TrialObjectiveKind)line.Kind is TrialObjectiveKind.Meter or TrialObjectiveKind.Exchange ||
        (line.Kind == (int)TrialObjectiveKind.Kill && line.Max > 0);

    private static int DrawObjective(
        Renderer renderer, CharteScreen.Design d, TeachingTrialObjective line, int left, int right, int top, Color color
    )
    {
        var centre = top + d.L(14);
        var box = d.L(12);
        var check = new Framework.GenericClasses.Rectangle(left, centre - box / 2, box, box);
        // A bonus objective gets a gold checkbox outline while it is not yet done.
        var edge = line.Bonus ? TechniqueArt.Gold : TechniqueArt.Line2;
        if (line.Done)
        {
            TechniqueArt.Fill(renderer, check, TechniqueArt.Green);
            TechniqueArt.Glow(renderer, check.X + box / 2f, centre, box * 1.2f, TechniqueArt.Alpha(TechniqueArt.Green, 0.35f));
        }
        else
        {
            TechniqueArt.Fill(renderer, check, new Color(255, 10, 14, 24));
            TechniqueArt.Outline(renderer, check, edge);
        }

        var labelLeft = left + box + d.L(10);
        var afterPrefix = labelLeft;
        // For bonus rows, the width returned by drawing the gold prefix moves the label right so
        // the two do not overlap.
        if (line.Bonus)
        {
            afterPrefix += TechniqueArt.TextMiddle(
                renderer, TechniqueArt.Heavy, d.Pt(12.5f), Strings.TrialHud.BonusPrefix.ToString(), labelLeft, centre, TechniqueArt.Gold
            );
        }

        TechniqueArt.TextMiddle(
            renderer, TechniqueArt.Body, d.Pt(13), line.Label, afterPrefix, centre,
            line.Done ? TechniqueArt.Soft : TechniqueArt.Text
        );

        string value;
        // The value text is "3/10" for a Kill with Max 10, a bare count for a Kill without Max,
        // and "42 %" for Exchange or Meter. Other kinds get no value text.
        switch ((TrialObjectiveKind)line.Kind)
        {
            case TrialObjectiveKind.Kill:
                value = line.Max > 0 ? $"{line.Current}/{line.Max}" : line.Current.ToString();

                break;
            case TrialObjectiveKind.Exchange:
            case TrialObjectiveKind.Meter:
                value = $"{line.Current} %";

                break;
            default:
                value = string.Empty;

                break;
        }
        if (value.Length > 0)
        {
            TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, d.Pt(15), value, right, centre, TechniqueArt.Text);
        }

        // Plain rows end here, 28 units tall, matching the height sum in DrawPanel.
        if (!IsBar(line))
        {
            return top + d.L(28);
        }

        // Kill rows use Current / Max, where a Max below 1 is treated as 1. Other bar kinds treat
        // Current as a percentage. Both are clamped to 0–1: 3 of 10 gives 0.3, and a Meter at 150
        // gives 1.
        var fraction = (TrialObjectiveKind)line.Kind == TrialObjectiveKind.Kill
            ? Math.Clamp(line.Current / (float)Math.Max(1, line.Max), 0f, 1f)
            : Math.Clamp(line.Current / 100f, 0f, 1f);
        // The bar starts under the label rather than the checkbox, 27 units down, and is at least
        // 3 pixels tall.
        var barRect = new Framework.GenericClasses.Rectangle(labelLeft, top + d.L(27), right - labelLeft, Math.Max(3, d.L(5)));
        TechniqueArt.Fill(renderer, barRect, new Color(255, 10, 14, 24));
        TechniqueArt.Outline(renderer, barRect, TechniqueArt.Line);
        // The fill is inset 1 pixel inside the outline and its width is truncated. With an inner
        // width of 400 and a fraction of 0.3, it is 120 pixels.
        var fill = new Framework.GenericClasses.Rectangle(barRect.X + 1, barRect.Y + 1, (int)((barRect.Width - 2) * fraction), barRect.Height - 2);
        // An empty fill is skipped entirely, so zero progress shows only the empty track.
        if (fill.Width > 0)
        {
            // Exchange bars are always red. Other bars use the master's colour, shaded from dark
            // to light along the bar.
            var fillColor = (TrialObjectiveKind)line.Kind == TrialObjectiveKind.Exchange ? TechniqueArt.Red : color;
            TechniqueArt.FillHorizontal(
                renderer, fill,
                TechniqueArt.Mix(fillColor, TechniqueArt.Black, 0.6f),
                fillColor,
                TechniqueArt.Mix(fillColor, TechniqueArt.White, 0.7f)
            );
        }

        return top + d.L(38);
    }

    private static void DrawResult(Renderer renderer, CharteScreen.Design d, TeachingTrialResultPacket result, float fade)
    {
        // Success uses gold and failure uses red, both for the glow behind the word and for its
        // gradient.
        var color = result.Success ? TechniqueArt.Gold : TechniqueArt.Red;
        var word = result.Success ? Strings.TrialHud.Success.ToString() : Strings.TrialHud.Failure.ToString();
        var centerX = d.X(800);
        var centerY = d.Y(250);

        var size = TechniqueArt.Measure(renderer, TechniqueArt.Display, d.Pt(46), word);
        // Every element of the banner multiplies its alpha by fade, so the whole banner fades out
        // together.
        TechniqueArt.Glow(renderer, centerX, centerY + size.Y / 2f, size.X * 0.75f, TechniqueArt.Alpha(color, 0.3f * fade));
        TechniqueArt.Styled(
            renderer, TechniqueArt.Display, d.Pt(46), word, centerX - size.X / 2, centerY,
            result.Success ? new TechniqueArt.Stops(TechniqueArt.White, 0.35f, new Color(255, 255, 226, 150), 0.8f, TechniqueArt.Ki) : new TechniqueArt.Stops(TechniqueArt.White, 0.4f, new Color(255, 255, 196, 204), 1f, TechniqueArt.Red),
            fade
        );

        // Each following line stacks further down by its own step. A missing message, missing
        // bonus or missing next step leaves no gap.
        var y = centerY + size.Y + d.L(16);
        // If the master is unknown, the name is empty and this line begins with " · ".
        var sub = (MasterName(result.Master) + " · " + result.Name).ToUpperInvariant();
        TechniqueArt.SpacedCenter(renderer, TechniqueArt.Label, d.Pt(12), sub, centerX, y, d.Em(0.18f, 12), TechniqueArt.Alpha(MasterColor(result.Master), fade));
        y += d.L(26);

        if (!string.IsNullOrWhiteSpace(result.Message))
        {
            TechniqueArt.TextCenter(renderer, TechniqueArt.Body, d.Pt(15), result.Message, centerX, y, TechniqueArt.Alpha(TechniqueArt.Text, fade));
            y += d.L(26);
        }

        if (result.Bonus)
        {
            TechniqueArt.TextCenter(renderer, TechniqueArt.Heavy, d.Pt(14), Strings.TrialHud.BonusSuccess.ToString(), centerX, y, TechniqueArt.Alpha(TechniqueArt.Gold, fade));
            y += d.L(26);
        }

        // The next-step hint is wrapped to fit 760 design units and drawn in green, 22 units per
        // line, after an extra 6-unit gap.
        if (MasterTrial.NextStep is { } next)
        {
            y += d.L(6);
            foreach (var piece in TechniqueArt.Wrap(renderer, TechniqueArt.Heavy, d.Pt(14), next, d.L(760), 2))
            {
                TechniqueArt.TextCenter(renderer, TechniqueArt.Heavy, d.Pt(14), piece, centerX, y, TechniqueArt.Alpha(TechniqueArt.Green, fade));
                y += d.L(22);
            }
        }
    }

}
