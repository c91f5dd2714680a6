/*
 * Draws the furniture-placement overlay and passes its input to the static Decoration controller.
 * Each frame, DrawScreen runs only while Decoration.Active. It rebuilds the window rectangle and
 * reports to Decoration whether the cursor is over this UI. It then draws a top gradient, the
 * HouseHud header, the catalogue panel with filter chips and footer buttons, the key hints, and a
 * tooltip bubble by the cursor. Clickable regions are registered again on every draw through
 * AddHit. The wheel and click handlers read _window and _cardsArea as the last draw left them.
 * Keyboard shortcuts come from the global Input.KeyDown event, subscribed in the constructor and
 * removed in Dispose.
 */
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Input;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Input;
using Intersect.Client.Interface.Game.EntityPanel;
using Intersect.Client.Interface.Game.Techniques;
using Intersect.Client.Localization;
using Intersect.Framework.Core.GameObjects.Housing;
using Intersect.Framework.Core.GameObjects.Items;
using Intersect.Client.Core;
using Intersect.Client.Housing;
using Intersect.Client.Interface;
using Intersect.Models;
using Base = Intersect.Client.Framework.Gwen.Renderer.Base;
using GwenRectangle = Intersect.Client.Framework.GenericClasses.Rectangle;

namespace Intersect.Client.Interface.Game.Housing;

/// <summary>L'outil meubles : clic pour poser, catalogue des meubles en réserve. L'en-tête est dessiné par HouseHud.</summary>
internal sealed class DecorationScreen : CharteScreen
{
    /// <summary>
    /// Design-space coordinates, turned into screen pixels through _d.X, _d.Y, _d.L and _d.R; the
    /// header values are also reused to place and size the key-hint strip.
    /// </summary>
    private const float HeaderLeft = 288f, HeaderTop = 28f, HeaderWidth = 1024f;
    private const float WindowLeft = 1112f, WindowTop = 118f, WindowWidth = 456f, WindowHeight = 684f;
    /// <summary>
    /// CardsTop plus the 504 height used for _cardsArea gives 726, which is CardsBottom; the footer
    /// buttons sit 16 units below that.
    /// </summary>
    private const float CardsTop = 222f, CardsBottom = 726f, CardHeight = 80f;

    private GwenRectangle _window;
    private GwenRectangle _cardsArea;
    /// <summary>
    /// Scroll offset of the catalogue in scaled pixels. The wheel only floors it at zero;
    /// DrawFurnitureWindow caps it at the top of the next frame.
    /// </summary>
    private int _scroll;

    public DecorationScreen(Canvas gameCanvas) : base(gameCanvas, nameof(DecorationScreen))
    {
        // Registered as input-blocking for the screen's whole life; IsBlockingInput makes this
        // count only while the screen is visible.
        Interface.InputBlockingComponents.Add(this);
        Input.KeyDown += OnKeyDown;
    }

    public override bool IsBlockingInput => !IsHidden;

    protected override void Dispose(bool disposing)
    {
        Input.KeyDown -= OnKeyDown;
        base.Dispose(disposing);
    }

    /// <summary>Suppr range, R tourne, H termine. Seulement hors champ de texte, et seulement
    /// si le client décore vraiment (Active) : le verrou lâché, ce qui reste à l'écran n'a plus à capter.</summary>
    private void OnKeyDown(Keys modifier, Keys key)
    {
        // Keys are ignored while hidden, while decoration is inactive, or while a visible text box
        // holds keyboard focus, so typing a letter such as H in chat does not stop decorating.
        if (IsHidden || !Decoration.Active || InputHandler.KeyboardFocus is TextBox { IsVisibleInTree: true })
        {
            return;
        }

        switch (key)
        {
            case Keys.Delete: Decoration.StoreHovered(); break;
            case Keys.H: Decoration.Stop(); break;
            case Keys.R: Decoration.Rotate(); break;
        }
    }

