/*
 * Draws a daily-reward calendar window and lets the player claim the current day's reward. The
 * draw pass reads the calendar, the current day and the claim flag from Globals. It then passes
 * them to three parts: the hero column on the left, rows of day nodes on the right, and a footer
 * line. Claim can be reached from the button's hit area or from Reclamer. It records the claimed
 * entry and the time, sends the claim packet and clears the claim flag locally. For ClaimShowMs
 * after a claim, drawing uses _claimed and _claimedAt to show and animate the claimed entry
 * instead of today's.
 */
using System;
using System.Linq;
using Intersect;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Gwen.Renderer;
using Intersect.Framework.Core.GameObjects.DailyRewards;
using Intersect.Framework.Core.GameObjects.Items;
using Intersect.Framework.Core;
using Intersect.Models;
using Intersect.Client.Core;
using Intersect.Client.Framework.Input;
using Intersect.Client.Framework.Gwen.Input;
using Intersect.Client.General;
using Intersect.Client.Interface.Game.EntityPanel;
using Intersect.Client.Interface.Game.Techniques;
using Intersect.Client.Localization;
using Intersect.Client.Networking;
using Canvas = Intersect.Client.Framework.Gwen.Control.Canvas;
using Color = Intersect.Color;
using static Intersect.Client.Interface.Game.Techniques.TechniqueArt;

namespace Intersect.Client.Interface.Game.Recompenses;

/// <summary>
/// Calendrier de récompenses quotidiennes. Le chemin — un sentier de jade qui mène
/// d'escale en escale — se trouve à l'intérieur de la fenêtre ; à gauche, le héros :
/// le jour en cours, ce qu'il rapporte, et le bouton de réclamation.
/// </summary>
internal sealed class FenetreRecompenses : FenetreCharte
{
    /// <summary>
    /// Design-space window size; Place uses it as the pixel width and height at position 180, 76.
    /// </summary>
    private const float Largeur = 1240, Hauteur = 748;
    /// <summary>
    /// The body band spans y 58 to 734, leaving 14 units under it before the window height of 748.
    /// </summary>
    private const float BodyTop = 58, BodyHeight = 676;

    // Deux colonnes : le héros à gauche, le chemin à droite.
    private const float HeroLeft = 14, HeroWidth = 330;
    /// <summary>
    /// The path column starts 10 units after the hero column ends (14 + 330 = 344) and ends at
    /// 1226, leaving the same 14-unit right margin as the hero's left one.
    /// </summary>
    private const float PathLeft = 354, PathWidth = 872;

    private const float FooterHeight = 64;
    /// <summary>
    /// Day nodes per path row; a 28-day calendar gives three rows of 10, 10 and 8.
    /// </summary>
    private const int PerRow = 10;

    /// <summary>
    /// Experience tint, used for the experience line and for an emblem that has neither an icon nor
    /// a bonus.
    /// </summary>
    private static readonly Color Exp = new Color(255, 255, 146, 64);
    /// <summary>
    /// Fill of ordinary path points that are neither taken nor today.
    /// </summary>
    private static readonly Color Off = new Color(255, 58, 72, 104);
    /// <summary>
    /// Number and title colour for days that are neither taken nor today.
    /// </summary>
    private static readonly Color OffText = new Color(255, 91, 104, 132);
    /// <summary>
    /// Colour for taken days, and for milestone titles even before they are reached.
    /// </summary>
    private static readonly Color TakenText = new Color(255, 184, 154, 90);

    /// <summary>
    /// Entry captured at claim time; Dessiner resets it to null once ClaimShowMs has passed, and
    /// Open clears it.
    /// </summary>
    private DailyRewardEntry _claimed;
    /// <summary>
    /// Claim time from Timing.Global.MillisecondsUtc; every claim animation measures elapsed time
    /// from it.
    /// </summary>
    private long _claimedAt;
    /// <summary>
    /// How long the just-claimed view replaces today's view, in milliseconds.
    /// </summary>
    private const long ClaimShowMs = 2200;
    /// <summary>
    /// Duration of the value count-up in the hero column and of the burst on the claimed path node.
    /// </summary>
    private const long CountMs = 700;

