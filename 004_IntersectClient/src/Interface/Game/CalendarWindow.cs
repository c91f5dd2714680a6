/*
 * Shows an in-game calendar in a fixed 760x600 window. It has three cards: a 28-day month grid,
 * today's date, time and weather on an hour bar, and the next full moon, Budokai and season
 * change. The constructor builds every control once, lays it out and hides the window. Toggle
 * opens it on today's absolute month and clears both cache keys. Each Update then re-lays out if
 * the title bar height changed, rebuilds the grid when the month key changes, rewrites texts when
 * a per-minute fingerprint changes, and moves the hour marker. Positions are window coordinates
 * shifted under the title bar by Y, so Layout must run again whenever that bar's height changes.
 */
using System;
using System.Collections.Generic;

using Intersect.Client.General;
using Intersect.Client.Localization;
using Intersect.Client.Maps;
using Intersect.Client.Core;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.Gwen;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Control.EventArguments;
using Intersect.Client.Framework.Graphics;

using static Intersect.Client.Framework.Gwen.Pos;

using CtrlEnum = Intersect.Client.Framework.Input.Control;
using GwenEnum = Intersect.Client.Framework.Gwen.Control.WindowControl;
using GwenBase = Intersect.Client.Framework.Gwen.Control.Base;
using Calendrier = Intersect.Client.General.Calendrier;
using Intersect.Client.Framework.Gwen.Input;
using Intersect.Client.Interface.Shared;
using Intersect.Core;


namespace Intersect.Client.Interface.Game;


/// <summary>
/// Derives from the window control under the GwenEnum alias, whose ControlState is used for the two
/// background images.
/// </summary>
public sealed class CalendarWindow : GwenEnum
{
    private const int WindowWidth = 760;
    private const int WindowHeight = 600;

    // LE thème forge les onglets en fond galvoria_window_clan.png, taillé EXACTEMENT 760x600 :
    // tout s'y pose par ses vraies coordonnées, mesurées au pixel.
    private const int MonthX = 16;
    /// <summary>
    /// The month card spans x 16 to 468, leaving 16 px before the side cards at 484.
    /// </summary>
    private const int MonthWidth = 452;

    private const int SideX = 484;
    /// <summary>
    /// The side cards run from 484 to 744, leaving the same 16 px margin as on the left of the 760
    /// px window.
    /// </summary>
    private const int SideWidth = 260;

    /// <summary>
    /// Top of all three cards in window coordinates; Layout passes it through Y to place them under
    /// the title bar.
    /// </summary>
    private const int CardsTop = 72;
    /// <summary>
    /// The upcoming card starts below this card at 72 + 222 + 14 = 308 and runs to 580, so it is
    /// 272 px high.
    /// </summary>
    private const int TodayHeight = 222;

    private const int CardGap = 14;
    /// <summary>
    /// Shared bottom edge of the month card and the upcoming card, so the month card is 580 - 72 =
    /// 508 px high.
    /// </summary>
    private const int CardsBottom = 580;

    private const int Inset = 14;
    private const int CellX = 12;
    /// <summary>
    /// Seven columns end at 12 + 6 * 62 + 56 = 440, leaving the same 12 px margin inside the 452 px
    /// month card.
    /// </summary>
    private const int CellWidth = 56;
    private const int CellHeight = 62;
    private const int CellGap = 6;
    /// <summary>
    /// Relative to the month card: the four week rows start at 118, 186, 254 and 322 and end at
    /// 384.
    /// </summary>
    private const int GridTop = CardsTop + 46;

    private const int BarWidth = 232;
    /// <summary>
    /// Relative to the today card, so the hour bar sits at y 130 with its graduations 14 px below.
    /// </summary>
    private const int BarTop = CardsTop + 58;

    private const int UpcomingRows = 3;
    /// <summary>
    /// Rows start at 40, 116 and 192; the last row's text ends near 245, inside the 272 px upcoming
    /// card.
    /// </summary>
    private const int UpcomingStep = 76;

    private static readonly Color White = new(255, 238, 240, 244);
    private static readonly Color Muted = new(255, 154, 163, 184);
    private static readonly Color Dim = new(255, 108, 116, 137);
    private static readonly Color Gold = new(255, 240, 184, 74);
    private static readonly Color PastTint = new(255, 150, 150, 162);

    private readonly IFont _strong;
    private readonly IFont _semi;
    private readonly IFont _body;
    private readonly IFont _bodyStrong;

    private readonly Label _title;

    private readonly Button _close;

    private readonly ImagePanel _monthCard;
    private readonly ImagePanel _todayCard;
    private readonly ImagePanel _upcomingCard;

    /// <summary>
    /// Each chip is a nine-patch panel with a centred label; LayoutChips sizes the panel from the
    /// label's text.
    /// </summary>
    private readonly (ImagePanel Chip, Label Text) _yearChip;
    private readonly (ImagePanel Chip, Label Text) _seasonChip;
    private readonly (ImagePanel Chip, Label Text) _keyChip;