    protected override bool OnMouseWheeled(int delta)
    {
        var local = LocalMouse();
        if (_cardsArea.Contains(local.X, local.Y))
        {
            // One notch moves one card row, _d.L(88): an 80-unit card plus an 8-unit gap. A
            // positive delta scrolls up. For example, scroll 0 with a negative delta becomes
            // _d.L(88).
            _scroll = Math.Max(0, _scroll - Math.Sign(delta) * _d.L(88));
            return true;
        }

        return base.OnMouseWheeled(delta);
    }

    protected override void OnEmptyClick(MouseButton mouseButton, Intersect.Point local)
    {
        // Clicks inside the panel that no hit region took are swallowed here, so they never drop
        // or place furniture in the room behind it.
        if (_window.Contains(local.X, local.Y))
        {
            return;
        }

        if (mouseButton == MouseButton.Right)
        {
            Decoration.Drop();
        }
        else if (mouseButton == MouseButton.Left)
        {
            Decoration.Click();
        }
    }

    protected override void DrawScreen(Base renderer, long now)
    {
        if (!Decoration.Active)
        {
            return;
        }

        var mouse = LocalMouse();
        _window = _d.R(WindowLeft, WindowTop, WindowWidth, WindowHeight);
        // The flag is true when the cursor is over the panel or over any hit region from the
        // previous draw.
        Decoration.UpdatePointer(_window.Contains(mouse.X, mouse.Y) || IsOverHit(mouse));

        // A vertical fade from alpha 170 to 0 over the top 110 scaled units sits behind the
        // header.
        TechniqueArt.FillVertical(renderer, new GwenRectangle(0, 0, Width, _d.L(110)), A(new Color(170, 4, 6, 11)), A(new Color(0, 4, 6, 11)));
        HouseHud.DrawHeader(renderer, _d, _d.X(HeaderLeft), _d.Y(HeaderTop), _d.L(HeaderWidth), Strings.Housing.HudDecorating, _fade);
        DrawFurnitureWindow(renderer);
        DrawKeys(renderer);
        DrawBubble(renderer, mouse, now);
    }

