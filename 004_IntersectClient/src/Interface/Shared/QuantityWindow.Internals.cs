/*
 * Supplies the window's helpers: the affordability and owned-amount checks behind confirmation,
 * the fixed-coordinate layout, and factories for labels, images, currency marks and buttons.
 * Layout records the title bar height first, and every position goes through Y, which subtracts
 * that height, so Think can run Layout again whenever the height changes. Currency marks for a
 * Currency-type item join a list that AnimateCoins steps through a shared four-cell strip,
 * updating only when the cell changes.
 */
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen;
using Intersect.Client.Framework.Gwen.Control.EventArguments;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.Content;
using Intersect.Framework.Core;

using Intersect.Client.General;
using Intersect.Client.Localization;

using Intersect.Framework.Core.GameObjects.Items;

namespace Intersect.Client.Interface.Shared;

public sealed partial class QuantityWindow : WindowControl
{
    /// <summary>
    /// Returns true for an action without a price or for an earning trade. Otherwise the cost is
    /// multiplied as a long, so 500 000 per unit times 5 000 units (2.5 billion) does not wrap past
    /// int range before it is compared with the amount owned.
    /// </summary>
    private bool CanAfford(int quantity)
    {
        var pricing = _pricing;
        return pricing == null || pricing.Earning || ((long)pricing.UnitPrice * quantity) <= Owned(pricing.Currency);
    }

    private void Layout()
    {
        // This is stored before any position is set, because Y subtracts it from every window
        // coordinate below.
        _laidOutTitleBarHeight = TitleBarBounds.Height;

        _title.SetSize(340, 34);
        _title.SetPosition(Margin, Y(9));
        _close.SetSize(Margin, Margin);
        _close.SetPosition(396, Y(14));

        _slot.SetSize(42, 42);
        _slot.SetPosition(Margin, Y(70));
        // Without pricing, the name and type span the full width. With pricing they stop at 206 to
        // leave the right column to the unit price.
        var line = _pricing == null ? 336 : 206;
        _name.SetSize(line, Margin);
        _name.SetPosition(80, Y(68));
        _kind.SetSize(line, KnobSize);
        _kind.SetPosition(80, Y(92));

        // These controls exist only for a priced trade, so the null-conditional calls skip them on
        // the plain plate.
        _unitCaption?.SetSize(130, KnobSize);
        _unitCaption?.SetPosition(Margin + 262, Y(68));
        _unitAmount?.SetSize(100, 26);
        _unitAmount?.SetPosition(Margin + 268, Y(90));
        _unitMark?.SetPosition(398, Y(94));

        _topRule.SetSize(ContentWidth, 1);
        _topRule.SetPosition(Margin, Y(128));

        _minus.SetPosition(Margin, Y(StepY));
        _field.SetSize(216, StepHeight);
        _field.SetPosition(72, Y(StepY));
        _plus.SetPosition(296, Y(StepY));
        _max.SetPosition(344, Y(StepY));

        _rail.SetSize(ContentWidth, RailHeight);
        _rail.SetPosition(Margin, Y(203));
        _fill.SetPosition(Margin, Y(203));
        _slider.SetSize(ContentWidth, 42);
        _slider.SetPosition(Margin, Y(SliderY));

        _limit.SetSize(260, 18);
        _limit.SetPosition(Margin, Y(222));
        _maxLegend.SetSize(160, 18);
        _maxLegend.SetPosition(Margin + 232, Y(222));

        _priceRule?.SetSize(ContentWidth, 1);
        _priceRule?.SetPosition(Margin, Y(254));

        _totalCaption?.SetSize(160, 36);
        _totalCaption?.SetPosition(Margin, Y(262));
        _totalAmount?.SetSize(170, 36);
        // Leaves the coin's place on the right of the band.
        _totalAmount?.SetPosition(Margin + 196, Y(262));
        _totalMark?.SetPosition(394, Y(269));

        _balanceCaption?.SetSize(200, Margin);
        _balanceCaption?.SetPosition(Margin, Y(298));
        _balanceAmount?.SetSize(140, Margin);
        _balanceAmount?.SetPosition(Margin + 232, Y(298));
        _balanceMark?.SetPosition(400, Y(302));

        // The buttons are anchored to the window height, so they sit 52 above the bottom of either
        // plate.
        var buttonTop = _windowHeight - 52;
        _cancel.SetPosition(Margin, Y(buttonTop));
        _confirm.SetPosition(172, Y(buttonTop));
    }