    private readonly Label _monthName;
    private readonly Label _monthRank;
    private readonly Label _rhythm1;
    private readonly Label _rhythm2;

    private readonly Label _dayNumber;
    private readonly Label _weekday;
    private readonly Label _monthYear;
    private readonly Label _time;
    private readonly ImagePanel _weatherIcon;
    private readonly Label _weatherName;
    private readonly ImagePanel _marker;
    private readonly Label _nextStep;
    private readonly Label _nextWeather;

    /// <summary>
    /// Indexed by row: 0 is the next full moon, 1 the next Budokai and 2 the next season.
    /// </summary>
    private readonly ImagePanel[] _upcomingIcon = new ImagePanel[UpcomingRows];
    private readonly Label[] _upcomingTitle = new Label[UpcomingRows];
    private readonly Label[] _upcomingDate = new Label[UpcomingRows];
    private readonly Label[] _upcomingWhen = new Label[UpcomingRows];
    /// <summary>
    /// Child of the season banner in row 2, so it is drawn inside that banner.
    /// </summary>
    private readonly Label _seasonAbbreviation;

    // Les cases du mois, reconstruites en bloc quand le mois affiché change.
    private readonly List<GwenBase> _days = [];
    /// <summary>
    /// Absolute month index handed to Calendrier; the arrows change it by one with no bound here,
    /// and Toggle resets it to today's month.
    /// </summary>
    private long _month;
    /// <summary>
    /// Key "today's day number:shown month"; today's number is included so the highlight and past
    /// tint move at midnight even if the month stays the same.
    /// </summary>
    private string _shownMonth = string.Empty;
    // Tout le texte, daté à la minute : il n'est redessiné que lorsque ce qu'il
    // affiche a changé.
    private string _shownTexts = string.Empty;

    // La barre de titre n'existe qu'après Layout() : c'est ce qui dit qu'elle a
    // bougé, et qu'il faut repositionner l'en-tête.
    private int _laidOutTitleBarHeight = -1;

