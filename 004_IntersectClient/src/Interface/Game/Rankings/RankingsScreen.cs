/*
 * Draws a full-screen rankings page by hand on every frame: a rail of periods and ladders on the
 * left, the chosen ladder's podium and scrolling list in the centre, and a card for one entry on
 * the right. The single query in _query drives the whole page. Rail rows, period buttons and
 * filter chips all call Choose, which resets scroll and selection and asks RankingState for that
 * page. Every reader goes through Packet, so an answer for any other query is treated as not
 * loaded. Update, while the screen is visible, watches RankingState.Version and schedules a forced
 * re-request after the server's next computation. Click areas are registered during drawing
 * through AddHit closures, and DrawList also writes _listRect there for the wheel handler.
 */
using Intersect.Client.Dungeons;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.General;
using Intersect.Client.Interface.Game.Dungeons;
using Intersect.Client.Interface.Game.EntityPanel;
using Intersect.Client.Interface.Game.Housing;
using Intersect.Client.Interface.Game.Techniques;
using Intersect.Client.Localization;
using Intersect.Client.Networking;
using Intersect.Framework.Core;
using Intersect.Framework.Core.GameObjects.Dungeons;
using Intersect.Framework.Core.GameObjects.PlayerClass;
using Intersect.Framework.Core.GameObjects.Rankings;
using Intersect.Framework.Core.GameObjects.Titles;
using Intersect.Localization;
using Intersect.Models;
using Intersect.Network.Packets.Server;
using Base = Intersect.Client.Framework.Gwen.Renderer.Base;
using Color = Intersect.Color;
using Rectangle = Intersect.Client.Framework.GenericClasses.Rectangle;

namespace Intersect.Client.Interface.Game.Rankings;

/// <summary>
/// The rankings screen. Everything is drawn by hand with the Techniques vocabulary.
/// </summary>
internal sealed class RankingsScreen : CharteScreen
{

    public RankingsScreen(Canvas gameCanvas) : base(gameCanvas, "RankingsScreen")
    {
        // Registers once at construction, so IsBlockingInput is consulted for the screen's whole
        // life; it only blocks while the screen is shown.
        Interface.InputBlockingComponents.Add(this);
    }

    public override bool IsBlockingInput => !IsHidden;

    #region Layout

    /// <summary>
    /// All three panels share this vertical band, from 96 to 864. The rail ends at 286, the centre
    /// spans 298 to 1228, and the card runs from 1240 to 1564, leaving 12 units between panels.
    /// </summary>
    const float BodyTop = 96f;
    const float BodyHeight = 768f;

    /// <summary>
    /// The rail on the left: periods, ladders and when the page was computed.
    /// </summary>
    const float RailLeft = 36f;
    const float RailWidth = 250f;

    const float CenterLeft = 298f;
    const float CenterWidth = 930f;

    const float FicheLeft = 1240f;
    const float FicheWidth = 324f;

    /// <summary>
    /// Seven visible rows of 41 give a 287-tall window. DrawList uses it for the clip and the
    /// scrollbar, and OnMouseWheeled uses VisibleRows for its scroll limit.
    /// </summary>
    const float RowHeight = 41f;
    const int VisibleRows = 7;

    /// <summary>
    /// The first argument of this Color constructor is alpha, as NameLines also shows, so every
    /// tint here is opaque. First place uses TechniqueArt.Gold instead of a colour from this list.
    /// </summary>
    static readonly Color Silver = new(255, 207, 216, 230);
    static readonly Color Bronze = new(255, 224, 160, 112);
    static readonly Color Violet = new(255, 185, 140, 255);
    static readonly Color KiLight = new(255, 255, 179, 92);
    static readonly Color BodyLight = new(255, 196, 204, 220);

    #endregion

    #region State

    /// <summary>
    /// One rail row: the family header it sits under, its tint, its label and the query a click
    /// opens. Rows of one family must be yielded next to each other, because DrawRail starts a new
    /// header whenever Family differs from the previous row's.
    /// </summary>
    readonly record struct RailEntry(
        string Family,
        Color Tint,
        string Label,
        RankingQuery Query
    );

    /// <summary>
    /// _scroll is the index of the first list row shown, counted after the three podium entries.
    /// _selected is the clicked entry's id, with Guid.Empty meaning none. _listRect is written by
    /// DrawList each frame and read by OnMouseWheeled, so it stays empty until the list is first
    /// drawn.
    /// </summary>
    int _scroll;
    Guid _selected;
    Rectangle _listRect;

    #endregion

    public void Toggle()
    {
        if (IsVisible())
        {
            Hide();
        }
        else
        {
            Show();
        }
    }

    #region Hit testing

    public override void Show()
    {
        // Passes force: true on every opening, unlike Choose, so each opening asks for the page
        // again.
        base.Show();
        RankingState.Request(_query, force: true);
    }

    #endregion

    #region The server decides

    /// <summary>
    /// The screen opens on the weekly Power ladder; every part of the page reads this one query.
    /// </summary>
    RankingQuery _query = RankingQuery.Of(RankingBoard.Power, RankingPeriod.Week);

    /// <summary>
    /// _seenVersion is the last RankingState.Version acted upon. _refreshAt is the UTC millisecond
    /// at which to ask again, with 0 meaning nothing is scheduled.
    /// </summary>
    int _seenVersion = -1;
    long _refreshAt;

    /// <summary>
    /// Asks for the page again five seconds after the server's next computation, or
    /// after fifteen seconds while the page is not computed yet.
    /// </summary>
    public void Update()
    {
        if (IsHidden)
        {
            return;
        }

        FitCanvas();

        var now = Timing.Global.MillisecondsUtc;

        // Acts once per new packet. The schedule changes only when the version moves and the
        // packet answers the current query key; a packet for a ladder already left keeps the
        // existing schedule.
        if (RankingState.Version != _seenVersion)
        {
            _seenVersion = RankingState.Version;

            var packet = RankingState.Current;
            if (packet is not null && packet.Query.Key == _query.Key)
            {
                // Example: a ready page whose next computation is 120 s away is asked for again
                // 125 000 ms from now. A page not computed yet is asked for again after 15 000 ms.
                // Each new matching packet replaces whatever was scheduled.
                _refreshAt = now + (packet.Ready ? (packet.NextInSeconds + 5) * 1000L : 15_000);
            }
        }

        if (_refreshAt > 0 && now >= _refreshAt)
        {
            // Cleared before requesting, so the request fires once; the next schedule only comes
            // from the next packet's version change.
            _refreshAt = 0;
            RankingState.Request(_query, force: true);
        }
    }

    /// <summary>
    /// Switches to another ladder and asks for its page.
    /// </summary>
    void Choose(RankingQuery query)
    {
        // Scroll and selection are reset because they index into the previous page. Unlike Show
        // and Update, this request passes no force flag.
        _query = query;
        _scroll = 0;
        _selected = Guid.Empty;
        RankingState.Request(query);
    }

    RankingPacket? Packet
    {
        get
        {
            // A late answer for a ladder the player has already left fails the key check and reads
            // as null, so the page shows as loading until its own answer arrives.
            var packet = RankingState.Current;
            return packet is not null && packet.Query.Key == _query.Key ? packet : null;
        }
    }

    /// <summary>
    /// Two queries name the same board; boss boards must also name the same dungeon.
    /// </summary>
    static bool SameBoard(RankingQuery a, RankingQuery b) => a.Board == b.Board && (a.Board != RankingBoard.Boss || a.Target == b.Target);

    #endregion

    #region Input

    protected override bool OnMouseWheeled(int delta)
    {
        var mouse = LocalMouse();

        // The wheel is only taken over the list area and only with a page loaded; anywhere else it
        // falls through to the base handler.
        if (!IsHidden && _listRect.Contains(mouse.X, mouse.Y))
        {
            var packet = Packet;
            if (packet is not null)
            {
                // The limit counts list rows only, since the first three entries sit on the
                // podium. With 20 entries there are 17 rows, and with 7 visible the scroll stops
                // at 10. Each notch moves two rows, upward for a positive delta.
                var max = Math.Max(0, packet.Entries.Length - 3 - VisibleRows);
                _scroll = Math.Clamp(_scroll + (delta > 0 ? -2 : 2), 0, max);

                return true;
            }
        }

        return base.OnMouseWheeled(delta);
    }

    #endregion

    #region Drawing

