/*
 * Draws the end-of-dungeon results card each frame from the completion packet stored in the client
 * dungeon state, and draws nothing while no packet is stored. DrawScreen first works out the
 * card's total height from how many obtained achievements, progress suites and unlocked titles
 * there are. It then lays out each section top to bottom by moving a running vertical cursor:
 * stats, obtained tiles, suites, chest, title and footer. The entry animations of tiles and chest
 * finds depend on milliseconds elapsed since the stored completion time. The two footer buttons
 * either only hide the screen or send a leave request and then hide it.
 */
#nullable enable

using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Renderer;
using Intersect.Client.Interface.Game.EntityPanel;
using Intersect.Client.Interface.Game.Housing;
using Intersect.Client.Interface.Game.Techniques;
using Intersect.Client.Localization;
using Intersect.Client.Networking;
using Intersect.Framework.Core;
using Intersect.Framework.Core.GameObjects.Dungeons;
using Intersect.Framework.Core.GameObjects.Items;
using Intersect.Framework.Core.GameObjects.NPCs;
using Intersect.Framework.Core.GameObjects.Titles;
using Intersect.Models;
using Intersect.Network.Packets.Server;
using Base = Intersect.Client.Framework.Gwen.Renderer.Base;

namespace Intersect.Client.Interface.Game.Dungeons;

/// <summary>
/// Écran de résultats à la fin d'un donjon : la fiche (temps, haricots, KO, expérience),
/// les succès obtenus glissés un par un, les suites en cours, les trouvailles du coffre,
/// puis le compte à rebours et les deux voies de sortie.
/// </summary>
internal sealed class DungeonEndWindow : CharteScreen
{
    // Largeur de la carte. Pas de `MinHeight` — la carte grandit avec son contenu.
    private const float CardWidth = 820;

    /// <summary>
    /// Registration happens once, here, and is never undone in this class, so whether input is
    /// blocked depends only on IsBlockingInput.
    /// </summary>
    public DungeonEndWindow(Canvas gameCanvas) : base(gameCanvas, "DungeonEndWindow")
    {
        // Écran d'overlay : il bloque les entrées clavier comme les autres overlays
        // tant qu'il est affiché.
        Interface.InputBlockingComponents.Add(this);
    }

    /// <summary>
    /// Input is blocked only while the screen is visible, even though the screen stays registered
    /// for good.
    /// </summary>
    public override bool IsBlockingInput => !IsHidden;

    /// <summary>
    /// With CardWidth 820, 390 + 820 + 390 = 1600, so the card sits horizontally centered in 1600
    /// layout units. This is the horizontal counterpart of the 900 used to center it vertically.
    /// </summary>
    private static float Left => 390;