    public FenetreRecompenses(Canvas gameCanvas) : base(gameCanvas, nameof(FenetreRecompenses)) { }

    protected override Rectangle Place => new Rectangle(180, 76, (int)Largeur, (int)Hauteur);

    public bool IsOpen => !IsHidden;

    public void Toggle()
    {
        if (IsOpen)
        {
            Hide();
        }
        else
        {
            Open();
        }
    }

    public void Open()
    {
        // Dropping any leftover claim makes a reopened window show today's state rather than a
        // claim animation whose timer may still be running.
        _claimed = null;
        Show();
    }

    public void Refresh()
    {
    }

    public void Update()
    {
        if (!IsHidden)
        {
            // Placement is refreshed only while the window is visible.
            Placer();
        }
    }

    /// <summary>Réclame la récompense si la fenêtre est ouverte et qu'elle est disponible.</summary>
    public bool Reclamer()
    {
        // Returns false without sending anything when the window is hidden or no claim is
        // available, so the caller can tell whether a claim was made.
        if (IsHidden || !Globals.DailyRewardCanClaim)
        {
            return false;
        }

        // Claim checks the flag again, which also covers the button hit area that calls it
        // directly.
        Claim();

        return true;
    }

    private void Claim()
    {
        // The guard is repeated because the button hit area reaches Claim without going through
        // Reclamer.
        if (!Globals.DailyRewardCanClaim)
        {
            return;
        }

        // Captured now so the animation keeps showing this entry if DailyRewardDay changes later;
        // if no entry matches, _claimed stays null and no claim view is shown.
        _claimed = Globals.DailyRewards.FirstOrDefault(entry => entry.Day == Globals.DailyRewardDay);
        _claimedAt = Timing.Global.MillisecondsUtc;

        PacketSender.SendDailyRewardClaim();

        // Cleared locally at once, so another press or click after this claim is refused by the
        // guard above.
        Globals.DailyRewardCanClaim = false;
        Audio.AddGameSound("recolte_butin_cristal.wav", false);
    }

    /// <summary>
    /// Drawing order: frame, title bar, day counter, both panels, then hero, path and footer, each
    /// drawn over the earlier ones.
    /// </summary>
    protected override void Dessiner(Base renderer, long now)
    {
        DessinerCadre(renderer);
        // The returned x, less 18, is the right limit for the day counter.
        var centreX = DessinerBarre(renderer, Strings.DailyRewards.Title);

        var calendar = Globals.DailyRewards;

        if (calendar.Length > 0)
        {
            var topY = _d.Y(23);
            // The day is clamped into 1..calendar length, so in a 28-day cycle a day value of 31
            // is passed to the format as 28 of 28.
            var progression = Strings.DailyRewards.CycleProgress.ToString(
                Math.Clamp(Globals.DailyRewardDay, 1, calendar.Length),
                calendar.Length);

            var right = centreX - _d.L(18);
            // The width returned by TextRight places the spaced day label so that it ends 8 units
            // left of the counter.
            var usedRight = TextRight(renderer, Heavy, Pt(16), progression, right, topY, A(Gold));
            // The Day string is formatted with an empty argument and trimmed, so only its word is
            // left.
            SpacedRight(renderer,
                Label,
                Pt(10),
                Strings.DailyRewards.Day.ToString(string.Empty).Trim().ToUpperInvariant(),
                right - usedRight - _d.L(8),
                topY + _d.L(1),
                _d.Em(0.16f, 10),
                A(Dim));
        }

        Panel(renderer, _d.R(HeroLeft, BodyTop, HeroWidth, BodyHeight));
        Panel(renderer, _d.R(PathLeft, BodyTop, PathWidth, BodyHeight));

        // With an empty calendar only the two panels and a message are drawn; the steps below use
        // calendar[0] and the entries, so drawing must stop here.
        if (calendar.Length == 0)
        {
            TextCenter(renderer, Body, Pt(15), Strings.DailyRewards.Empty, _d.X(PathLeft + PathWidth / 2), _d.Y(396), A(Dim));

            return;
        }

        // Un vrai retrait reporte le jour courant à demain le temps de l'animation.
        var showClaim = _claimed != null && now - _claimedAt < ClaimShowMs;

        // Once the display time has run out the claimed entry is dropped, so later frames skip the
        // claim view without checking the time again.
        if (!showClaim)
        {
            _claimed = null;
        }

        // Falls back to the first entry when no day matches, so today is not null past the empty
        // check.
        var today = calendar.FirstOrDefault(entry => entry.Day == Globals.DailyRewardDay) ?? calendar[0];
        var shown = showClaim ? _claimed : today;

        // The claim button is offered only when a claim is possible and no claim animation is
        // playing.
        var waiting = Globals.DailyRewardCanClaim && !showClaim;

        // Days up to taken are drawn as collected: on day 5, days 1 to 4.
        var taken = Globals.DailyRewardDay - 1;

        // A claimed day that DailyRewardDay has not moved past is counted as taken too; claiming
        // day 5 while the day is still 5 makes taken 5.
        if (showClaim && _claimed.Day >= Globals.DailyRewardDay)
        {
            taken = _claimed.Day;
        }

        DrawHero(renderer, shown, waiting, showClaim, now);
        // -1 is passed when there is no today halo or claim flash to draw.
        DrawPath(renderer, calendar, taken, waiting ? today.Day : -1, showClaim ? _claimed.Day : -1, now);
        DrawFooter(renderer, calendar, today, waiting);
    }

