using System;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.Gwen.Renderer;
using Intersect.Client.Housing;
using Intersect.Client.Interface.Game.EntityPanel;
using Intersect.Client.Interface.Game.Techniques;
using static Intersect.Client.Interface.Game.Techniques.CharteScreen;
using Intersect.Client.Localization;
using Intersect.Framework.Core.GameObjects.Housing;

namespace Intersect.Client.Interface.Game.Housing;

/// <summary>
/// The house screens share one register: gold for what is offered for sale, cyan, green and red
/// for the levels of access, and a white near the cream for what is written.
/// </summary>
internal static class HouseArt
{
	public static readonly Color Page = new(255, 4, 6, 11);

	public static readonly Color Dark = new(255, 20, 13, 2);

	public static readonly Color KeyBack = new(255, 17, 24, 39);

	public static readonly Color KiLight = new(255, 255, 179, 92);

	public static readonly Color ButtonBack = new(242, 10, 14, 24);

	/// <summary>The colour of each level of access, the doors included.</summary>
	public static Color AccessColor(HouseAccess access)
	{
		return access switch
		{
			HouseAccess.Admin => TechniqueArt.Cyan,
			HouseAccess.Kick => TechniqueArt.Red,
			_ => TechniqueArt.Green,
		};
	}

	/// <summary>
	/// The window of a screen: the chamfered facet painted from the asset, its gradient and the
	/// frame over it.
	/// </summary>
	public static void Window(Base renderer, Rectangle rect, float alpha = 1f)
	{
		TechniqueArt.Patch(renderer, "tech_chanfrein10.png", rect, TechniqueArt.Alpha(new Color(247, 14, 20, 33), alpha), 12);
		TechniqueArt.Patch(renderer, "tech_chanfrein10_degrade.png", rect, TechniqueArt.Alpha(new Color(255, 18, 26, 42), alpha), 12);
		TechniqueArt.Patch(renderer, "tech_chanfrein10_bord.png", rect, TechniqueArt.Alpha(TechniqueArt.Line2, alpha), 12);
	}

	/// <summary>
	/// The row at the top of the window: its name in capitals, the detail on the right, and under
	/// it a faint line held short by a pixel each side.
	/// </summary>
	/// <returns>The height the row is drawn over.</returns>
	public static int WindowHeader(Base renderer, Design d, Rectangle window, string title, string detail, float alpha = 1f)
	{
		var height = d.L(56);
		var shown = title.ToUpperInvariant();
		var size = d.Pt(28);
		var extent = TechniqueArt.Measure(renderer, TechniqueArt.Display, size, shown);
		// The title is centred on a line 16 units down plus half of a 28 unit band, 30 units below
		// the window's top.
		var baseline = window.Y + d.L(16) + d.L(28) / 2;
		TechniqueArt.Styled(
			renderer, TechniqueArt.Display, size, shown,
			window.X + d.L(18), baseline - extent.Y / 2,
			new TechniqueArt.Stops(TechniqueArt.White, 0.35f, new Color(255, 255, 194, 122), 0.8f, TechniqueArt.Ki),
			alpha,
			shadow: true
		);
		if (!string.IsNullOrEmpty(detail))
		{
			TechniqueArt.SpacedRight(
				renderer, TechniqueArt.Label, d.Pt(12), detail.ToUpperInvariant(),
				window.Right - d.L(18), baseline + d.L(4), d.Em(0.14f, 12), TechniqueArt.Alpha(TechniqueArt.Dim, alpha)
			);
		}

		// The separating line is held one pixel short at each side so it stays inside the window's
		// frame.
		TechniqueArt.Fill(renderer, new Rectangle(window.X + 1, window.Y + height, window.Width - 2, 1), TechniqueArt.Alpha(TechniqueArt.White, 0.06f * alpha));
		// The returned value is the bottom of the header row, where the content of the window can
		// begin.
		return window.Y + height;
	}