    private void DrawFurnitureWindow(Base renderer)
    {
        HouseArt.Window(renderer, _window, _fade);
        HouseArt.WindowHeader(renderer, _d, _window, Strings.Housing.Furniture, Strings.Housing.InYourBag, _fade);

        (FurnitureCategory? Cat, string Label)[] filters =
        {
            (null, Strings.Housing.FilterAll),
            (FurnitureCategory.Confort, Strings.Housing.FilterComfort),
            (FurnitureCategory.Rangement, Strings.Housing.FilterStorage),
            (FurnitureCategory.Decoration, Strings.Housing.FilterDecor),
            (FurnitureCategory.Mur, Strings.Housing.FilterWall),
        };
        var x = _d.X(1126f);
        var top = _d.Y(184f);
        foreach (var filter in filters)
        {
            // Each chip is its label width plus 20 units of padding. Chips run left to right with
            // a 4-unit gap and never wrap.
            var width = TechniqueArt.Measure(renderer, TechniqueArt.Label, Pt(12.5f), filter.Label).X + _d.L(20);
            var chip = new GwenRectangle(x, top, width, _d.L(26));
            // The All chip carries a null category, so it is selected when Decoration.Filter is
            // null.
            var selected = Decoration.Filter == filter.Cat;
            var key = $"filtre:{filter.Cat}";
            if (selected)
            {
                TechniqueArt.Fill(renderer, chip, A(TechniqueArt.Gold, 0.1f));
            }
            TechniqueArt.Outline(renderer, chip, A(selected ? TechniqueArt.Gold : IsHot(key) ? TechniqueArt.Line2 : TechniqueArt.Line));
            TechniqueArt.TextCenter(renderer, TechniqueArt.Label, Pt(12.5f), filter.Label, chip.X + chip.Width / 2, chip.Y + chip.Height / 2, A(selected ? TechniqueArt.Text : TechniqueArt.Soft));
            // Changing the filter resets the scroll, because the new catalogue can be much shorter
            // than the old offset.
            AddHit(chip, key, () =>
            {
                Decoration.Filter = filter.Cat;
                _scroll = 0;
            });
            x += width + _d.L(4);
        }

        _cardsArea = _d.R(1126f, CardsTop, 428f, 504f);
        var catalogue = Decoration.Catalog();
        // Two columns with an 8-unit gap. Rows round up, so 13 items need 7 rows. At scale 1 that
        // is 616 units of content against a 504-unit area, which gives a maximum scroll of 112.
        var cardWidth = (_cardsArea.Width - _d.L(8)) / 2;
        var rows = (catalogue.Count + 1) / 2;
        var full = rows * _d.L(88);
        _scroll = Math.Clamp(_scroll, 0, Math.Max(0, full - _cardsArea.Height));

        var clip = TechniqueArt.BeginClip(renderer, _cardsArea);
        for (var i = 0; i < catalogue.Count; i++)
        {
            var column = i % 2;
            var row = i / 2;
            var card = new GwenRectangle(_cardsArea.X + column * (cardWidth + _d.L(8)), _cardsArea.Y + row * _d.L(88) - _scroll, cardWidth, _d.L(CardHeight));
            // Cards wholly above or below the clip area are skipped. Partly visible ones are drawn
            // and cut by the clip.
            if (card.Bottom < _cardsArea.Y || card.Y > _cardsArea.Bottom)
            {
                continue;
            }
            DrawCard(renderer, card, catalogue[i].Item, catalogue[i].Furniture, catalogue[i].Count);
        }
        TechniqueArt.EndClip(renderer, clip);

        // Rangement, puis Terminer, collé sous le cadre.
        const float footerTop = CardsBottom + 16f;
        var storeLabel = Strings.Housing.StoreAll.ToString();
        // _d.R takes design units, so the measured pixel width is divided by the scale _d.S before
        // the 32 units of padding are added. The finish button then fills what is left of the
        // 428-unit row after a 10-unit gap.
        var storeWidth = TechniqueArt.Measure(renderer, TechniqueArt.Label, Pt(14f), storeLabel).X / _d.S + 32f;
        var store = _d.R(1126f, footerTop, storeWidth, 46f);
        HouseArt.Hollow(renderer, _d, store, storeLabel, IsHot("tout-ranger"), _fade);
        AddHit(store, "tout-ranger", Decoration.StoreAll);

        var finish = _d.R(1126f + storeWidth + 10f, footerTop, 428f - storeWidth - 10f, 46f);
        HouseArt.Cta(renderer, _d, finish, Strings.Housing.Finish, true, IsHot("terminer"), _fade);
        AddHit(finish, "terminer", Decoration.Stop);
    }