    /// <summary>
    /// Builds every control once; later calls only change texts, textures and positions.
    /// </summary>
    public CalendarWindow(Canvas gameCanvas) : base(gameCanvas, string.Empty, false, nameof(CalendarWindow))
    {
        // The fonts are looked up once and shared by all the labels built below.
        _strong = Globals.ContentManager.GetFont("rajdhanibold");
        _semi = Globals.ContentManager.GetFont("rajdhanisemibold");
        _body = Globals.ContentManager.GetFont("poppinsmedium");
        _bodyStrong = Globals.ContentManager.GetFont("poppinssemibold");

        DisableResizing();
        SetSize(WindowWidth, WindowHeight);
        // Centred on the canvas size known at construction only.
        SetPosition(
            (gameCanvas.Width - WindowWidth) / 2,
            (gameCanvas.Height - WindowHeight) / 2
        );

        // Le panneau galvoria_window_clan : un seul visuel, pour les deux états.
        var clanPanel = Globals.ContentManager.GetTexture(TextureType.Gui, "galvoria_window_clan.png");
        // Same texture for the active and inactive states, so losing focus does not change the
        // frame.
        SetImage(clanPanel, "galvoria_window_clan.png", GwenEnum.ControlState.Active);
        SetImage(clanPanel, "galvoria_window_clan.png", GwenEnum.ControlState.Inactive);
        // The built-in close is turned off; the _close button created below calls Close instead.
        IsClosable = false;

        // Le titre système de la barre est masqué : le nôtre le remplace.
        if (Titlebar is Titlebar titlebar)
        {
            titlebar.Label.IsHidden = true;
        }

        _title = MakeLabel(this, "Title", 20, new Color(255, 242, 242, 242), Globals.ContentManager.GetFont("refuel"));
        _title.Text = Strings.Calendar.Title.ToString().ToUpperInvariant();
        WindowTitle.Apply(_title);

        _close = new Button(this, "Close", true);
        _close.SetStateTexture(ComponentState.Normal, "galvoria_close.png");
        _close.SetStateTexture(ComponentState.Hovered, "galvoria_close_hover.png");
        _close.SetStateTexture(ComponentState.Active, "galvoria_close_clicked.png");
        // Close only hides the window; nothing in this class disposes it.
        _close.Clicked += (_, _) => Close();

        // Chips start 32 px wide and empty; RefreshTexts fills them and LayoutChips resizes them.
        _yearChip = MakeChip("Year", 10, Gold, _bodyStrong);
        _seasonChip = MakeChip("Season", 10, White, _bodyStrong);
        _keyChip = MakeChip("Key", 11, Muted, _semi);

        // ——— le parchemin du mois ———
        _monthCard = MakeCard(this, "MonthCard");

        // Changing _month alters the key that Update compares, so the next Update rebuilds the
        // grid for the new month.
        ArrowButton("Previous", "gauche", CellX, () => _month--);
        // x = 12 + 6 * 62 + 56 - 28 = 412, so the right arrow ends at 440, flush with the last
        // column.
        ArrowButton("Next", "droite", CellX + 6 * (CellWidth + CellGap) + CellWidth - 28, () => _month++);

        _monthName = MakeLabel(_monthCard, "MonthName", 16, White, _strong);
        _monthName.TextAlign = Center;
        // Uses CellX (12) as the top, and spans x 48 to 404 between the two 28 px arrows.
        _monthName.SetBounds(48, CellX, 356, 28);

        _monthRank = MakeLabel(_monthCard, "MonthRank", 10, Muted, _body);
        _monthRank.TextAlign = Center;
        _monthRank.SetBounds(
            48,
            Inset + 26,
            356,
            18
        );

        // En-tête : une boule par jour de la semaine, son numéro et une étoile dessous.
        const int WeekdayTop = Inset + 56;
        // WeekdayTop is 14 + 56 = 70, so the stars sit at 95 under the numbers.
        const int StarTop = WeekdayTop + 25;

        for (var i = 1; i <= 7; i++)
        {
            // Left edge of column i; for i = 3 it is 12 + 2 * 62 = 136.
            var cell = CellX + (i - 1) * (CellWidth + CellGap);

            // Ball centred over the column: for column 3, 136 + (56 - 20) / 2 = 154.
            Picture(_monthCard, $"Ball{i}", $"calendrier_boule_{i}.png", cell + (CellWidth - 20) / 2, WeekdayTop, 20, 20);

            var weekday = MakeLabel(_monthCard, $"Weekday{i}", 9, Muted, _semi);
            weekday.Text = i.ToString();
            weekday.TextAlign = Pos.Right | Pos.CenterV;
            // Number right-aligned in the first 28 px, so the star placed at +31 sits just after
            // it.
            weekday.SetBounds(cell, WeekdayTop + 22, 28, 14);

            Picture(_monthCard, $"Star{i}", "calendrier_etoile.png", cell + 28 + 3, StarTop, 7, 7);
        }

        // Below the four week rows: 118 + 4 * 68 + 10 = 400.
        const int LegendTop = GridTop + 4 * (CellHeight + CellGap) + 10;

        var legendX = CellX;
        foreach (var (key, texture, pictureSize, text) in new (string Key, string Texture, int PictureSize, string Label)[]
        {
            ("Today", "calendrier_legende_jour.png", 12, Strings.Calendar.Today),
            ("FullMoon", "calendrier_lune_4.png", 14, Strings.Calendar.FullMoon),
            ("Budokai", "calendrier_budokai.png", 14, Strings.Calendar.Budokai),
        })
        {
            // Centres each picture in the 18 px legend row: a 12 px one moves down 3, a 14 px one
            // 2.
            Picture(_monthCard, $"Legend{key}", texture, legendX, LegendTop + (18 - pictureSize) / 2, pictureSize, pictureSize);
            var caption = MakeLabel(_monthCard, $"Legend{key}Text", 10, Muted, _body);
            caption.Text = text;
            var drawn = Measure(text, _body, 9);
            caption.SetBounds(legendX + pictureSize + 6, LegendTop, drawn + 4, 18);
            // The next entry starts after the picture, a 6 px gap, the measured text and 24 px of
            // spacing.
            legendX += pictureSize + 6 + drawn + 24;
        }

        // Rule at 434, with the two rhythm lines at 446 and 466 below it.
        const int RhythmTop = LegendTop + 34;
        Rule(_monthCard, "RhythmRule", CellX, RhythmTop, MonthWidth - 2 * CellX);
        _rhythm1 = MakeLabel(_monthCard, "Rhythm1", 10, Muted, _body);
        _rhythm1.SetBounds(CellX, RhythmTop + 12, MonthWidth - 2 * CellX, 18);
        _rhythm2 = MakeLabel(_monthCard, "Rhythm2", 10, Muted, _body);
        _rhythm2.SetBounds(CellX, RhythmTop + 32, MonthWidth - 2 * CellX, 18);

        // ——— aujourd'hui ———
        _todayCard = MakeCard(this, "TodayCard");
        Heading(_todayCard, "TodayHeading", Strings.Calendar.Today);

        _dayNumber = MakeLabel(_todayCard, "DayNumber", 32, White, _strong);
        _dayNumber.SetBounds(Inset, Inset + 16, 64, 44);
        _weekday = MakeLabel(_todayCard, "Weekday", 10, Gold, _bodyStrong);
        _monthYear = MakeLabel(_todayCard, "MonthYear", 10, White, _body);

        _time = MakeLabel(_todayCard, "Time", 22, White, _strong);
        _time.SetBounds(Inset, 84, 100, 36);
        _weatherName = MakeLabel(_todayCard, "WeatherName", 10, Muted, _body);
        _weatherName.TextAlign = Pos.Right | Pos.CenterV;
        _weatherName.SetBounds(
            96,
            92,
            SideWidth - Inset - 96,
            20
        );
        // x 0 is only a starting point; RefreshTexts moves the icon to the left of the measured
        // weather name.
        _weatherIcon = Picture(_todayCard, "WeatherIcon", "meteo_soleil.png", 0, 94, 16, 16);

        Picture(_todayCard, "DayBar", "calendrier_barre_jour.png", Inset, BarTop, BarWidth, 10);
        // The 3 px marker starts 3 px above the 10 px bar; Update slides it along to the current
        // hour.
        _marker = Picture(_todayCard, "Marker", "calendrier_repere.png", Inset, BarTop - 3, 3, 16);

        // Five graduations at 0, 6, 12, 18 and 24 h: the ends align with the bar ends and the
        // others are centred on their tick.
        for (var tick = 0; tick <= 4; tick++)
        {
            var graduation = MakeLabel(_todayCard, $"Graduation{tick}", 9, Dim, _semi);
            graduation.Text = $"{tick * 6} h";
            graduation.TextAlign = (tick == 0 ? Pos.Left | Pos.CenterV : tick == 4 ? Pos.Right | Pos.CenterV : Center);
            var graduationX = Inset + tick * BarWidth / 4;
            // Tick 2 is centred on 14 + 116 = 130; tick 4 ends at 206 + 40 = 246, which is the
            // right end of the bar.
            graduation.SetBounds(tick == 0 ? Inset : tick == 4 ? SideWidth - Inset - 40 : graduationX - 20, BarTop + 14, 40, 14);
        }

        _nextStep = MakeLabel(_todayCard, "NextStep", 10, Muted, _body);
        _nextStep.SetBounds(Inset, 166, BarWidth, 18);
        _nextWeather = MakeLabel(_todayCard, "NextWeather", 10, Muted, _body);
        _nextWeather.SetBounds(Inset, 186, BarWidth, 18);

        // ——— à venir ———
        _upcomingCard = MakeCard(this, "UpcomingCard");
        Heading(_upcomingCard, "UpcomingHeading", Strings.Calendar.Upcoming);

        for (var row = 0; row < UpcomingRows; row++)
        {
            // Row tops are 40, 116 and 192.
            var rowTop = 40 + row * UpcomingStep;

            // Rows 0 and 1 show fixed pictures; row 2 is a nine-patch banner that carries the
            // season abbreviation.
            _upcomingIcon[row] = row switch
            {
                0 => Picture(_upcomingCard, "UpcomingMoon", "calendrier_lune_4.png", Inset, rowTop + 4, 28, 28),
                1 => Picture(_upcomingCard, "UpcomingBudokai", "calendrier_budokai.png", Inset, rowTop + 4, 28, 28),
                // La saison : une bannière, son abréviation dedans.
                _ => MakeImage(_upcomingCard, "UpcomingSeason", "galvoria_chip.png", CellX, rowTop + 7, 34, 22, new Framework.Gwen.Margin(6)),
            };

            _upcomingTitle[row] = MakeLabel(_upcomingCard, $"UpcomingTitle{row}", 10, White, _body);
            _upcomingTitle[row].SetBounds(56, rowTop, SideWidth - Inset - 56, 20);
            _upcomingDate[row] = MakeLabel(_upcomingCard, $"UpcomingDate{row}", 10, Muted, _body);
            _upcomingDate[row].SetBounds(56, rowTop + 20, SideWidth - Inset - 56, 16);
            _upcomingWhen[row] = MakeLabel(_upcomingCard, $"UpcomingWhen{row}", 10, Muted, _body);
            _upcomingWhen[row].SetBounds(56, rowTop + 37, SideWidth - Inset - 56, 16);

            if (row < UpcomingRows - 1)
            {
                // Separators only go between rows, at rowTop + 64.
                Rule(_upcomingCard, $"UpcomingRule{row}", Inset, rowTop + 64, BarWidth);
            }
        }

        // Le nom de chaque ligne, et la lettre de la saison dans sa bannière.
        _upcomingTitle[0].Text = Strings.Calendar.FullMoon.ToString();
        // Only rows 0 and 1 have fixed titles; RefreshTexts sets row 2 to the next season's name.
        _upcomingTitle[1].Text = Strings.Calendar.Budokai.ToString();
        // Fills the whole 34x22 banner so the centred text sits in its middle.
        _seasonAbbreviation = MakeLabel(_upcomingIcon[2], "Abbreviation", 9, White, _bodyStrong);
        _seasonAbbreviation.TextAlign = Center;
        _seasonAbbreviation.SetBounds(0, 0, 34, 22);

        // Les positions dépendent de la hauteur de la barre de titre.
        Layout();
        // The window starts hidden; Toggle shows it.
        Hide();
    }