	/// <summary>The main button of the screen: lit when the mouse is on it, switched off when it cannot be used.</summary>
	public static void Cta(Base renderer, Design d, Rectangle rect, string label, bool enabled, bool hot, float alpha = 1f)
	{
		// A disabled button shows its switched-off asset whatever the mouse does; the hover asset
		// is used only when the button can be used.
		var asset = !enabled ? "tech_bouton_eteint.png" : hot ? "tech_bouton_survol.png" : "tech_bouton.png";
		TechniqueArt.Patch(renderer, asset, rect, TechniqueArt.Alpha(TechniqueArt.White, alpha), 14);
		TechniqueArt.SpacedCenter(
			renderer, TechniqueArt.Heavy, d.Pt(20), label.ToUpperInvariant(),
			rect.X + (rect.Width / 2), rect.Y + (rect.Height / 2), d.Em(0.06f, 20),
			TechniqueArt.Alpha(enabled ? Dark : TechniqueArt.Dim, alpha)
		);
	}

	/// <summary>Another button, with nothing behind its word: faint back, frame, light word.</summary>
	public static void Hollow(Base renderer, Design d, Rectangle rect, string label, bool hot, float alpha = 1f, Color? color = null)
	{
		TechniqueArt.Fill(renderer, rect, TechniqueArt.Alpha(ButtonBack, alpha));
		// The tint is laid over the dark back, so a given colour keeps the button readable and
		// hovering only strengthens the tint from 0.06 to 0.16.
		TechniqueArt.Fill(renderer, rect, TechniqueArt.Alpha(color ?? TechniqueArt.White, (hot ? 0.16f : 0.06f) * alpha));
		TechniqueArt.Outline(renderer, rect, TechniqueArt.Alpha(color ?? (hot ? TechniqueArt.Soft : TechniqueArt.Line2), alpha));
		TechniqueArt.TextCenter(renderer, TechniqueArt.Label, d.Pt(14), label, rect.X + (rect.Width / 2), rect.Y + (rect.Height / 2), TechniqueArt.Alpha(color ?? (hot ? TechniqueArt.Text : TechniqueArt.Soft), alpha));
	}

	/// <summary>The width the key cap behind a control takes, the text included.</summary>
	public static int KeyCapWidth(Base renderer, Design d, string text)
	{
		// A key cap is never narrower than 30 design units, so a single letter still gets a square
		// cap; longer text adds 7 units of margin each side.
		return Math.Max(d.L(30), TechniqueArt.Measure(renderer, TechniqueArt.Label, d.Pt(13), text).X + d.L(14));
	}

	/// <summary>
	/// The key cap of a control: a dark cap, framed and thicker at its base, the text of the key
	/// in its middle.
	/// </summary>
	/// <returns>
	/// The width the cap takes, so that the caller can put what follows.
	/// </returns>
	public static int KeyCap(Base renderer, Design d, int x, int centerY, string text, float alpha = 1f)
	{
		var width = KeyCapWidth(renderer, d, text);
		var height = d.L(26);
		var rect = new Rectangle(x, centerY - (height / 2), width, height);
		TechniqueArt.Fill(renderer, rect, TechniqueArt.Alpha(KeyBack, alpha));
		TechniqueArt.Outline(renderer, rect, TechniqueArt.Alpha(TechniqueArt.Line2, alpha));
		// The base strip is laid inside the cap, over its bottom 3 units, and the text is raised
		// by 2 units so it sits above the strip.
		TechniqueArt.Fill(renderer, new Rectangle(rect.X, rect.Bottom - d.L(3), rect.Width, d.L(3)), TechniqueArt.Alpha(TechniqueArt.Line2, alpha));
		TechniqueArt.TextCenter(renderer, TechniqueArt.Label, d.Pt(13), text, rect.X + (rect.Width / 2), rect.Y + ((rect.Height - d.L(2)) / 2), TechniqueArt.Alpha(TechniqueArt.Text, alpha));
		return width;
	}