    private void DrawCard(Base renderer, GwenRectangle card, ItemDescriptor item, FurnitureDescriptor furniture, int inBag)
    {
        var key = $"meuble:{item.Id}";
        // A card is highlighted as held only when the held item came from the bag. An item picked
        // up from the room (HeldFromRoom set) does not light its card.
        var held = Decoration.HeldItemId == item.Id && Decoration.HeldFromRoom == null;
        var hot = IsHot(key);
        // Items with none left in the bag stay listed but are drawn at 45% opacity.
        var opacity = inBag == 0 ? 0.45f : 1f;

        TechniqueArt.Patch(renderer, "tech_chanfrein8.png", card, A(new Color(217, 12, 17, 28), opacity), 10);
        TechniqueArt.Patch(renderer, "tech_chanfrein8_degrade.png", card, A(held ? TechniqueArt.Mix(TechniqueArt.Gold, new Color(255, 22, 30, 48), 0.18f) : new Color(230, 22, 30, 48), opacity), 10);
        TechniqueArt.Patch(renderer, "tech_chanfrein8_bord.png", card, A(held ? TechniqueArt.Gold : hot && inBag > 0 ? TechniqueArt.Line2 : TechniqueArt.Line, opacity), 10);

        var thumb = new GwenRectangle(card.X + _d.L(8), card.Y + _d.L(8), _d.L(64), _d.L(64));
        TechniqueArt.Fill(renderer, thumb, A(new Color(255, 7, 10, 18), opacity));
        TechniqueArt.GlowRect(renderer, thumb, A(new Color(255, 29, 41, 64), 0.9f * opacity));
        TechniqueArt.Outline(renderer, thumb, A(TechniqueArt.Line, opacity));
        HouseArt.FurnitureThumbnail(renderer, furniture, 0, new GwenRectangle(thumb.X + _d.L(4), thumb.Y + _d.L(4), _d.L(56), _d.L(56)), _fade * opacity);

        var textLeft = thumb.Right + _d.L(10);
        var firstVariant = furniture.VariantAt(0);
        var where = furniture.Placement switch
        {
            FurniturePlacement.ContreMur => Strings.Housing.PlaceAgainstWall,
            FurniturePlacement.Mur => Strings.Housing.PlaceWall,
            FurniturePlacement.Tapis => Strings.Housing.PlaceRug,
            _ => Strings.Housing.PlaceFloor,
        };
        // Several variants show their count. A single variant shows "does not turn" when mirroring
        // is disabled, or "mirror" otherwise. The same test picks the dim colour for the
        // non-turning case below.
        var turns = furniture.Variants.Count > 1 ? Strings.Housing.TurnsVariants.ToString(furniture.Variants.Count)
            : furniture.NoMirror ? Strings.Housing.TurnsNot.ToString()
            : Strings.Housing.TurnsMirror.ToString();

        var effect = Houses.EffectText(furniture);
        var statLines = string.IsNullOrEmpty(effect) ? 3 : 4;
        // The text block is 52 units tall for three lines or 66 for four, and is centred
        // vertically. On an 80-unit card the three-line block starts 14 units down.
        var blockY = card.Y + (card.Height - _d.L(statLines == 3 ? 52 : 66)) / 2;
        // The name is fitted to the width left after reserving 34 units on the right for the
        // quantity text.
        var fitWidth = card.Right - _d.L(34) - textLeft;
        var fits = 0;
        var name = GalvoriaHud.Fit(renderer, TechniqueArt.Heavy, Pt(17f), item.Name, fitWidth, ref fits);
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(17f), name, textLeft, blockY + _d.L(9), A(TechniqueArt.Text, opacity));
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12f), Strings.Housing.CardSize.ToString(firstVariant.Width, firstVariant.Height, where), textLeft, blockY + _d.L(26), A(TechniqueArt.Soft, opacity));
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12f), turns, textLeft, blockY + _d.L(41), A(furniture.Variants.Count <= 1 && furniture.NoMirror ? TechniqueArt.Dim : TechniqueArt.Cyan, opacity));
        if (!string.IsNullOrEmpty(effect))
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12f), effect, textLeft, blockY + _d.L(56), A(TechniqueArt.Green, opacity));
        }

        TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(14f), Strings.Housing.Quantity.ToString(inBag), card.Right - _d.L(8), card.Y + _d.L(14), A(TechniqueArt.Gold, opacity));

        // The id is copied to a local so the click lambda captures a plain value, not the
        // descriptor.
        var itemId = item.Id;
        // Only cards that lie within the clip area, allowing 4 units of slack, get a hit region.
        // Half-scrolled cards can't be clicked through the parts cut off by the clip.
        if (card.Y >= _cardsArea.Y - _d.L(4) && card.Bottom <= _cardsArea.Bottom + _d.L(4))
        {
            AddHit(card, key, () => Decoration.PickFromBag(itemId));
        }
    }

    private void DrawKeys(Base renderer)
    {
        (string Key, string Label)[] hints =
        {
            (Strings.Housing.KeyClick, Strings.Housing.HintPlace),
            (Strings.Housing.KeyRotate, Strings.Housing.HintRotate),
            (Strings.Housing.KeyDelete, Strings.Housing.HintStore),
            (Strings.Housing.KeyEscape, Strings.Housing.HintDrop),
            (Strings.Housing.KeyDecorate, Strings.Housing.HintQuit),
        };
        var x = _d.X(HeaderLeft);
        var y = _d.Y(825);
        // A dark strip behind the hints starts 14 units left of and 22 above the first key cap.
        TechniqueArt.Fill(renderer, new GwenRectangle(x - _d.L(14), y - _d.L(22), _d.L(HeaderWidth) - _d.L(420) + _d.L(HeaderTop), _d.L(44)), A(new Color(160, 4, 6, 11)));
        foreach (var (key, label) in hints)
        {
            var keyWidth = HouseArt.KeyCap(renderer, _d, x, y, key, _fade);
            var labelWidth = TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, Pt(14f), label, x + keyWidth + _d.L(8), y, A(TechniqueArt.Soft));
            // Each hint is a key cap, an 8-unit gap, its label, then a 26-unit gap before the next
            // key.
            x += keyWidth + _d.L(8) + labelWidth + _d.L(26);
        }
    }

    private void DrawBubble(Base renderer, Intersect.Point mouse, long now)
    {
        // The bubble appears only while the pointer is over a room cell.
        if (Decoration.PointerCell is not { } cell)
        {
            return;
        }

        string title;
        List<(string Text, Color Color)> lines = new();
        // While holding furniture, the title is the held item's name. It is followed by a green
        // "click to place" line or a red reason from the current verdict, then the rotate hint
        // with its suffix. Otherwise the bubble describes hovered furniture, and with neither it
        // is not drawn.
        if (Decoration.HeldDescriptor is { } held)
        {
            title = ItemDescriptor.Get(Decoration.HeldDescriptorItemId)?.Name ?? string.Empty;
            var verdict = Decoration.CurrentVerdict();
            lines.Add(verdict == FurnitureVerdict.Allowed
                ? (Strings.Housing.BubbleClickToPlace.ToString(), TechniqueArt.Green)
                : (Houses.VerdictText(verdict), TechniqueArt.Red));
            lines.Add((Strings.Housing.BubbleRotate.ToString() + Decoration.HeldSenseSuffix(), TechniqueArt.Soft));
        }
        else if (Decoration.Hovered is { } hovered && ItemDescriptor.Get(hovered.ItemId) is { Furniture: { } furniture } hoveredItem)
        {
            title = hoveredItem.Name;
            var effect = Houses.EffectText(furniture);
            if (!string.IsNullOrEmpty(effect))
            {
                lines.Add((effect, TechniqueArt.Green));
            }
            lines.Add((Strings.Housing.BubbleHover.ToString(), TechniqueArt.Soft));
        }
        else
        {
            return;
        }
        // A status note is added until its Expires time passes the frame time, in green or red
        // depending on its Ok flag.
        if (Decoration.Note is { } note && note.Expires > now)
        {
            lines.Add((note.Text, note.Ok ? TechniqueArt.Green : TechniqueArt.Red));
        }

        // The width is the widest of the title and the lines plus 24 units. The height is 38 plus
        // 19 per line, so two lines give 76 units.
        var bubbleWidth = TechniqueArt.Measure(renderer, TechniqueArt.Heavy, Pt(17f), title).X;
        foreach (var line in lines)
        {
            bubbleWidth = Math.Max(bubbleWidth, TechniqueArt.Measure(renderer, TechniqueArt.Body, Pt(13.5f), line.Text).X);
        }
        bubbleWidth += _d.L(24);
        var bubbleHeight = _d.L(38) + lines.Count * _d.L(19);
        var bubble = new GwenRectangle(mouse.X + _d.L(18), mouse.Y + _d.L(18), bubbleWidth, bubbleHeight);
        // The bubble normally sits 18 units below and right of the cursor. It flips to the left or
        // above when it would come within 8 pixels of the right or bottom edge.
        if (bubble.Right > Width - _d.L(8))
        {
            bubble.X = mouse.X - _d.L(18) - bubbleWidth;
        }
        if (bubble.Bottom > Height - _d.L(8))
        {
            bubble.Y = mouse.Y - _d.L(18) - bubbleHeight;
        }

        TechniqueArt.Fill(renderer, bubble, A(new Color(242, 6, 8, 14)));
        TechniqueArt.Outline(renderer, bubble, A(TechniqueArt.Line2));
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(17f), title, bubble.X + _d.L(12), bubble.Y + _d.L(19), A(TechniqueArt.Text));
        // Lines start 39 units below the bubble's top, just under the title, and are spaced 19
        // units apart.
        var y = bubble.Y + _d.L(39);
        foreach (var (text, color) in lines)
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(13.5f), text, bubble.X + _d.L(12), y, A(color));
            y += _d.L(19);
        }
    }
}
