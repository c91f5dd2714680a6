using System;
using System.Linq;
using Color = Intersect.Color;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Gwen;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;
using Intersect.Client.Interface.Game.Techniques;
using Skin = Intersect.Client.Framework.Gwen.Skin;

namespace Intersect.Client.Interface.Shared;

/// <summary>
/// A modal window's title drawn in the display face: the label's own text is hidden and a
/// decoration child renders the glyphs shadowed, with a short accent rule below them.
/// </summary>
public static class WindowTitle
{
    public const string FontName = "sairatitre";

    /// <summary>
    /// Draws the title's display glyphs where its label sits. A label that already carries the
    /// decoration, or a missing display font, leaves the label's own rendering untouched.
    /// </summary>
    public static void Apply(Label title)
    {
        // A title already decorated is skipped, so calling this again never stacks a second
        // decoration; without the display font the label keeps its normal text.
        if (title.Children.OfType<Decoration>().Any() ||
            Globals.ContentManager.GetFont(FontName) is not { } display)
        {
            return;
        }

        var authored = title.TextColorOverride;
        // A transparent or missing override falls back to the Normal-state color, then to
        // near-white; near-white later maps to the Ki accent.
        var color = authored is { A: > 0 } ? authored : title.GetTextColor(ComponentState.Normal) ?? new Color(255, 242, 242, 242);
        title.UsesHeadingFace = false;
        title.Font = display;
        // Two points larger than authored, kept within 8 to 32; for example 31 becomes 32 and 5
        // becomes 8.
        title.FontSize = Math.Clamp(title.FontSize + 2, 8, 32);
        // Hiding comes after the color was read, since it clears the override and every state
        // color.
        HideText(title);
        // The constructor parents the decoration to the label, so no reference needs keeping here.
        new Decoration(title, color);
    }

    /// <summary>
    /// Makes every text color of the label transparent so only the decoration is visible.
    /// </summary>
    private static void HideText(Label title)
    {
        var clear = new Color(0, 0, 0, 0);
        foreach (var state in Enum.GetValues<ComponentState>())
        {
            title.SetTextColor(clear, state);
        }

        // The plain color and the override are cleared as well, since either would draw the
        // label's text over the per-state colors.
        title.TextColor = clear;
        title.TextColorOverride = null;
    }

    /// <summary>
    /// The display face's sizes, ascending.
    /// </summary>
    private static readonly int[] DisplaySizes = [12, 14, 15, 16, 18, 20, 22, 23, 24, 26, 27, 30];

    private sealed class Decoration : Base
    {
        private static readonly Color Shadow = new(255, 0, 0, 0);

        private readonly Label _title;

        private readonly Color _color;

        private string? _measuredText;

        private int _measuredWidth;

        private int _size;

        /// <summary>
        /// Parented to the label so it is hidden and shown together with the window.
        /// </summary>
        public Decoration(Label title, Color color) : base(title, "TitleDecoration")
        {
            _title = title;
            _color = color;
            MouseInputEnabled = false;
            // A 1x1 box with clipping off lets the glyphs draw across the whole label without the
            // control taking layout space.
            SetBounds(0, 0, 1, 1);
        }

        /// <summary>
        /// The glyphs are drawn where the label put them, outside this control's own tiny bounds.
        /// </summary>
        protected override bool ShouldClip => false;

        private Color Accent =>
            // Near-white titles take the Ki accent; any other color is its own accent.
            _color.R > 200 && _color.G > 200 && _color.B > 200 ? TechniqueArt.Ki : _color;

        protected override void Render(Skin.Base skin)
        {
            var heading = _title.Text;
            if (string.IsNullOrEmpty(heading) || _title.IsHidden ||
                TechniqueArt.Display is not { } display || _title.Font is not { } writing)
            {
                return;
            }

            // Colors can be set again after the title was decorated; clear them unless all
            // of them are already transparent.
            var authored = _title.TextColor;
            // Only rewrites the colors when something made one visible again, so the common frame
            // does no work.
            var alreadyHidden = authored is { A: 0 } &&
                _title.GetTextColor(ComponentState.Normal) is { A: 0 } &&
                _title.TextColorOverride is not { A: > 0 };
            if (!alreadyHidden)
            {
                HideText(_title);
            }

            var renderer = skin.Renderer;
            var upper = heading.ToUpperInvariant();

            // Largest step whose glyphs fit the label's own box.
            var window = renderer.MeasureText(writing, _title.FontSize, heading);
            // The size search runs only when the uppercased text changes; a changed label size or
            // font size alone does not trigger it.
            if (!string.Equals(_measuredText, upper, StringComparison.Ordinal))
            {
                _measuredText = upper;
                var metrics = _title.FontSize;
                // Starts at the smallest step, so text too wide even at 12 still draws at 12.
                _size = DisplaySizes[0];
                foreach (var candidate in DisplaySizes)
                {
                    // Never exceeds the label's own font size.
                    if (candidate > metrics)
                    {
                        break;
                    }
                    var probe = TechniqueArt.Measure(renderer, display, candidate, upper);
                    // Width allows a slant of a fifth of the height plus 4 pixels; height counts
                    // 60 percent of the measured height, so 30-pixel glyphs need 18.
                    if (probe.X + probe.Y / 5 + 4 > Math.Max(_title.Width, window.X) ||
                        probe.Y * 0.6f > Math.Max(_title.Height, window.Y))
                    {
                        break;
                    }
                    _size = candidate;
                }

                _measuredWidth = TechniqueArt.Measure(renderer, display, _size, upper).X;
            }

            var glyphs = TechniqueArt.Measure(renderer, display, _size, upper);
            var textPos = _title.GetCharacterPosition(0);
            var x = textPos.X;
            var alignment = _title.TextAlign;
            if ((alignment & Pos.CenterH) == Pos.CenterH)
            {
                // Centering uses the cached display width against the label's measured text width,
                // not the control width.
                x += (window.X - _measuredWidth) / 2;
            }
            else if ((alignment & Pos.Right) == Pos.Right)
            {
                x += window.X - _measuredWidth;
            }

            // The glyphs' center meets the label's displayed center.
            var y = textPos.Y + window.Y / 2 - glyphs.Y / 2;
            var accent = Accent;
            // Drawn shadow first, then the glyphs with a gradient from white to the accent.
            TechniqueArt.Styled(renderer, display, _size, upper, x + 1, y + 2, TechniqueArt.Stops.Solid(Shadow), 0.55f);
            TechniqueArt.Styled(
                renderer, display, _size, upper, x, y,
                new TechniqueArt.Stops(
                    TechniqueArt.White, 0.3f,
                    TechniqueArt.Mix(accent, TechniqueArt.White, 0.45f), 0.75f,
                    accent
                )
            );

            // Accent rule tucked under the glyphs, fading out to the right.
            var rule = Math.Min(_title.Height - 2, y + (int)(glyphs.Y * 0.74f) + 2);
            // A third of the glyph width, kept between 18 and 46: 90 gives 30, 300 gives 46.
            var ruleW = Math.Max(18, Math.Min(_measuredWidth / 3, 46));
            TechniqueArt.FillHorizontal(renderer, new Rectangle(x, rule, ruleW, 2), accent, TechniqueArt.Alpha(accent, 0.6f), TechniqueArt.Alpha(accent, 0f));
        }
    }
}