    public bool IsOpen => !IsHidden;

    /// <summary>
    /// Opens or closes the window; opening resets the shown month to today's and forces a full
    /// refresh.
    /// </summary>
    public void Toggle()
    {
        if (IsOpen)
        {
            Close();
        }
        else
        {
            // Ouvert, on est dans le mois d'aujourd'hui.
            _month = Calendrier.Maintenant.MoisAbsolu;
            // Emptying both keys makes the Update below rebuild the grid and texts even if nothing
            // changed since the last opening.
            _shownMonth = string.Empty;
            _shownTexts = string.Empty;
            // Layout runs before Show so the title bar offset is current on the first frame.
            Layout();
            Show();
            BringToFront();
            // Fills the content at once instead of waiting for the next external Update call.
            Update();
        }
    }

    /// <summary>
    /// Does nothing while hidden, so its cost only applies while the window is open.
    /// </summary>
    public void Update()
    {
        if (IsHidden)
        {
            return;
        }

        // The title bar height can differ from the one seen in the constructor; Layout records it
        // and shifts every card under it.
        if (TitleBarBounds.Height != _laidOutTitleBarHeight)
        {
            Layout();
        }

        var today = Calendrier.Maintenant;
        // For example, day 310 shown on month 11 gives "310:11"; arrows or midnight change it.
        var monthKey = $"{today.Numero}:{_month}";
        if (monthKey != _shownMonth)
        {
            _shownMonth = monthKey;
            BuildMonth(today);
        }

        // L'heure affichée, ramenée entre zéro et vingt-quatre.
        var hour = (Meteo.HeureAffichee % 24f + 24f) % 24f;

        // Le texte ne se reconstruit que quand la minute, la météo ou la vitesse du temps bougent.
        var fingerprint = $"{today.Numero}:{(int)(hour * 60)}:{Meteo.NomTempsAffiche}:{Meteo.NomSuivantAffiche}:{(int)(Meteo.SecondesAvantSuivant / 60f)}:{Time.Vitesse}";
        // The minute is hour * 60 truncated, so 13.5 h gives 810 and texts change at most once per
        // minute unless the weather, the time until the next weather or Time.Vitesse changes.
        if (fingerprint != _shownTexts)
        {
            _shownTexts = fingerprint;
            RefreshTexts(today, hour);
        }

        // Moves every call, unlike the texts; at 12 h it is 14 + round(0.5 * 232) - 1 = 129, and
        // the -1 centres the 3 px marker on the point.
        _marker.SetPosition(Inset + (int)MathF.Round(hour / 24f * BarWidth) - 1, CalendarWindow.BarTop - 3);
    }