    /// <summary>
    /// The item's localized type and rarity, those it has, joined by the classification separator.
    /// </summary>
    private static string Classification(ItemDescriptor descriptor)
    {
        // Each part is added only when a localized text exists for it; with neither part, the
        // result is an empty string.
        var classification = new List<string>();

        if (Strings.ItemDescription.ItemTypes.TryGetValue((int)descriptor.ItemType, out var type) && type.ToString().Length > 0)
        {
            classification.Add(type);
        }

        if (descriptor.Rarity > 0 &&
            Options.Instance.Items.TryGetRarityName(descriptor.Rarity, out var rarityName) &&
            Strings.ItemDescription.Rarity.TryGetValue(rarityName, out var rarity))
        {
            classification.Add(rarity);
        }

        return string.Join(Strings.ItemDescription.ClassificationSeparator, classification);
    }

    /// <summary>
    /// Falls back to Entry when the rarity has no configured color or its entry is null.
    /// </summary>
    private static Color RarityColor(ItemDescriptor descriptor) =>
        CustomColors.Items.Rarities.TryGetValue(descriptor.Rarity, out var color) && color != null
            ? color
            : Entry;

    private static Label MakeLabel(Base parent, string name, int size, Color color, IFont font)
    {
        // Auto-sizing is off, so Layout alone decides the size, and the label does not take mouse
        // input.
        var label = new Label(parent, name, false)
        {
            Font = font,
            FontSize = size,
            AutoSizeToContents = false,
            MouseInputEnabled = false,
            TextAlign = Pos.Left | Pos.CenterV,
        };
        label.SetTextColor(color);

        return label;
    }

    private static ImagePanel MakeImage(Base parent, string name, string? texture = null)
    {
        // Without a texture name the image starts empty and the caller assigns its texture.
        var image = new ImagePanel(parent, name) { MouseInputEnabled = false };
        if (texture != null)
        {
            image.Texture = GameContentManager.Current.GetTexture(TextureType.Gui, texture);
        }

        return image;
    }

    private ImagePanel MakeCurrencyMark(string name, ItemDescriptor currency, int size)
    {
        var mark = MakeImage(this, name);

        // Cell zero is the resting coin; the animation takes over from there.
        if (IsWallet(currency) && _coinStrip is { Width: > 0 } strip)
        {
            // A Currency-type mark with a usable strip shows only its first cell and is registered
            // for AnimateCoins. Other currencies show their item icon, and a null currency leaves
            // the mark without a texture.
            mark.Texture = strip;
            mark.SetTextureRect(0, 0, strip.Width / CoinFrames, strip.Height);
            _coins.Add(mark);
        }
        else if (IsWallet(currency))
        {
            mark.Texture = _coinStrip;
            _coins.Add(mark);
        }
        else if (currency != null)
        {
            mark.Texture = GameContentManager.Current.GetTexture(TextureType.Item, currency.Icon);
        }

        mark.SetSize(size, size);

        return mark;
    }