    protected override void DrawScreen(Base renderer, long now)
    {
        // With no completion stored, the method returns before drawing or registering any hit
        // area.
        if (Intersect.Client.Dungeons.Dungeon.Completed is not { } done)
        {
            return;
        }

        var dungeon = DungeonDescriptor.Get(done.DungeonId);
        var full = new Rectangle(0, 0, Width, Height);
        // A translucent veil over the whole screen behind the card.
        TechniqueArt.Fill(renderer, full, A(new Color(255, 4, 6, 11), 0.7f));
        // The whole screen gets a hit area with an empty action, so a click on it does nothing.
        AddHit(full, "voile", () => { });

        // Null arrays from the packet become empty ones, so the Length, Sum and indexing below
        // never see null.
        var unlocked = done.Unlocked ?? [];
        var progress = done.Progress ?? [];

        // Hauteur de fiche : titre, succès obtenus (rangés par deux), trouvailles, déblocage,
        // compte à rebours — la carte grandit avec son contenu.
        var obtained = Math.Min(4, unlocked.Length);
        // At most four obtained tiles are shown, two per row, and rows are obtained/2 rounded up;
        // three tiles give (3 + 1) / 2 = 2 rows.
        var obtainedRows = (obtained + 1) / 2;
        // Rows are 72 high with 8 between them, so 2 rows give 2 * 72 + 8 = 152. With no rows, 24
        // is kept for the "no achievement" line.
        var obtainedHeight = obtainedRows == 0 ? 24f : obtainedRows * 72f + (obtainedRows - 1) * 8f;
        // The 64 is the 8-unit gap plus the 56-unit suite tile height, the same amounts the suite
        // block adds to the cursor.
        var suitesHeight = progress.Length == 0 ? 0 : 64f; // étiquette + deux succès de suite
        var unlockedTitle = done.TitleId != Guid.Empty && TitleDescriptor.Get(done.TitleId) != null;
        // These constants match the offsets used below. 226 is where the achievement block starts,
        // 12 + 70 is the chest gap and box, 56 is the title panel, 22 + 48 is the gap and button
        // height, and 18 is the bottom margin. With nothing obtained, no suites and no title, the
        // sum is 226 + 24 + 12 + 70 + 22 + 48 + 18 = 420.
        var cardHeight =
            226 + obtainedHeight + suitesHeight + 12 + 70 + (unlockedTitle ? 56 : 0) + 22 + 48 + 18;
        // Centers the card in 900 units of height but never lets it start above 20. A 420-high
        // card starts at 240, and any card taller than 860 is pinned at 20.
        var top = Math.Max((900 - cardHeight) / 2f, 20);
        var rect = _d.R(Left, top, CardWidth, cardHeight);

        HouseArt.Window(renderer, rect, _fade);
        AddHit(rect, "carte", () => { });
        // The difficulty color tints the subtitle line.
        var color = Intersect.Client.Dungeons.Dungeon.DifficultyColor(done.Difficulty);

        // Entête : difficulté et composition, titre du donjon sous dégradé d'argent.
        var group = done.Players <= 1
            ? Strings.Dungeons.EndSolo.ToString()
            : Strings.Dungeons.EndGroup.ToString(done.Players);
        var subtitle = Strings.Dungeons.EndSubtitle.ToString(
            Intersect.Client.Dungeons.Dungeon.DifficultyName(done.Difficulty), group
        ).ToUpperInvariant();
        TechniqueArt.SpacedCenter(
            renderer, TechniqueArt.Label, Pt(12), subtitle,
            rect.X + rect.Width / 2, _d.Y(top + 30), _d.Em(0.22f, 12), A(color)
        );
        // An unknown dungeon id falls back to the generic end title. The width is measured because
        // Styled takes a left edge, so centering is done here.
        var title = (dungeon?.Name ?? Strings.Dungeons.EndTitle.ToString()).ToUpperInvariant();
        var titleWidth = TechniqueArt.Measure(renderer, TechniqueArt.Display, Pt(52), title).X;
        TechniqueArt.Styled(
            renderer, TechniqueArt.Display, Pt(52), title, rect.X + (rect.Width - titleWidth) / 2, _d.Y(top + 44),
            new TechniqueArt.Stops(TechniqueArt.White, 0.3f, new Color(255, 255, 227, 154), 0.6f, TechniqueArt.Ki),
            _fade, true
        );

        // La fiche : temps, haricots, KO, expérience.
        DrawStats(renderer, done, top + 114);

        // The score adds up the points of every unlocked achievement, including any beyond the
        // four tiles drawn. The points note is shown only when the score is above zero.
        var score = unlocked.Sum(achievement => achievement.Points);
        SectionTitle(
            renderer,
            Strings.Dungeons.EndAchievements,
            score > 0 ? Strings.Dungeons.EndAchievementsPoints.ToString(score) : null,
            top + 213
        );
        // Running vertical cursor; each following section adds to it the same height that
        // cardHeight set aside for it.
        var blockY = top + 226;
        if (obtainedRows == 0)
        {
            TechniqueArt.TextMiddle(
                renderer, TechniqueArt.Body, Pt(13), Strings.Dungeons.EndNoAchievement,
                _d.X(Left + 20), _d.Y(blockY + 12), A(TechniqueArt.Dim)
            );
        }

        // Chaque succès se glisse en place au début de l'affichage, l'un après l'autre.
        var elapsedShown = Timing.Global.MillisecondsUtc - Intersect.Client.Dungeons.Dungeon.CompletedAt;
        const float tileWidth = 386;
        for (var view = 0; view < obtained; view++)
        {
            // Each tile waits 250 ms plus 150 ms per earlier tile, then takes 500 ms to reach 1.
            // For example, tile 2 at 700 ms gives (700 - 250 - 300) / 500 = 0.3.
            var appear = Math.Clamp((elapsedShown - 250 - view * 150) / 500f, 0, 1);
            // A tile starts up to 10 units below its place and rises to it as appear reaches 1.
            var tilt = (1 - appear) * 10;
            var tileRect = _d.R(
                Left + 20 + (view % 2) * (tileWidth + 8), blockY + (view / 2) * 80 + tilt, tileWidth, 72
            );
            DrawObtained(renderer, done, unlocked[view], tileRect, appear);
        }

        // The cursor advances by the reserved block height, not by the drawn tiles, so the tilt
        // offset never shifts later sections.
        blockY += obtainedHeight;
        if (progress.Length != 0)
        {
            blockY += 8;
            // At most two suites are shown side by side, using the same column step as the
            // obtained tiles.
            for (var suite = 0; suite < Math.Min(2, progress.Length); suite++)
            {
                DrawSuite(renderer, done, progress[suite], _d.R(Left + 20 + suite * (tileWidth + 8), blockY, tileWidth, 56));
            }

            blockY += 56;
        }

        // Le coffre et ses trouvailles.
        DrawChest(renderer, done, blockY + 12);
        blockY += 82;

        if (unlockedTitle)
        {
            // The null-forgiving operator relies on unlockedTitle, which already checked that this
            // descriptor lookup is non-null.
            DrawUnlock(renderer, TitleDescriptor.Get(done.TitleId)!.Name, blockY);
            blockY += 56;
        }

        // Pied : compte à rebours et les deux voies de sortie.
        var remaining = Math.Max(0, done.ExitInSeconds - (Timing.Global.MillisecondsUtc - Intersect.Client.Dungeons.Dungeon.CompletedAt) / 1000);
        var buttonY = blockY + 22;
        var leaveLabel = Strings.Dungeons.EndExit.ToString();
        var stayLabel = Strings.Dungeons.EndStay.ToString();
        // The leave button is its spaced uppercase label plus 60 units of padding; the stay button
        // is its label plus 40.
        var leaveWidth = TechniqueArt.SpacedWidth(renderer, TechniqueArt.Heavy, Pt(20), leaveLabel.ToUpperInvariant(), _d.Em(0.06f, 20)) / _d.S + 60;
        var stayWidth = TechniqueArt.Measure(renderer, TechniqueArt.Label, Pt(14), stayLabel).X / _d.S + 40;
        // Buttons are right-aligned: leave sits against the 20-unit right margin, and stay sits 10
        // to its left.
        var leaveButton = _d.R(Left + CardWidth - 20 - leaveWidth, buttonY, leaveWidth, 48);
        var stayButton = _d.R(
            Left + CardWidth - 20 - leaveWidth - 10 - stayWidth, buttonY, stayWidth, 48
        );
        var footer = Strings.Dungeons.EndFooter.ToString(Intersect.Client.Dungeons.Dungeon.Clock(remaining));
        var footerLeft = _d.X(Left + 20);
        // The footer text wraps to at most two lines, within the space left of the stay button
        // minus a 16 gap.
        var footerLines = TechniqueArt.Wrap(
            renderer, TechniqueArt.Body, Pt(13), footer, stayButton.X - footerLeft - _d.L(16), 2
        );
        // The lines are centered on the buttons' middle (buttonY + 24). Each extra line lifts the
        // start by half of the 18 line step, so two lines sit 9 above and 9 below that middle.
        var footerY = _d.Y(buttonY + 24) - (footerLines.Count - 1) * _d.L(9);
        foreach (var line in footerLines)
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(13), line, footerLeft, footerY, A(TechniqueArt.Soft));
            footerY += _d.L(18);
        }

        // The keys "rester" and "sortir" passed to IsHot are the same ones given to AddHit for
        // each button.
        HouseArt.Hollow(renderer, _d, stayButton, stayLabel, IsHot("rester"), _fade);
        // Staying only hides this screen locally and sends nothing to the server.
        AddHit(stayButton, "rester", Hide);
        HouseArt.Cta(renderer, _d, leaveButton, leaveLabel, true, IsHot("sortir"), _fade);
        AddHit(
            leaveButton, "sortir", () => {
                // The leave request is sent before hiding, so one click both asks the server to
                // leave and closes the card.
                PacketSender.SendDungeonLeave();
                Hide();
            }
        );
    }

    // Titre de section : étiquette dilatée + note dorée à droite.
    private void SectionTitle(Base renderer, string title, string? note, float centerY)
    {
        // The label is left-aligned at the card's inner margin; the note is right-aligned at the
        // opposite margin on the same center line.
        TechniqueArt.Spaced(
            renderer, TechniqueArt.Label, Pt(12), title.ToUpperInvariant(), _d.X(Left + 20), _d.Y(centerY),
            _d.Em(0.18f, 12), A(TechniqueArt.Dim)
        );
        // A null or empty note draws nothing, which is how the achievements title leaves out its
        // points when the score is zero.
        if (!string.IsNullOrEmpty(note))
        {
            TechniqueArt.TextRight(
                renderer, TechniqueArt.Heavy, Pt(14), note, _d.X(Left + CardWidth - 20), _d.Y(centerY), A(TechniqueArt.Gold)
            );
        }
    }

    // La fiche du donjon : temps, haricots, KO, expérience.
    private void DrawStats(Base renderer, DungeonCompletePacket done, float top)
    {
        // The box spans the card width less 20 on each side (820 - 40 = 780) and is 82 high.
        var area = _d.R(Left + 20, top, 780, 82);
        TechniqueArt.Outline(renderer, area, A(TechniqueArt.Line), 1);
        // Beans used is the maximum minus what is left, floored at zero. For example, 5 max with 3
        // left gives 2. A result of zero picks the "no KO" detail instead of the count.
        var collected = Math.Max(0, done.BeansMax - done.BeansLeft);
        (string Label, string Value, string Detail, Color Color)[] cells =
        [
            (
                Strings.Dungeons.EndTime, DungeonAchievementRules.Clock(done.Seconds),
                done.NewRecord
                    ? Strings.Dungeons.EndNewRecord.ToString()
                    : Strings.Dungeons.EndBest.ToString(DungeonAchievementRules.Clock(done.BestSeconds)),
                done.NewRecord ? TechniqueArt.Green : TechniqueArt.Soft
            ),
            (
                Strings.Dungeons.EndBeans, $"{done.BeansLeft} / {done.BeansMax}",
                collected == 0 ? Strings.Dungeons.EndNoKo.ToString() : Strings.Dungeons.EndBeansDetail.ToString(collected),
                TechniqueArt.Soft
            ),
            (Strings.Dungeons.EndKills, $"{done.Kills}", Strings.Dungeons.EndKillsDetail.ToString(), TechniqueArt.Soft),
            (
                Strings.Dungeons.EndExperience, "+" + MarketWindow.FormatAmount(done.KillExperience),
                Strings.Dungeons.EndExperienceDetail.ToString(
                    Intersect.Client.Dungeons.Dungeon.Multiplier(done.ExperiencePercent),
                    Intersect.Client.Dungeons.Dungeon.DifficultyName(done.Difficulty)
                ),
                TechniqueArt.Soft
            ),
        ];
        // The width is split evenly among the four cells, and every cell except the first gets a
        // 1-unit separator on its left edge.
        var cellWidth = area.Width / cells.Length;
        for (var cell = 0; cell < cells.Length; cell++)
        {
            var (label, value, detail, color) = cells[cell];
            var left = area.X + cell * cellWidth;
            if (cell > 0)
            {
                TechniqueArt.Fill(renderer, new Rectangle(left, area.Y, 1, area.Height), A(TechniqueArt.Line));
            }

            var textLeft = left + _d.L(14);
            TechniqueArt.Spaced(
                renderer, TechniqueArt.Label, Pt(12), label.ToUpperInvariant(), textLeft, area.Y + _d.L(17),
                _d.Em(0.16f, 12), A(TechniqueArt.Dim)
            );
            TechniqueArt.TextMiddle(
                renderer, TechniqueArt.Heavy, Pt(28), value, textLeft, area.Y + _d.L(42), A(TechniqueArt.Text)
            );
            // Only the first wrapped line of the detail is drawn, so longer text is cut to one
            // line within the cell width less 20.
            var detailLine = TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12), detail, cellWidth - _d.L(20), 1).FirstOrDefault();
            TechniqueArt.TextMiddle(
                renderer, TechniqueArt.Body, Pt(12), detailLine!, textLeft, area.Y + _d.L(66), A(color)
            );
        }
    }

    // Succès obtenu : vitrine dorée à deux lignes, la médaille à gauche. Il se glisse au
    // tout début de l'affichage (`appear` monte de 0 à 1) ; un halo enveloppe sa vitrine
    // tant qu'il n'a pas pris sa place.
    private void DrawObtained(
        Base renderer, DungeonCompletePacket done, DungeonAchievementInfo achievement, Rectangle rect, float appear
    )
    {
        // Tiles that have not started their entry draw nothing at all.
        if (appear <= 0)
        {
            return;
        }

        // Combines the screen fade with the tile's entry progress, so every layer of the tile
        // fades in together.
        var a = _fade * appear;
        TechniqueArt.FillHorizontal(
            renderer, rect, TechniqueArt.Alpha(TechniqueArt.Gold, 0.14f * a), TechniqueArt.Alpha(TechniqueArt.Gold, 0.07f * a),
            TechniqueArt.Alpha(TechniqueArt.White, 0.02f * a)
        );
        TechniqueArt.Outline(renderer, rect, TechniqueArt.Alpha(TechniqueArt.Gold, 0.45f * a), 1);
        // The glow appears only during entry and fades out as appear nears 1.
        if (appear < 1)
        {
            TechniqueArt.GlowRect(
                renderer, rect, TechniqueArt.Alpha(TechniqueArt.Gold, 0.25f * (1 - appear) * _fade), true
            );
        }

        var medal = new Rectangle(rect.X + _d.L(10), rect.Y + (rect.Height - _d.L(52)) / 2, _d.L(52), _d.L(52));
        DungeonMedal.Draw(renderer, _d, medal, achievement, false, false, a);
        var worth = $"+{achievement.Points}";
        // TextRight returns the width of the drawn points text, which is then taken out of the
        // space left for the name and detail.
        var worthWidth = TechniqueArt.TextRight(
            renderer, TechniqueArt.Heavy, Pt(22), worth, rect.Right - _d.L(14), rect.Y + rect.Height / 2, TechniqueArt.Alpha(TechniqueArt.Gold, a)
        );
        var textLeft = medal.Right + _d.L(12);
        // Text space runs from 12 right of the medal to 10 left of the points value, itself 14
        // from the right edge.
        var textMax = rect.Right - _d.L(14) - worthWidth - _d.L(10) - textLeft;
        var name = TechniqueArt.Wrap(
            renderer, TechniqueArt.Heavy, Pt(19), achievement.Name, textMax, 1
        ).FirstOrDefault();
        TechniqueArt.TextMiddle(
            renderer, TechniqueArt.Heavy, Pt(19), name!, textLeft, rect.Y + _d.L(27), TechniqueArt.Alpha(TechniqueArt.Text, a)
        );
        var detail = TechniqueArt.Wrap(
            renderer, TechniqueArt.Body, Pt(12), ObtainedDetail(done, achievement), textMax, 1
        ).FirstOrDefault();
        TechniqueArt.TextMiddle(
            renderer, TechniqueArt.Body, Pt(12), detail!, textLeft, rect.Y + _d.L(48), TechniqueArt.Alpha(TechniqueArt.Soft, a)
        );
    }

    // Le détail d'un succès descellé : la raison et le résultat tenu.
    private static string ObtainedDetail(DungeonCompletePacket done, DungeonAchievementInfo achievement) => achievement.Feat switch
    {
        DungeonFeat.Cleared or DungeonFeat.AllBeans or DungeonFeat.Earning when !achievement.Custom =>
            Strings.Dungeons.DetailComplete.ToString(Intersect.Client.Dungeons.Dungeon.DifficultyName(done.Difficulty)),
        DungeonFeat.NoBeansLost when !achievement.Custom => Strings.Dungeons.DetailNoBeans.ToString(),
        DungeonFeat.UnderTarget when !achievement.Custom =>
            Strings.Dungeons.DetailUnderTarget.ToString(DungeonAchievementRules.Clock(done.Seconds), DungeonAchievementRules.Clock(achievement.Seconds)),
        DungeonFeat.Solo when !achievement.Custom =>
            Strings.Dungeons.DetailSolo.ToString(Intersect.Client.Dungeons.Dungeon.DifficultyName(done.Difficulty)),
        DungeonFeat.Regular when !achievement.Custom => Strings.Dungeons.DetailRegular.ToString(10),
        _ => achievement.Description,
    };

    // Une suite en cours : médaille, palier atteint, barre de progression.
    private void DrawSuite(Base renderer, DungeonCompletePacket done, DungeonAchievementInfo achievement, Rectangle rect)
    {
        TechniqueArt.Fill(renderer, rect, A(TechniqueArt.White, 0.03f));
        TechniqueArt.Outline(renderer, rect, A(TechniqueArt.Line), 1);
        var medal = new Rectangle(rect.X + _d.L(8), rect.Y + (rect.Height - _d.L(40)) / 2, _d.L(40), _d.L(40));
        DungeonMedal.Draw(renderer, _d, medal, achievement, false, false, _fade);
        var textLeft = medal.Right + _d.L(10);
        var textRight = rect.Right - _d.L(12);
        // An objective above 1 is treated as counted progress, shown as value/objective with a
        // bar. Anything else is shown as missed, with a MissDetail line instead of the bar.
        var counting = achievement.Objective > 1;
        var stage = counting ? $"{achievement.Value} / {achievement.Objective}" : Strings.Dungeons.SuiteMissed.ToString();
        var stageWidth = TechniqueArt.TextRight(
            renderer, TechniqueArt.Label, Pt(12), stage, textRight, rect.Y + _d.L(19), A(TechniqueArt.Soft)
        );
        var name = TechniqueArt.Wrap(
            renderer, TechniqueArt.Heavy, Pt(15), achievement.Name, textRight - stageWidth - _d.L(8) - textLeft, 1
        ).FirstOrDefault();
        TechniqueArt.TextMiddle(
            renderer, TechniqueArt.Heavy, Pt(15), name!, textLeft, rect.Y + _d.L(19), A(TechniqueArt.Text)
        );
        if (counting)
        {
            // The track spans the text area, and its height never drops below 2.
            var track = new Rectangle(textLeft, rect.Y + _d.L(35), textRight - textLeft, Math.Max(2, _d.L(5)));
            TechniqueArt.Fill(renderer, track, A(TechniqueArt.White, 0.08f));
            // The objective is floored at 1 and the ratio clamped to 0–1. For example, 3 of 5
            // fills 0.6 of the track width, cut down to a whole number.
            var ratio = Math.Clamp((float)achievement.Value / Math.Max(1, achievement.Objective), 0, 1);
            TechniqueArt.Fill(
                renderer, new Rectangle(track.X, track.Y, (int)(track.Width * ratio), track.Height),
                A(TechniqueArt.Gold)
            );
        }
        else
        {
            var detail = TechniqueArt.Wrap(
                renderer, TechniqueArt.Body, Pt(12), MissDetail(achievement), textRight - textLeft, 1
            ).FirstOrDefault();
            TechniqueArt.TextMiddle(
                renderer, TechniqueArt.Body, Pt(12), detail!, textLeft, rect.Y + _d.L(38), A(KiLight)
            );
        }
    }

    // La note au-dessous d'un succès manqué : là où il a failli, le palier tenu.
    private static string MissDetail(DungeonAchievementInfo achievement) => achievement.Feat switch
    {
        DungeonFeat.PerfectBoss when achievement.Actual > 0 => Strings.Dungeons.MissHits.ToString(
            achievement.Actual, (BossAbilityKind)achievement.MissKind switch
            {
                BossAbilityKind.Charge => Strings.Dungeons.MissByCharge.ToString(),
                BossAbilityKind.Boulders => Strings.Dungeons.MissByRocks.ToString(),
                BossAbilityKind.EyeBeam => Strings.Dungeons.MissByEyeBeam.ToString(),
                BossAbilityKind.Fissures => Strings.Dungeons.MissByFissures.ToString(),
                BossAbilityKind.GoldRain => Strings.Dungeons.MissByGoldRain.ToString(),
                _ => Strings.Dungeons.MissByShockwave.ToString(),
            }
        ),
        DungeonFeat.FastRoom when achievement.Actual > 0 =>
            Strings.Dungeons.MissRoomSeconds.ToString(DungeonAchievementRules.Clock((int)achievement.Actual), DungeonAchievementRules.Clock(achievement.Seconds)),
        DungeonFeat.NoRoomKo when achievement.Actual > 0 =>
            Strings.Dungeons.MissRoomKo.ToString(achievement.Actual),
        DungeonFeat.UnderTarget when !achievement.Custom =>
            Strings.Dungeons.MissUnderTarget.ToString(DungeonAchievementRules.Clock((int)achievement.Actual), DungeonAchievementRules.Clock(achievement.Seconds)),
        DungeonFeat.NoBeansLost when !achievement.Custom =>
            Strings.Dungeons.MissNoBeans.ToString(achievement.Actual),
        _ => Strings.Dungeons.MissGeneric.ToString(),
    };

    // Les trouvailles du coffre : zéni, expérience et objets, chacun dans sa case avec sa
    // quantité ; coffre fermé, le délai avant son ouverture.
    private void DrawChest(Base renderer, DungeonCompletePacket done, float top)
    {
        // Same inner width as the stats box, 70 high, matching the chest height set aside in
        // cardHeight.
        var area = _d.R(Left + 20, top, 780, 70);
        TechniqueArt.Fill(renderer, area, A(TechniqueArt.White, 0.03f));
        // The gold outline is used only once the chest is open.
        TechniqueArt.Outline(renderer, area, A(done.ChestOpened ? TechniqueArt.Alpha(TechniqueArt.Gold, 0.4f) : TechniqueArt.Line), 1);
        var pad = _d.L(14);
        var iconLeft = area.X + pad;
        var midY = area.Y + area.Height / 2;
        var title = Strings.Dungeons.ChestTitle.ToString();
        // The returned title width places the first find box 14 past the title.
        var titleWidth = TechniqueArt.TextMiddle(
            renderer, TechniqueArt.Heavy, Pt(17), title, iconLeft, midY, A(done.ChestOpened ? TechniqueArt.Text : TechniqueArt.Dim)
        );
        var itemLeft = iconLeft + titleWidth + _d.L(14);
        // A closed chest shows only the delay before it opens and returns before any finds are
        // built or drawn.
        if (!done.ChestOpened)
        {
            var closedLine = Strings.Dungeons.EndChestClosed.ToString(Intersect.Client.Dungeons.Dungeon.Duration(done.ChestReadyInSeconds));
            var lineText = TechniqueArt.Wrap(
                renderer, TechniqueArt.Body, Pt(13), closedLine, area.Right - pad - itemLeft, 1
            ).FirstOrDefault();
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(13), lineText!, itemLeft, midY, A(TechniqueArt.Soft));
            return;
        }

        // Chaque trouvaille apparaît à son tour peu après l'affichage.
        var reveal = _d.L(49);
        var gap = _d.L(6);
        var elapsed = Timing.Global.MillisecondsUtc - Intersect.Client.Dungeons.Dungeon.CompletedAt;
        var finds = new List<(Action<Rectangle> Draw, string Qty, Color Line)>();
        // Finds are ordered zeni first, then experience, then items in packet order. That order
        // sets both the left-to-right position and the reveal sequence.
        if (done.Zeni > 0)
        {
            finds.Add(
                (
                    box => HouseArt.Zeni(renderer, Inner(box), (int)(Timing.Global.MillisecondsUtc / 200), _fade),
                    MarketWindow.FormatAmount(done.Zeni), TechniqueArt.Line2
                )
            );
        }

        if (done.Experience > 0)
        {
            finds.Add(
                (
                    box => TechniqueArt.TextCenter(
                        renderer, TechniqueArt.Display, Pt(15), "EXP", box.X + box.Width / 2, box.Y + box.Height / 2 - _d.L(4), A(TechniqueArt.Cyan)
                    ),
                    MarketWindow.FormatAmount(done.Experience), TechniqueArt.Line2
                )
            );
        }

        foreach (var loot in done.Items ?? [])
        {
            // Items whose id has no descriptor are skipped and take no box.
            if (ItemDescriptor.Get(loot.ItemId) is not { } item)
            {
                continue;
            }

            // The texture is looked up once per item here, and the draw lambda captures it.
            var texture = GameContentManager.Current.GetTexture(TextureType.Item, item.Icon);
            finds.Add(
                (
                    box => GalvoriaHud.Draw(
                        renderer, texture, Inner(box).X, Inner(box).Y, Inner(box).Width, Inner(box).Height, A(TechniqueArt.White)
                    ),
                    loot.Quantity > 1 ? $"{loot.Quantity}" : string.Empty, TechniqueArt.Line2
                )
            );
        }

        // An open chest with nothing to show draws the "nothing" line in place of boxes.
        if (finds.Count == 0)
        {
            TechniqueArt.TextMiddle(
                renderer, TechniqueArt.Body, Pt(13), Strings.Dungeons.EndNothing, itemLeft, midY, A(TechniqueArt.Dim)
            );
            return;
        }

        // Boxes are added only while the next one still fits before the right padding; finds that
        // do not fit are not drawn.
        for (var find = 0; find < finds.Count && itemLeft + reveal <= area.Right - pad; find++)
        {
            var (draw, qty, line) = finds[find];
            // Each find starts at 600 ms plus 90 ms per index and takes 300 ms. For example, find
            // 1 at 840 ms gives (840 - 600 - 90) / 300 = 0.5.
            var appear = Math.Clamp((elapsed - 600 - find * 90) / 300f, 0, 1);
            // A box starts lower and rises into place as appear reaches 1.
            var box = new Rectangle(itemLeft, midY - reveal / 2 + (int)((1 - appear) * _d.L(4)), reveal, reveal);
            TechniqueArt.Fill(renderer, box, A(new Color(255, 10, 18, 32), appear));
            TechniqueArt.Outline(renderer, box, A(line, appear), 1);
            // The box frame fades in with appear, but its icon is drawn only once appear is above
            // zero.
            if (appear > 0)
            {
                draw(box);
            }

            if (!string.IsNullOrEmpty(qty))
            {
                TechniqueArt.TextRight(
                    renderer, TechniqueArt.Label, Pt(12), qty, box.Right - _d.L(3), box.Bottom - _d.L(8), A(TechniqueArt.Text, appear)
                );
            }

            itemLeft += reveal + gap;
        }
    }

    // La zone intérieure d'une case du coffre, où se pose l'icône.
    private Rectangle Inner(Rectangle box) => new(box.X + (box.Width - _d.L(32)) / 2, box.Y + (box.Height - _d.L(32)) / 2, _d.L(32), _d.L(32));

    // Le titre gagné : losange violet, « Titre débloqué » au-dessus de l'intitulé du titre.
    private void DrawUnlock(Base renderer, string titleName, float top)
    {
        var tag = Strings.Dungeons.EndTitleUnlocked.ToString().ToUpperInvariant();
        var tagWidth = TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, Pt(12), tag, _d.Em(0.14f, 12));
        var titleWidth = TechniqueArt.Measure(renderer, TechniqueArt.Heavy, Pt(17), titleName).X;
        // The panel is as wide as the wider of the tag and the title name, plus 44 on the left for
        // the diamond and 20 on the right.
        var width = _d.L(44) + Math.Max(tagWidth, titleWidth) + _d.L(20);
        // The panel starts 10 below the given top and is 46 high, filling the 56 units set aside
        // for it in cardHeight.
        var panel = new Rectangle(_d.X(Left + 20), _d.Y(top + 10), width, _d.L(46));
        TechniqueArt.Fill(renderer, panel, A(Intersect.Client.Dungeons.Dungeon.Violet, 0.08f));
        TechniqueArt.Outline(renderer, panel, A(Intersect.Client.Dungeons.Dungeon.Violet, 0.35f), 1);
        TechniqueArt.Glow(renderer, panel.X + _d.L(22), panel.Y + panel.Height / 2f, _d.L(18), A(Intersect.Client.Dungeons.Dungeon.Violet, 0.5f), true);
        // The diamond is 16 wide and drawn from 22 - 8, so it is centered on the glow at 22 from
        // the panel's left edge.
        DungeonHud.Diamond(renderer, panel.X + _d.L(22) - _d.L(8), panel.Y + panel.Height / 2, _d.L(16), A(Intersect.Client.Dungeons.Dungeon.Violet));
        TechniqueArt.Spaced(
            renderer, TechniqueArt.Label, Pt(12), tag, panel.X + _d.L(44), panel.Y + _d.L(14), _d.Em(0.14f, 12), A(TechniqueArt.Dim)
        );
        TechniqueArt.TextMiddle(
            renderer, TechniqueArt.Heavy, Pt(17), titleName, panel.X + _d.L(44), panel.Y + _d.L(32), A(TechniqueArt.Text)
        );
    }

    /// <summary>
    /// Warm tint for the detail line under a missed suite.
    /// </summary>
    private static readonly Color KiLight = new(255, 255, 179, 92);
}