    /// <summary>
    /// Rebuilds the grid from scratch and updates the month name and rank labels above it.
    /// </summary>
    private void BuildMonth(Calendrier.Date today)
    {
        foreach (GwenBase day in _days)
        {
            // Each old cell is removed from its parent, together with the labels and pictures
            // under it, before the new cells are built.
            day.Parent?.RemoveChild(day, true);
        }

        // Clearing the list keeps it holding only the current month's cells.
        _days.Clear();

        // MoisDe splits the absolute month into a year and a zero-based month index, shown as
        // month + 1.
        var (year, month) = Calendrier.MoisDe(_month);

        _monthName.Text = Calendrier.NomDuMois(month);
        var rank = month == 0 ? Strings.Calendar.FirstMonthRank : Strings.Calendar.MonthRank;
        var text = rank.ToString(month + 1, Calendrier.NomDeSaison(Calendrier.SaisonDu(month)));
        // The age is added only when the shown month is in a year other than today's.
        _monthRank.Text = year == today.Annee ? text : text + " · " + Strings.Calendar.Age.ToString(year);

        // Absolute number of the month's first day, in the same numbering as today.Numero.
        var first = Calendrier.PremierJourDu(_month);
        // Every month has 28 days, which is exactly four rows of seven.
        const int Days = 28;

        for (var day = 1; day <= Days; day++)
        {
            var number = first + day - 1;
            // Day 10 falls in column 2, row 1, so the cell is at x 136, y 186.
            var column = (day - 1) % 7;
            var row = (day - 1) / 7;
            var x = CellX + column * (CellWidth + CellGap);
            var y = GridTop + row * (CellHeight + CellGap);

            var isToday = number == today.Numero;
            var isPast = number < today.Numero;
            // The full moon is always day 14, and the Budokai is day 21 of month index 4.
            var isFullMoon = day == 14;
            var isBudokai = month == 4 && day == 21;

            // Today's cell uses the selected slot texture; cells are nine-patched with a 6 px
            // margin.
            var cellPanel = MakeImage(_monthCard, $"Day{day}", isToday ? "galvoria_slot_selected.png" : "galvoria_slot.png", x, y, CellWidth, CellHeight, new Framework.Gwen.Margin(6));
            _days.Add(cellPanel);

            if (isPast)
            {
                cellPanel.RenderColor = PastTint;
            }

            if (isFullMoon)
            {
                // Gold frame drawn as a child over the whole cell.
                MakeImage(cellPanel, "Gold", "calendrier_cadre_or.png", 0, 0, CellWidth, CellHeight, new Framework.Gwen.Margin(6));
            }

            var numberLabel = MakeLabel(cellPanel, "Number", 11, isPast ? Dim : White, _semi);
            numberLabel.Text = day.ToString();
            numberLabel.SetBounds(7, 5, 30, 20);

            // Chaque case porte la lune de ce soir-là.
            var moon = Picture(cellPanel, "Moon", $"calendrier_lune_{Calendrier.PhaseDeLune(day)}.png", 35, 41, 14, 14);
            if (isBudokai)
            {
                var budokaiDay = Picture(cellPanel, "Budokai", "calendrier_budokai.png", 7, 41, 14, 14);
                budokaiDay.RenderColor = isPast ? PastTint : budokaiDay.RenderColor;
            }

            // Past cells tint their moon and Budokai pictures too, not just the slot.
            moon.RenderColor = isPast ? PastTint : moon.RenderColor;

            // Les cases qui méritent une explication disent pourquoi.
            if (isFullMoon || isBudokai)
            {
                // MakeImage turns mouse input off, so only these cells can show a tooltip.
                cellPanel.MouseInputEnabled = true;
                cellPanel.TooltipFont = _body;
                cellPanel.TooltipFontSize = 9;
                // The tooltip names the full moon, the Budokai, or both.
                cellPanel.SetToolTipText(
                    isFullMoon && isBudokai
                        ? $"{Strings.Calendar.FullMoon} · {Strings.Calendar.Budokai}"
                        : isFullMoon ? Strings.Calendar.FullMoon.ToString() : Strings.Calendar.Budokai.ToString()
                );
            }
        }
    }