    // ─────────────────────────── Composants ───────────────────────────

    private void Panel(Base renderer, Rectangle rect)
    {
        Patch(renderer, "tech_panneau.png", rect, A(White), 12);
    }

    /// <summary>
    /// Un hexagone plein — la bordure de couleur coupée par l'intérieur de l'hexagone,
    /// puis le logo découpé dedans.
    /// </summary>
    private void Embleme(Base renderer, Rectangle outer, IGameTexture icon, Color color, float iconRatio)
    {
        Image(renderer, "tech_hexa_bord.png", outer, A(Mix(color, White, 0.95f)));

        // Border thickness scales with the emblem at 2 units per 62 of width, with a minimum of 1;
        // a 150-wide emblem gets round(4.84) = 5.
        var border = Math.Max(1, (int)MathF.Round(outer.Width * 2f / 62f));

        // The inner hexagon is inset by the border on every side, so only a rim of the tinted
        // outer image stays visible.
        var inner = new Rectangle(outer.X + border, outer.Y + border, outer.Width - border * 2, outer.Height - border * 2);

        Image(renderer, "tech_hexa.png", inner, A(new Color(255, 8, 11, 19)));
        Image(renderer, "tech_hexa_radial.png", inner, A(Mix(color, new Color(255, 22, 28, 44), 0.3f)));

        // The icon square is iconRatio of the inner width and is centred in it; the glow is drawn
        // first so the icon sits on top.
        var size = (int)MathF.Round(inner.Width * iconRatio);

        var icone = new Rectangle(inner.X + (inner.Width - size) / 2, inner.Y + (inner.Height - size) / 2, size, size);

        Glow(renderer, icone.X + size / 2f, icone.Y + size / 2f, size * 0.75f, A(color, 0.45f), true);

        // Without an icon only the hexagon and glow are drawn; DrawHero adds its own value text in
        // that case.
        if (icon != null)
        {
            GalvoriaHud.Draw(renderer, icon, icone.X, icone.Y, icone.Width, icone.Height, A(White));
        }
    }

    // ─────────────────────────── Le héros ───────────────────────────