    /// <summary>Animates the Zeni coins.</summary>
    private void AnimateCoins()
    {
        // Nothing to animate without coins or without the strip.
        if (_coins.Count == 0 || _coinStrip is not { Width: > 0 } strip)
        {
            return;
        }

        // Four frames over 1.87 seconds: a long resting phase, then the other three cells in quick succession.
        const int cycle = CoinRestMs + (CoinFrames - 1) * CoinFrameMs;
        // The cycle is 1600 + 3 × 90 = 1870 ms. A phase of 1750 gives 1 + 150 / 90 = frame 2, and
        // Min caps the index at the last cell.
        var phase = Timing.Global.Milliseconds % cycle;
        var frame = phase < CoinRestMs
            ? 0
            : Math.Min(CoinFrames - 1, 1 + (int)((phase - CoinRestMs) / CoinFrameMs));
        // Think calls this every frame, so returning on an unchanged frame avoids resetting every
        // coin's texture rect each time.
        if (frame == _coinFrame)
        {
            return;
        }

        _coinFrame = frame;
        var cell = strip.Width / CoinFrames;
        foreach (var coin in _coins)
        {
            // The width is read before the rect changes and is reapplied as both sides, so each
            // mark keeps the square size it was created with.
            var keep = coin.Width;
            coin.SetTextureRect(frame * cell, 0, cell, strip.Height);
            coin.SetSize(keep, keep);
        }
    }

    /// <summary>
    /// Any item of type Currency counts as the wallet; only those items get the animated coin and
    /// the balance line.
    /// </summary>
    private static bool IsWallet(ItemDescriptor? currency) => currency != null && currency.ItemType == ItemType.Currency;

    /// <summary>What the player holds of this currency: the wallet or what the inventory carries.</summary>
    private static long Owned(ItemDescriptor? currency) =>
        currency == null || Globals.Me == null ? 0 : IsWallet(currency) ? Globals.Me.Zeni : Globals.Me.GetQuantityOfItemInInventory(currency.Id);

    /// <summary>A window coordinate, offset by the title bar's height.</summary>
    private int Y(int windowY) => windowY - _laidOutTitleBarHeight;

    private Button MakeStepButton(string name, string key)
    {
        // A square of StepHeight, with one texture per state, each named from the key plus a
        // suffix.
        var button = new Button(this, name, true);
        button.SetStateTexture(ComponentState.Normal, key + ".png");
        button.SetStateTexture(ComponentState.Hovered, key + "_hover.png");
        button.SetStateTexture(ComponentState.Active, key + "_clicked.png");
        button.SetStateTexture(ComponentState.Disabled, key + "_disabled.png");
        button.SetSize(StepHeight, StepHeight);

        return button;
    }

    /// <summary>A plate button; its size is read from the key's trailing width x height.</summary>
    private Button MakeButton(string name, string key, int fontSize, Color ink)
    {
        // The size comes from the last underscore segment of the key, split on 'x'. For example,
        // "galvoria_btn_128x34" gives 128 by 34. A key without that suffix throws.
        var footprint = key.Split('_')[^1].Split('x');
        var width = int.Parse(footprint[0]);
        var height = int.Parse(footprint[1]);

        var button = new Button(this, name, addLanguagePadding: false)
        {
            Font = _body,
            FontSize = fontSize,
            TextAlign = Pos.Center,
            UsesHeadingFace = false,
        };
        button.SetStateTexture(ComponentState.Normal, key + ".png");
        button.SetStateTexture(ComponentState.Hovered, key + "_hover.png");
        button.SetStateTexture(ComponentState.Active, key + "_clicked.png");
        button.SetStateTexture(ComponentState.Disabled, key + "_disabled.png");
        // This sets the Normal label color; the calls below override it for the other states.
        button.SetTextColor(ink);

        // Each state's label color stays readable on the plate under it.
        button.SetTextColor(OrangeLight, ComponentState.Hovered);
        button.SetTextColor(Night, ComponentState.Active);
        button.SetTextColor(Dim, ComponentState.Disabled);

        button.SetSize(width, height);

        return button;
    }

    private sealed class QuantityField : TextBox
    {
        public QuantityField(Base parent, string name) : base(parent, name)
        {
        }

        public override void SetText(string text, bool doEvents = true)
        {
            // Digits only.
            if (text == null || text.All(char.IsAsciiDigit))
            {
                // Text holding any non-digit is ignored, and the field keeps its current text. An
                // empty string passes the check, and OnFieldEdited treats it as quantity zero.
                base.SetText(text, doEvents);
            }
        }
    }
}
