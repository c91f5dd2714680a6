/*
 * Builds a fixed-width hover card for a technique. The constructor reads the spell and the
 * player's progress once and caches everything shown: the wrapped description, an optional damage
 * breakdown, the cost and time rows, and a per-rank summary. It also computes the vertical offset
 * of each section and sizes the control. Render redraws the card from those cached values at the
 * stored offsets, so the spacing in both methods must stay in step: 17 px per description line, 50
 * for damage, 22 per row, 48 for mastery and 26 for steps. Rank and experience are read only at
 * construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Intersect.Client.Core;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.General;
using Intersect.Client.Interface.Game.EntityPanel;
using Intersect.Client.Interface.Game.Techniques;
using Intersect.Client.Localization;
using Intersect.Client.Spells;
using Intersect.Enums;
using Intersect.GameObjects;

namespace Intersect.Client.Interface.Game.DescriptionWindows;

/// <summary>
/// Tooltip des techniques : cartouche unique (hexagone de l'icône, famille et stade, nom, paliers de maîtrise,
/// dégâts, coûts, progression et gains par rang).
/// </summary>
public sealed class TechniqueTooltip : Base
{
    /// <summary>
    /// Card width in pixels. Every inner width is CardWidth - 28, which leaves Pad on both sides.
    /// </summary>
    private const int CardWidth = 344;

    /// <summary>
    /// Inner margin, used for side insets, the icon position, pip spacing and the bottom margin
    /// added to the height.
    /// </summary>
    private const int Pad = 14;

    private readonly SpellDescriptor _spell;

    private readonly int _rank;

    private readonly int _experience;

    private readonly bool _known;

    private readonly Color _color;

    private readonly List<string> _description;

    /// <summary>
    /// Rows drawn under the damage block, each holding a label, a right-aligned value and the
    /// value's colour. Each row takes 22 px.
    /// </summary>
    private readonly List<(string Text, string Value, Color Accent)> _rows = new();

    /// <summary>
    /// Null for non-offensive spells. Otherwise Total = Base + Scaled, Percent is the spell's
    /// scaling percentage and Stat is the localized stat name.
    /// </summary>
    private readonly (long Total, long Base, long Scaled, int Percent, string Stat)? _damage;

    /// <summary>
    /// Empty when no per-rank change applies, which also removes the steps section from the height.
    /// </summary>
    private readonly string _steps;

    /// <summary>
    /// Section offsets are computed in the constructor and read by Render. They must agree with the
    /// spacing Render draws.
    /// </summary>
    private readonly int _descriptionTop, _rowsTop, _masteryTop, _stepsTop;

    public TechniqueTooltip(Base parent, SpellDescriptor spell)
        : base(parent, nameof(TechniqueTooltip))
    {
        MouseInputEnabled = false;
        _spell = spell;
        _color = TechniqueArt.FamilyColor(SpellMastery.FamilyOf(spell));
        // A negative slot means the technique is not learned. Experience then stays 0 and the
        // mastery bar is not reserved or drawn.
        var slot = TechniqueProgress.SlotOf(spell.Id);
        _known = slot >= 0;
        _rank = TechniqueProgress.RankOf(spell.Id);
        _experience = _known ? Math.Max(0, Globals.Me.Spells[slot].Experience) : 0;

        // Wraps at font size 10 to the inner width, keeping at most 5 lines. A blank description
        // yields no lines and no extra gap.
        _description = WrapText(
            TechniqueArt.Body,
            10,
            string.IsNullOrWhiteSpace(spell.Description) ? string.Empty : spell.Description,
            CardWidth - 28,
            5
        );

        if (SpellMastery.IsOffensive(spell))
        {
            var statistics = Globals.Me?.Stat;
            // Clamping keeps the later cast to Stat inside the enum. The index is also checked
            // against the stats array length.
            var statIndex = Math.Clamp(spell.Combat.ScalingStat, 0, Enum.GetValues<Stat>().Length - 1);
            var derived = statistics != null && statIndex < statistics.Length ? statistics[statIndex] : 0;
            // Stat points count fully up to 100 and at half rate beyond. For example, 160 gives
            // 100 + 60 * 0.5 = 130.
            var virtualStat = Math.Min(derived, 100) + Math.Max(derived - 100, 0) * 0.5;
            var floor = SpellMastery.VitalDiff(spell, Vital.Health, _rank);
            // Scaling is a percentage: 130 points at Scaling 50 gives round(65.0) = 65 extra
            // damage.
            var scaled = (long)Math.Round(virtualStat * spell.Combat.Scaling / 100.0);
            var statName = Strings.Combat.Stats.TryGetValue((Stat)statIndex, out var statName2) ? statName2.ToString() : string.Empty;
            // The rank-adjusted health change forms the base. With a base of 40 and a scaled part
            // of 65, the card shows 105.
            _damage = (floor + scaled, floor, scaled, spell.Combat.Scaling, statName);
        }

        // Transform combat spells use the drain display. They show an entry percentage and a
        // per-second leak instead of a flat ki cost, and they drop the duration row.
        var kiDrain = spell.SpellType == SpellType.CombatSpell && spell.Combat.Effect == SpellEffect.Transform;
        if (kiDrain)
        {
            _rows.Add((
                Strings.Techniques.RowEntry,
                TechniqueArt.Number(Options.Instance.Transformation.KiCostPercent),
                TechniqueArt.Text
            ));
            // The configured per-second drain is multiplied by the spell's leak factor at the
            // current rank.
            _rows.Add((
                Strings.Techniques.RowLeak,
                TechniqueArt.Number(Options.Instance.Transformation.KiDrainPercentPerSecond * SpellMastery.LeakFactor(spell, _rank)),
                TechniqueArt.Text
            ));
        }
        else if (SpellMastery.VitalCost(spell, Vital.Mana, _rank) > 0)
        {
            _rows.Add((Strings.Techniques.RowKi, SpellMastery.VitalCost(spell, Vital.Mana, _rank).ToString(), TechniqueArt.Cyan));
        }

        var castMs = SpellMastery.CastDuration(spell, _rank);
        if (castMs > 0)
        {
            // Milliseconds become seconds before formatting, so 1500 is shown as 1.5.
            _rows.Add((Strings.Techniques.RowCast, TechniqueArt.Number(castMs / 1000.0), TechniqueArt.Text));
        }

        var cooldownMs = SpellMastery.Cooldown(spell, _rank);
        if (cooldownMs > 0)
        {
            _rows.Add((Strings.Techniques.RowCooldown, TechniqueArt.Number(cooldownMs / 1000.0), TechniqueArt.Text));
        }

        if (!kiDrain && spell.Combat.Duration > 0)
        {
            _rows.Add((
                Strings.Techniques.RowDuration,
                TechniqueArt.Number(SpellMastery.EffectDuration(spell, _rank) / 1000.0),
                TechniqueArt.Text
            ));
        }

        var steps = new List<string>();
        var mastery = spell.Mastery;
        // Each per-rank step is listed only when its change is nonzero and the quantity it
        // modifies appears on the card.
        if (SpellMastery.HasMastery(spell))
        {
            if (mastery.DamagePerRank != 0 && _damage != null)
            {
                steps.Add(Strings.Techniques.StepDamage.ToString(TechniqueArt.Signed(mastery.DamagePerRank)));
            }

            if (mastery.KiCostPerRank != 0 && spell.VitalCost[(int)Vital.Mana] > 0)
            {
                steps.Add(Strings.Techniques.StepKi.ToString(TechniqueArt.Signed(mastery.KiCostPerRank)));
            }

            if (mastery.CastTimePerRankMs != 0)
            {
                steps.Add(Strings.Techniques.StepCast.ToString(TechniqueArt.Signed(mastery.CastTimePerRankMs / 1000.0)));
            }

            if (mastery.CooldownPerRankMs != 0)
            {
                steps.Add(Strings.Techniques.StepCooldown.ToString(TechniqueArt.Signed(mastery.CooldownPerRankMs / 1000.0)));
            }

            if (mastery.DurationPerRankMs != 0 && spell.Combat.Duration > 0)
            {
                steps.Add(Strings.Techniques.StepDuration.ToString(TechniqueArt.Signed(mastery.DurationPerRankMs / 1000.0)));
            }

            if (mastery.LeakPercentPerRank != 0 && kiDrain)
            {
                steps.Add(Strings.Techniques.StepLeak.ToString(TechniqueArt.Signed(mastery.LeakPercentPerRank)));
            }
        }

        // Steps are joined with a spaced middle dot, after the EachRank prefix.
        _steps = steps.Count == 0
            ? string.Empty
            : $"{Strings.Techniques.EachRank} {string.Join("  ·  ", steps)}";

        // The header (icon, tag, name and pips) fills the first 76 px. Three description lines add
        // 3 * 17 + 8 = 59, so the rows start at 135.
        var top = 76;
        _descriptionTop = top;
        top += _description.Count * 17 + (_description.Count > 0 ? 8 : 0);

        _rowsTop = top;
        // The total is 7 px for the separator, 50 when the damage block exists and 22 per row.
        // With damage and three rows this is 7 + 50 + 66 = 123.
        top += 7 + (_damage != null ? 50 : 0) + _rows.Count * 22;

        _masteryTop = top;
        // Render uses the same condition, so space is reserved only when the bar is actually
        // drawn.
        if (_known && SpellMastery.HasMastery(spell))
        {
            top += 48;
        }

        _stepsTop = top;
        if (_steps.Length > 0)
        {
            top += 26;
        }

        // The bottom margin of Pad is added after the last section.
        SetSize(CardWidth, top + Pad);
    }

    /// <summary>Coupe un texte en lignes tenant dans la largeur donnée ; au-delà de <paramref name="maxLines" />,
    /// la dernière ligne conservée se termine par une ellipse.</summary>
    private static List<string> WrapText(IFont? font, int size, string text, int width, int maxLines)
    {
        var lines = new List<string>();
        // Returns no lines when there is no font, the text is blank, or no renderer is available
        // to measure with.
        if (font == null || string.IsNullOrWhiteSpace(text) || Core.Graphics.Renderer is not { } renderer)
        {
            return lines;
        }

        int Measure(string? value) => (int)renderer.MeasureText(value, font, size, 1).X;

        var current = string.Empty;
        // Carriage returns are dropped and newlines become spaces, so paragraph breaks are
        // flattened. Runs of spaces are removed by RemoveEmptyEntries.
        foreach (var word in text.Replace("\r", string.Empty).Replace('\n', ' ').Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = current.Length == 0 ? word : current + " " + word;
            // Words are added greedily. A word moves to a new line only when the current line is
            // non-empty, so a single word wider than the limit still gets its own line.
            if (current.Length > 0 && Measure(candidate) > width)
            {
                lines.Add(current);
                current = word;
            }
            else
            {
                current = candidate;
            }
        }

        if (current.Length > 0)
        {
            lines.Add(current);
        }

        // Extra lines are dropped. Trailing periods and commas are stripped from the last kept
        // line before the ellipsis is appended.
        if (lines.Count > maxLines)
        {
            lines = lines.Take(maxLines).ToList();
            lines[lines.Count - 1] = lines[lines.Count - 1].TrimEnd('.', ',') + "…";
        }

        return lines;
    }

    protected override void Render(Framework.Gwen.Skin.Base skin)
    {
        base.Render(skin);
        var renderer = skin.Renderer;
        var width = Width;

        // Draw order is the panel background, then a 2 px family-coloured strip inset 12 px at the
        // top, then a glow that extends past the top-left corner.
        TechniqueArt.Patch(renderer, "tech_panneau.png", new Rectangle(0, 0, width, Height), TechniqueArt.White, 12);
        TechniqueArt.Fill(renderer, new Rectangle(12, 0, width - 24, 2), _color);
        TechniqueArt.GlowRect(renderer, new Rectangle(-40, -40, 180, 150), TechniqueArt.Alpha(_color, 0.16f), false, "tech_lueur.png");

        var art = new Rectangle(Pad, Pad, 52, 52);
        TechniqueArt.Image(renderer, "tech_hexa_bord.png", art, TechniqueArt.Mix(_color, TechniqueArt.White, 0.95f));
        // The dark hexagon and radial fill sit 2 px inside the border image.
        var hexagon = new Rectangle(art.X + 2, art.Y + 2, art.Width - 4, art.Height - 4);
        TechniqueArt.Image(renderer, "tech_hexa.png", hexagon, new Color(255, 8, 11, 19));
        TechniqueArt.Image(renderer, "tech_hexa_radial.png", hexagon, TechniqueArt.Mix(_color, new Color(255, 22, 28, 44), 0.3f));
        var icon = GameContentManager.Current.GetTexture(TextureType.Spell, _spell.Icon);
        // The glow and the 32x32 icon are drawn only when the icon texture resolves. The icon is
        // centred in the hexagon.
        if (icon != null)
        {
            TechniqueArt.Glow(renderer, hexagon.X + hexagon.Width / 2f, hexagon.Y + hexagon.Height / 2f, 22f, TechniqueArt.Alpha(_color, 0.4f), true);
            GalvoriaHud.Draw(renderer, icon, hexagon.X + (hexagon.Width - 32) / 2, hexagon.Y + (hexagon.Height - 32) / 2, 32, 32, TechniqueArt.White, 0f, 0f, 1f, 1f);
        }

        var tx = art.Right + 12;
        var lineage = SpellMastery.Lineage(_spell);
        // The stage is the spell's 1-based position in its lineage, shown as a Roman numeral next
        // to the family name.
        var stage = lineage.IndexOf(_spell) + 1;
        var tag = (TechniqueArt.FamilyName(SpellMastery.FamilyOf(_spell)) + " · " + Strings.Techniques.Stage.ToString(TechniqueArt.Roman(stage))).ToUpperInvariant();
        TechniqueArt.Spaced(renderer, TechniqueArt.Label, 8, tag, tx, 21, 1.5f, TechniqueArt.Mix(_color, TechniqueArt.White, 0.85f));

        var name = _spell.Name.ToUpperInvariant();
        var size = 20;
        // The name shrinks from 20 in steps of 2 until it fits right of the icon. The loop stops
        // once the size reaches 12, even if the name still overflows.
        while (size > 13 && TechniqueArt.Measure(renderer, TechniqueArt.Display, size, name).X > width - tx - Pad)
        {
            size -= 2;
        }

        var nameSize = TechniqueArt.Measure(renderer, TechniqueArt.Display, size, name);
        // The name is centred vertically on y = 44 using its measured height.
        TechniqueArt.Styled(
            renderer,
            TechniqueArt.Display,
            size,
            name,
            tx,
            44 - nameSize.Y / 2,
            new TechniqueArt.Stops(TechniqueArt.White, 0.35f, TechniqueArt.Mix(_color, TechniqueArt.White, 0.6f), 0.75f, _color)
        );

        var top = 65;
        if (SpellMastery.HasMastery(_spell))
        {
            // Les 5 paliers : paliers acquis dans la couleur de la famille, les suivants en sombre.
            for (var index = 1; index <= 5; index++)
            {
                // Pips are 11 px wide and spaced Pad apart. Pips up to the current rank take the
                // family colour.
                var pip = new Rectangle(tx + (index - 1) * Pad, top - 2, 11, 5);
                TechniqueArt.Image(renderer, "tech_pip_mini.png", pip, index <= _rank ? _color : new Color(255, 18, 24, 38));
            }

            // The rank label starts just after the fifth pip.
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, 9, Strings.Techniques.Rank.ToString(_rank), tx + 5 * Pad + 4, top, TechniqueArt.Soft);
        }
        else
        {
            // Techniques without mastery show whether they are friendly or unfriendly in place of
            // the pips.
            var combat = _spell.Combat.Friendly ? Strings.SpellDescription.Friendly.ToString() : Strings.SpellDescription.Unfriendly.ToString();
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, 9, combat, tx, top, TechniqueArt.Dim);
        }

        // Lines are spaced 17 px apart, matching the height reserved in the constructor.
        var y = _descriptionTop;
        foreach (var line in _description)
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, 10, line, Pad, y + 8, new Color(255, 195, 203, 220));
            y += 17;
        }

        y = _rowsTop;
        TechniqueArt.Fill(renderer, new Rectangle(Pad, y, width - 28, 1), TechniqueArt.Alpha(TechniqueArt.White, 0.06f));
        y += 7;

        if (_damage is { } damageRow)
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, 10, Strings.Techniques.RowDamage, Pad, y + 12, TechniqueArt.Text);
            var damageValue = damageRow.Total.ToString();
            var damageSize = TechniqueArt.Measure(renderer, TechniqueArt.Display, 20, damageValue);
            TechniqueArt.Italic(renderer, TechniqueArt.Display, 20, damageValue, width - Pad - damageSize.X, y + 12 - damageSize.Y / 2, TechniqueArt.White);

            var bar = new Rectangle(Pad, y + 28, width - 28, 6);
            TechniqueArt.Fill(renderer, bar, new Color(255, 7, 10, 18));
            // The gold part of the bar is proportional to Base / Total, and the blue remainder is
            // the stat-scaled part. On the 314 px inner bar, a base of 40 and a total of 105 give
            // 314 * 40 / 105 = 119 px. The multiplication is done in long, and a total of zero or
            // less draws no gold part.
            var floorWidth = damageRow.Total <= 0 ? 0 : (int)((long)(bar.Width - 2) * damageRow.Base / damageRow.Total);
            TechniqueArt.FillVertical(renderer, new Rectangle(bar.X + 1, bar.Y + 1, floorWidth, bar.Height - 2), new Color(255, 255, 231, 168), new Color(255, 217, 160, 43));
            TechniqueArt.FillVertical(renderer, new Rectangle(bar.X + 1 + floorWidth, bar.Y + 1, bar.Width - 2 - floorWidth, bar.Height - 2), new Color(255, 159, 230, 255), new Color(255, 47, 143, 214));
            TechniqueArt.Outline(renderer, bar, TechniqueArt.Line2);

            var fy = y + 43;
            // The returned width of the label is used as the x offset, so the base value follows
            // the label directly.
            var fx = Pad + TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, 9, Strings.Techniques.TechniqueBase + " ", Pad, fy, TechniqueArt.Soft);
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, 9, TechniqueArt.Number(damageRow.Base), fx, fy, TechniqueArt.Gold);
            var stateX = width - Pad;
            // The row is laid out right to left. The scaled bonus sits at the edge, and the
            // stat-share text is placed to its left using the width the call returns.
            stateX -= TechniqueArt.TextRight(renderer, TechniqueArt.Label, 9, $"+{damageRow.Scaled}", stateX, fy, TechniqueArt.Cyan);
            TechniqueArt.TextRight(renderer, TechniqueArt.Body, 9, Strings.Techniques.StatShare.ToString(damageRow.Percent, damageRow.Stat) + " ", stateX, fy, TechniqueArt.Soft);
            y += 50;
        }

        foreach (var (text, value, accent) in _rows)
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, 10, text, Pad, y + 11, TechniqueArt.Soft);
            TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, 13, value, width - Pad, y + 11, accent);
            y += 22;
        }

        if (_known && SpellMastery.HasMastery(_spell))
        {
            // Content starts 8 px inside the 48 px reserved for the mastery section.
            y = _masteryTop + 8;
            var toNext = SpellMastery.ExperienceToNext(_spell, _rank);
            TechniqueArt.Spaced(renderer, TechniqueArt.Label, 8, Strings.Techniques.Mastery.ToString().ToUpperInvariant(), Pad, y + 6, 1.5f, TechniqueArt.Soft);
            // From rank 5 up, the max-rank text in gold replaces the "current / needed" counter.
            var progress = _rank >= 5 ? Strings.Techniques.MaxRank.ToString() : $"{_experience} / {toNext}";
            TechniqueArt.TextRight(renderer, TechniqueArt.Label, 9, progress, width - Pad, y + 6, _rank >= 5 ? TechniqueArt.Gold : TechniqueArt.Dim);

            var bar = new Rectangle(Pad, y + 16, width - 28, 6);
            TechniqueArt.Fill(renderer, bar, new Color(255, 7, 10, 18));
            // The bar is full at max rank. Below it, the ratio is experience over the amount
            // needed, with the divisor kept at least 1 and the result clamped to 0..1. For
            // example, 30 of 120 fills 78 of 314 px.
            var ratio = _rank >= 5 ? 1f : Math.Clamp((float)_experience / Math.Max(1, toNext), 0f, 1f);
            var fill = new Rectangle(bar.X + 1, bar.Y + 1, (int)((bar.Width - 2) * ratio), bar.Height - 2);
            TechniqueArt.FillHorizontal(renderer, fill, TechniqueArt.Mix(_color, TechniqueArt.Black, 0.55f), _color, TechniqueArt.Mix(_color, TechniqueArt.White, 0.6f));
            TechniqueArt.Outline(renderer, bar, TechniqueArt.Line2);
            // Offensive techniques show the hit hint; all others show the cast hint.
            var hint = SpellMastery.IsOffensive(_spell) ? Strings.Techniques.MasteryHintHit : Strings.Techniques.MasteryHintCast;
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, 9, hint, Pad, y + 32, TechniqueArt.Dim);
        }

        if (_steps.Length > 0)
        {
            // The separator and the text both fit inside the 26 px reserved for the steps line.
            TechniqueArt.Fill(renderer, new Rectangle(Pad, _stepsTop + 2, width - 28, 1), TechniqueArt.Alpha(TechniqueArt.White, 0.06f));
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, 9, _steps, Pad, _stepsTop + 16, TechniqueArt.Green);
        }
    }
}