    private void DrawHero(Base renderer, DailyRewardEntry entry, bool waiting, bool justClaimed, long now)
    {
        var hero = _d.R(28, 72, 302, 648);

        var active = waiting || justClaimed;
        // The tint is Dim when nothing is claimable or being claimed; otherwise it is Gold for
        // milestones and Ki for other days.
        var tint = !active ? Dim : entry.Milestone ? Gold : Ki;

        FillVertical(renderer, hero, A(new Color(255, 23, 34, 56)), A(new Color(255, 15, 22, 38)));
        Outline(renderer, hero, A(Line2), 1);

        // Repère de teinte en haut à gauche, comme les en-têtes du grimoire.
        Fill(renderer, new Rectangle(hero.X, hero.Y + _d.L(10), Math.Max(2, _d.L(3)), hero.Height - _d.L(20)), A(tint));

        var cx = hero.X + hero.Width / 2;

        // ── L'état du jour, en haut ──
        var day = (active ? Strings.DailyRewards.Today : Strings.DailyRewards.Tomorrow).ToString(entry.Day).ToUpperInvariant();
        // Outside the waiting and just-claimed states the Tomorrow string is used, still formatted
        // with the shown entry's day number.
        SpacedCenter(renderer, Label, Pt(12), day, cx, hero.Y + _d.L(30), _d.L(2), A(tint));

        // ── L'emblème — le symbole de l'objet, ou sa valeur quand il n'en a pas ──
        var diameter = _d.L(150);

        var emblem = new Rectangle(cx - diameter / 2, hero.Y + _d.L(62), diameter, diameter);

        // Au moment de récupérer, l'emblème se gonfle comme un bouclier qui absorbe un coup.
        if (justClaimed)
        {
            // t runs from 0 to 1 over the first 500 ms after the claim; sin(t·π) rises and falls,
            // so a 150 emblem grows by up to 18 and then returns to size.
            var t = Math.Clamp((now - _claimedAt) / 500f, 0f, 1f);
            var pulse = (int)(diameter * 0.12f * MathF.Sin(t * MathF.PI));

            // Shifting by half the growth keeps the enlarged emblem centred.
            emblem = new Rectangle(emblem.X - pulse / 2, emblem.Y - pulse / 2, diameter + pulse, diameter + pulse);
        }

        var icon = IconOf(entry);

        var tempete = entry.BonusPercent > 0;

        // A bonus entry is always cyan, even when it has an item icon; otherwise no icon means Exp
        // and an icon means Gold.
        var emblemColor = tempete ? Cyan : icon == null ? Exp : Gold;

        Glow(renderer, emblem.X + emblem.Width / 2f, emblem.Y + emblem.Height / 2f, emblem.Width * 0.62f, A(emblemColor, 0.38f), true);

        Embleme(renderer, emblem, icon, emblemColor, 0.56f);

        if (icon == null)
        {
            // Sans symbole à afficher, l'emblème reçoit la valeur de l'escale.
            var value = tempete
                ? Strings.DailyRewards.BonusValue.ToString(entry.BonusPercent)
                : Strings.DailyRewards.ExperienceUnit.ToString().ToUpperInvariant();

            TextCenter(renderer, Heavy, Pt(32), value, emblem.X + emblem.Width / 2, emblem.Y + emblem.Height / 2, A(emblemColor));
        }

        // La valeur monte au moment où l'emblème bat.
        var fill = justClaimed ? Math.Clamp((now - _claimedAt - 60) / (float)CountMs, 0f, 1f) : 1f;
        // fill counts from 0 to 1 over CountMs, starting 60 ms after the claim, and is eased by
        // 1-(1-f)^3. At f = 0.5 it gives 0.875, so a 1000 zeni reward reads +875. Outside a claim
        // it is 1.
        fill = 1f - MathF.Pow(1f - fill, 3f);

        // ── Le contenu ──
        var top = hero.Y + _d.L(250);

        // The translated item name, with its quantity when above 1, is wrapped with a limit of 2
        // rows spaced 26 apart.
        if (!string.IsNullOrWhiteSpace(entry.ItemName))
        {
            var item = Traduction.Contenu(entry.ItemName);
            var text = entry.ItemQuantity > 1 ? Strings.DailyRewards.ItemQuantity.ToString(item, entry.ItemQuantity) : item;

            foreach (var row in Wrap(renderer, Heavy, Pt(21), text, hero.Width - _d.L(24), 2))
            {
                TextCenter(renderer, Heavy, Pt(21), row, cx, top, A(Text));
                top += _d.L(26);
            }

            top += _d.L(6);
        }

        if (entry.Zeni > 0)
        {
            // The zeni and experience values scale by fill, so they count up during a claim; each
            // line pushes the next one down by 36.
            Line(renderer, cx, top, "+" + MarketWindow.FormatAmount((long)(entry.Zeni * fill)), Strings.DailyRewards.ZeniUnit, Gold);
            top += _d.L(36);
        }

        if (entry.Experience > 0)
        {
            Line(renderer, cx, top, "+" + MarketWindow.FormatAmount((long)(entry.Experience * fill)), Strings.DailyRewards.ExperienceUnit, Exp);
            top += _d.L(36);
        }

        if (entry.BonusPercent > 0)
        {
            // The bonus line is not animated and pairs the percentage with its duration in
            // minutes.
            Line(renderer, cx, top, Strings.DailyRewards.BonusValue.ToString(entry.BonusPercent), Strings.DailyRewards.BonusUnit.ToString(entry.BonusMinutes), Cyan);
        }

        // ── L'action ──
        var action = new Rectangle(hero.X + _d.L(30), hero.Bottom - _d.L(110), hero.Width - _d.L(60), _d.L(54));

        // A hit area is added only in the waiting state, so the disabled button never calls Claim.
        if (waiting)
        {
            var hot = IsHot("reclamer");

            // Le bouton attend en respirant, pour qu'on le sache prêt.
            var pulse = 0.75f + 0.25f * MathF.Sin(now / 260f);

            // The glow alpha breathes between 0.5 and 1.0 times 0.45, with a period of about 1.63
            // s (2π × 260 ms).
            GlowRect(
                renderer,
                new Rectangle(action.X - _d.L(16), action.Y - _d.L(12), action.Width + _d.L(32), action.Height + _d.L(24)),
                A(Ki, 0.45f * pulse),
                true,
                "tech_lueur.png"
            );

            Patch(renderer, hot ? "tech_bouton_survol.png" : "tech_bouton.png", action, A(White), 8);

            SpacedCenter(renderer, Heavy, Pt(24), Strings.DailyRewards.Claim.ToString().ToUpperInvariant(),
                action.X + action.Width / 2, action.Y + action.Height / 2, _d.L(2), A(new Color(255, 22, 10, 2)));

            // Clicking the area calls Claim directly and skips Reclamer's visibility check.
            AddHit(action, "reclamer", Claim);

            // The key hint is centred under the button using its measured width.
            var hint = LargeurTouche(renderer, "Entrée");

            Touche(renderer, "Entrée", cx - hint / 2, action.Bottom + _d.L(22));
        }
        else
        {
            Patch(renderer, "tech_bouton_eteint.png", action, A(White), 8);

            // The disabled button shows the claimed message during the claim animation and the
            // come-back message otherwise.
            var message = justClaimed ? Strings.DailyRewards.Claimed : Strings.DailyRewards.ComeBackShort;

            SpacedCenter(renderer, Heavy, Pt(17), message.ToString().ToUpperInvariant(),
                action.X + action.Width / 2, action.Y + action.Height / 2, _d.L(2), A(Dim));
        }
    }