    /// <summary>
    /// Rewrites every text for the given day and hour; called only when the fingerprint in Update
    /// changes.
    /// </summary>
    private void RefreshTexts(Calendrier.Date today, float hour)
    {
        var season = today.Saison;

        _yearChip.Text.Text = Strings.Calendar.Age.ToString(today.Annee);
        _seasonChip.Text.Text = Calendrier.NomDeSaison(season);
        _seasonChip.Text.SetTextColor(SeasonColor(season), ComponentState.Normal);

        // An unbound key gives an empty string, which LayoutChips turns into a hidden, zero-width
        // chip.
        _keyChip.Text.Text = DropdownPanel.KeyOf(CtrlEnum.OpenCalendar) ?? string.Empty;

        // Chip widths depend on their new texts, so the chips are re-laid out here and not only in
        // Layout.
        LayoutChips();

        _dayNumber.Text = today.Jour.ToString();
        // The weekday and month lines start 10 px after the measured day number; a 36 px number
        // puts them at 14 + 36 + 10 = 60.
        var nameX = Inset + Measure(_dayNumber.Text, _strong, 32) + 10;
        _weekday.Text = Calendrier.NomDuJour(today.JourDeSemaine);
        _weekday.SetBounds(nameX, 36, SideWidth - Inset - nameX, 20);
        _monthYear.Text = Strings.Calendar.MonthYear.ToString(Calendrier.NomDuMois(today.Mois), today.Annee);
        _monthYear.SetBounds(nameX, 56, SideWidth - Inset - nameX, 18);

        _time.Text = Calendrier.TexteHeure(hour);

        var weather = Meteo.NomTempsAffiche;
        _weatherName.Text = weather;
        // With no weather name, the icon is hidden and the next-weather line below stays empty.
        _weatherIcon.IsHidden = weather.Length == 0;
        if (weather.Length > 0)
        {
            _weatherIcon.Texture = Globals.ContentManager.GetTexture(TextureType.Gui, "meteo_" + Meteo.IconeTemps + ".png");
            // The 16 px icon ends 6 px before the right-aligned weather name: x = 246 - text width
            // - 22.
            _weatherIcon.SetPosition(
                SideWidth - Inset - Measure(weather, _body, 10) - 22,
                94
            );
        }

        var (nextStep, untilNext) = Calendrier.ProchaineEtape(hour);
        // Hours until the next step are multiplied by 3600 and divided by Time.Vitesse before
        // DureeCourte formats them; 2 h at speed 4 gives 1800.
        _nextStep.Text = Strings.Calendar.NextStep.ToString(nextStep, Calendrier.DureeCourte(untilNext * 3600d / Time.Vitesse));

        var nextWeather = Meteo.NomSuivantAffiche;
        _nextWeather.Text = nextWeather.Length == 0 || weather.Length == 0
            ? string.Empty
            : Strings.Calendar.ThenWeather.ToString(nextWeather, Calendrier.DureeCourte(Meteo.SecondesAvantSuivant));

        var nextFullMoon = Calendrier.ProchainePleineLune(today);
        // Only the full moon row passes laNuit as true to Echeance.
        Upcoming(0, today, nextFullMoon, laNuit: true);

        var nextBudokai = Calendrier.ProchainBudokai(today);
        Upcoming(1, today, nextBudokai, laNuit: false);

        var (nextSeason, seasonInstant) = Calendrier.SaisonSuivante(today);
        var seasonName = Calendrier.NomDeSaison(nextSeason);
        _upcomingTitle[2].Text = seasonName;
        // Names longer than three characters are cut to their first three for the banner.
        _seasonAbbreviation.Text = seasonName.Length > 3 ? seasonName[..3] : seasonName;
        _seasonAbbreviation.SetTextColor(SeasonColor(nextSeason), ComponentState.Normal);
        Upcoming(2, today, seasonInstant, laNuit: false);

        var speed = Time.Vitesse;
        // Durations of one game hour, one day, one 28-day month and one 12-month year, each
        // divided by the speed; at speed 12 a day is 2, a month 56 and a year 672.
        _rhythm1.Text = Strings.Calendar.Rhythm1.ToString(
            Calendrier.Duree(1f / speed),
            Calendrier.Duree(24f / speed)
        );
        _rhythm2.Text = Strings.Calendar.Rhythm2.ToString(
            Calendrier.Duree(28 * 24f / speed),
            Calendrier.Duree(12 * 28 * 24f / speed)
        );
    }