	/// <summary>
	/// The mascot of the screens: four frames side by side, each cut from the sheet of the asset.
	/// </summary>
	public static void Zeni(Base renderer, Rectangle rect, int frame = 0, float alpha = 1f)
	{
		var texture = GameContentManager.Current.GetTexture(TextureType.Item, "zeni_anime.png");
		if (texture == null)
		{
			return;
		}

		// Wraps any frame, negative ones included, into 0..3 before turning it into a quarter of
		// the sheet: frame -1 gives ((−1 % 4) + 4) % 4 = 3, so column 0.75 and the last cell,
		// where a bare frame % 4 would give a negative column.
		var column = ((frame % 4) + 4) % 4 / 4f;
		GalvoriaHud.Draw(
			renderer, texture, rect.X, rect.Y, rect.Width, rect.Height,
			TechniqueArt.Alpha(TechniqueArt.White, alpha),
			column, 0f, column + 0.25f, 1f
		);
	}

	/// <summary>A padlock of rectangles, no glyph: colour is the message.</summary>
	public static void Padlock(Base renderer, Rectangle rect, Color color)
	{
		// Everything is drawn on a grid of twelve units across the rect, never below one pixel a
		// unit: a 24 wide rect gives unit 2, so the body starts at U(2) = 4 and is U(8) = 16 wide.
		var unit = Math.Max(1f, rect.Width / 12f);
		int U(float value) => (int)System.MathF.Round(value * unit);
		TechniqueArt.Fill(renderer, new Rectangle(rect.X + U(2), rect.Y + U(5), U(8), U(6)), color);
		// The two legs of the shackle and its top bar are held to at least one pixel so that a
		// small padlock still shows its arch.
		TechniqueArt.Fill(renderer, new Rectangle(rect.X + U(3.2f), rect.Y + U(1.5f), Math.Max(1, U(1.6f)), U(3.5f)), color);
		TechniqueArt.Fill(renderer, new Rectangle(rect.X + U(7.2f), rect.Y + U(1.5f), Math.Max(1, U(1.6f)), U(3.5f)), color);
		TechniqueArt.Fill(renderer, new Rectangle(rect.X + U(3.2f), rect.Y + U(1f), U(5.6f), Math.Max(1, U(1.6f))), color);
	}

	/// <summary>What a sign displays, read once and kept by comparison.</summary>
	/// <param name="Title">The owner of the house, or the offer when the plot is for sale.</param>
	/// <param name="TitleColor">The colour of that title.</param>
	/// <param name="Detail">The level of access, or the area and the price.</param>
	/// <param name="DetailColor">The colour of that part.</param>
	/// <param name="ForSale">Whether the plot is offered for sale.</param>
	/// <param name="Locked">Whether the level of access puts a padlock in front of its legend.</param>
	public readonly record struct PlateContent(
		string Title,
		Color TitleColor,
		string Detail,
		Color DetailColor,
		bool ForSale,
		bool Locked
	);

	/// <summary>
	/// Reads what a sign must say from the plot, at the time of the asking: the owner and the
	/// level of access of a house, or the area and the price of a plot offered for sale.
	/// </summary>
	public static PlateContent PlateOf(Houses.Plot plot)
	{
		var state = plot.State;
		if (state != null)
		{
			// Only the Kick level puts a padlock on the sign; the other levels show their legend
			// alone.
			return new PlateContent(Strings.Housing.PlateOwner.ToString(state.OwnerName), TechniqueArt.Text, Houses.AccessText(state.Access), AccessColor(state.Access), false, state.Access == HouseAccess.Kick);
		}

		var name = plot.HasHouse ? Strings.Housing.PlateHouseForSale : Strings.Housing.PlateForSale;
		var rate = Strings.Housing.PlateSizePrice.ToString(plot.Terrain.Width, plot.Terrain.Height, MarketWindow.FormatAmount(plot.Terrain.Price));
		return new PlateContent(name, TechniqueArt.Gold, rate, TechniqueArt.GoldPale, true, false);
	}