    /// <summary>Une ligne du héros : la valeur, et son unité juste après.</summary>
    private void Line(Base renderer, int centreX, int centreY, string valeur, string unite, Color couleur)
    {
        unite = unite.ToUpperInvariant();

        var valeurL = Measure(renderer, Heavy, Pt(30), valeur).X;
        var uniteL = SpacedWidth(renderer, Label, Pt(11), unite, _d.L(2));

        // The value, an 8-unit gap and the spaced unit are measured together, so the pair is
        // centred as one block on centreX.
        var x = centreX - ((valeurL + _d.L(8) + uniteL) / 2);

        TextMiddle(renderer, Heavy, Pt(30), valeur, x, centreY, A(couleur));

        // The unit is moved 6 units lower so the small text sits low beside the large value.
        Spaced(renderer, Label, Pt(11), unite, x + valeurL + _d.L(8), centreY + _d.L(6), _d.L(2), A(Dim));
    }

    // ─────────────────────────── Le chemin ───────────────────────────

    /// <summary>
    /// Le chemin de jade : les jours s'y suivent comme des escales.
    /// </summary>
    private void DrawPath(Base renderer, DailyRewardEntry[] calendar, int taken, int today, int flash, long now)
    {
        // Ceiling division: 28 days at 10 per row gives (28 + 9) / 10 = 3 rows.
        var rows = (calendar.Length + PerRow - 1) / PerRow;

        const float top = 82;
        const float bottom = 670;
        const float left = PathLeft + 22;
        const float right = PathLeft + PathWidth - 22;

        // Rows share the height from 82 to 670 evenly, 196 each for three rows; Max keeps a zero
        // row count from dividing by zero.
        var band = (bottom - top) / Math.Max(1, rows);

        for (var row = 0; row < rows; row++)
        {
            // Column k is the centre of the k-th of PerRow equal slots, so a short last row stays
            // aligned with the full rows above.
            float Column(int k) => left + (right - left) * (k + 0.5f) / PerRow;

            var mid = top + band * (row + 0.5f);
            // The last row holds only the remainder, 8 for a 28-day calendar.
            var columns = Math.Min(PerRow, calendar.Length - row * PerRow);

            var start = Column(0);
            var end = Column(columns - 1);

            // Le rail de la rangée, et ce qui en est déjà parcouru.
            Fill(renderer, _d.R(start, mid - 1, end - start, 2), A(Line2));

            // Taken days in this row, clamped to 0..columns; with taken 13, row 0 gets 10, row 1
            // gets 3 and row 2 gets 0.
            var passed = Math.Clamp(taken - row * PerRow, 0, columns);

            // The gold rail runs from the first taken node to the last one, so it needs at least
            // two; a single taken node draws no segment.
            if (passed > 1)
            {
                Fill(renderer, _d.R(start, mid - 1, Column(passed - 1) - start, 2), A(Gold));
            }

            for (var k = 0; k < columns; k++)
            {
                // Entries are placed by array position, while the taken, today and flash tests
                // compare Day values.
                var entry = calendar[row * PerRow + k];

                DrawNode(renderer, entry, _d.X(Column(k)), _d.Y(mid), entry.Day <= taken, entry.Day == today, entry.Day == flash, now);
            }
        }
    }