    /// <summary>
    /// Fills the date and the "when" line of one upcoming row from an absolute instant.
    /// </summary>
    private void Upcoming(int row, Calendrier.Date today, double instant, bool laNuit)
    {
        var date = Calendrier.DateA(instant);
        var day = Calendrier.JourEtMois(date.Jour, date.Mois);
        // The age is added only when the event falls in a year other than today's.
        _upcomingDate[row].Text = date.Annee == today.Annee ? day : day + " · " + Strings.Calendar.Age.ToString(date.Annee);
        // The second part is the gap between the event's instant and today's instant, passed to
        // EnTempsReel.
        _upcomingWhen[row].Text = Calendrier.Echeance(today, instant, laNuit) + " · " + Calendrier.EnTempsReel(instant - today.Instant);
    }

    /// <summary>
    /// The default branch covers every season not listed, so every season gets a colour.
    /// </summary>
    private static Color SeasonColor(Calendrier.Saison season) => season switch
    {
        Calendrier.Saison.Printemps => new Color(255, 158, 224, 122),
        Calendrier.Saison.Ete => new Color(255, 255, 201, 92),
        Calendrier.Saison.Automne => new Color(255, 255, 154, 85),
        _ => new Color(255, 169, 212, 255),
    };

    // ── la mise en page ────────────────────────────────────────────────────

    /// <summary>Une ordonnée de la fenêtre, ramenée sous la barre de titre.</summary>
    private int Y(int windowY) => windowY - _laidOutTitleBarHeight;

    /// <summary>
    /// Records the title bar height first, since every Y call below subtracts it.
    /// </summary>
    private void Layout()
    {
        _laidOutTitleBarHeight = TitleBarBounds.Height;

        const int TitleWidth = 400;
        const int TitleHeight = 38;
        _title.SetSize(TitleWidth, TitleHeight);
        _title.SetPosition(26, Y(10));

        _close.SetSize(24, 24);
        // The close button sits at x 720, so LayoutChips stops the chips 12 px to its left.
        _close.SetPosition(WindowWidth - 40, Y(16));

        _monthCard.SetBounds(MonthX, Y(CardsTop), MonthWidth, CardsBottom - CardsTop);
        _todayCard.SetBounds(SideX, Y(CardsTop), SideWidth, TodayHeight);
        var upcomingTop = CardsTop + TodayHeight + CardGap;
        // The upcoming card fills from 308 down to the shared bottom at 580.
        _upcomingCard.SetBounds(SideX, Y(upcomingTop), SideWidth, CardsBottom - upcomingTop);

        LayoutChips();
    }