	/// <summary>
	/// The sign above a plot: the facet cut from the asset around a two-line reading, the title
	/// larger above, the detail under it, with a padlock when the level requires one and the
	/// icon on the left when one is given.
	/// </summary>
	public static Rectangle Plate(
		Base renderer,
		Design d,
		int centerX,
		int bottom,
		PlateContent content,
		float alpha = 1f,
		IGameTexture? icon = null
	)
	{
		var title = content.Title.ToUpperInvariant();
		var detail = content.Detail.ToUpperInvariant();
		var tracking = d.Em(0.08f, 16f);
		var trackingLine = d.Em(0.12f, 12f);
		var titleWidth = TechniqueArt.SpacedWidth(renderer, TechniqueArt.Heavy, d.Pt(16), title, tracking);
		// The room for the padlock is added to the detail's width, so the padlock and its legend
		// are centred together as one line.
		var lock16 = content.Locked ? d.L(16) : 0;
		var lineWidth = TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, d.Pt(12), detail, trackingLine) + lock16;
		var text = Math.Max(titleWidth, lineWidth);

		// An icon counts only when it has a width; a texture of zero width takes no room and
		// leaves no gap, so the text stays centred on the sign.
		var icon32 = icon != null && icon.Width > 0 ? d.L(26) : 0;
		var gap = icon32 > 0 ? d.L(10) : 0;
		var width = icon32 + gap + text + d.L(24);
		var height = d.L(44);
		var rect = new Rectangle(centerX - (width / 2), bottom - height, width, height);
		TechniqueArt.Patch(renderer, "tech_chanfrein8.png", rect, TechniqueArt.Alpha(new Color(219, 6, 8, 14), alpha), 10);
		TechniqueArt.Patch(renderer, "tech_chanfrein8_bord.png", rect, TechniqueArt.Alpha(content.ForSale ? new Color(153, 255, 208, 106) : TechniqueArt.Line2, alpha), 10);
		if (icon32 > 0)
		{
			GalvoriaHud.Draw(renderer, icon!, rect.X + d.L(12), rect.Y + ((height - icon32) / 2), icon32, icon32, TechniqueArt.Alpha(Color.White, alpha));
		}

		// The title and the detail are each centred on the middle of the wider of the two, so the
		// narrower line sits under the other and not at the left edge.
		var centerText = rect.X + d.L(12) + icon32 + gap + (text / 2);
		TechniqueArt.Spaced(
			renderer, TechniqueArt.Heavy, d.Pt(16), title,
			centerText - (titleWidth / 2), rect.Y + d.L(14.5f), tracking,
			TechniqueArt.Alpha(content.TitleColor, alpha)
		);
		var left = centerText - (lineWidth / 2);
		var baseline = rect.Y + d.L(31);
		if (content.Locked)
		{
			// The padlock takes the detail's colour, so it reads as part of the level of access it
			// stands in front of.
			Padlock(renderer, new Rectangle(left, baseline - d.L(6), d.L(11), d.L(11)), TechniqueArt.Alpha(content.DetailColor, alpha));
		}