    /// <summary>Une escale : la coche, l'emblème, et le lot dessous.</summary>
    private void DrawNode(Base renderer, DailyRewardEntry entry, int x, int y, bool taken, bool today, bool flash, long now)
    {
        var day = entry.Day.ToString();
        var numberColor = taken ? TakenText : today ? Text : OffText;

        // Milestone nodes are larger, so their number and title sit further out: 48 above and 50
        // below instead of 34 and 36.
        TextCenter(renderer, Label, Pt(10.5f), day, x, y - _d.L(entry.Milestone ? 48 : 34), A(numberColor));

        // L'aujourd'hui, un halo qui respire.
        if (today)
        {
            // pulse cycles from 0 to 1 every 1500 ms; the ring grows from 85% to 140% of its base
            // size while fading to nothing.
            var pulse = (now % 1500L) / 1500f;
            var ring = _d.L((entry.Milestone ? 80 : 52) * (0.85f + pulse * 0.55f));

            Image(renderer, "lieu_anneau.png", new Rectangle(x - ring / 2, y - ring / 2, ring, ring), A(Ki, 0.9f * (1f - pulse)));
        }

        // L'escale récupérée s'illumine.
        var burst = 0f;

        if (flash)
        {
            // burst is a triangle over CountMs: 0 at the claim, 1 at 350 ms, and 0 again at 700
            // ms.
            var t = Math.Clamp((now - _claimedAt) / (float)CountMs, 0f, 1f);

            burst = 1f - MathF.Abs(t * 2f - 1f);

            Glow(renderer, x, y, _d.L(32 + 32 * burst), A(Gold, 0.8f * burst), true);
        }

        var icon = IconOf(entry);
        var tempete = entry.BonusPercent > 0;

        if (entry.Milestone)
        {
            // Les escales-cadeaux reprennent l'emblème d'accueil des boutons de menu.
            var diameter = _d.L(66f + 12f * burst);

            var color = taken ? Gold : today ? Ki : new Color(255, 138, 106, 42);

            Embleme(
                renderer,
                new Rectangle(x - diameter / 2, y - diameter / 2, diameter, diameter),
                icon,
                color,
                0.6f
            );
        }
        else
        {
            var diameter = _d.L(80f + 30f * burst);

            // Taken points shift from Gold toward White as burst peaks.
            var color = taken ? Mix(Gold, White, burst) : today ? Ki : Off;

            Image(renderer, "lieu_point.png", new Rectangle(x - diameter / 2, y - diameter / 2, diameter, diameter), A(color));

            // Taken plain points hide their icon; the others show it, dimmed to 0.55 unless the
            // point is today.
            if (!taken && icon != null)
            {
                var icone = _d.L(18);

                GalvoriaHud.Draw(renderer, icon, x - icone / 2, y - icone / 2, icone, icone, A(White, today ? 1f : 0.55f));
            }
        }

        // Title priority is the last word of the translated item name, then the bonus percentage,
        // then experience when there is no zeni, otherwise the short zeni amount (1500 gives
        // 1.5k).
        var titre = !string.IsNullOrWhiteSpace(entry.ItemName)
            ? ShortName(Traduction.Contenu(entry.ItemName))
            : tempete ? Strings.DailyRewards.BonusValue.ToString(entry.BonusPercent)
            : entry.Experience > 0 && entry.Zeni <= 0 ? $"{Short(entry.Experience)} {Strings.DailyRewards.ExperienceUnit}"
            : Short(entry.Zeni);

        // Milestones use TakenText even before they are reached, unlike ordinary future days.
        var couleur = taken ? TakenText : today ? Text : entry.Milestone ? TakenText : OffText;

        TextCenter(renderer, Heavy, Pt(13.5f), titre, x, y + _d.L(entry.Milestone ? 50 : 36), A(couleur));
    }