    protected override void DrawScreen(Base renderer, long now)
    {
        DrawBackdrop(renderer, TechniqueArt.Ki);

        var packet = Packet;
        // The first gauge shows the player's place on this ladder, or an em dash when the packet
        // has no Me.
        var left =
            new List<Gauge>
            {
                new((string)Strings.Rankings.GaugePlace, packet?.Me is null ? "—" : Strings.Rankings.MenuPlace.ToString(packet.Me.Rank), TechniqueArt.Ki),
            };

        if (packet is { Ready: true })
        {
            // Counts down locally: the server's seconds until the next computation minus the whole
            // seconds since the packet arrived, floored at 0. Example: 300 s sent 42 500 ms ago
            // shows 258.
            var seconds = Math.Max(0, packet.NextInSeconds - (Timing.Global.MillisecondsUtc - RankingState.ReceivedAt) / 1000);
            left.Add(new Gauge((string)Strings.Rankings.GaugeNext, DungeonAchievementRules.Clock((int)seconds), TechniqueArt.Text));
        }

        DrawTopBar(renderer, Strings.Rankings.Title, Strings.Rankings.Thread, left);

        // Each panel takes the possibly-null packet and handles the loading and not-ready cases
        // itself.
        DrawRail(renderer, packet);
        DrawCenter(renderer, packet);
        DrawFiche(renderer, packet);
    }

    IEnumerable<RailEntry> RailEntries()
    {
        // Every row carries the period currently shown, so picking another ladder never changes
        // the period.
        var period = _query.Period;

        yield return new RailEntry(Strings.Rankings.FamilyCharacter, TechniqueArt.Ki, Strings.Rankings.Level, Keep(RankingBoard.Level, period));
        yield return new RailEntry(Strings.Rankings.FamilyCharacter, TechniqueArt.Ki, Strings.Rankings.Power, Keep(RankingBoard.Power, period));

        // Only dungeons with at least one room get a boss ladder. They are sorted by name so the
        // rail order stays stable.
        var dungeons =
            from dungeon in DatabaseObject<DungeonDescriptor>.Lookup.Values.OfType<DungeonDescriptor>()
            where dungeon.Rooms.Count > 0
            orderby dungeon.Name
            select dungeon;

        foreach (var dungeon in dungeons)
        {
            // The dungeon already open keeps its difficulty and solo/group choice. Any other
            // dungeon opens on option 1, the second of the three difficulty chips, and on solo.
            var open = _query.Board == RankingBoard.Boss && _query.Target == dungeon.Id;
            yield return new RailEntry(Strings.Rankings.FamilyDungeons, TechniqueArt.Red, dungeon.Name, RankingQuery.Of(RankingBoard.Boss, period, dungeon.Id, open ? _query.Option : 1, open && _query.Group));
        }

        yield return new RailEntry(Strings.Rankings.FamilyAchievements, TechniqueArt.Gold, Strings.Rankings.Achievements, Keep(RankingBoard.Achievements, period));
        yield return new RailEntry(Strings.Rankings.FamilyProfessions, TechniqueArt.Green, Strings.Rankings.Gathering, Keep(RankingBoard.Gathering, period));
        yield return new RailEntry(Strings.Rankings.FamilyProfessions, TechniqueArt.Green, Strings.Rankings.Crafting, Keep(RankingBoard.Crafting, period));
        yield return new RailEntry(Strings.Rankings.FamilyGuilds, TechniqueArt.Cyan, Strings.Rankings.Guilds, Keep(RankingBoard.Guilds, period));
        yield return new RailEntry(Strings.Rankings.FamilyKarma, Violet, Strings.Rankings.Heroes, Keep(RankingBoard.Heroes, period));
        yield return new RailEntry(Strings.Rankings.FamilyKarma, Violet, Strings.Rankings.Feared, Keep(RankingBoard.Feared, period));
    }

    /// <summary>Keeps the filters of the board already open; any other board opens with its default option.</summary>
    RankingQuery Keep(RankingBoard board, RankingPeriod period)
        => _query.Board == board
            ? _query.With(period)
            : RankingQuery.Of(board, period, option: board is RankingBoard.Gathering or RankingBoard.Crafting ? -1 : 0);

    #endregion

    #region The rail

    void DrawRail(Base renderer, RankingPacket? packet)
    {
        // The rail panel; the period buttons, ladder rows and computation footer are drawn inside
        // it.
        var rail = _d.R(RailLeft, BodyTop, RailWidth, BodyHeight);
        Panel(renderer, rail);

        // Used as the height of the two period buttons. Each button is 111 wide, the first
        // starting at 50 and the second right after it.
        const float half = RailLeft;

        var segWidth = 111f;

        for (var index = 0; index < 2; index++)
        {
            var period = index == 0 ? RankingPeriod.Week : RankingPeriod.AllTime;
            var rect = _d.R(50 + index * segWidth, 110, segWidth, half);
            var chosen = _query.Period == period;
            var key = $"periode-{index}";

            if (chosen)
            {
                // The chosen period gets a warm vertical gradient; the other gets a dark fill with
                // an outline that brightens on hover.
                TechniqueArt.FillVertical(renderer, rect, A(new Color(255, 255, 227, 154)), A(new Color(255, 216, 140, 28)));
            }
            else
            {
                TechniqueArt.Fill(renderer, rect, A(new Color(204, 6, 8, 14)));
                TechniqueArt.Outline(renderer, rect, A(IsHot(key) ? TechniqueArt.Soft : TechniqueArt.Line2), 1);
            }

            var label = (period == RankingPeriod.Week ? Strings.Rankings.Week : Strings.Rankings.AllTime).ToString().ToUpperInvariant();
            // The font is fitted to the All-time label for both buttons, so the two labels always
            // share one size. It drops from 14 by 0.5 until the spaced text plus 20 units of
            // padding fits, and never goes below 10.
            var padded = Strings.Rankings.AllTime.ToString().ToUpperInvariant();
            var size = 14f;
            while (size > 10 && TechniqueArt.SpacedWidth(renderer, TechniqueArt.Heavy, Pt(size), padded, _d.Em(0.06f, size)) > rect.Width - _d.L(20)) size -= 0.5f;

            TechniqueArt.SpacedCenter(renderer, TechniqueArt.Heavy, Pt(size), label, rect.X + rect.Width / 2, rect.Y + rect.Height / 2, _d.Em(0.06f, size), A(chosen ? HouseArt.Dark : TechniqueArt.Soft));
            // Only the period changes; the board and its filters are kept through With.
            AddHit(rect, key, () => Choose(_query.With(period)));
        }

        // Rows start at 160. A family change adds 8, draws a diamond, the spaced family name and a
        // rule through the rest of the row, then adds 20 more before the row.
        var y = 160f;
        var family = string.Empty;

        foreach (var entry in RailEntries())
        {
            if (entry.Family != family)
            {
                family = entry.Family;
                y += 8;

                var by = _d.Y(y + 8);
                DungeonHud.Diamond(renderer, _d.X(RailLeft + 18), by, _d.L(8), A(entry.Tint));
                var width = TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(12), family.ToUpperInvariant(), _d.X(RailLeft + 32), by, _d.Em(0.18f, 12), A(TechniqueArt.Dim));
                // The rule starts 8 units after the family name and ends 14 units before the
                // rail's right edge.
                TechniqueArt.Fill(renderer, new Rectangle(_d.X(RailLeft + 40) + width, by, _d.X(RailLeft + RailWidth - 14) - _d.X(RailLeft + 40) - width, 1), A(TechniqueArt.Line));

                y += 20;
            }

            var rowRect = _d.R(RailLeft + 10, y, 230, 32);
            // Period and filters are not compared, so the open ladder's row stays lit under any
            // filter; dungeon rows must also match the target.
            var isChosen = SameBoard(entry.Query, _query);
            // The target is part of the key in N format, so each dungeon row keeps its own hover
            // state.
            var key = $"rail-{entry.Query.Board}-{entry.Query.Target:N}";

            if (isChosen)
            {
                TechniqueArt.FillHorizontal(renderer, rowRect, A(TechniqueArt.Ki, 0.18f), A(TechniqueArt.Ki, 0.08f), A(TechniqueArt.Ki, 0.02f));
                TechniqueArt.Outline(renderer, rowRect, A(TechniqueArt.Ki, 0.45f), 1);
                TechniqueArt.Fill(renderer, new Rectangle(rowRect.X, rowRect.Y, _d.L(3), rowRect.Height), A(TechniqueArt.Ki));
            }
            else if (IsHot(key))
            {
                TechniqueArt.Fill(renderer, rowRect, A(TechniqueArt.White, 0.04f));
                TechniqueArt.Outline(renderer, rowRect, A(TechniqueArt.Line), 1);
            }

            var middle = rowRect.Y + rowRect.Height / 2;
            DungeonHud.Diamond(renderer, rowRect.X + _d.L(12), middle, _d.L(7), A(entry.Tint, 0.8f));

            // The place comes from the packet's Places, not its entries, so every row can show the
            // player's rank on its ladder while another is open. The open row uses the light Ki
            // tint, places 1 to 3 gold and the rest dim.
            var place = PlaceIn(packet, entry.Query);
            var placeText = place > 0 ? Strings.Rankings.MenuPlace.ToString(place) : "—";
            var placeWidth = TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(14), placeText, rowRect.Right - _d.L(10), middle, A(isChosen ? KiLight : place is > 0 and <= 3 ? TechniqueArt.Gold : TechniqueArt.Dim));