		TechniqueArt.Spaced(
			renderer, TechniqueArt.Label, d.Pt(12), detail,
			left + lock16, baseline, trackingLine, TechniqueArt.Alpha(content.DetailColor, alpha)
		);
		return rect;
	}

	/// <summary>The bubble over the furniture: the key cap, the action, and a detail under it when there is one.</summary>
	public static void Pill(
		Base renderer,
		Design d,
		int centerX,
		int bottom,
		string key,
		string text,
		string detail,
		bool refused,
		float alpha = 1f
	)
	{
		var keyWidth = TechniqueArt.Measure(renderer, TechniqueArt.Label, d.Pt(16), text).X;
		var detailWidth = string.IsNullOrEmpty(detail) ? 0 : TechniqueArt.Measure(renderer, TechniqueArt.Label, d.Pt(12), detail).X;
		// The cap is measured by the same rule as KeyCapWidth, so the text placed after it lines
		// up with the cap KeyCap draws.
		var cap = Math.Max(d.L(30), TechniqueArt.Measure(renderer, TechniqueArt.Label, d.Pt(13), key).X + d.L(14));
		// The bubble grows from 40 to 52 units only when there is a detail to show under the
		// action.
		var height = string.IsNullOrEmpty(detail) ? d.L(40) : d.L(52);
		var width = d.L(8) + cap + d.L(10) + Math.Max(keyWidth, detailWidth) + d.L(14);
		var rect = new Rectangle(centerX - (width / 2), bottom - height, width, height);
		TechniqueArt.Fill(renderer, rect, TechniqueArt.Alpha(new Color(230, 6, 8, 14), alpha));
		TechniqueArt.Outline(renderer, rect, TechniqueArt.Alpha(refused ? new Color(153, 255, 85, 102) : new Color(140, 255, 208, 106), alpha));
		var middle = rect.Y + (rect.Height / 2);
		KeyCap(renderer, d, rect.X + d.L(8), middle, key, alpha);
		var textLeft = rect.X + d.L(8) + cap + d.L(10);
		if (string.IsNullOrEmpty(detail))
		{
			TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, d.Pt(16), text, textLeft, middle, TechniqueArt.Alpha(TechniqueArt.Text, alpha));
		}
		else
		{
			// With a detail the action is lifted 8 units and the detail put 11 below the middle; a
			// refused action turns red, while alone it stays in the usual colour.
			TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, d.Pt(16), text, textLeft, middle - d.L(8), TechniqueArt.Alpha(refused ? TechniqueArt.Red : TechniqueArt.Text, alpha));
			TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, d.Pt(12), detail, textLeft, middle + d.L(11), TechniqueArt.Alpha(TechniqueArt.Soft, alpha));
		}
	}

	/// <summary>A furniture inside its box, its sprite of the tileset cropped whole.</summary>
	public static void FurnitureThumbnail(Base renderer, FurnitureDescriptor furniture, int variant, Rectangle box, float alpha = 1f)
	{
		var selected = furniture.VariantAt(variant);
		var texture = HouseWorld.TilesetTexture(selected.TilesetId);
		if (texture == null || texture.Width <= 0 || texture.Height <= 0)
		{
			return;
		}

		var tw = Options.Instance.Map.TileWidth;
		var th = Options.Instance.Map.TileHeight;
		// A furniture of zero or negative size in tiles still crops at least one tile, which also
		// keeps the scale below from dividing by zero.
		var sw = Math.Max(1, selected.Width) * tw;
		var sh = Math.Max(1, selected.Height) * th;
		// The smaller of the two ratios fits the whole sprite in the box keeping its shape: a 2 by
		// 1 tile sprite of 64 by 32 pixels in a 48 by 48 box takes 0.75, drawn 48 by 24 and
		// centred with 12 pixels above and under.
		var scale = Math.Min((float)box.Width / sw, (float)box.Height / sh);
		var dw = (int)System.MathF.Round(sw * scale);
		var dh = (int)System.MathF.Round(sh * scale);
		GalvoriaHud.Draw(
			renderer, texture,
			box.X + ((box.Width - dw) / 2), box.Y + ((box.Height - dh) / 2), dw, dh,
			TechniqueArt.Alpha(TechniqueArt.White, alpha),
			(float)(selected.X * tw) / texture.Width, (float)(selected.Y * th) / texture.Height,
			(float)((selected.X * tw) + sw) / texture.Width, (float)((selected.Y * th) + sh) / texture.Height
		);
	}

	/// <summary>
	/// A capsule over its model, its frame cropped and fitted in the box keeping its ratio: the
	/// foot of the chest rests on the ground of the screen when <paramref name="bottom"/> asks.
	/// </summary>
	public static void CapsuleImage(Base renderer, CapsuleDescriptor capsule, Rectangle box, float alpha = 1f, bool bottom = false)
	{
		var texture = HouseWorld.CapsuleTexture(capsule);
		if (texture == null || texture.Width <= 0 || texture.Height <= 0)
		{
			return;
		}

		// Fitted like the thumbnails, keeping the ratio of the whole texture; only the vertical
		// placing changes, resting on the box's bottom when asked, centred otherwise.
		var scale = Math.Min((float)box.Width / texture.Width, (float)box.Height / texture.Height);
		var width = (int)System.MathF.Round(texture.Width * scale);
		var height = (int)System.MathF.Round(texture.Height * scale);
		var y = bottom ? box.Bottom - height : box.Y + ((box.Height - height) / 2);
		GalvoriaHud.Draw(renderer, texture, box.X + ((box.Width - width) / 2), y, width, height, TechniqueArt.Alpha(TechniqueArt.White, alpha));
	}
}