    // ─────────────────────────── Lignes du bas ───────────────────────────

    private void DrawFooter(Base renderer, DailyRewardEntry[] calendar, DailyRewardEntry next, bool waiting)
    {
        Fill(renderer, _d.R(376, 670, 828, 1), A(TechniqueArt.Line));

        const int gap = 24;

        var tickerY = _d.Y(702);

        // Le prochain lot-clé.
        string ticker;

        // When today's claimable entry is itself a milestone, the ticker names it directly.
        if (waiting && next.Milestone)
        {
            ticker = Strings.DailyRewards.MilestoneToday.ToString(next.Label);
        }
        else
        {
            // While waiting only later days qualify, because a milestone on today's day is handled
            // above; otherwise today's own day qualifies too.
            var milestone = calendar
                .Where(entry => entry.Milestone && entry.Day > next.Day - (waiting ? 0 : 1))
                .OrderBy(entry => entry.Day)
                .FirstOrDefault();

            if (milestone == null)
            {
                ticker = string.Empty;
            }
            else
            {
                var name = string.IsNullOrWhiteSpace(milestone.ItemName) ? milestone.Label : Traduction.Contenu(milestone.ItemName);

                // Distance in days; when not waiting with today at 5, a milestone on day 5 gives 1
                // and one on day 7 gives 3.
                var away = milestone.Day - next.Day + (waiting ? 0 : 1);

                ticker = away <= 1
                    ? Strings.DailyRewards.NextMilestoneTomorrow.ToString(name)
                    : Strings.DailyRewards.NextMilestone.ToString(away, name);
            }
        }

        // The penalty line is measured first because its width decides the layout below.
        var penalty = Strings.DailyRewards.NoPenalty.ToString();

        var penaltyW = Measure(renderer, Body, Pt(12.5f), penalty).X;

        var left = _d.X(PathLeft + 28);
        var right = _d.X(PathLeft + PathWidth - 28);

        var column = right - left;

        // The ticker gets what is left after the penalty text and a 24-unit gap.
        var tickerW = right - penaltyW - _d.L(gap) - left;

        // Cadre trop étroit pour deux colonnes : deux lignes empilées.
        if (tickerW < _d.L(200))
        {
            // When stacked, each line gets the full column width and only its first wrapped row is
            // shown.
            TextMiddle(renderer, Body, Pt(14), Wrap(renderer, Body, Pt(14), ticker, column, 1).FirstOrDefault(), left, tickerY - _d.L(11), A(Soft));
            TextMiddle(renderer, Body, Pt(12), Wrap(renderer, Body, Pt(12), penalty, column, 1).FirstOrDefault(), left, tickerY + _d.L(11), A(Dim));
        }
        else
        {
            TextMiddle(renderer, Body, Pt(14), Wrap(renderer, Body, Pt(14), ticker, tickerW, 1).FirstOrDefault(), left, tickerY, A(Soft));
            // The penalty text is right-aligned by starting it its measured width before the right
            // edge.
            TextMiddle(renderer, Body, Pt(12.5f), penalty, right - penaltyW, tickerY, A(Dim));
        }
    }

