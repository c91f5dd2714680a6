/*
 * Shows the game's rankings in three panels: a rail of boards with period pills on the left, the
 * chosen board's reading in the centre (title, reward notice, filter chips, a podium for the first
 * three entries, a scrollable list of the rest, and the player's own row), and a sheet for one
 * selected entry on the right. Data comes from the shared RankingState. Show and Choose request a
 * RankingQuery, and Update watches RankingState.Version to schedule a forced re-request when the
 * server's next recompute is due. Packet exposes the state's packet only while its query key
 * matches _query. Click areas are bound with AddHit while drawing; their closures either swap
 * _query through Choose or set _selected, which SelectedId resolves for the sheet and row
 * highlights.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Intersect.Client.Framework.File_Management;

using Intersect.Client.Framework.Graphics;
using Microsoft.Extensions.Logging;


using static Intersect.Client.Localization.Strings;
using Color = Intersect.Color;
using Rectangle = Intersect.Client.Framework.GenericClasses.Rectangle;
using Base = Intersect.Client.Framework.Gwen.Renderer.Base;
using RankingsH = Intersect.Client.Localization.Strings.Rankings;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Input;
using Intersect.Client.Framework.Gwen.Control.EventArguments;
using Intersect.Client.Framework.Gwen.Renderer;
using Intersect.Client.Interface.Game.Dungeons;
using Intersect.Client.Interface.Game.EntityPanel;
using Intersect.Client.Interface.Game.Techniques;
using Intersect.Client.Networking;
using Intersect.Enums;
using Intersect.Core;
using Intersect.Client.Interface;
using Intersect.Client.Framework.Input;
using Intersect.Client.Framework.Content;
using Intersect.Network.Packets.Server;

using Intersect.Client.Core;
using Intersect.Client.Dungeons;
using Intersect.Client.General;
using Intersect.Client.Localization;

using Intersect.Configuration;

using Intersect.Framework.Core;
using Intersect.Framework.Core.GameObjects.Dungeons;
using Intersect.Framework.Core.GameObjects.PlayerClass;
using Intersect.Framework.Core.GameObjects.Rankings;
using Intersect.Framework.Core.GameObjects.Titles;
using Intersect.Client.Entities;
using Intersect.Client.Interface.Game.Clan;
using Intersect.Client.Interface.Game.Housing;
using Intersect.Localization;




namespace Intersect.Client.Interface.Game.Rankings;




/// <summary>Classements : trois colonnes — les classements à gauche, la lecture
/// du classement choisi au centre (période, filtres, podium des trois premiers
/// puis la suite), la fiche du rang choisi à droite.</summary>
internal sealed class FenetreClassements : FenetreCharte
{
	/// <summary>
	/// Layout values in the window's own units. The rail spans 14 to 238, the centre 248 to 948 and
	/// the sheet 958 to 1226 of the 1240 width, all from BodyTop 58 down to 734. Marge and RailLeft
	/// are also reused elsewhere as plain sizes.
	/// </summary>
	const float Largeur = 1240, Hauteur = 748, BodyTop = 58, BodyHeight = 676;
	const float RailLeft = 14, RailWidth = 224, CenterLeft = 248, CenterWidth = 700,
		Marge = 18, FicheLeft = 958, FicheWidth = 268, RowHeight = 36;
	/// <summary>
	/// The list below the podium shows 7 rows of 36, so 252 units. Both the wheel bound and the
	/// clamp in DrawList subtract this count.
	/// </summary>
	const int VisibleRows = 7;

	/// <summary>
	/// Medal tints for ranks 2 and 3; Medal takes gold for rank 1 from TechniqueArt.
	/// </summary>
	static readonly Color Silver = new(255, 207, 216, 230);
	static readonly Color Bronze = new(255, 224, 160, 112);
	static readonly Color Violet = new(255, 185, 140, 255);
	static readonly Color KiLight = new(255, 255, 179, 92);
	static readonly Color BodyLight = new(255, 196, 204, 220);

	/// <summary>
	/// Opens on the weekly power board. _seenVersion starts at -1 so the first Update treats any
	/// state version as new. _refreshAt set to 0 means no refresh is pending.
	/// </summary>
	RankingQuery _query = RankingQuery.Of(RankingBoard.Power, RankingPeriod.Weekly);
	int _seenVersion = -1;
	long _refreshAt;

	/// <summary>
	/// _scroll counts list rows skipped after the podium. _selected set to Guid.Empty lets
	/// SelectedId fall back to a default entry. _listRect is written by DrawList and read by the
	/// wheel handler, so scrolling only works once the list has been drawn.
	/// </summary>
	int _scroll;
	Guid _selected;
	Rectangle _listRect;

	public FenetreClassements(Canvas gameCanvas) : base(gameCanvas, nameof(FenetreClassements))
	{
	}

	protected override Rectangle Place => new(180, 76, (int)Largeur, (int)Hauteur);

	public override void Show()
	{
		base.Show();
		// Forces a new request on every open so the board is refreshed rather than reused; nothing
		// is sent while disconnected.
		Demander(_query, force: true);
	}

	public void Toggle()
	{
		if (IsHidden)
		{
			Show();
		}
		else
		{
			Hide();
		}
	}

	/// <summary>
	/// Any exception from reading the connection state counts as disconnected, so callers skip
	/// their request instead of failing.
	/// </summary>
	static bool Connecte
	{
		get
		{
			try
			{
				return Networking.Network.IsConnected;
			}
			catch
			{
				return false;
			}
		}
	}

	/// <summary>
	/// Does nothing when offline; force is passed on to RankingState.Request unchanged.
	/// </summary>
	static void Demander(RankingQuery query, bool force = false)
	{
		if (Connecte)
		{
			RankingState.Request(query, force);
		}
	}

	/// <summary>
	/// Does nothing while hidden. Otherwise it repositions the window, then runs the refresh timer,
	/// which is driven entirely by new RankingState versions.
	/// </summary>
	public void Update()
	{
		if (IsHidden)
		{
			return;
		}

		Placer();

		var now = Timing.Global.MillisecondsUtc;
		// Reacts once per new state version, and only schedules when the packet answers the
		// current query. Example: a ready packet with NextInSeconds 120 sets the refresh for now +
		// 125,000 ms, five seconds after the announced recompute. A packet that is not ready
		// retries after 15 seconds.
		if (RankingState.Version != _seenVersion)
		{
			_seenVersion = RankingState.Version;
			var packet = RankingState.Current;
			if (packet is not null && packet.Query.Key == _query.Key)
			{
				_refreshAt = now + (packet.Ready ? (packet.NextInSeconds + 5) * 1000L : 15_000);
			}
		}

		if (_refreshAt > 0 && now >= _refreshAt)
		{
			// Cleared before requesting so the forced request fires once; the next packet for this
			// query sets a new deadline.
			_refreshAt = 0;
			Demander(_query, force: true);
		}
	}

	/// <summary>
	/// Resets scroll and selection because they refer to the previous board's entries. The request
	/// is not forced, unlike Show and the timer.
	/// </summary>
	void Choose(RankingQuery query)
	{
		_query = query;
		_scroll = 0;
		_selected = Guid.Empty;
		Demander(query);
	}

	/// <summary>
	/// Null until the state holds a packet for exactly this query key, for example right after
	/// Choose until the matching reply arrives. Every draw step reads it through here.
	/// </summary>
	RankingPacket Packet
	{
		get
		{
			var packet = RankingState.Current;
			return packet is null || packet.Query.Key != _query.Key ? null : packet;
		}
	}

	/// <summary>
	/// Handles the wheel only when the pointer is inside the last drawn list and a matching packet
	/// exists; otherwise the base class gets it. The bound leaves out the 3 podium entries and one
	/// screen of rows. Example: 20 entries give max 20 - 3 - 7 = 10. Wheel up (delta &gt; 0) moves
	/// back by 2 rows, wheel down moves forward by 2.
	/// </summary>
	protected override bool OnMouseWheeled(int delta)
	{
		var point = LocalMouse();
		if (!IsHidden && _listRect.Contains(point.X, point.Y) && Packet is { } packet)
		{
			var max = Math.Max(0, packet.Entries.Length - 3 - VisibleRows);
			_scroll = Math.Clamp(_scroll + (delta > 0 ? -2 : 2), 0, max);
			return true;
		}

		return base.OnMouseWheeled(delta);
	}

	protected override void Dessiner(Base renderer, long now)
	{
		DessinerCadre(renderer);
		// The value returned by DessinerBarre, less the margin, is the starting right edge for the
		// header items.
		var bottom = DessinerBarre(renderer, RankingsH.Title);

		// Dans la barre : la prochaine mise à jour et la place du joueur.
		var packet = Packet;
		var baseline = _d.Y(23f);
		var right = bottom - _d.L(Marge);
		var lines = new List<(string Label, string Value, Color Tint)>();
		if (packet is { Ready: true })
		{
			// NextInSeconds was counted at reception, so the whole seconds elapsed since
			// RankingState.ReceivedAt are subtracted, floored at 0. Example: 300 s announced and
			// received 65 s ago shows Clock(235).
			var next = Math.Max(0, packet.NextInSeconds - (Timing.Global.MillisecondsUtc - RankingState.ReceivedAt) / 1000);
			lines.Add((RankingsH.GaugeNext.ToString(), DungeonAchievementRules.Clock((int)next), TechniqueArt.Text));
		}

		// The player's own place shows "—" when the packet has no Me entry or no packet matches
		// the query.
		lines.Add((RankingsH.GaugePlace.ToString(), packet?.Me is { } me ? RankingsH.MenuPlace.ToString(me.Rank) : "—", TechniqueArt.Ki));
		// Lays out right to left. Each value is drawn right-aligned and its spaced label is placed
		// to its left, moving the right cursor past both. The first tuple (next update) therefore
		// ends up rightmost, with the place to its left.
		foreach (var (label, value, tint) in lines)
		{
			var width = TechniqueArt.TextRight(
				renderer,
				TechniqueArt.Heavy,
				Pt(16f),
				value,
				right,
				baseline,
				A(tint)
			);
			right -= width + _d.L(8f);
			var labelWidth = TechniqueArt.SpacedWidth(
				renderer,
				TechniqueArt.Label,
				Pt(10f),
				label.ToUpperInvariant(),
				_d.Em(.16f, 10f)
			);
			TechniqueArt.Spaced(
				renderer,
				TechniqueArt.Label,
				Pt(10f),
				label.ToUpperInvariant(),
				right - labelWidth,
				baseline + _d.L(1),
				_d.Em(.16f, 10f),
				A(TechniqueArt.Dim)
			);
			right -= labelWidth + _d.L(22f);
		}

		DrawRail(renderer, packet);
		DrawCenter(renderer, packet);
		DrawFiche(renderer, packet);
	}

	protected override void DessinerDessus(Base renderer, long now) => DessinerEtiquette(renderer, now);

	void Panel(Base renderer, Rectangle rect) => TechniqueArt.Patch(renderer, "tech_panneau.png", rect, A(TechniqueArt.White), 12);

	/// <summary>
	/// Yields the rail in display order: character boards, dungeons that have at least one room
	/// sorted by name, then achievements, professions, guilds and karma. DrawRail starts a new
	/// header whenever Family changes, so entries of the same family must stay adjacent here. Every
	/// entry carries the current period.
	/// </summary>
	IEnumerable<RailEntry> RailEntries()
	{
		var period = _query.Period;
		yield return new RailEntry(RankingsH.FamilyCharacter, TechniqueArt.Ki, RankingsH.Level, Keep(RankingBoard.Level, period));
		yield return new RailEntry(RankingsH.FamilyCharacter, TechniqueArt.Ki, RankingsH.Power, Keep(RankingBoard.Power, period));

		// Donjons, triés au nom.
		foreach (var dungeon in DungeonDescriptor.Lookup.Values.OfType<DungeonDescriptor>().Where(dungeon => dungeon.Rooms.Count > 0).OrderBy(dungeon => dungeon.Name))
		{
			// Only the dungeon already on screen keeps its chosen difficulty and group flag. Every
			// other dungeon row opens on option 1, solo.
			var active = _query.Board == RankingBoard.Dungeon && _query.Target == dungeon.Id;
			yield return new RailEntry(
				RankingsH.FamilyDungeons,
				TechniqueArt.Red,
				dungeon.Name,
				RankingQuery.Of(RankingBoard.Dungeon, period, dungeon.Id, active ? _query.Option : 1, active && _query.Group)
			);
		}

		yield return new RailEntry(RankingsH.FamilyAchievements, TechniqueArt.Gold, RankingsH.Achievements, Keep(RankingBoard.Achievements, period));
		yield return new RailEntry(RankingsH.FamilyProfessions, TechniqueArt.Green, RankingsH.Gathering, Keep(RankingBoard.Gathering, period));
		yield return new RailEntry(RankingsH.FamilyProfessions, TechniqueArt.Green, RankingsH.Crafting, Keep(RankingBoard.Crafting, period));
		yield return new RailEntry(RankingsH.FamilyGuilds, TechniqueArt.Cyan, RankingsH.GuildLevel, Keep(RankingBoard.GuildLevel, period));
		yield return new RailEntry(RankingsH.FamilyGuilds, TechniqueArt.Cyan, RankingsH.Guilds, Keep(RankingBoard.Guild, period));
		yield return new RailEntry(RankingsH.FamilyKarma, Violet, RankingsH.Heroes, Keep(RankingBoard.Karma, period));
		yield return new RailEntry(RankingsH.FamilyKarma, Violet, RankingsH.Feared, Keep(RankingBoard.Shame, period));
	}

	/// <summary>
	/// True for both guild boards. These boards show leaders, emblems and member counts instead of
	/// player data.
	/// </summary>
	bool EstClan => _query.Board is RankingBoard.Guild or RankingBoard.GuildLevel;

	// Garde le filtre du classement courant ; les métiers partent de tous les métiers.

	RankingQuery Keep(RankingBoard board, RankingPeriod period) =>
		_query.Board == board
			? _query.With(period)
			: RankingQuery.Of(board, period, option: board is RankingBoard.Gathering or RankingBoard.Crafting ? -1 : 0);

	// La page comparée est obligatoirement le même classement scopé.

	static bool SameBoard(RankingQuery a, RankingQuery b) =>
		a.Board == b.Board && (a.Board != RankingBoard.Dungeon || a.Target == b.Target);

	/// <summary>
	/// Draws the two period pills, then the board rows grouped under family headers, then the data
	/// timestamps pinned to the bottom of the rail. Each pill and row registers a click that goes
	/// through Choose.
	/// </summary>
	void DrawRail(Base renderer, RankingPacket packet)
	{
		Panel(renderer, _d.R(RailLeft, BodyTop, RailWidth, BodyHeight));

		// La période, deux pilules.
		var pill = 100f;
		// Index 0 is the weekly pill and index 1 the all-time pill, each 100 units wide starting
		// at x 26.
		for (var i = 0; i < 2; i++)
		{
			var period = i == 0 ? RankingPeriod.Weekly : RankingPeriod.Global;
			var rect = _d.R(26 + i * pill, 70, pill, 32);
			var active = _query.Period == period;
			var key = $"periode-{i}";
			if (active)
			{
				TechniqueArt.FillVertical(renderer, rect, A(new Color(255, 255, 227, 154)), A(new Color(255, 216, 140, 28)));
			}
			else
			{
				TechniqueArt.Fill(renderer, rect, A(new Color(204, 6, 8, 14)));
				TechniqueArt.Outline(renderer, rect, A(IsHot(key) ? TechniqueArt.Soft : TechniqueArt.Line2));
			}

			var name = (period == RankingPeriod.Weekly ? RankingsH.Week : RankingsH.AllTime).ToString().ToUpperInvariant();
			// The shrink loop always measures the all-time label, not the pill's own label, so
			// both pills end at the same font size. It steps down by 0.5 from 12.5 and stops at 9
			// even if the text still does not fit.
			var compact = RankingsH.AllTime.ToString().ToUpperInvariant();
			var fontSize = 12.5f;
			while (fontSize > 9f && TechniqueArt.SpacedWidth(renderer, TechniqueArt.Heavy, Pt(fontSize), compact, _d.Em(.04f, fontSize)) > rect.Width - _d.L(RailLeft))
			{
				fontSize -= .5f;
			}

			TechniqueArt.SpacedCenter(renderer, TechniqueArt.Heavy, Pt(fontSize), name, rect.X + rect.Width / 2, rect.Y + rect.Height / 2, _d.Em(.04f, fontSize),
				A(active ? HouseArt.Dark : TechniqueArt.Soft));
			// The clicked period keeps the current board and filters through With.
			AddHit(rect, key, () => Choose(_query.With(period)));
		}

		// Les rubriques, la teinte de chaque famille en petite gemme de ton.
		var cursor = 112f;
		var current = string.Empty;
		foreach (var entry in RailEntries())
		{
			// A new family adds a 6-unit gap, a tinted diamond, the caption, and a rule running
			// from after the caption to x 226, then 17 more units before its first row.
			if (entry.Family != current)
			{
				current = entry.Family;
				cursor += 6;
				var marked = _d.Y(cursor + 7);
				DungeonHud.Diamond(renderer, _d.X(30), marked, _d.L(7), A(entry.Tint));
				var caption = TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(11f), current.ToUpperInvariant(), _d.X(42f), marked, _d.Em(.16f, 11f), A(TechniqueArt.Dim));
				TechniqueArt.Fill(renderer, new Rectangle(_d.X(48) + caption, marked, _d.X(226f) - _d.X(48) - caption, 1), A(TechniqueArt.Line));
				cursor += 17;
			}

			var row = _d.R(22, cursor, 208, 29);
			var active = SameBoard(entry.Query, _query);
			// The key includes Target, so each dungeon row gets its own hover state.
			var key = $"rail-{entry.Query.Board}-{entry.Query.Target:N}";
			if (active)
			{
				TechniqueArt.FillHorizontal(renderer, row, A(TechniqueArt.Ki, .18f), A(TechniqueArt.Ki, .08f), A(TechniqueArt.Ki, .02f));
				TechniqueArt.Outline(renderer, row, A(TechniqueArt.Ki, .45f));
				TechniqueArt.Fill(renderer, new Rectangle(row.X, row.Y, _d.L(3f), row.Height), A(TechniqueArt.Ki));
			}
			else if (IsHot(key))
			{
				TechniqueArt.Fill(renderer, row, A(TechniqueArt.White, .04f));
				TechniqueArt.Outline(renderer, row, A(TechniqueArt.Line));
			}

			var middle = row.Y + row.Height / 2;
			DungeonHud.Diamond(renderer, row.X + _d.L(11f), middle, _d.L(6f), A(entry.Tint, .8f));

			// An unranked board shows "—". A rank of 1 to 3 is drawn in gold unless the row is
			// active, which takes the lighter ki tint.
			var place = PlaceIn(packet, entry.Query);
			var aside = place > 0 ? RankingsH.MenuPlace.ToString(place) : "—";
			var asideWidth = TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(12.5f), aside, row.Right - _d.L(8f), middle,
				A(active ? KiLight : place > 0 && place <= 3 ? TechniqueArt.Gold : TechniqueArt.Dim));
			// The label keeps only its first wrapped line, in the width left between the diamond
			// indent and the place text.
			var keep = TechniqueArt.Wrap(renderer, TechniqueArt.Label, Pt(12.5f), entry.Label, row.Right - _d.L(14) - asideWidth - (row.X + _d.L(22))).FirstOrDefault();
			TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, Pt(12.5f), keep, row.X + _d.L(22f), middle, A(active ? TechniqueArt.Text : BodyLight));

			var query = entry.Query;
			AddHit(row, key, () => Choose(query));
			cursor += 31;
		}

		// La date du relevé, puis la remise à zéro de la semaine.
		if (packet is { Ready: true })
		{
			// Both figures are aged by the seconds since reception: "computed ago" grows and the
			// weekly reset shrinks. The all-time period shows a fixed phrase instead of a reset
			// countdown.
			var elapsed = (Timing.Global.MillisecondsUtc - RankingState.ReceivedAt) / 1000;
			var dates = new[]
			{
				RankingsH.Computed.ToString(Duration(packet.ComputedSecondsAgo + elapsed)),
				_query.Period == RankingPeriod.Weekly ? RankingsH.WeekReset.ToString(Duration(packet.WeekResetInSeconds - elapsed)) : RankingsH.SinceStart.ToString(),
			};

			var y = _d.Y(722);
			// Draws upward from y 722. The list is reversed so the reset line lands lowest. Each
			// text wraps to at most 2 lines, drawn from its last line up, 14 units per line with 4
			// between blocks.
			foreach (var text in dates.Reverse())
			{
				var lines = TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(11.5f), text, _d.L(RailWidth - 24), 2);
				for (var i = lines.Count - 1; i >= 0; i--)
				{
					TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(11.5f), lines[i], _d.X(26), y - _d.L(7), A(TechniqueArt.Dim));
					y -= _d.L(14);
				}

				y -= _d.L(4);
			}
		}
	}

	/// <summary>
	/// Returns the best (lowest) positive rank the packet lists for a board matching query under
	/// SameBoard. Several places on one board, such as several dungeon difficulties, collapse to
	/// the minimum. Returns 0 when the packet is null or nothing matches.
	/// </summary>
	static int PlaceIn(RankingPacket packet, RankingQuery query)
	{
		var ranks = packet?.Places.Where(place => place.Rank > 0 && SameBoard(place.Query, query)).Select(place => place.Rank).ToArray();
		return ranks is { Length: > 0 } ? ranks.Min() : 0;
	}

	/// <summary>
	/// Draws the header, the optional reward line and the filters, then exactly one of: loading,
	/// not ready, empty, or the podium, columns and list. The player's own row is added in the last
	/// two cases.
	/// </summary>
	void DrawCenter(Base renderer, RankingPacket packet)
	{
		Panel(renderer, _d.R(CenterLeft, BodyTop, CenterWidth, BodyHeight));

		// Le titre du classement, puis sa phrase-mode.
		var titleLeft = 266f;
		var weeklyGlobal = _query.Period == RankingPeriod.Weekly;
		var title = BoardName(_query).ToUpperInvariant();
		// The title keeps only the first line that fits in 544 units.
		var mono = TechniqueArt.Wrap(renderer, TechniqueArt.Heavy, Pt(26f), title, _d.L(544)).FirstOrDefault();
		TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(26f), mono, _d.X(titleLeft), _d.Y(86), A(TechniqueArt.Text));
		var mode = BoardDescription(_query);
		TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12f), TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12f), mode, _d.L(CenterWidth - 146)).FirstOrDefault(), _d.X(titleLeft), _d.Y(110), A(TechniqueArt.Soft));

		// Le total à droite.
		if (packet is { Ready: true })
		{
			// The total count of ranked entries, shown only when the packet is ready.
			TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(20f), MarketWindow.FormatAmount(packet.Total), _d.X(930), _d.Y(85), A(TechniqueArt.Text));
			TechniqueArt.TextRight(renderer, TechniqueArt.Body, Pt(11.5f), RankingsH.Classified.ToString(string.Empty).Trim(), _d.X(930), _d.Y(105), A(TechniqueArt.Soft));
		}

		// La ligne de la semaine annonce les titres en jeu.
		var pen = 124f;
		// The reward notice appears only when RewardLine returns text; it pushes everything below
		// down by 18.
		if (RewardLine() is { } lead)
		{
			var rule = _d.Y(pen + 7);
			DungeonHud.Diamond(renderer, _d.X(titleLeft), rule, _d.L(8), A(TechniqueArt.Gold));
			var notice = TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(11.5f), lead, _d.L(CenterWidth - 56)).FirstOrDefault();
			TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(11.5f), notice, _d.X(titleLeft + RailLeft), rule, A(TechniqueArt.Gold));
			pen += Marge;
		}

		// Les filtres de dungeon et de métier, puis le bloc mesuré.
		pen = DrawFilters(renderer, titleLeft, pen + 4);

		// The state is checked in this order: no matching packet, packet not ready, empty entries.
		// Each one shows a centred message 160 units below the filters.
		if (packet is null)
		{
			Centered(renderer, RankingsH.Loading, pen + 160);
			return;
		}

		if (!packet.Ready)
		{
			Centered(renderer, RankingsH.NotReady, pen + 160);
			return;
		}

		if (packet.Entries.Length == 0)
		{
			Centered(renderer, weeklyGlobal ? RankingsH.EmptyWeek : RankingsH.Empty, pen + 160);
			DrawMe(renderer, packet, BodyHeight);
			return;
		}

		// The podium takes 180 units (176 of bar plus spacing). The column headers sit below it
		// and the list starts 24 units lower.
		DrawPodium(renderer, packet, pen + 6);
		var columnsTop = pen + 6 + 180;
		DrawColumns(renderer, columnsTop);
		DrawList(renderer, packet, columnsTop + 24);
		DrawMe(renderer, packet, BodyHeight);
	}

	void Centered(Base renderer, string text, float centerY) => TechniqueArt.TextCenter(renderer, TechniqueArt.Label, Pt(RailLeft), text, _d.X(CenterLeft + CenterWidth / 2), _d.Y(centerY), A(TechniqueArt.Soft));

	/// <summary>
	/// Returns null outside the weekly period. Title names fall back to localized wording when a
	/// descriptor is missing. Dungeon boards always announce rewards. Other boards ask
	/// RankingRules.IsRewarded about their default-filter query, so choosing a single profession
	/// does not change the answer.
	/// </summary>
	string RewardLine()
	{
		if (_query.Period != RankingPeriod.Weekly)
		{
			return null;
		}

		var champion = TitleDescriptor.Get(RankingRules.ChampionTitleId)?.Name ?? RankingsH.CrownWeek.ToString();
		var podium = TitleDescriptor.Get(RankingRules.PodiumTitleId)?.Name ?? RankingsH.PodiumWeek.ToString();
		if (_query.Board == RankingBoard.Dungeon)
		{
			return RankingsH.RewardDungeon.ToString(champion, podium);
		}

		var rewarded = RankingQuery.Of(_query.Board, RankingPeriod.Weekly, option: _query.Board is RankingBoard.Gathering or RankingBoard.Crafting ? -1 : 0);
		return RankingRules.IsRewarded(rewarded) ? RankingsH.Reward.ToString(champion, podium) : null;
	}

	/// <summary>
	/// A profession board with option 0 or more is named after that profession. The default case
	/// covers dungeons by Target and gives an empty name for an unknown id.
	/// </summary>
	static string BoardName(RankingQuery query) => query.Board switch
	{
		RankingBoard.Level => RankingsH.Level,
		RankingBoard.Power => RankingsH.Power,
		RankingBoard.Achievements => RankingsH.Achievements,
		RankingBoard.Gathering => query.Option >= 0 ? Entities.Professions.Name(query.Option) : RankingsH.Gathering,
		RankingBoard.Crafting => query.Option >= 0 ? Entities.Professions.Name(query.Option) : RankingsH.Crafting,
		RankingBoard.Guild => RankingsH.Guilds,
		RankingBoard.GuildLevel => RankingsH.GuildLevel,
		RankingBoard.Karma => RankingsH.Heroes,
		RankingBoard.Shame => RankingsH.Feared,
		_ => DungeonDescriptor.Get(query.Target)?.Name ?? string.Empty,
	};

	/// <summary>La phrase-mode du classement, selon la période.</summary>
	static string BoardDescription(RankingQuery query)
	{
		var week = query.Period == RankingPeriod.Weekly;
		return query.Board switch
		{
			RankingBoard.Level => week ? RankingsH.DescLevelWeek : RankingsH.DescLevel,
			RankingBoard.Power => week ? RankingsH.DescPowerWeek : RankingsH.DescPower,
			RankingBoard.Achievements => week ? RankingsH.DescAchievementsWeek : RankingsH.DescAchievements,
			RankingBoard.Gathering or RankingBoard.Crafting => week ? RankingsH.DescProfessionWeek : RankingsH.DescProfession,
			RankingBoard.Guild => week ? RankingsH.DescGuildsWeek : RankingsH.DescGuilds,
			RankingBoard.GuildLevel => week ? RankingsH.DescGuildLevelWeek : RankingsH.DescGuildLevel,
			RankingBoard.Karma => week ? RankingsH.DescHeroesWeek : RankingsH.DescHeroes,
			RankingBoard.Shame => week ? RankingsH.DescFearedWeek : RankingsH.DescFeared,
			_ => week ? RankingsH.DescDungeonWeek : RankingsH.DescDungeon,
		};
	}

	// Les filtres du classement, cliquables.
	float DrawFilters(Base renderer, float left, float top)
	{
		var chips = new List<(string Label, Color Tint, bool Active, RankingQuery Query)>();

		switch (_query.Board)
		{
			// Dungeon chips: difficulties 0 to 2, each keeping the group flag, then an empty-label
			// chip that is drawn as a separator, then Solo and Group. Solo rebuilds the query
			// without the group argument.
			case RankingBoard.Dungeon:
				// Les difficultés du donjon, puis solo ou groupe.
				for (var i = 0; i < 3; i++)
				{
					chips.Add((Dungeon.DifficultyName((DungeonDifficulty)(byte)i), Dungeon.DifficultyColor((DungeonDifficulty)(byte)i), _query.Option == i,
						RankingQuery.Of(RankingBoard.Dungeon, _query.Period, _query.Target, i, _query.Group)));
				}

				chips.Add(("", TechniqueArt.Line, false, _query));
				chips.Add((RankingsH.Solo, TechniqueArt.Gold, !_query.Group, RankingQuery.Of(RankingBoard.Dungeon, _query.Period, _query.Target, _query.Option)));
				chips.Add((RankingsH.Group, TechniqueArt.Gold, _query.Group, RankingQuery.Of(RankingBoard.Dungeon, _query.Period, _query.Target, _query.Option, group: true)));
				break;

			// Gathering chips use profession indexes 0 to 4 and Crafting chips use 5 to 8. They
			// follow an "all" chip whose option is -1, which is active for any negative option.
			case RankingBoard.Gathering or RankingBoard.Crafting:
				var start = _query.Board == RankingBoard.Gathering ? 0 : 5;
				var count = _query.Board == RankingBoard.Gathering ? 5 : 4;
				chips.Add((RankingsH.AllProfessions, TechniqueArt.Green, _query.Option < 0, RankingQuery.Of(_query.Board, _query.Period, option: -1)));
				for (var i = start; i < start + count; i++)
				{
					chips.Add((Entities.Professions.Name(i), Entities.Professions.Tint(i), _query.Option == i, RankingQuery.Of(_query.Board, _query.Period, option: i)));
				}

				break;

			default:
				return top + 4;
		}

		// Le libellé se resserre quand les filtres dépassent la largeur.
		var width = _d.L(CenterWidth - 36);
		var font = 12f;
		// Drops to 10.5 as soon as the widths at 12, each with its 5-unit gap, exceed the centre
		// width minus 36. There is no further step.
		if (chips.Sum(chip => ChipWidth(chip.Label, font) + _d.L(5)) > width)
		{
			font = 10.5f;
		}

		var x = _d.X(left);
		var y = _d.Y(top);
		var height = _d.L(27);
		var index = 0;
		foreach (var (label, tint, active, query) in chips)
		{
			var chip = ChipWidth(label, font);
			// The separator gets no key and no click, and index is not advanced, so hover keys
			// number only real chips.
			if (label.Length == 0)
			{
				TechniqueArt.Fill(renderer, new Rectangle(x + chip / 2, y + _d.L(5), 1, height - _d.L(10)), A(TechniqueArt.Line2));
				x += chip + _d.L(5);
				continue;
			}

			var rect = new Rectangle(x, y, chip, height);
			var key = $"filtre-{index++}";
			if (active)
			{
				TechniqueArt.Fill(renderer, rect, A(tint, .14f));
				TechniqueArt.Outline(renderer, rect, A(tint));
			}
			else
			{
				TechniqueArt.Fill(renderer, rect, A(TechniqueArt.White, .03f));
				TechniqueArt.Outline(renderer, rect, A(IsHot(key) ? TechniqueArt.Line2 : TechniqueArt.Line));
			}

			TechniqueArt.TextCenter(renderer, TechniqueArt.Label, Pt(font), label, rect.X + rect.Width / 2, rect.Y + rect.Height / 2, A(active ? TechniqueArt.Text : TechniqueArt.Soft));
			AddHit(rect, key, () => Choose(query));
			x += chip + _d.L(5);
		}

		return top + 27f + 5f;

		// The separator is 12 units wide. Other chips are their measured text plus Marge (18) of
		// padding.
		int ChipWidth(string label, float fontSize)
		{
			return label.Length == 0
				? _d.L(12f)
				: TechniqueArt.Measure(renderer, TechniqueArt.Label, Pt(fontSize), label).X + _d.L(Marge);
		}
	}

	// Or du premier, argent du deuxième, bronze du troisième.
	static Color Medal(int rank) => rank switch
	{
		1 => TechniqueArt.Gold,
		2 => Silver,
		3 => Bronze,
		_ => TechniqueArt.Text,
	};

	/// <summary>
	/// Draws up to three bars in the order second, first, third. Slots with no entry leave their
	/// space empty so the others keep their place. The widths add back to 664: unit = (664 - 20) /
	/// 3.18 ≈ 202.5, and the middle bar is 1.18 × unit ≈ 239.
	/// </summary>
	void DrawPodium(Base renderer, RankingPacket packet, float top)
	{
		const float gap = 10;
		var unit = (664 - gap * 2) / 3.18f;
		var widths = new[] { unit, unit * 1.18f, unit };
		// ordre du rang : 2 — 1 — 3
		var order = new[] { 1, 0, 2 };
		var heights = new[] { 150f, 176, 140 };
		var pen = 266f;
		var weeklyGlobal = _query.Period == RankingPeriod.Weekly;

		for (var i = 0; i < 3; i++)
		{
			var slot = order[i];
			var width = widths[i];
			// With only one or two entries, the missing slots are skipped but pen still advances.
			if (slot >= packet.Entries.Length)
			{
				pen += width + gap;
				continue;
			}

			var entry = packet.Entries[slot];
			// The tint follows the entry's Rank, not the slot, and AddHit makes each bar select
			// its entry.
			var medal = Medal(entry.Rank);
			// La barre se dresse du bas, sur le même pied que le personnage.
			var bar = _d.R(pen, top + 176 - heights[i], width, heights[i]);
			var key = $"podium-{slot}";
			var selected = SelectedId(packet) == entry.Id;

			TechniqueArt.FillVertical(renderer, bar, A(medal, IsHot(key) ? .24f : .16f), A(TechniqueArt.White, .02f));
			TechniqueArt.Outline(renderer, bar, A(medal, selected ? 1 : .45f));
			if (selected)
			{
				TechniqueArt.GlowRect(renderer, bar, A(medal, .16f), true, "tech_lueur.png");
			}

			TechniqueArt.Styled(renderer, TechniqueArt.Display, Pt(34f), $"{entry.Rank}", bar.X + _d.L(10), bar.Y + _d.L(2), TechniqueArt.Stops.Solid(medal), _fade, true);

			if (entry.Rank == 1)
			{
				// The first place's badge uses the weekly crown wording only when a weekly reward
				// line exists.
				var text = (weeklyGlobal && RewardLine() != null ? RankingsH.CrownWeek : RankingsH.Crown).ToString().ToUpperInvariant();
				var stamp = TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, Pt(10.5f), text, _d.Em(.12f, 10.5f)) + _d.L(12);
				var badge = new Rectangle(bar.Right - _d.L(10) - stamp, bar.Y + _d.L(10), stamp, _d.L(17));
				TechniqueArt.Fill(renderer, badge, A(medal));
				TechniqueArt.SpacedCenter(renderer, TechniqueArt.Label, Pt(10.5f), text, badge.X + badge.Width / 2, badge.Y + badge.Height / 2, _d.Em(.12f, 10.5f), A(HouseArt.Dark));
			}

			// Guild boards stand the leader's sprite on the podium. The first place figure is 92
			// tall and the others 72, feet 66 units above the bar's bottom to clear the name
			// ribbon.
			var standingSprite = EstClan ? entry.LeaderSprite : entry.Sprite;
			var standingHeight = entry.Rank == 1 ? _d.L(92) : _d.L(72);
			var pedestalY = bar.Bottom - _d.L(66);
			TechniqueArt.Glow(renderer, bar.X + bar.Width / 2f, pedestalY, _d.L(38), A(medal, .25f), true);
			DrawStanding(renderer, standingSprite, bar.X + bar.Width / 2, pedestalY, standingHeight);

			// Le ruban du bas : le nom, puis la ligne teintée de son titre.
			var (name, (titleLine, titleTint)) = NameLines(entry);
			var keep = TechniqueArt.Wrap(renderer, TechniqueArt.Heavy, Pt(16f), name, bar.Width - _d.L(14)).FirstOrDefault();
			TechniqueArt.TextCenter(renderer, TechniqueArt.Heavy, Pt(16f), keep, bar.X + bar.Width / 2, bar.Bottom - _d.L(53), A(TechniqueArt.Text));
			if (!string.IsNullOrEmpty(titleLine))
			{
				var second = TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(11f), titleLine, bar.Width - _d.L(14)).FirstOrDefault();
				TechniqueArt.TextCenter(renderer, TechniqueArt.Body, Pt(11f), second, bar.X + bar.Width / 2, bar.Bottom - _d.L(39), A(titleTint));
			}

			// La mesure tout en bas, en toutes lettres.
			var (quantity, _) = ValueText(entry);
			TechniqueArt.TextCenter(renderer, TechniqueArt.Heavy, Pt(21f), quantity, bar.X + bar.Width / 2, bar.Bottom - _d.L(19), A(ValueColor(medal)));

			var id = entry.Id;
			AddHit(bar, key, () => _selected = id);
			pen += width + gap;
		}
	}

	// Le karma se lit en vert, la crainte en rouge.
	Color ValueColor(Color fallback) => _query.Board switch
	{
		RankingBoard.Karma => TechniqueArt.Green,
		RankingBoard.Shame => TechniqueArt.Red,
		_ => fallback,
	};

	/// <summary>
	/// Chooses the three middle headings by board and the value heading by board and period: time
	/// for dungeons, gained for weekly, value for all-time. A rule is drawn under them.
	/// </summary>
	void DrawColumns(Base renderer, float top)
	{
		var (rankX, evolutionX, firstX, secondX, thirdX, valueRightX) = Columns();
		LocalizedString[] names;
		LocalizedString values;
		switch (_query.Board)
		{
			case RankingBoard.Guild:
				names = new[] { RankingsH.ColumnGuild, RankingsH.ColumnLeader, RankingsH.ColumnMembers };
				break;

			case RankingBoard.Dungeon when _query.Group:
				names = new[] { RankingsH.ColumnTeam, RankingsH.ColumnLeader, RankingsH.ColumnGuild };
				break;

			case RankingBoard.GuildLevel:
				names = new[] { RankingsH.ColumnGuild, RankingsH.ColumnLeader, RankingsH.ColumnMembers };
				break;

			default:
				names = new[] { RankingsH.ColumnPlayer, RankingsH.ColumnClass, RankingsH.ColumnGuild };
				break;
		}

		var center = _d.Y(top + 12);
		void Label(string text, float x) => TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(10.5f), text.ToUpperInvariant(), _d.X(x), center, _d.Em(.14f, 10.5f), A(TechniqueArt.Dim));

		Label(RankingsH.ColumnRank, rankX);
		Label(RankingsH.ColumnEvolution, evolutionX);
		Label(names[0], firstX);
		Label(names[1], secondX);
		Label(names[2], thirdX);
		values = _query.Board == RankingBoard.Dungeon ? RankingsH.ColumnTime :
			_query.Period == RankingPeriod.Weekly ? RankingsH.ColumnGained : RankingsH.ColumnValue;
		TechniqueArt.SpacedRight(renderer, TechniqueArt.Label, Pt(10.5f), values.ToString().ToUpperInvariant(), _d.X(valueRightX), center, _d.Em(.14f, 10.5f), A(TechniqueArt.Dim));
		TechniqueArt.Fill(renderer, new Rectangle(_d.X(266), _d.Y(top + 23), _d.L(CenterWidth - 36), 1), A(TechniqueArt.Line2));
	}

	/// <summary>
	/// X positions shared by DrawColumns and DrawRow, so headings and cells stay aligned.
	/// </summary>
	static (float Rank, float Evolution, float First, float Second, float Third, float ValueRight) Columns() => (274, 322, 378, 640, 768, 924);

	/// <summary>
	/// Lists the entries after the first three, clipped to 7 visible rows.
	/// </summary>
	void DrawList(Base renderer, RankingPacket packet, float top)
	{
		var rows = packet.Entries.Skip(3).ToArray();
		_listRect = _d.R(266, top, CenterWidth - 36, RowHeight * VisibleRows);
		// Clamped again because the entries may have shrunk since the last wheel event.
		_scroll = Math.Clamp(_scroll, 0, Math.Max(0, rows.Length - VisibleRows));

		var clip = TechniqueArt.BeginClip(renderer, _listRect);
		for (var i = 0; i < VisibleRows && _scroll + i < rows.Length; i++)
		{
			var entry = rows[_scroll + i];
			var rect = _d.R(266, top + i * RowHeight, CenterWidth - 36, RowHeight);
			DrawRow(renderer, entry, rect, false, null);
		}

		TechniqueArt.EndClip(renderer, clip);

		// La barre de défilement.
		if (rows.Length > VisibleRows)
		{
			var track = new Rectangle(_listRect.Right - _d.L(3), _listRect.Y, _d.L(3), _listRect.Height);
			TechniqueArt.Fill(renderer, track, A(TechniqueArt.White, .05f));
			// The thumb is proportional and at least 24 tall. Example: a 252 track and 20 rows
			// give a thumb of 252 × 7 / 20 = 88, which travels (252 - 88) × scroll / 13.
			var thumb = Math.Max(_d.L(24), track.Height * VisibleRows / rows.Length);
			var travel = (track.Height - thumb) * _scroll / Math.Max(1, rows.Length - VisibleRows);
			TechniqueArt.Fill(renderer, new Rectangle(track.X, track.Y + travel, track.Width, thumb), A(TechniqueArt.Line2));
		}
	}

	/// <summary>
	/// Shared by the list rows and the player's own bar. isMe switches off selection, hover, the
	/// separator line and the click, adds the "me" badge, and replaces the title line with gap.
	/// </summary>
	void DrawRow(Base renderer, RankingEntryInfo entry, Rectangle rect, bool isMe, string gap)
	{
		var (rankX, evolutionX, firstX, secondX, thirdX, valueRight) = Columns();

		var key = isMe ? "moi" : $"ligne-{entry.Rank}";
		// Selection is resolved against the current state packet; SelectedId returns Empty when
		// its key differs, so nothing shows as selected then.
		var selected = !isMe && SelectedId(RankingState.Current) == entry.Id;
		// Rows for the player, or for any team containing the player, get the ki highlight. It
		// takes priority over selection, which takes priority over hover.
		var mine = !isMe && Globals.Me is { } me && (entry.Id == me.Id || entry.Team.Any(member => member.PlayerId == me.Id));
		if (mine)
		{
			TechniqueArt.FillHorizontal(renderer, rect, A(TechniqueArt.Ki, .20f), A(TechniqueArt.Ki, .08f), A(TechniqueArt.Ki, .02f));
			TechniqueArt.Fill(renderer, new Rectangle(rect.X, rect.Y, _d.L(3), rect.Height), A(TechniqueArt.Ki));
		}
		else if (selected)
		{
			TechniqueArt.Fill(renderer, rect, A(TechniqueArt.White, .05f));
			TechniqueArt.Fill(renderer, new Rectangle(rect.X, rect.Y, _d.L(2), rect.Height), A(TechniqueArt.Text));
		}
		else if (!isMe && IsHot(key))
		{
			TechniqueArt.FillHorizontal(renderer, rect, A(TechniqueArt.Ki, .12f), A(TechniqueArt.Ki, .05f), A(TechniqueArt.Ki, .01f));
		}

		if (!isMe)
		{
			TechniqueArt.Fill(renderer, new Rectangle(rect.X, rect.Bottom - 1, rect.Width, 1), A(TechniqueArt.White, .05f));
		}

		var middle = rect.Y + rect.Height / 2;
		TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(16f), MarketWindow.FormatAmount(entry.Rank), _d.X(rankX), middle, A(isMe ? KiLight : Medal(entry.Rank)));

		DrawEvolution(renderer, entry, _d.X(evolutionX), middle);

		var (name, (titleLine, titleTint)) = NameLines(entry);
		var nameX = _d.X(firstX);

		// La colonne du nom porte le visage, ou les visages de l’équipe.
		var face = _d.L(26);
		// Teams show up to four faces spaced 19 apart, overlapping since each is 26 wide; the name
		// starts after the last one. Guild boards show the emblem, others a single face.
		if (entry.Team.Length > 0)
		{
			for (var i = 0; i < Math.Min(4, entry.Team.Length); i++)
			{
				DrawFace(renderer, entry.Team[i].Sprite, new Rectangle(nameX + i * _d.L(19), middle - face / 2, face, face));
			}

			nameX += Math.Min(4, entry.Team.Length) * _d.L(19) + _d.L(7f);
		}
		else if (EstClan)
		{
			ClanEmbleme.Dessiner(renderer, new Rectangle(nameX, middle - face / 2, face, face), entry.GuildEmblem, entry.GuildColor, null, _fade);
			nameX += face + _d.L(8f);
		}
		else
		{
			DrawFace(renderer, entry.Sprite, new Rectangle(nameX, middle - face / 2, face, face));
			nameX += face + _d.L(8f);
		}

		var nameRight = _d.X(secondX - 10) - nameX;
		var shown = isMe ? name + "  " : name;
		// The player's own row reserves RowHeight of width so the "me" badge fits after the
		// clipped name.
		var clipped = TechniqueArt.Wrap(renderer, TechniqueArt.Label, Pt(13f), shown, nameRight - (isMe ? _d.L(RowHeight) : 0)).FirstOrDefault() ?? string.Empty;
		var nameWidth = TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, Pt(13f), clipped, nameX, middle - _d.L(6f), A(TechniqueArt.Text));
		if (isMe)
		{
			var tag = RankingsH.Me.ToString().ToUpperInvariant();
			var chip = TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, Pt(11f), tag, _d.Em(.14f, 11f)) + _d.L(8);
			var badge = new Rectangle(nameX + nameWidth + _d.L(4), middle - _d.L(13), chip, _d.L(RailLeft));
			TechniqueArt.Fill(renderer, badge, A(TechniqueArt.Ki));
			TechniqueArt.SpacedCenter(renderer, TechniqueArt.Label, Pt(11f), tag, badge.X + badge.Width / 2, badge.Y + badge.Height / 2, _d.Em(.14f, 11f), A(HouseArt.Dark));
		}

		// La deuxième ligne : l’écart pour soi, sinon le titre.
		var line = isMe ? gap : titleLine;
		if (!string.IsNullOrEmpty(line))
		{
			var keep = TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(11f), line, nameRight).FirstOrDefault();
			TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(11f), keep, nameX, middle + _d.L(8), A(isMe ? KiLight : titleTint));
		}

		// Deuxième et troisième colonnes.
		switch (_query.Board)
		{
			// Team dungeon rows put the entry's name and class in the second column. Guild boards
			// show the leader's face, name and member count. All other boards show class and
			// level.
			case RankingBoard.Dungeon when entry.Team.Length > 0:
				TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, Pt(12f), Clip(renderer, entry.Name, 118), _d.X(secondX), middle - _d.L(6), A(BodyLight));
				TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(11f), ClassName(entry.ClassId), _d.X(secondX), middle + _d.L(8), A(TechniqueArt.Dim));
				DrawGuild(renderer, entry, thirdX, middle);
				break;

			case RankingBoard.Guild:
			case RankingBoard.GuildLevel:
				DrawFace(renderer, entry.LeaderSprite, new Rectangle(_d.X(secondX), middle - _d.L(11), _d.L(22), _d.L(22)));
				TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, Pt(12f), Clip(renderer, entry.LeaderName, 94), _d.X(secondX + 28), middle, A(BodyLight));
				TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, Pt(12f), RankingsH.Members.ToString(entry.Members), _d.X(thirdX), middle, A(BodyLight));
				break;

			default:
				TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, Pt(12f), Clip(renderer, ClassName(entry.ClassId), 118), _d.X(secondX), middle - _d.L(6), A(BodyLight));
				TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(11f), RankingsH.LevelShort.ToString(entry.Level), _d.X(secondX), middle + _d.L(8), A(TechniqueArt.Dim));
				DrawGuild(renderer, entry, thirdX, middle);
				break;
		}

		// La valeur, axe à droite.
		var (quantity, detail) = ValueText(entry);
		// When a detail exists, the quantity moves 6 units up and the detail sits 9 units below
		// the middle.
		TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(16f), quantity, _d.X(valueRight), string.IsNullOrEmpty(detail) ? middle : middle - _d.L(6), A(ValueColor(isMe ? KiLight : TechniqueArt.Text)));
		if (!string.IsNullOrEmpty(detail))
		{
			TechniqueArt.TextRight(renderer, TechniqueArt.Body, Pt(11f), detail, _d.X(valueRight), middle + _d.L(9), A(TechniqueArt.Dim));
		}

		if (!isMe)
		{
			var id = entry.Id;
			AddHit(rect, key, () => _selected = id);
		}
	}

	/// <summary>
	/// Shows the no-guild text for a blank name. Otherwise it shows the emblem and the name,
	/// prefixed with the tag in brackets when a tag is set, clipped to 90 units.
	/// </summary>
	void DrawGuild(Base renderer, RankingEntryInfo entry, float x, int middle)
	{
		var name = entry.GuildName;
		if (string.IsNullOrWhiteSpace(name))
		{
			TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, Pt(12f), RankingsH.NoGuild, _d.X(x), middle, A(TechniqueArt.Dim));

			return;
		}

		var frame = _d.L(Marge);
		ClanEmbleme.Dessiner(renderer, new Rectangle(_d.X(x), middle - frame / 2, frame, frame), entry.GuildEmblem, entry.GuildColor, null, _fade);
		TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, Pt(12f), Clip(renderer, string.IsNullOrWhiteSpace(entry.GuildTag) ? name : $"[{entry.GuildTag}] {name}", 90), _d.X(x) + frame + _d.L(5f), middle, A(BodyLight));
	}

	// La largeur compte, la mesure se tranche à la capacité d’un champ.
	string Clip(Base renderer, string text, float width)
	{
		return TechniqueArt.Wrap(renderer, TechniqueArt.Label, Pt(12f), text, _d.L(width)).FirstOrDefault() ?? string.Empty;
	}

	/// <summary>
	/// A new entry shows the "new" label, an unchanged one a short dash. Otherwise it draws a
	/// triangle made of 1-pixel rows followed by the absolute change.
	/// </summary>
	void DrawEvolution(Base renderer, RankingEntryInfo entry, int x, int middle)
	{
		if (entry.IsNew)
		{
			TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(10.5f), RankingsH.New.ToString().ToUpperInvariant(), x, middle, _d.Em(.08f, 10.5f), A(TechniqueArt.Cyan));
			return;
		}

		if (entry.Evolution == 0)
		{
			TechniqueArt.Fill(renderer, new Rectangle(x, middle, _d.L(9), Math.Max(1, _d.L(2))), A(TechniqueArt.Dim));
			return;
		}

		// Le sens à l’amplitude : la flèche résume, le chiffre exact se lit
		// en clair juste à côté.
		var rising = entry.Evolution > 0;
		var tint = rising ? TechniqueArt.Green : TechniqueArt.Red;
		var leg = _d.L(7f);
		for (var row = 0; row < leg; row++)
		{
			// Rows widen by 2 each: 1, 3, 5, … so the triangle points up when rising, or the
			// reverse when falling. Example with leg 7: rising gives 1 to 13, falling gives 13
			// down to 1. The clamp keeps every row within 2 × leg - 1.
			var extent = rising ? row * 2 + 1 : (leg - row) * 2 - 1;
			extent = Math.Min(extent, leg * 2 - 1);
			TechniqueArt.Fill(renderer, new Rectangle(x + leg - 1 - extent / 2, middle - leg / 2 + row, extent, 1), A(tint));
		}

		TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, Pt(11f), $"{Math.Abs(entry.Evolution)}", x + leg * 2 + _d.L(3), middle, A(tint));
	}

	// Le nom d’un clan s’accompagne de son chef, celui d’une équipe de ses
	// membres, celui d’un joueur de son titre.
	(string Label, (string Detail, Color Tint) Detail) NameLines(RankingEntryInfo entry)
	{
		if (EstClan)
		{
			return (entry.Name, (RankingsH.GuildLeader.ToString(entry.LeaderName), BodyLight));
		}

		if (entry.Team.Length > 0)
		{
			var extra = $"{entry.Name} +{entry.Team.Length - 1}";
			return (extra, (RankingsH.TeamWith.ToString(string.Join(", ", entry.Team.Skip(1).Select(member => member.Name))), BodyLight));
		}

		if (TitleDescriptor.Get(entry.TitleId) is { } title)
		{
			var color = title.Color;
			return (entry.Name, (title.Name, new Color(255, color.R, color.G, color.B)));
		}

		return (entry.Name, (string.Empty, TechniqueArt.Dim));
	}

	static string ClassName(Guid classId) => Traduction.Contenu(ClassDescriptor.Get(classId)?.Name ?? string.Empty);

	(string Quantity, string Detail) ValueText(RankingEntryInfo entry)
	{
		string Amount(long value) => MarketWindow.FormatAmount(value);

		var week = _query.Period == RankingPeriod.Weekly;
		switch (_query.Board)
		{
			case RankingBoard.Level:
				// Weekly level shows levels gained with the current level as detail; all-time
				// shows the level with experience as detail.
				return week ? (RankingsH.LevelsGained.ToString(entry.Value), RankingsH.LevelShort.ToString(entry.Detail)) :
					(RankingsH.LevelShort.ToString(entry.Value), RankingsH.ExperienceDetail.ToString(Amount(entry.Detail)));

			case RankingBoard.Power:
				return ((week ? "+" : string.Empty) + Amount(entry.Value), string.Empty);

			case RankingBoard.Achievements:
				return (week ? RankingsH.PointsGained.ToString(Amount(entry.Value)) : RankingsH.Points.ToString(Amount(entry.Value)), string.Empty);

			case RankingBoard.Gathering or RankingBoard.Crafting:
				return ((week ? "+" : string.Empty) + Amount(entry.Value), _query.Option >= 0 ? RankingsH.LevelShort.ToString(entry.Detail) : RankingsH.ProfessionLevels.ToString(entry.Detail));

			case RankingBoard.Guild:
				return ((week ? "+" : string.Empty) + Amount(entry.Value), string.Empty);

			case RankingBoard.GuildLevel:
				// GuildLevel swaps fields by period: weekly shows Value as gained experience with
				// Detail as the level, all-time shows Detail as the level with Value as
				// experience.
				return week ? ("+" + Amount(entry.Value), RankingsH.LevelShort.ToString(entry.Detail)) : (RankingsH.LevelShort.ToString(entry.Detail), RankingsH.ExperienceDetail.ToString(Amount(entry.Value)));

			case RankingBoard.Karma:
				return ("+" + Amount(entry.Value), RankingsH.Karma.ToString());

			case RankingBoard.Shame:
				// Shame is shown with an en dash in front of the absolute value, whatever the
				// stored sign.
				return ("–" + Amount(Math.Abs(entry.Value)), RankingsH.Karma.ToString());

			default:
				// Dungeon values are times formatted by Clock.
				return (DungeonAchievementRules.Clock((int)entry.Value), string.Empty);
		}
	}

	/// <summary>
	/// Draws the player's bar, 46 tall at top. Without a Me entry it shows the not-ranked hint,
	/// with a guild variant on guild boards.
	/// </summary>
	void DrawMe(Base renderer, RankingPacket packet, float top)
	{
		var rect = _d.R(266, top, CenterWidth - 36, 46);
		TechniqueArt.FillHorizontal(renderer, rect, A(TechniqueArt.Ki, .20f), A(TechniqueArt.Ki, .09f), A(TechniqueArt.Ki, .04f));
		TechniqueArt.Outline(renderer, rect, A(TechniqueArt.Ki, .6f));

		if (packet.Me is not { } me)
		{
			var hint = EstClan ? RankingsH.NotRankedGuild : RankingsH.NotRanked;
			TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12.5f), TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12.5f), hint, rect.Width - _d.L(30)).FirstOrDefault(), rect.X + _d.L(16), rect.Y + rect.Height / 2, A(BodyLight));
			return;
		}

		// Places after the first report how much is missing to reach the place above, floored at
		// 1. Dungeons measure it as time, others as an amount. Example: rank 5 with MeGap 0 gives
		// GapMore with amount 1 and place 4. Rank 1 gets GapFirst.
		var gap = me.Rank > 1
			? _query.Board == RankingBoard.Dungeon
				? RankingsH.GapTime.ToString(DungeonAchievementRules.Clock((int)Math.Max(1, packet.MeGap)), me.Rank - 1)
				: RankingsH.GapMore.ToString(MarketWindow.FormatAmount(Math.Max(1, packet.MeGap)), me.Rank - 1)
			: RankingsH.GapFirst;
		DrawRow(renderer, me, rect, true, gap);
	}

	/// <summary>
	/// Returns Empty for a stale or missing packet. A selection still present in Entries is kept;
	/// otherwise it falls back to the first entry, then to the player's own entry, then Empty.
	/// </summary>
	Guid SelectedId(RankingPacket packet)
	{
		if (packet is null || packet.Query.Key != _query.Key)
		{
			return Guid.Empty;
		}

		return _selected != Guid.Empty && packet.Entries.Any(entry => entry.Id == _selected) ? _selected : packet.Entries.FirstOrDefault()?.Id ?? packet.Me?.Id ?? Guid.Empty;
	}

	/// <summary>
	/// Draws the sheet for the selected entry once the packet is ready: portrait box with rank
	/// badge, identity lines, a stats strip, other places and action buttons. Guild boards stop
	/// after the identity lines.
	/// </summary>
	void DrawFiche(Base renderer, RankingPacket packet)
	{
		Panel(renderer, _d.R(FicheLeft, BodyTop, FicheWidth, BodyHeight));
		if (packet is not { Ready: true })
		{
			return;
		}

		var id = SelectedId(packet);
		// An id absent from Entries, such as the player's own id on an empty board, falls back to
		// packet.Me.
		var entry = packet.Entries.FirstOrDefault(candidate => candidate.Id == id) ?? packet.Me;
		if (entry is null)
		{
			var empty = TechniqueArt.Wrap(renderer, TechniqueArt.Label, Pt(13.5f), RankingsH.FicheEmpty, _d.L(FicheWidth - 36), 3);
			for (var i = 0; i < empty.Count; i++)
			{
				TechniqueArt.TextCenter(renderer, TechniqueArt.Label, Pt(13.5f), empty[i], _d.X(FicheLeft + FicheWidth / 2), _d.Y(396 - (empty.Count - 1) * 9 + i * 18), A(TechniqueArt.Soft));
			}

			return;
		}

		var guildBoard = EstClan;
		// Profile data is asked for only on player boards; the request is repeated on each draw
		// while connected. summary stays null until RankingState has a profile for this id, and
		// each field then falls back to the entry's own values.
		var summary = guildBoard ? null : RankingState.ProfileOf(entry.Id);
		if (!guildBoard && Connecte)
		{
			RankingState.RequestProfile(entry.Id);
		}

		var medal = Medal(entry.Rank);
		var box = _d.R(FicheLeft + 12, 70, FicheWidth - 24, 196);
		TechniqueArt.FillVertical(renderer, box, A(new Color(255, 10, 18, 32)), A(new Color(255, 13, 21, 36)));
		TechniqueArt.Glow(renderer, box.X + box.Width / 2f, box.Bottom - _d.L(50), _d.L(96), A(medal, .30f), true);
		TechniqueArt.Outline(renderer, box, A(TechniqueArt.Line));
		var sprite = guildBoard ? entry.LeaderSprite : summary?.Sprite ?? entry.Sprite;
		DrawStanding(renderer, sprite, box.X + box.Width / 2, box.Bottom - _d.L(12), _d.L(150));

		// Le badge du rang.
		var heading = $"{entry.Rank}";
		var stamp = BoardName(_query).ToUpperInvariant();
		var headWidth = TechniqueArt.Measure(renderer, TechniqueArt.Display, Pt(22f), heading).X;
		var chipWidth = headWidth + TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, Pt(11f), stamp, _d.Em(.08f, 11f)) + _d.L(24);
		// The badge is capped at the box width minus 16, and the board name is wrapped into
		// whatever room remains after the rank.
		var chip = new Rectangle(box.X + _d.L(8), box.Y + _d.L(8), Math.Min(chipWidth, box.Width - _d.L(16)), _d.L(30));
		TechniqueArt.Fill(renderer, chip, A(new Color(217, 6, 8, 14)));
		TechniqueArt.Outline(renderer, chip, A(TechniqueArt.Line2));
		TechniqueArt.Styled(renderer, TechniqueArt.Display, Pt(22f), heading, chip.X + _d.L(8), chip.Y + _d.L(2), TechniqueArt.Stops.Solid(medal), _fade, true);
		var room = chip.Right - (chip.X + _d.L(16) + headWidth) - _d.L(6f);
		var stampLine = TechniqueArt.Wrap(renderer, TechniqueArt.Label, Pt(11f), stamp, room).FirstOrDefault();
		TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(11f), stampLine, chip.X + _d.L(16) + headWidth, chip.Y + chip.Height / 2, _d.Em(.08f, 11f), A(TechniqueArt.Soft));

		// L’état du compte, d’un signe.
		if (summary is { Found: true })
		{
			var state = summary.Online ? RankingsH.Online : RankingsH.Offline;
			TechniqueArt.SpacedRight(
				renderer,
				TechniqueArt.Label,
				Pt(11f),
				state.ToString().ToUpperInvariant(),
				box.Right - _d.L(10f),
				box.Bottom - _d.L(14),
				_d.Em(.12f, 11f),
				A(summary.Online ? TechniqueArt.Green : TechniqueArt.Dim)
			);
		}

		// Le nom, le titre, la classe et le niveau du trophée.
		var left = _d.X(FicheLeft + 16);
		var content = _d.L(FicheWidth - 32);
		var pen = 288f;
		var keep = TechniqueArt.Wrap(renderer, TechniqueArt.Heavy, Pt(23f), entry.Name, content).FirstOrDefault();
		TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(23f), keep, left, _d.Y(pen), A(TechniqueArt.Text));
		pen += 22;

		// Le pied du trophée dit l’identité, sans doublon : un clan est son nom,
		// un groupe se dit par son équipe, le reste porte son titre.
		if (guildBoard)
		{
			TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12.5f), RankingsH.GuildLeader.ToString(entry.LeaderName), left, _d.Y(pen), A(BodyLight));
			pen += 17;
			TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12.5f), RankingsH.Members.ToString(entry.Members), left, _d.Y(pen), A(TechniqueArt.Soft));
		}
		else
		{
			var (_, detail) = NameLines(entry);
			// The title line is skipped for teams, since their detail line lists teammates.
			if (!string.IsNullOrEmpty(detail.Detail) && entry.Team.Length == 0)
			{
				var (line, tint) = detail;
				TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12.5f), TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12.5f), line, content).FirstOrDefault(), left, _d.Y(pen), A(tint));
				pen += 17;
			}

			var level = summary?.Level ?? entry.Level;
			TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12.5f), TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12.5f), RankingsH.ProfileMeta.ToString(ClassName(summary?.ClassId ?? entry.ClassId), level), content).FirstOrDefault(), left, _d.Y(pen), A(TechniqueArt.Soft));
			pen += 17;
			var clan = summary?.GuildName ?? entry.GuildName;
			TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12.5f), string.IsNullOrWhiteSpace(clan) ? RankingsH.NoGuild : clan, left, _d.Y(pen), A(TechniqueArt.Soft));
		}

		pen += 20;

		// Ce qu’il mesure, en toutes lettres.
		if (!guildBoard)
		{
			var strip = _d.R(FicheLeft + 16, pen, FicheWidth - 32, 48);
			TechniqueArt.Outline(renderer, strip, A(TechniqueArt.Line));
			// Power and achievement points read "—" until a found profile provides them; level
			// falls back to the entry.
			var stats = new[]
			{
				(RankingsH.StatLevel.ToString(), $"{summary?.Level ?? entry.Level}"),
				(RankingsH.StatPower.ToString(), summary is { Found: true } ? MarketWindow.FormatAmount(summary.Power) : "—"),
				(RankingsH.StatPoints.ToString(), summary is { Found: true } ? MarketWindow.FormatAmount(summary.AchievementPoints) : "—"),
			};

			var cell = strip.Width / 3;
			for (var i = 0; i < 3; i++)
			{
				var x = strip.X + i * cell;
				if (i > 0)
				{
					TechniqueArt.Fill(renderer, new Rectangle(x, strip.Y, 1, strip.Height), A(TechniqueArt.Line));
				}

				TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(10.5f), stats[i].Item1.ToUpperInvariant(), x + _d.L(8), strip.Y + _d.L(13f), _d.Em(.12f, 10.5f), A(TechniqueArt.Dim));
				TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(16f), stats[i].Item2, x + _d.L(8), strip.Y + _d.L(32), A(TechniqueArt.Text));
			}

			pen += 60;

			// Ses autres places.
			TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(11f), RankingsH.OtherPlaces.ToString().ToUpperInvariant(), left, _d.Y(pen), _d.Em(.16f, 11f), A(TechniqueArt.Dim));
			pen += 12;
			var me = Globals.Me;
			var showJoin = me is not null && entry.Id != me.Id && entry.Team.Length == 0;
			// One button row (add friend) for any other non-team entry, and two when that player
			// is online. Each row reserves 42 units above 722. Example: two rows give limit 722 -
			// 84 - 8 = 630, and places stop before a 28-unit row would cross it.
			var rows = showJoin ? summary is { Online: true } ? 2 : 1 : 0;
			var limit = 722 - rows * 42 - 8;
			if (summary is null)
			{
				TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(11.5f), RankingsH.Loading, left, _d.Y(pen + 13), A(TechniqueArt.Dim));
			}
			else if (summary.Places.Length == 0)
			{
				TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(11.5f), RankingsH.NoPlaces, left, _d.Y(pen + 13), A(TechniqueArt.Dim));
			}
			else
			{
				foreach (var place in summary.Places)
				{
					if (pen + 28 > limit)
					{
						break;
					}

					var rect = _d.R(FicheLeft + 16, pen, FicheWidth - 32, 27);
					TechniqueArt.Fill(renderer, rect, A(TechniqueArt.White, .025f));
					var rank = RankingsH.MenuPlace.ToString(place.Rank);
					TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(RailLeft), rank, rect.X + _d.L(7), rect.Y + rect.Height / 2, A(place.Rank <= 3 ? TechniqueArt.Gold : TechniqueArt.Text));
					// Dungeon places add the difficulty named by the place's option.
					var board = BoardName(place.Query) + (place.Query.Board == RankingBoard.Dungeon ? " · " + Dungeon.DifficultyName((DungeonDifficulty)(byte)place.Query.Option) : string.Empty);
					var label = TechniqueArt.Wrap(renderer, TechniqueArt.Label, Pt(12f), board, rect.Width - _d.L(56)).FirstOrDefault();
					TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, Pt(12f), label, rect.X + _d.L(50), rect.Y + rect.Height / 2, A(BodyLight));
					pen += 28;
				}
			}

			// Les actions, absentes pour soi ; l’invitation seulement en ligne.
			if (showJoin)
			{
				var x = FicheLeft + 16;
				var top = 686f;
				var half = _d.R(x, top, FicheWidth - 32, RowHeight);
				if (summary is { Online: true })
				{
					var invite = half;
					half = _d.R(x, top - 42, FicheWidth - 32, RowHeight);
					HouseArt.Hollow(renderer, _d, invite, RankingsH.Invite, IsHot("inviter"), _fade, null);
					var targetId = entry.Id;
					AddHit(invite, "inviter", () => PacketSender.SendPartyInvite(targetId));
				}

				HouseArt.Hollow(renderer, _d, half, RankingsH.AddFriend, IsHot("ami"), _fade, null);
				var friendName = entry.Name;
				AddHit(half, "ami", () => PacketSender.SendAddFriend(friendName));
			}
		}
	}

	/// <summary>La silhouette debout du sprite, posée les pieds sur la ligne donnée.</summary>
	void DrawStanding(Base renderer, string sprite, int centerX, int feetY, int height)
	{
		// Returns without drawing when no standing frame exists for the sprite.
		if (DungeonEntryWindow.StandingFrame(sprite) is not { } frame)
		{
			return; // pas de sprite / pas de silhouette : le socle reste.
		}

		var (texture, cropX, cropY, cropWidth, cropHeight) = frame;
		// Uses a whole-number scale of at least 1. Example: height 150 over a 48-tall crop rounds
		// 3.125 to 3, giving 144 tall; width follows the same factor. Texture coordinates are the
		// crop edges divided by the texture size.
		var scale = Math.Max(1, (int)MathF.Round(height / (float)cropHeight));
		var width = (int)(cropWidth * scale);
		var drawHeight = (int)(cropHeight * scale);
		GalvoriaHud.Draw(
			renderer,
			texture,
			centerX - width / 2,
			feetY - drawHeight,
			width,
			drawHeight,
			A(TechniqueArt.White),
			cropX / texture.Width,
			cropY / texture.Height,
			(cropX + cropWidth) / texture.Width,
			(cropY + cropHeight) / texture.Height
		);
	}

	/// <summary>
	/// Always draws the dark box and outline. The head region from FenetreClan.Tete is then drawn 1
	/// unit inside, if a standing frame exists.
	/// </summary>
	void DrawFace(Base renderer, string sprite, Rectangle box)
	{
		TechniqueArt.Fill(renderer, box, A(new Color(255, 10, 18, 32)));
		TechniqueArt.Outline(renderer, box, A(TechniqueArt.Line), 1);
		if (DungeonEntryWindow.StandingFrame(sprite) is not { } frame)
		{
			return;
		}

		var (head, headX, originY, headSide) = FenetreClan.Tete(sprite, frame);
		var display = new Rectangle(box.X + 1, box.Y + 1, box.Width - 2, box.Height - 2);
		GalvoriaHud.Draw(renderer, head, display.X, display.Y, display.Width, display.Height, A(TechniqueArt.White), headX, originY, headX + headSide / head.Width, originY + headSide / head.Height);
	}

	/// <summary>
	/// Negative input counts as 0. A day or more shows days and hours, for example 90,061 s gives 1
	/// and 1. Under an hour shows minutes rounded up, at least 1, so 0 gives 1 and 61 gives 2.
	/// Otherwise hours and two-digit minutes: 3,725 s gives 1 and "02".
	/// </summary>
	static string Duration(long seconds)
	{
		seconds = Math.Max(0, seconds);
		if (seconds >= 86_400)
		{
			return RankingsH.DurationDays.ToString(seconds / 86_400, seconds / 3600 % 24);
		}

		if (seconds < 3600)
		{
			return RankingsH.DurationMinutes.ToString(Math.Max(1, (seconds + 59) / 60));
		}

		return RankingsH.DurationHours.ToString(seconds / 3600, $"{seconds / 60 % 60:00}");
	}

	/// <summary>
	/// One rail row: Family groups rows under a header and Tint colours its diamonds.
	/// </summary>
	readonly record struct RailEntry(string Family, Color Tint, string Label, RankingQuery Query);
}