            // The label is cut to one line between the diamond and the place text, using the place
            // width TextRight returned.
            var label = TechniqueArt
                .Wrap(renderer, TechniqueArt.Label, Pt(13.5f), entry.Label, rowRect.Right - _d.L(18) - placeWidth - (rowRect.X + _d.L(26)), 1)
                .FirstOrDefault();

            TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, Pt(13.5f), label, rowRect.X + _d.L(26), middle, A(isChosen ? TechniqueArt.Text : BodyLight));

            var query = entry.Query;
            // The click opens the query RankingEntries built for this row, including any filters
            // Keep preserved.
            AddHit(rowRect, key, () => Choose(query));

            y += 34;
        }

        if (packet is { Ready: true })
        {
            // Whole seconds since the packet arrived are added to the computed age and taken from
            // the weekly reset, so both keep moving between packets.
            var elapsed = (Timing.Global.MillisecondsUtc - RankingState.ReceivedAt) / 1000;
            var lines = new[] {
                Strings.Rankings.Computed.ToString(Duration(packet.ComputedSecondsAgo + elapsed)),
                _query.Period == RankingPeriod.Week ? Strings.Rankings.WeekReset.ToString(Duration(packet.WeekResetInSeconds - elapsed)) : Strings.Rankings.SinceStart.ToString()
            };

            var at = _d.Y(848);

            // Drawn bottom-up from 848. The lines are reversed and each one's wrapped pieces are
            // walked last to first, rising 15 per piece and 4 between lines. The first line
            // therefore ends up on top and the block's bottom stays fixed however the text wraps.
            foreach (var line in lines.Reverse())
            {
                var wrapped = TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12), line, _d.L(222), 2);

                for (var index = wrapped.Count - 1; index >= 0; index--)
                {
                    TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12), wrapped[index], _d.X(RailLeft + 14), at - _d.L(7), A(TechniqueArt.Dim));
                    at -= _d.L(15);
                }

                at -= _d.L(4);
            }
        }
    }

    /// <summary>Only ranks that were made on the same ladder are compared.</summary>
    static int PlaceIn(RankingPacket? packet, RankingQuery query)
    {
        if (packet is null)
        {
            return 0;
        }

        // Ranks of 0 or less are skipped. When several places match the board, such as entries
        // under different filters, the best one is shown: ranks 12 and 4 on Power give 4. No match
        // gives 0, which the rail shows as a dash.
        var places = packet.Places.Where(place => place.Rank > 0 && SameBoard(place.Query, query)).Select(place => place.Rank).ToArray();

        return places.Length == 0 ? 0 : places.Min();
    }

    #endregion

    #region The centre

    void DrawCenter(Base renderer, RankingPacket? packet)
    {
        var body = _d.R(CenterLeft, BodyTop, CenterWidth, BodyHeight);
        Panel(renderer, body);

        // Content runs from 320 to 1206, the 886 width shared by the filters, podium, list and the
        // player's bar.
        var left = 320f;
        var right = 1206f;
        var week = _query.Period == RankingPeriod.Week;

        var title = BoardName(_query).ToUpperInvariant();
        var titleSize = Pt(32);

        TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, titleSize, title, _d.X(left), _d.Y(128), A(TechniqueArt.Text));
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(13), BoardDescription(_query), _d.X(left), _d.Y(156), A(TechniqueArt.Soft));

        if (packet is { Ready: true })
        {
            TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(22), MarketWindow.FormatAmount(packet.Total), _d.X(right), _d.Y(126), A(TechniqueArt.Text));
            // The total is right-aligned above a caption built from Classified with an empty
            // argument and trimmed.
            TechniqueArt.TextRight(renderer, TechniqueArt.Body, Pt(12), Strings.Rankings.Classified.ToString(string.Empty).Trim(), _d.X(right), _d.Y(148), A(TechniqueArt.Soft));
        }

        var top = 170f;

        var reward = RewardLine();
        // A reward line, when there is one, pushes everything below it down by 20.
        if (reward is not null)
        {
            var by = _d.Y(top + 8);
            DungeonHud.Diamond(renderer, _d.X(left), by, _d.L(9), A(TechniqueArt.Gold));

            var line = TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12), reward, _d.L(870), 1).FirstOrDefault();
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12), line, _d.X(left + 16), by, A(TechniqueArt.Gold));

            top += 20;
        }

        // DrawFilters returns where the next block begins, so the podium's position depends on
        // whether chips were drawn.
        top = DrawFilters(renderer, left, top + 6);

        // Four states in order: not loaded, not yet computed, computed but empty, and a page with
        // entries.
        if (packet is null)
        {
            Centered(renderer, Strings.Rankings.Loading, top + 180);
            return;
        }

        if (!packet.Ready)
        {
            Centered(renderer, Strings.Rankings.NotReady, top + 180);
            return;
        }

        if (packet.Entries.Length == 0)
        {
            Centered(renderer, week ? Strings.Rankings.EmptyWeek : Strings.Rankings.Empty, top + 180);
            // Even with no entries the player's bar is drawn, since it also carries the not-ranked
            // message.
            DrawMe(renderer, packet, 796);
            return;
        }

        // The podium starts 8 below the filters and is 230 tall. The column headings sit 6 below
        // it and the list 28 below the headings.
        DrawPodium(renderer, packet, top + 8);

        var column = top + 8 + 236;
        DrawColumns(renderer, column);
        DrawList(renderer, packet, column + 28);

        DrawMe(renderer, packet, 796);
    }

    void Centered(Base renderer, string text, float centerY)
    {
        // Centred across the whole centre panel rather than the 320 to 1206 content width.
        TechniqueArt.TextCenter(renderer, TechniqueArt.Label, Pt(15), text, _d.X(CenterLeft + CenterWidth / 2), _d.Y(centerY), A(TechniqueArt.Soft));
    }

    string? RewardLine()
    {
        // Only weekly ladders carry a reward line.
        if (_query.Period != RankingPeriod.Week)
        {
            return null;
        }

        // Falls back to localized names when the reward titles are not in the lookup.
        var title = DatabaseObject<TitleDescriptor>.Get(RankingRules.ChampionTitleId)?.Name ?? (string)Strings.Rankings.CrownWeek;
        var podium = DatabaseObject<TitleDescriptor>.Get(RankingRules.PodiumTitleId)?.Name ?? Strings.Rankings.PodiumWeek.ToString();

        // Boss ladders always show the line. Other boards are checked with their default option,
        // so choosing a class or profession filter never changes whether the line appears.
        return _query.Board == RankingBoard.Boss
            ? Strings.Rankings.RewardDungeon.ToString(title, podium)
            : !RankingRules.IsRewarded(RankingQuery.Of(_query.Board, RankingPeriod.Week, option: _query.Board is RankingBoard.Gathering or RankingBoard.Crafting ? -1 : 0))
            ? null
            : Strings.Rankings.Reward.ToString(title, podium);
    }

    /// <summary>
    /// The board's title; a profession board with a chosen profession is named after it,
    /// a boss board after its dungeon.
    /// </summary>
    static string BoardName(RankingQuery query)
    {
        // Boss falls to the default arm, giving the dungeon named by Target, or an empty title
        // when that dungeon is not in the lookup.
        return query.Board switch
        {
            RankingBoard.Level => Strings.Rankings.Level,
            RankingBoard.Power => Strings.Rankings.Power,
            RankingBoard.Achievements => Strings.Rankings.Achievements,
            RankingBoard.Gathering => query.Option >= 0 ? Entities.Professions.Name(query.Option) : (string)Strings.Rankings.Gathering,
            RankingBoard.Crafting => query.Option >= 0 ? Entities.Professions.Name(query.Option) : (string)Strings.Rankings.Crafting,
            RankingBoard.Guilds => Strings.Rankings.Guilds,
            RankingBoard.Heroes => Strings.Rankings.Heroes,
            RankingBoard.Feared => Strings.Rankings.Feared,
            _ => DatabaseObject<DungeonDescriptor>.Get(query.Target)?.Name ?? string.Empty,
        };
    }

    static string BoardDescription(RankingQuery query)
    {
        var week = query.Period == RankingPeriod.Week;

        // Each board has a weekly and an all-time text. Gathering and crafting share one pair, and
        // the default arm serves boss ladders.
        return query.Board switch
        {
            RankingBoard.Level => week ? Strings.Rankings.DescLevelWeek : Strings.Rankings.DescLevel,
            RankingBoard.Power => week ? Strings.Rankings.DescPowerWeek : Strings.Rankings.DescPower,
            RankingBoard.Achievements => week ? Strings.Rankings.DescAchievementsWeek : Strings.Rankings.DescAchievements,
            RankingBoard.Gathering or RankingBoard.Crafting => week ? Strings.Rankings.DescProfessionWeek : Strings.Rankings.DescProfession,
            RankingBoard.Guilds => week ? Strings.Rankings.DescGuildsWeek : Strings.Rankings.DescGuilds,
            RankingBoard.Heroes => week ? Strings.Rankings.DescHeroesWeek : Strings.Rankings.DescHeroes,
            RankingBoard.Feared => week ? Strings.Rankings.DescFearedWeek : Strings.Rankings.DescFeared,
            _ => week ? Strings.Rankings.DescDungeonWeek : Strings.Rankings.DescDungeon,
        };
    }

    #endregion

    #region Filters

    float DrawFilters(Base renderer, float left, float top)
    {
        // Each chip holds its label, its tint, whether it matches the open query, and the query a
        // click fires. An empty label marks a separator, not a button.
        var chips = new List<(string Text, Color Tint, bool Chosen, RankingQuery Fired)>();

        switch (_query.Board)
        {
            case RankingBoard.Level or RankingBoard.Power or RankingBoard.Achievements:
                // All classes is lit when no class target is set. Each class chip sets Target to
                // that class id, and every chip in this group resets the option to 0.
                chips.Add((Strings.Rankings.AllClasses, TechniqueArt.Gold, _query.Target == Guid.Empty, RankingQuery.Of(_query.Board, _query.Period, option: 0)));

                foreach (var playerClass in DatabaseObject<ClassDescriptor>.Lookup.Values.OfType<ClassDescriptor>().OrderBy(descriptor => descriptor.Name))
                {
                    chips.Add((Traduction.Contenu(playerClass.Name), TechniqueArt.Gold, _query.Target == playerClass.Id, RankingQuery.Of(_query.Board, _query.Period, playerClass.Id, 0)));
                }

                break;

            case RankingBoard.Boss:
                // Three difficulty chips, indexes 0 to 2, each keeping the dungeon and the
                // solo/group choice.
                for (var index = 0; index < 3; index++)
                {
                    chips.Add((
                        Dungeon.DifficultyName((DungeonDifficulty)(byte)index),
                        Dungeon.DifficultyColor((DungeonDifficulty)(byte)index),
                        _query.Option == index,
                        RankingQuery.Of(RankingBoard.Boss, _query.Period, _query.Target, index, _query.Group)
                    ));
                }

                // A separator between difficulty and team size. Its query is never fired, since
                // separators get no click area.
                chips.Add((string.Empty, TechniqueArt.Line, false, _query));
                // Solo and Group keep the dungeon and the chosen difficulty; the Solo query passes
                // no group argument.
                chips.Add((Strings.Rankings.Solo, TechniqueArt.Gold, !_query.Group, RankingQuery.Of(RankingBoard.Boss, _query.Period, _query.Target, _query.Option)));
                chips.Add((Strings.Rankings.Group, TechniqueArt.Gold, _query.Group, RankingQuery.Of(RankingBoard.Boss, _query.Period, _query.Target, _query.Option, group: true)));

                break;

            case RankingBoard.Gathering or RankingBoard.Crafting:
                // Gathering offers profession indexes 0 to 4 and crafting 5 to 8. The
                // all-professions chip uses option -1, matching Keep and BoardName.
                var first = _query.Board == RankingBoard.Gathering ? 0 : 5;
                var count = _query.Board == RankingBoard.Gathering ? 5 : 4;

                chips.Add((Strings.Rankings.AllProfessions, TechniqueArt.Green, _query.Option < 0, RankingQuery.Of(_query.Board, _query.Period, option: -1)));

                for (var index = first; index < first + count; index++)
                {
                    chips.Add((Entities.Professions.Name(index), Entities.Professions.Tint(index), _query.Option == index, RankingQuery.Of(_query.Board, _query.Period, option: index)));
                }

                break;

            default:
                // Boards with no filters, such as guilds and karma, reserve only 4 units.
                return top + 4;
        }

        var available = _d.L(886);
        var size = 12.5f;

        // A separator takes 13 units; a chip takes its measured label width plus 22 units of
        // padding.
        int Need(string label, float fontSize)
            => label.Length == 0 ? _d.L(13) : TechniqueArt.Measure(renderer, TechniqueArt.Label, Pt(fontSize), label).X + _d.L(22);

        // The chips shrink when they would not fit on one line.
        if (chips.Sum(chip => Need(chip.Text, size) + _d.L(6)) > available)
        {
            // 11 is the only smaller size tried. The sum above also counts the 6 units between
            // chips, the same step the drawing loop advances by.
            size = 11;
        }

        var x = _d.X(left);
        var by = _d.Y(top);
        var height = _d.L(30);

        // Counts real chips only, so the keys run filtre-0, filtre-1 and so on by position,
        // skipping separators.
        var identity = 0;

        foreach (var (text, tint, chosen, fired) in chips)
        {
            var width = Need(text, size);

            if (text.Length == 0)
            {
                // The separator is a 1-wide vertical line centred in its 13-unit slot and inset 5
                // units at top and bottom.
                TechniqueArt.Fill(renderer, new Rectangle(x + width / 2, by + _d.L(5), 1, height - _d.L(10)), A(TechniqueArt.Line2));
                x += width + _d.L(6);
                continue;
            }

            var rect = new Rectangle(x, by, width, height);
            var key = $"filtre-{identity++}";

            if (chosen)
            {
                TechniqueArt.Fill(renderer, rect, A(tint, 0.14f));
                TechniqueArt.Outline(renderer, rect, A(tint), 1);
            }
            else
            {
                TechniqueArt.Fill(renderer, rect, A(TechniqueArt.White, 0.03f));
                TechniqueArt.Outline(renderer, rect, A(IsHot(key) ? TechniqueArt.Line2 : TechniqueArt.Line), 1);
            }

            TechniqueArt.TextCenter(renderer, TechniqueArt.Label, Pt(size), text, rect.X + rect.Width / 2, rect.Y + rect.Height / 2, A(chosen ? TechniqueArt.Text : TechniqueArt.Soft));
            AddHit(rect, key, () => Choose(fired));

            x += width + _d.L(6);
        }

        // The row takes 30 units plus 6 of spacing whatever the font size ends up being.
        return top + 30 + 6;
    }

    #endregion

    #region The podium

    /// <summary>
    /// Rank 4 and below use the ordinary text colour.
    /// </summary>
    static Color Medal(int rank) => rank switch
    {
        1 => TechniqueArt.Gold,
        2 => Silver,
        3 => Bronze,
        _ => TechniqueArt.Text,
    };

    void DrawPodium(Base renderer, RankingPacket packet, float top)
    {
        const float gap = 12;
        // The three blocks are sized so they fill 886 with two 12-unit gaps: the side blocks are
        // 862 / 3.18 ≈ 271.1 and the middle block is 1.18 times that, ≈ 319.9, giving 271.1 +
        // 319.9 + 271.1 + 24 = 886.
        var half = (886 - gap * 2) / 3.18f;
        var sizes = new[] { half, half * 1.18f, half };
        // Left to right the blocks show entries 1, 0 and 2, putting first place in the wide middle
        // block, second on the left and third on the right.
        var places = new[] { 1, 0, 2 };
        var heights = new[] { 196f, 228f, 184f };
        var x = 320f;
        var week = _query.Period == RankingPeriod.Week;

        for (var index = 0; index < 3; index++)
        {
            var entryIndex = places[index];
            var width = sizes[index];

            // With fewer than three entries the missing block's space is still skipped, so the
            // others keep their places.
            if (entryIndex >= packet.Entries.Length)
            {
                x += width + gap;
                continue;
            }

            var entry = packet.Entries[entryIndex];
            var medal = Medal(entry.Rank);
            // The top is taken as 230 minus the block's height, so all three blocks share one
            // bottom edge at top + 230.
            var rect = _d.R(x, top + 230 - heights[index], width, heights[index]);
            var key = $"podium-{entryIndex}";

            TechniqueArt.FillVertical(renderer, rect, A(medal, IsHot(key) ? 0.24f : 0.16f), A(TechniqueArt.White, 0.02f));
            // The selected entry gets a full-strength outline and a glow; hovering only brightens
            // the fill.
            TechniqueArt.Outline(renderer, rect, A(medal, SelectedId(packet) == entry.Id ? 1 : 0.45f), 1);
            if (SelectedId(packet) == entry.Id)
            {
                TechniqueArt.GlowRect(renderer, rect, A(medal, 0.16f), true);
            }

            TechniqueArt.Styled(renderer, TechniqueArt.Display, Pt(44), $"{entry.Rank}", rect.X + _d.L(12), rect.Y + _d.L(2), TechniqueArt.Stops.Solid(medal), _fade, true);

            if (entry.Rank == 1)
            {
                // First place gets a crown chip, worded for the week's crown when the ladder is
                // weekly and has a reward line.
                var text = (week && RewardLine() is not null ? Strings.Rankings.CrownWeek : Strings.Rankings.Crown).ToString().ToUpperInvariant();
                var padded = TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, Pt(12), text, _d.Em(0.14f, 12)) + _d.L(14);
                var chip = new Rectangle(rect.Right - _d.L(12) - padded, rect.Y + _d.L(12), padded, _d.L(19));

                TechniqueArt.Fill(renderer, chip, A(medal));
                TechniqueArt.SpacedCenter(renderer, TechniqueArt.Label, Pt(12), text, chip.X + chip.Width / 2, chip.Y + chip.Height / 2, _d.Em(0.14f, 12), A(HouseArt.Dark));
            }

            // On the guild board the figure shown is the guild leader's sprite.
            var sprite = _query.Board == RankingBoard.Guilds ? entry.LeaderSprite : entry.Sprite;
            // First place stands 118 tall and the others 92. The feet sit 84 above the block's
            // bottom, leaving room for the name at 68, the sub line at 50 and the value at 24 from
            // the bottom.
            var stand = entry.Rank == 1 ? _d.L(118) : _d.L(92);
            var feet = rect.Bottom - _d.L(84);

            TechniqueArt.Glow(renderer, rect.X + rect.Width / 2f, feet, _d.L(46), A(medal, 0.25f), true);
            DrawStanding(renderer, sprite, rect.X + rect.Width / 2, feet, stand);

            var (name, line) = NameLines(entry);

            var shown = TechniqueArt.Wrap(renderer, TechniqueArt.Heavy, Pt(19), name, rect.Width - _d.L(16), 1).FirstOrDefault();
            TechniqueArt.TextCenter(renderer, TechniqueArt.Heavy, Pt(19), shown, rect.X + rect.Width / 2, rect.Bottom - _d.L(68), A(TechniqueArt.Text));

            if (!string.IsNullOrEmpty(line.Text))
            {
                var wrapped = TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12), line.Text, rect.Width - _d.L(16), 1).FirstOrDefault();
                TechniqueArt.TextCenter(renderer, TechniqueArt.Body, Pt(12), wrapped, rect.X + rect.Width / 2, rect.Bottom - _d.L(50), A(line.Tint));
            }

            var valueTuple = ValueText(entry);
            var valueText = valueTuple.Amount;
            TechniqueArt.TextCenter(renderer, TechniqueArt.Heavy, Pt(25), valueText, rect.X + rect.Width / 2, rect.Bottom - _d.L(24), A(ValueColor(medal)));

            var id = entry.Id;
            // A click only selects the entry for the card; it does not change the query.
            AddHit(rect, key, () => _selected = id);

            x += width + gap;
        }
    }

    /// <summary>Karma boards colour their values green or red.</summary>
    Color ValueColor(Color fallback) => _query.Board switch
    {
        RankingBoard.Heroes => TechniqueArt.Green,
        RankingBoard.Feared => TechniqueArt.Red,
        _ => fallback,
    };

    #endregion

    #region The list

    /// <summary>
    /// Heading and row x positions shared by DrawColumns and DrawRow. Value is a right edge, and
    /// the other positions are left edges.
    /// </summary>
    static (float Rank, float Evolution, float Member, float Second, float Third, float Value) Columns()
        => (334f, 394f, 462f, 818f, 978f, 1190f);

    void DrawColumns(Base renderer, float top)
    {
        var (rank, evolution, member, second, third, value) = Columns();

        // Grouped boss runs list teams, the guild board lists guilds, and every other board lists
        // players.
        LocalizedString[] labels = _query.Board is RankingBoard.Boss && _query.Group
            ? [Strings.Rankings.ColumnTeam, Strings.Rankings.ColumnLeader, Strings.Rankings.ColumnGuild]
            : _query.Board is RankingBoard.Guilds
            ? [Strings.Rankings.ColumnGuild, Strings.Rankings.ColumnLeader, Strings.Rankings.ColumnMembers]
            : [Strings.Rankings.ColumnPlayer, Strings.Rankings.ColumnClass, Strings.Rankings.ColumnGuild];

        var center = _d.Y(top + 14);
        void Label(string text, float x) => TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(12), text.ToUpperInvariant(), _d.X(x), center, _d.Em(0.16f, 12), A(TechniqueArt.Dim));

        Label(Strings.Rankings.ColumnRank, rank);
        Label(Strings.Rankings.ColumnEvolution, evolution);
        Label(labels[0], member);
        Label(labels[1], second);
        Label(labels[2], third);

        // Boss ladders rank times, weekly ladders show what was gained, and all-time ladders show
        // the value itself.
        var heading = _query.Board == RankingBoard.Boss ? Strings.Rankings.ColumnTime
            : _query.Period == RankingPeriod.Week ? Strings.Rankings.ColumnGained
            : Strings.Rankings.ColumnValue;

        TechniqueArt.SpacedRight(renderer, TechniqueArt.Label, Pt(12), heading.ToString().ToUpperInvariant(), _d.X(value), center, _d.Em(0.16f, 12), A(TechniqueArt.Dim));
        TechniqueArt.Fill(renderer, new Rectangle(_d.X(320), _d.Y(top + 27), _d.L(886), 1), A(TechniqueArt.Line2));
    }

    /// <summary>The scrolling part of the list; <see cref="_listRect"/> keeps the wheel within it.</summary>
    void DrawList(Base renderer, RankingPacket packet, float top)
    {
        // The first three entries are on the podium, so the list starts at the fourth.
        var rows = packet.Entries.Skip(3).ToArray();
        _listRect = _d.R(320, top, 886, RowHeight * VisibleRows);
        // Clamped again here because the page may have shrunk since the wheel last set _scroll.
        _scroll = Math.Clamp(_scroll, 0, Math.Max(0, rows.Length - VisibleRows));

        var clip = TechniqueArt.BeginClip(renderer, _listRect);

        // Stops after seven rows or at the end of the page, whichever comes first.
        for (var row = 0; row < VisibleRows && _scroll + row < rows.Length; row++)
        {
            var entry = rows[_scroll + row];
            var rect = _d.R(320, top + row * RowHeight, 886, RowHeight);

            DrawRow(renderer, entry, rect, isMe: false, gap: null);
        }

        TechniqueArt.EndClip(renderer, clip);

        if (rows.Length > VisibleRows)
        {
            var track = new Rectangle(_listRect.Right - _d.L(3), _listRect.Y, _d.L(3), _listRect.Height);
            TechniqueArt.Fill(renderer, track, A(TechniqueArt.White, 0.05f));

            // The thumb is the visible share of the track, with a minimum of 24 units. Example: 7
            // of 17 rows on a 287 track gives 287 × 7 / 17 ≈ 118. Its position moves in proportion
            // to _scroll over the scroll limit.
            var thumb = Math.Max(_d.L(24), track.Height * VisibleRows / rows.Length);
            var at = track.Y + (track.Height - thumb) * _scroll / Math.Max(1, rows.Length - VisibleRows);

            TechniqueArt.Fill(renderer, new Rectangle(track.X, at, track.Width, thumb), A(TechniqueArt.Line2));
        }
    }

    /// <summary>One row of the list; the player's own row carries the distance to the row above.</summary>
    void DrawRow(Base renderer, RankingEntryInfo entry, Rectangle rect, bool isMe, string gap)
    {
        var (rank, evolution, member, second, third, value) = Columns();

        // Row keys use the rank, and the player's bar has the fixed key "moi".
        var key = isMe ? "moi" : $"ligne-{entry.Rank}";
        // Reads RankingState.Current directly; SelectedId applies its own key check, so a packet
        // for another query selects nothing.
        var chosen = !isMe && SelectedId(RankingState.Current) == entry.Id;
        // A row is the player's own when its id is theirs or they are in its team; this is never
        // checked for the bar drawn by DrawMe.
        var mine = !isMe && Globals.Me is { } me && (entry.Id == me.Id || entry.Team.Any(member => member.PlayerId == me.Id));

        // Highlights in priority order: the player's own row, then the selected row, then a
        // hovered row.
        if (mine)
        {
            TechniqueArt.FillHorizontal(renderer, rect, A(TechniqueArt.Ki, 0.2f), A(TechniqueArt.Ki, 0.08f), A(TechniqueArt.Ki, 0.02f));
            TechniqueArt.Fill(renderer, new Rectangle(rect.X, rect.Y, _d.L(3), rect.Height), A(TechniqueArt.Ki));
        }
        else if (chosen)
        {
            TechniqueArt.Fill(renderer, rect, A(TechniqueArt.White, 0.05f));
            TechniqueArt.Fill(renderer, new Rectangle(rect.X, rect.Y, _d.L(2), rect.Height), A(TechniqueArt.Text));
        }
        else if (!isMe && IsHot(key))
        {
            TechniqueArt.FillHorizontal(renderer, rect, A(TechniqueArt.Ki, 0.12f), A(TechniqueArt.Ki, 0.05f), A(TechniqueArt.Ki, 0.01f));
        }

        // The thin separator under each row is left off the player's bar, which has its own
        // outline.
        if (!isMe)
        {
            TechniqueArt.Fill(renderer, new Rectangle(rect.X, rect.Bottom - 1, rect.Width, 1), A(TechniqueArt.White, 0.05f));
        }

        var middle = rect.Y + rect.Height / 2;
        // The rank takes its medal colour, except on the player's bar, which uses the light Ki
        // tint.
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(19), MarketWindow.FormatAmount(entry.Rank), _d.X(rank), middle, A(isMe ? KiLight : Medal(entry.Rank)));

        DrawEvolution(renderer, entry, _d.X(evolution), middle);

        var (name, line) = NameLines(entry);
        var left = _d.X(member);

        // Team rows show up to four faces 22 units apart and push the name past them. Guild rows
        // show no face here because the leader's face is drawn in the second column.
        if (entry.Team.Length > 0)
        {
            for (var index = 0; index < Math.Min(4, entry.Team.Length); index++)
            {
                DrawFace(renderer, entry.Team[index].Sprite, new Rectangle(left + index * _d.L(22), middle - _d.L(15), _d.L(30), _d.L(30)));
            }

            left += Math.Min(4, entry.Team.Length) * _d.L(22) + _d.L(8);
        }
        else if (_query.Board != RankingBoard.Guilds)
        {
            DrawFace(renderer, entry.Sprite, new Rectangle(left, middle - _d.L(15), _d.L(30), _d.L(30)));
            left += _d.L(40);
        }

        // The name may run up to 12 units before the second column; on the player's bar 40 more
        // are held back for the chip.
        var width = _d.X(second - 12) - left;
        var label = (isMe ? name + "  " : name);

        label = TechniqueArt.Wrap(renderer, TechniqueArt.Label, Pt(14), label, width - (isMe ? _d.L(40) : 0), 1).FirstOrDefault() ?? string.Empty;
        var end = TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, Pt(14), label, left, middle - _d.L(7), A(TechniqueArt.Text));

        if (isMe)
        {
            var text = Strings.Rankings.Me.ToString().ToUpperInvariant();
            var padded = TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, Pt(12), text, _d.Em(0.14f, 12)) + _d.L(10);
            // The chip is placed just after the drawn name, offset by the value TextMiddle
            // returned.
            var chip = new Rectangle(left + end + _d.L(4), middle - _d.L(15), padded, _d.L(15));

            TechniqueArt.Fill(renderer, chip, A(TechniqueArt.Ki));
            TechniqueArt.SpacedCenter(renderer, TechniqueArt.Label, Pt(12), text, chip.X + chip.Width / 2, chip.Y + chip.Height / 2, _d.Em(0.14f, 12), A(HouseArt.Dark));
        }

        // The player's bar shows the distance to the row above instead of the title or team line.
        var sub = isMe ? gap : line.Text;
        if (!string.IsNullOrEmpty(sub))
        {
            var wrapped = TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12), sub, width, 1).FirstOrDefault();
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12), wrapped, left, middle + _d.L(9), A(isMe ? KiLight : line.Tint));
        }

        // Guild rows show the leader and member count. Team boss rows show the leader's name and
        // class. All other rows show class and level, with the guild in the third column.
        switch (_query.Board)
        {
            case RankingBoard.Guilds:
                DrawFace(renderer, entry.LeaderSprite, new Rectangle(_d.X(second), middle - _d.L(13), _d.L(26), _d.L(26)));
                TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, Pt(13), Clip(renderer, entry.LeaderName, 110), _d.X(second + 34), middle, A(BodyLight));
                TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, Pt(13), Strings.Rankings.Members.ToString(entry.Members), _d.X(third), middle, A(BodyLight));

                break;

            default:
                if (_query.Board == RankingBoard.Boss && entry.Team.Length > 0)
                {
                    TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, Pt(13), Clip(renderer, entry.Name, 140), _d.X(second), middle - _d.L(7), A(BodyLight));
                    TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12), ClassName(entry.ClassId), _d.X(second), middle + _d.L(9), A(TechniqueArt.Dim));
                    DrawGuild(renderer, entry.GuildName, third, middle);
                }
                else
                {
                    TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, Pt(13), Clip(renderer, ClassName(entry.ClassId), 140), _d.X(second), middle - _d.L(7), A(BodyLight));
                    TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12), Strings.Rankings.LevelShort.ToString(entry.Level), _d.X(second), middle + _d.L(9), A(TechniqueArt.Dim));
                    DrawGuild(renderer, entry.GuildName, third, middle);
                }
                break;
        }

        var (valueAmount, valueDetail) = ValueText(entry);

        // The value moves up by 6 when a detail line is drawn under it.
        TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(19), valueAmount, _d.X(value), string.IsNullOrEmpty(valueDetail) ? middle : middle - _d.L(6), A(ValueColor(isMe ? KiLight : TechniqueArt.Text)));

        if (!string.IsNullOrEmpty(valueDetail))
        {
            TechniqueArt.TextRight(renderer, TechniqueArt.Body, Pt(12), valueDetail, _d.X(value), middle + _d.L(11), A(TechniqueArt.Dim));
        }

        // The player's bar gets no click area, so it can never become the selection.
        if (!isMe)
        {
            var id = entry.Id;
            AddHit(rect, key, () => _selected = id);
        }
    }

    void DrawGuild(Base renderer, string guild, float x, int middle)
    {
        // A blank or whitespace guild name shows the NoGuild text in the dim tint.
        var missing = string.IsNullOrWhiteSpace(guild);

        TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, Pt(13), missing ? Strings.Rankings.NoGuild.ToString() : Clip(renderer, guild, 150), _d.X(x), middle, A(missing ? TechniqueArt.Dim : BodyLight));
    }

    /// <summary>
    /// Cuts the text to the first line that fits the given width at the 13-point label font, or
    /// returns an empty string if nothing comes back.
    /// </summary>
    string Clip(Base renderer, string text, float width)
        => TechniqueArt.Wrap(renderer, TechniqueArt.Label, Pt(13), text, _d.L(width), 1).FirstOrDefault() ?? string.Empty;

    void DrawEvolution(Base renderer, RankingEntryInfo entry, int x, int middle)
    {
        // New entries show the New label instead of an arrow.
        if (entry.IsNew)
        {
            TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(12), Strings.Rankings.New.ToString().ToUpperInvariant(), x, middle, _d.Em(0.1f, 12), A(TechniqueArt.Cyan));
            return;
        }

        // No change shows a short flat dash at least 1 tall.
        if (entry.Evolution == 0)
        {
            TechniqueArt.Fill(renderer, new Rectangle(x, middle, _d.L(10), Math.Max(1, _d.L(2))), A(TechniqueArt.Dim));
            return;
        }

        var climbed = entry.Evolution > 0;
        var tint = climbed ? TechniqueArt.Green : TechniqueArt.Red;
        var reach = _d.L(8);

        // The arrow is drawn line by line as a triangle.
        for (var step = 0; step < reach; step++)
        {
            // Climbing rows grow downward from 1, so the arrow points up; falling rows shrink, so
            // it points down. Example with reach 8: climbing widths are 1, 3, …, 15 and falling
            // widths are 15, 13, …, 1. The cap is reach × 2 − 1 = 15.
            var halfTo = climbed ? step * 2 + 1 : (reach - step) * 2 - 1;
            halfTo = Math.Min(halfTo, reach * 2 - 1);

            // Each row is centred on x + reach − 1: width 15 starts at x, and width 1 starts at x
            // + 7.
            TechniqueArt.Fill(renderer, new Rectangle(x + reach - 1 - halfTo / 2, middle - reach / 2 + step, halfTo, 1), A(tint));
        }

        // The absolute change is printed after the arrow, past twice its reach plus 4 units.
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, Pt(12), $"{Math.Abs(entry.Evolution)}", x + reach * 2 + _d.L(4), middle, A(tint));
    }

    /// <summary>
    /// The name and the line under it: a guild's leader, a team's other members, or a
    /// player's title.
    /// </summary>
    (string Name, (string Text, Color Tint) Line) NameLines(RankingEntryInfo entry)
    {
        if (_query.Board == RankingBoard.Guilds)
        {
            return (entry.Name, (Strings.Rankings.GuildLeader.ToString(entry.LeaderName), BodyLight));
        }

        if (entry.Team.Length > 0)
        {
            // A team of three shows "Leader +2" with the other two names joined by commas
            // underneath.
            return (entry.Name + " +" + (entry.Team.Length - 1), (Strings.Rankings.TeamWith.ToString(string.Join(", ", entry.Team.Skip(1).Select(member => member.Name))), BodyLight));
        }

        var title = DatabaseObject<TitleDescriptor>.Get(entry.TitleId);

        // With no title or an unknown TitleId the line is empty. Otherwise it is the title name in
        // the title's colour, made opaque.
        return title is null
            ? (entry.Name, (string.Empty, TechniqueArt.Dim))
            : (entry.Name, (title.Name, new Color(255, title.Color.R, title.Color.G, title.Color.B)));
    }

    /// <summary>
    /// An unknown class gives an empty name.
    /// </summary>
    static string ClassName(Guid classId) => Traduction.Contenu(DatabaseObject<ClassDescriptor>.Get(classId)?.Name ?? string.Empty);

    (string Amount, string Detail) ValueText(RankingEntryInfo entry)
    {
        string Amount(long value) => MarketWindow.FormatAmount(value);

        switch (_query.Board)
        {
            case RankingBoard.Level:
                // The weekly Level ladder shows levels gained with the current level under it;
                // all-time shows the level with its experience under it.
                return _query.Period == RankingPeriod.Week
                    ? (Strings.Rankings.LevelsGained.ToString(entry.Value), Strings.Rankings.LevelShort.ToString(entry.Detail))
                    : (Strings.Rankings.LevelShort.ToString(entry.Value), Strings.Rankings.ExperienceDetail.ToString(Amount(entry.Detail)));

            case RankingBoard.Power:
                return ((_query.Period == RankingPeriod.Week ? "+" : string.Empty) + Amount(entry.Value), string.Empty);

            case RankingBoard.Achievements:
                return (_query.Period == RankingPeriod.Week ? Strings.Rankings.PointsGained.ToString(Amount(entry.Value)) : Strings.Rankings.Points.ToString(Amount(entry.Value)), string.Empty);

            case RankingBoard.Gathering or RankingBoard.Crafting:
                // The detail is a single level when one profession is chosen, and a total of
                // profession levels under All professions.
                return ((_query.Period == RankingPeriod.Week ? "+" : string.Empty) + Amount(entry.Value), _query.Option >= 0 ? Strings.Rankings.LevelShort.ToString(entry.Detail) : Strings.Rankings.ProfessionLevels.ToString(entry.Detail));

            case RankingBoard.Guilds:
                return ((_query.Period == RankingPeriod.Week ? "+" : string.Empty) + Amount(entry.Value), string.Empty);

            case RankingBoard.Heroes:
                return ("+" + Amount(entry.Value), Strings.Rankings.Karma);

            case RankingBoard.Feared:
                // Feared values are shown as a dash followed by their absolute amount.
                return ("–" + Amount(Math.Abs(entry.Value)), Strings.Rankings.Karma);

            default:
                // Boss ladders fall here, and their value goes through the same Clock formatter as
                // the gap text in DrawMe.
                return (DungeonAchievementRules.Clock((int)entry.Value), string.Empty);
        }
    }

    /// <summary>The asker's own place, or no place, with the distance to the row above.</summary>
    void DrawMe(Base renderer, RankingPacket packet, float top)
    {
        var rect = _d.R(320, top, 886, 52);

        TechniqueArt.FillHorizontal(renderer, rect, A(TechniqueArt.Ki, 0.2f), A(TechniqueArt.Ki, 0.09f), A(TechniqueArt.Ki, 0.04f));
        TechniqueArt.Outline(renderer, rect, A(TechniqueArt.Ki, 0.6f), 1);

        var me = packet.Me;

        if (me is null)
        {
            var message = _query.Board == RankingBoard.Guilds ? Strings.Rankings.NotRankedGuild : Strings.Rankings.NotRanked;
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(13), message, rect.X + _d.L(18), rect.Y + rect.Height / 2, A(BodyLight));

            return;
        }

        // First place gets a fixed line. Otherwise the gap names the rank above, me.Rank − 1, and
        // shows a distance of at least 1: a time on boss ladders and an amount elsewhere.
        var gap = me.Rank <= 1 ? (string)Strings.Rankings.GapFirst
            : _query.Board == RankingBoard.Boss ? Strings.Rankings.GapTime.ToString(DungeonAchievementRules.Clock((int)Math.Max(1, packet.MeGap)), me.Rank - 1)
            : Strings.Rankings.GapMore.ToString(MarketWindow.FormatAmount(Math.Max(1, packet.MeGap)), me.Rank - 1);

        // Reuses DrawRow with isMe set, which swaps the sub line for the gap and adds the player's
        // chip.
        DrawRow(renderer, me, rect, isMe: true, gap);
    }

    #endregion

    #region The file card

    /// <summary>
    /// The entry the card shows: the one clicked if it is still on the page, else the
    /// first entry, else the player's own.
    /// </summary>
    Guid SelectedId(RankingPacket? packet)
    {
        // A stale or foreign packet selects nothing.
        if (packet is null || packet.Query.Key != _query.Key)
        {
            return Guid.Empty;
        }

        if (_selected != Guid.Empty && packet.Entries.Any(entry => entry.Id == _selected))
        {
            return _selected;
        }

        // Falls back to the first entry, then the player's own entry, then Guid.Empty.
        return packet.Entries.FirstOrDefault()?.Id ?? packet.Me?.Id ?? Guid.Empty;
    }

    void DrawFiche(Base renderer, RankingPacket? packet)
    {
        var sheet = _d.R(FicheLeft, BodyTop, FicheWidth, BodyHeight);
        Panel(renderer, sheet);

        // Only the empty panel is drawn until the page is computed.
        if (packet is null || !packet.Ready)
        {
            return;
        }

        var id = SelectedId(packet);
        // The selection may be the player's own entry, which is not part of Entries, hence the
        // fallback to Me.
        var entry = packet.Entries.FirstOrDefault(candidate => candidate.Id == id) ?? packet.Me;

        if (entry is null)
        {
            var hint = TechniqueArt.Wrap(renderer, TechniqueArt.Label, Pt(14), Strings.Rankings.FicheEmpty, _d.L(284), 3);

            for (var line = 0; line < hint.Count; line++)
            {
                TechniqueArt.TextCenter(renderer, TechniqueArt.Label, Pt(14), hint[line], _d.X(1402), _d.Y(480 - (hint.Count - 1) * 10 + line * 20), A(TechniqueArt.Soft));
            }

            return;
        }

        // A guild board has no character profile to ask for.
        var guild = _query.Board == RankingBoard.Guilds;
        // Character boards read any cached profile and request one for the shown id on every draw
        // of the card.
        var profile = guild ? null : RankingState.ProfileOf(entry.Id);

        if (!guild)
        {
            RankingState.RequestProfile(entry.Id);
        }

        var medal = Medal(entry.Rank);

        var centre = _d.R(1254, 110, 296, RailWidth);
        TechniqueArt.FillVertical(renderer, centre, A(new Color(255, 10, 18, 32)), A(new Color(255, 13, 21, 36)));
        TechniqueArt.Glow(renderer, centre.X + centre.Width / 2f, centre.Bottom - _d.L(60), _d.L(120), A(medal, 0.3f), true);
        TechniqueArt.Outline(renderer, centre, A(TechniqueArt.Line), 1);

        // Prefers the profile's sprite over the entry's; guild cards show the leader's sprite.
        var sprite = !guild ? profile?.Sprite ?? entry.Sprite : entry.LeaderSprite;
        DrawStanding(renderer, sprite, centre.X + centre.Width / 2, centre.Bottom - _d.L(14), _d.L(210));

        var crown = medal;
        var crownText = $"{entry.Rank}";
        var crownLabel = BoardName(_query).ToUpperInvariant();
        var crownWidth = TechniqueArt.Measure(renderer, TechniqueArt.Display, Pt(26), crownText).X + TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, Pt(12), crownLabel, _d.Em(0.1f, 12)) + _d.L(28);
        // The badge fits the rank and board name plus 28 units of padding, but is never wider than
        // the panel less 20.
        var badge = new Rectangle(centre.X + _d.L(10), centre.Y + _d.L(10), Math.Min(crownWidth, centre.Width - _d.L(20)), _d.L(34));

        TechniqueArt.Fill(renderer, badge, A(new Color(217, 6, 8, 14)));
        TechniqueArt.Outline(renderer, badge, A(TechniqueArt.Line2), 1);

        var crownX = TechniqueArt.Measure(renderer, TechniqueArt.Display, Pt(26), crownText).X;
        TechniqueArt.Styled(renderer, TechniqueArt.Display, Pt(26), crownText, badge.X + _d.L(9), badge.Y + _d.L(2), TechniqueArt.Stops.Solid(crown), _fade, true);
        // The board name is cut to whatever space is left after the rank number.
        var crownSpoken = TechniqueArt.Wrap(renderer, TechniqueArt.Label, Pt(12), crownLabel, badge.Right - (badge.X + _d.L(18) + crownX) - _d.L(6), 1).FirstOrDefault();
        TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(12), crownSpoken, badge.X + _d.L(18) + crownX, badge.Y + badge.Height / 2, _d.Em(0.1f, 12), A(TechniqueArt.Soft));

        if (profile is { Found: true })
        {
            // Online status is drawn only for a profile the server found.
            var line = profile.Online ? Strings.Rankings.Online : Strings.Rankings.Offline;
            TechniqueArt.SpacedRight(renderer, TechniqueArt.Label, Pt(12), line.ToString().ToUpperInvariant(), centre.Right - _d.L(12), centre.Y + _d.L(24), _d.Em(0.12f, 12), A(profile.Online ? TechniqueArt.Green : TechniqueArt.Dim));
        }

        var left = _d.X(1258);
        var width = _d.L(288);

        var y = 386f;

        var spoken = TechniqueArt.Wrap(renderer, TechniqueArt.Heavy, Pt(28), entry.Name, width, 1).FirstOrDefault();

        TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(28), spoken, left, _d.Y(y), A(TechniqueArt.Text));
        y += 24;

        if (guild)
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(13), Strings.Rankings.GuildLeader.ToString(entry.LeaderName), left, _d.Y(y), A(BodyLight));
            y += 18;
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(13), Strings.Rankings.Members.ToString(entry.Members), left, _d.Y(y), A(TechniqueArt.Soft));
        }
        else
        {
            var notable = NameLines(entry).Line;
            // The title line is skipped for team entries, whose line is the team roster rather
            // than a title.
            if (!string.IsNullOrEmpty(notable.Text) && entry.Team.Length == 0)
            {
                TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(13), notable.Text, left, _d.Y(y), A(notable.Tint));
                y += 18;
            }

            // Level, class and guild prefer the profile and fall back to the entry's own values.
            var level = profile?.Level ?? entry.Level;
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(13), Strings.Rankings.ProfileMeta.ToString(ClassName(profile?.ClassId ?? entry.ClassId), level), left, _d.Y(y), A(TechniqueArt.Soft));
            y += 18;
            var guildName = profile?.GuildName ?? entry.GuildName;
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(13), string.IsNullOrWhiteSpace(guildName) ? Strings.Rankings.NoGuild.ToString() : guildName, left, _d.Y(y), A(TechniqueArt.Soft));
        }

        y += 24;

        // Guild cards stop after the leader and member lines; they have no stats, places or
        // buttons.
        if (guild)
        {
            return;
        }

        var rule = _d.R(1258, y, 288, 52);
        TechniqueArt.Outline(renderer, rule, A(TechniqueArt.Line), 1);

        // Level always shows; power and achievement points need a found profile and otherwise show
        // a dash.
        var stats = new[]
        {
            (Strings.Rankings.StatLevel.ToString(), $"{profile?.Level ?? entry.Level}"),
            (Strings.Rankings.StatPower.ToString(), profile is { Found: true } ? MarketWindow.FormatAmount(profile.Power) : "—"),
            (Strings.Rankings.StatPoints.ToString(), profile is { Found: true } ? MarketWindow.FormatAmount(profile.AchievementPoints) : "—"),
        };

        var cell = rule.Width / 3;

        for (var index = 0; index < 3; index++)
        {
            var cellX = rule.X + index * cell;

            if (index > 0)
            {
                TechniqueArt.Fill(renderer, new Rectangle(cellX, rule.Y, 1, rule.Height), A(TechniqueArt.Line));
            }

            TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(12), stats[index].Item1.ToUpperInvariant(), cellX + _d.L(10), rule.Y + _d.L(14), _d.Em(0.14f, 12), A(TechniqueArt.Dim));
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(18), stats[index].Item2, cellX + _d.L(10), rule.Y + _d.L(35), A(TechniqueArt.Text));
        }

        y += 66;

        TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(12), Strings.Rankings.OtherPlaces.ToString().ToUpperInvariant(), left, _d.Y(y), _d.Em(0.18f, 12), A(TechniqueArt.Dim));
        y += 14;

        // Three outcomes for the other places: no profile yet, a profile with none, or one row per
        // place, 31 apart.
        if (profile is null)
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12), Strings.Rankings.Loading, left, _d.Y(y + 14), A(TechniqueArt.Dim));
        }
        else if (profile.Places.Length == 0)
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12), Strings.Rankings.NoPlaces, left, _d.Y(y + 14), A(TechniqueArt.Dim));
        }
        else
        {
            foreach (var place in profile.Places)
            {
                var row = _d.R(1258, y, 288, 30);
                TechniqueArt.Fill(renderer, row, A(TechniqueArt.White, 0.025f));

                var rank = Strings.Rankings.MenuPlace.ToString(place.Rank);
                TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(16), rank, row.X + _d.L(8), row.Y + row.Height / 2, A(place.Rank <= 3 ? TechniqueArt.Gold : TechniqueArt.Text));

                // Boss places add the difficulty name after the dungeon's name.
                var extra = BoardName(place.Query) + (place.Query.Board == RankingBoard.Boss ? " · " + Dungeon.DifficultyName((DungeonDifficulty)(byte)place.Query.Option) : string.Empty);
                var extraWrapped = TechniqueArt.Wrap(renderer, TechniqueArt.Label, Pt(12.5f), extra, row.Width - _d.L(64), 1).FirstOrDefault();
                TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, Pt(12.5f), extraWrapped, row.X + _d.L(56), row.Y + row.Height / 2, A(BodyLight));

                y += 31;
            }
        }

        // Buttons appear only for another player's solo entry. Friend requests go by name, and
        // party invites by id.
        if (Globals.Me is { } me && entry.Id != me.Id && entry.Team.Length == 0)
        {
            var bottom = 806f;
            var rectS = _d.R(1258, bottom, 288, 40);

            if (profile is { Online: true })
            {
                // An online profile splits the 288 width into two 140-wide buttons 8 apart;
                // otherwise the friend button takes the full width.
                var wide = 140f;
                rectS = _d.R(1258, bottom, wide, 40);
                var rectI = _d.R(1258 + wide + 8, bottom, wide, 40);

                HouseArt.Hollow(renderer, _d, rectI, Strings.Rankings.Invite, IsHot("inviter"), _fade);
                var targetId = entry.Id;
                AddHit(rectI, "inviter", () => PacketSender.SendPartyInvite(targetId));
            }

            HouseArt.Hollow(renderer, _d, rectS, Strings.Rankings.AddFriend, IsHot("ami"), _fade);
            var friendName = entry.Name;
            AddHit(rectS, "ami", () => PacketSender.SendAddFriend(friendName));
        }
    }

    /// <summary>The sprite's standing frame, scaled to the given height on its feet.</summary>
    void DrawStanding(Base renderer, string sprite, int centerX, int feetY, int height)
    {
        if (DungeonEntryWindow.StandingFrame(sprite) is not { } frame)
        {
            return;
        }

        var (texture, offsetX, offsetY, frameWidth, frameHeight) = frame;

        // Scales by a whole factor of at least 1. Example: a 48-tall frame asked for 118 gives
        // round(2.46) = 2, drawn 96 tall, centred on centerX with its bottom on feetY.
        var scale = Math.Max(1, (int)MathF.Round(height / frameHeight));
        var width = (int)(frameWidth * scale);
        var drawHeight = (int)(frameHeight * scale);
        // The source rectangle is given as fractions of the texture, from the frame's offset to
        // offset plus size.
        var uvX = offsetX / texture.Width;
        var uvY = offsetY / texture.Height;

        GalvoriaHud.Draw(renderer, texture, centerX - width / 2, feetY - drawHeight, width, drawHeight, A(TechniqueArt.White), uvX, uvY, (offsetX + frameWidth) / texture.Width, (offsetY + frameHeight) / texture.Height);
    }

    /// <summary>A head cut from the standing frame of the sprite sheet.</summary>
    void DrawFace(Base renderer, string sprite, Rectangle box)
    {
        TechniqueArt.Fill(renderer, box, A(new Color(255, 10, 18, 32)));
        TechniqueArt.Outline(renderer, box, A(TechniqueArt.Line), 1);

        if (DungeonEntryWindow.StandingFrame(sprite) is not { } frame)
        {
            return;
        }

        var (texture, offsetX, offsetY, frameWidth, frameHeight) = frame;

        // Cuts a square 56% of the frame width, starting 22% in. It starts a third down on frames
        // taller than wide and 10% down otherwise.
        var face = frameWidth * 0.56f;
        var uvX = (offsetX + frameWidth * 0.22f) / texture.Width;
        var uvY = (offsetY + (frameHeight > frameWidth ? frameHeight * 0.33f : frameHeight * 0.1f)) / texture.Height;
        // Drawn one unit inside the outline so the frame stays visible.
        var target = new Rectangle(box.X + 1, box.Y + 1, box.Width - 2, box.Height - 2);

        GalvoriaHud.Draw(renderer, texture, target.X, target.Y, target.Width, target.Height, A(TechniqueArt.White), uvX, uvY, uvX + face / texture.Width, uvY + face / texture.Height);
    }

    static string Duration(long seconds)
    {
        // Negative input is treated as 0.
        seconds = Math.Max(0, seconds);

        // Example: 90 061 s gives 1 day and 25 % 24 = 1 hour; 3 725 s gives 1 hour and "02"
        // minutes; 61 s rounds up to 2 minutes. Anything under 60 s, including 0, shows as 1
        // minute.
        return seconds >= 86_400
            ? Strings.Rankings.DurationDays.ToString(seconds / 86_400, seconds / 3600 % 24)
            : seconds >= 3600
            ? Strings.Rankings.DurationHours.ToString(seconds / 3600, $"{seconds / 60 % 60:00}")
            : Strings.Rankings.DurationMinutes.ToString(Math.Max(1, (seconds + 59) / 60));
    }

    #endregion

}