    // ─────────────────────────── Images ───────────────────────────

    /// <summary>
    /// La vignette d'un lot : l'objet s'il s'agit d'un objet, sinon le symbole de la
    /// monnaie zéni du joueur pour un lot en zéni. Une tempête n'a pas de symbole.
    /// </summary>
    private static IGameTexture IconOf(DailyRewardEntry entry)
    {
        if (!string.IsNullOrWhiteSpace(entry.ItemName))
        {
            var name = entry.ItemName.Trim();
            var local = Traduction.Contenu(name);

            // Item descriptors are matched case-insensitively on the trimmed name, against either
            // the raw entry name or its translation.
            var item = DatabaseObject<ItemDescriptor>.Lookup.Values.OfType<ItemDescriptor>()
                .FirstOrDefault(item => string.Equals(item.Name?.Trim(), name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(item.Name?.Trim(), local, StringComparison.OrdinalIgnoreCase));

            // An item entry with no matching descriptor or icon returns null rather than the zeni
            // symbol.
            return item != null && !string.IsNullOrWhiteSpace(item.Icon)
                ? Globals.ContentManager?.GetTexture(TextureType.Item, item.Icon)
                : null;
        }

        // Entries with neither an item nor zeni, such as bonus or experience entries, get no icon.
        if (entry.Zeni <= 0)
        {
            return null;
        }

        // Guid.Empty when no player is loaded, which goes straight to the fallback texture.
        var currencyId = Globals.Me?.CurrencyItemId ?? Guid.Empty;

        if (currencyId != Guid.Empty && DatabaseObject<ItemDescriptor>.TryGet(currencyId, out var currency)
            && !string.IsNullOrWhiteSpace(currency.Icon))
        {
            var texture = Globals.ContentManager?.GetTexture(TextureType.Item, currency.Icon);

            if (texture != null)
            {
                return texture;
            }
        }

        // Monnaie sans icône propre : le symbole du jeu lui-même.
        return Globals.ContentManager?.GetTexture(TextureType.Item, "zeni_anime.png");
    }

    /// <summary>
    /// Below 1000 the integer is printed as is; from 1000 up the amount is divided and keeps at
    /// most one decimal in the current culture, so 12345 gives 12.3k and 2000000 gives 2000k.
    /// </summary>
    private static string Short(long montant)
    {
        if (montant < 1000)
        {
            return montant.ToString();
        }

        return (montant / 1000f).ToString("0.#", System.Globalization.CultureInfo.CurrentCulture) + "k";
    }

    /// <summary>
    /// Keeps the last space-separated word so the name fits under a node, e.g. "Potion of Healing"
    /// becomes "Healing"; a name with no words comes back unchanged.
    /// </summary>
    private static string ShortName(string nom)
    {
        var mots = nom.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        return mots.Length == 0 ? nom : mots[^1];
    }
}