    /// <summary>Les puces, alignées à droite et selon leur texte.</summary>
    private void LayoutChips()
    {
        // Starts at 708, 12 px left of the close button, and moves left one chip at a time.
        var right = WindowWidth - 40 - 12;
        // De droite à gauche : la touche, la saison, puis l'année.
        foreach (var (chip, text) in new[] { _keyChip, _seasonChip, _yearChip })
        {
            // Text width plus 20 px of padding, or 0 for an empty text; for example, a 10 px key
            // gives a 30 px chip at 678 to 708.
            var width = string.IsNullOrEmpty(text.Text) ? 0 : Measure(text.Text, text.Font, text.FontSize) + 20;
            chip.IsHidden = width == 0;
            chip.SetBounds(right - width, Y(18), width, 24);
            text.SetBounds(0, 0, width, 24);
            // A hidden chip takes no room and adds no 8 px gap, so the next chip moves right into
            // its place.
            right -= width + (width == 0 ? 0 : 8);
        }
    }

    private (ImagePanel, Label) MakeChip(string name, int size, Color color, IFont font)
    {
        // The 32x24 size lasts only until LayoutChips sets the real width.
        var chip = MakeImage(this, $"{name}Chip", "galvoria_chip.png", 0, 0, 32, 24, new Framework.Gwen.Margin(6));
        var text = MakeLabel(chip, "Text", size, color, font);
        text.TextAlign = Center;
        return (chip, text);
    }

    private void ArrowButton(string name, string direction, int x, Action turn)
    {
        // Arrows are children of the month card, at y 18 inside it.
        var button = new Button(_monthCard, name, true);
        button.SetStateTexture(ComponentState.Normal, $"calendrier_fleche_{direction}.png");
        button.SetStateTexture(ComponentState.Hovered, $"calendrier_fleche_{direction}_survol.png");
        // The pressed state reuses the hover texture.
        button.SetStateTexture(ComponentState.Active, $"calendrier_fleche_{direction}_survol.png");
        button.SetBounds(x, 18, 28, 28);
        button.Clicked += (_, _) => turn();
    }

    /// <summary>Le titre d'une carte, en capitales.</summary>
    private void Heading(GwenBase parent, string name, string text)
    {
        // Every card heading uses the same font, colour and 14 px inset.
        var heading = MakeLabel(parent, name, 10, Muted, _strong);
        heading.Text = text.ToUpperInvariant();
        heading.SetBounds(Inset, 10, BarWidth, 20);
    }

    /// <summary>
    /// La largeur d'un texte, mesurée par le renderer.
    /// </summary>
    private static int Measure(string text, IFont font, int size)
    {
        // Without a text, font or renderer, it estimates half the font size per character:
        // "Budokai" at 9 gives 7 * 9 / 2 = 31.
        if (string.IsNullOrEmpty(text) || font == null || Core.Graphics.Renderer == null)
        {
            return (text?.Length ?? 0) * size / 2;
        }

        // Rounded up so that bounds built from it are not narrower than the drawn text.
        return (int)MathF.Ceiling(Core.Graphics.Renderer.MeasureText(text, font, size, 1f).X);
    }

    /// <summary>
    /// Same as MakeImage without a nine-patch margin; used for icons drawn at a fixed size.
    /// </summary>
    private static ImagePanel Picture(GwenBase parent, string name, string texture, int x, int y, int width, int height)
    {
        return MakeImage(parent, name, texture, x, y, width, height);
    }

    private static ImagePanel MakeImage(GwenBase parent, string name, string texture, int x, int y, int width, int height, Framework.Gwen.Margin? margin = null)
    {
        // Every image ignores the mouse unless a caller turns it back on, as BuildMonth does for
        // tooltip cells.
        var image = new ImagePanel(parent, name)
        {
            Texture = Globals.ContentManager.GetTexture(TextureType.Gui, texture),
            TextureNinePatchMargin = margin,
            MouseInputEnabled = false
        };
        image.SetBounds(x, y, width, height);

        return image;
    }

    private static void Rule(GwenBase parent, string name, int x, int y, int width)
    {
        // A 1 px high separator line stretched to the given width.
        MakeImage(parent, name, "hdv_filet.png", x, y, width, 1);
    }

    private static Label MakeLabel(GwenBase parent, string name, int size, Color color, IFont font)
    {
        // Labels do not auto-size, so each caller must set bounds; the text is left-aligned and
        // vertically centred unless changed.
        var label = new Label(parent, name, false)
        {
            Font = font,
            FontSize = size,
            AutoSizeToContents = false,
            MouseInputEnabled = false,
            TextAlign = Pos.Left | Pos.CenterV,
        };
        label.SetTextColor(color, ComponentState.Normal);

        return label;
    }

    private static ImagePanel MakeCard(GwenBase parent, string name)
    {
        // Cards use an 8 px nine-patch margin so their corners keep their shape at any size.
        return new ImagePanel(parent, name)
        {
            Texture = Globals.ContentManager.GetTexture(TextureType.Gui, "galvoria_card.png"),
            TextureNinePatchMargin = new Framework.Gwen.Margin(8),
            MouseInputEnabled = false
        };
    }
}
