/*
 * A strip along the top of the screen, shown only while the player is in a house they own and is
 * not decorating. It carries a header and a bar of Decorate, Door, Upgrade and Sell controls.
 * Update runs before drawing: it takes the door-open flag, handles an H press stored by the key
 * handler, decides visibility and fits the bounds to the design rectangle. Render draws everything
 * and records the rectangle of each control it drew. OnMouseClicked tests clicks against those
 * rectangles, so hits always follow the last frame drawn. DrawHeader is public and static, so
 * other screens can draw the same title and meters.
 */
using System.Linq;
using Intersect.Client.Core;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Gwen;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Input;
using Intersect.Client.Framework.Input;
using Intersect.Client.Interface.Game.Techniques;
using Intersect.Client.Interface.Shared;
using Intersect.Client.Localization;
using Intersect.Client.Networking;
using Intersect.Framework.Core.GameObjects.Housing;
using Intersect.Client.Housing;

namespace Intersect.Client.Interface.Game.Housing;

/// <summary>
/// Small always-available Q-v0 chrome while you are inside a house.
/// </summary>
internal sealed class HouseHud : Base
{
    /// <summary>
    /// The HUD's rectangle in design units. Update turns it into pixels with Design.For and the
    /// parent's size.
    /// </summary>
    private const float DesignLeft = 288f;

    private const float DesignTop = 20f;

    private const float DesignWidth = 1024f;

    private const float DesignHeight = 118f;

    /// <summary>
    /// The control rectangles are written by Render in local coordinates and read by
    /// OnMouseClicked.
    /// </summary>
    private Rectangle _decorate;

    private Rectangle _door;

    private Rectangle _sell;

    private Rectangle _upgrade;

    /// <summary>
    /// Chooses the header title: DoorTitle while the door window is open, HudHome otherwise.
    /// </summary>
    private bool _doorOpen;

    /// <summary>
    /// Set by the key handler and consumed by the next Update. The flag survives until then, even
    /// if several presses arrive.
    /// </summary>
    private bool _decorateKey;

    public HouseHud(Canvas canvas)
        : base(canvas, nameof(HouseHud))
    {
        // Keyboard focus is off, so H comes from the global Input.KeyDown event. The HUD starts
        // hidden until Update shows it.
        MouseInputEnabled = true;
        KeyboardInputEnabled = false;
        IsHidden = true;
        Input.KeyDown += OnKeyDown;
    }

    protected override void Dispose(bool disposing)
    {
        // Unsubscribing stops a disposed HUD from still receiving key presses through the global
        // event.
        Input.KeyDown -= OnKeyDown;
        base.Dispose(disposing);
    }

    /// <summary>H, the key cap beside Décorer, starts decorating at the next Update: the decoration screen
    /// it opens, which ends decorating on H, does not take the same key.</summary>
    private void OnKeyDown(Keys modifier, Keys key) => _decorateKey |= key == Keys.H && !IsHidden && !Input.TextInputFocused;

    protected override bool ShouldClip => false;

    public void Update(bool doorOpen)
    {
        _doorOpen = doorOpen;
        // The key is consumed before visibility is worked out, so this same Update already sees
        // Decoration.Active as it stands after Start.
        if (_decorateKey)
        {
            _decorateKey = false;
            Decoration.Start();
        }

        // Interior is read without a null check. This relies on InHouse implying an interior.
        var shouldShow = Houses.InHouse
            && Houses.Interior.IsOwner
            && !Decoration.Active;
        IsHidden = !shouldShow;
        if (!shouldShow || Parent is not { } parent)
        {
            return;
        }

        var design = CharteScreen.Design.For(parent.Width, parent.Height);
        var localRect = design.R(
            DesignLeft,
            DesignTop,
            DesignWidth,
            DesignHeight
        );
        // SetBounds is skipped when nothing moved, so the layout isn't redone each frame.
        if (localRect.X == X && localRect.Y == Y && localRect.Width == Width && localRect.Height == Height)
        {
            return;
        }

        SetBounds(localRect.X, localRect.Y, localRect.Width, localRect.Height);
    }

    /// <summary>Draws the house title and meters at a point within a Q-v0 design.</summary>
    /// <remarks>
    /// The meters right-align to <paramref name="left" /> + <paramref name="width" />.
    /// </remarks>
    public static void DrawHeader(
        Framework.Gwen.Renderer.Base renderer,
        CharteScreen.Design d,
        int left,
        int top,
        int width,
        string title,
        float alpha = 1f
    )
    {
        // With no interior nothing is drawn. With no capsule the meters show 0 for their limits.
        var interior = Houses.Interior;
        if (interior == null)
        {
            return;
        }

        var capsule = Houses.InteriorCapsule;

        TechniqueArt.Spaced(
            renderer,
            TechniqueArt.Label,
            d.Pt(12f),
            Strings.Housing.HudOwner.ToString(interior.OwnerName).ToUpperInvariant(),
            left,
            top + d.L(6f),
            d.Em(0.3f, 12f),
            TechniqueArt.Alpha(HouseArt.KiLight, alpha)
        );
        var displayTitle = title.ToUpperInvariant();
        // The title is measured so it can be centred vertically on top + 39.
        var displaySize = TechniqueArt.Measure(renderer, TechniqueArt.Display, d.Pt(42f), displayTitle);
        TechniqueArt.Styled(
            renderer,
            TechniqueArt.Display,
            d.Pt(42f),
            displayTitle,
            left,
            top + d.L(39f) - displaySize.Y / 2,
            new TechniqueArt.Stops(
                TechniqueArt.White,
                0.35f,
                new Color(255, 255, 194, 122),
                0.75f,
                TechniqueArt.Ki
            ),
            alpha,
            true
        );

        // The meters are laid out from the right edge toward the left.
        var rightEdge = left + width;
        (string label, string value, string capacity)[] meters =
        {
            (
                Strings.Housing.CounterFurniture,
                $"{interior.Furniture.Length}",
                $" / {capsule?.MaxFurniture ?? 0}"
            ),
            (
                Strings.Housing.CounterRoom,
                $"{capsule?.RoomWidth ?? 0}",
                $" × {capsule?.RoomHeight ?? 0}"
            ),
        };
        // The loop runs from the last meter back, so the room meter sits rightmost and furniture
        // to its left. After each meter the edge moves left by the wider of the label and value +
        // capacity, plus 22.
        for (var index = meters.Length - 1; index >= 0; --index)
        {
            var (label, value, capacity) = meters[index];
            var displayLabel = label.ToUpperInvariant();
            var labelWidth = TechniqueArt.SpacedWidth(
                renderer,
                TechniqueArt.Label,
                d.Pt(12f),
                displayLabel,
                d.Em(0.2f, 12f)
            );
            var capacityWidth = TechniqueArt.Measure(renderer, TechniqueArt.Heavy, d.Pt(18f), capacity).X;
            var valueWidth = TechniqueArt.Measure(renderer, TechniqueArt.Heavy, d.Pt(26f), value).X;
            TechniqueArt.SpacedRight(
                renderer,
                TechniqueArt.Label,
                d.Pt(12f),
                displayLabel,
                rightEdge,
                top + d.L(22f),
                d.Em(0.2f, 12f),
                TechniqueArt.Alpha(TechniqueArt.Dim, alpha)
            );
            TechniqueArt.TextRight(
                renderer,
                TechniqueArt.Heavy,
                d.Pt(18f),
                capacity,
                rightEdge,
                top + d.L(48f),
                TechniqueArt.Alpha(TechniqueArt.Dim, alpha)
            );
            // The value is right-aligned against the capacity text, so "12" sits directly before "
            // / 40".
            TechniqueArt.TextRight(
                renderer,
                TechniqueArt.Heavy,
                d.Pt(26f),
                value,
                rightEdge - capacityWidth,
                top + d.L(46f),
                TechniqueArt.Alpha(TechniqueArt.Text, alpha)
            );
            rightEdge -= Math.Max(labelWidth, valueWidth + capacityWidth) + d.L(22f);
        }
    }

    protected override void Render(Framework.Gwen.Skin.Base skin)
    {
        // The base control renders first, and the HUD is drawn over it.
        base.Render(skin);
        if (IsHidden || Parent is not { } parent)
        {
            return;
        }

        var renderer = skin.Renderer;
        var design = CharteScreen.Design.For(parent.Width, parent.Height);
        var bar = new Rectangle(0, 0, Width, design.L(76f));
        // The backdrop fades from alpha 150 at the top to fully transparent 76 units down.
        TechniqueArt.FillVertical(renderer, bar, new Color(150, 4, 6, 11), new Color(0, 4, 6, 11));
        DrawHeader(
            renderer,
            design,
            0,
            design.L(8f),
            Width,
            _doorOpen ? Strings.Housing.DoorTitle : Strings.Housing.HudHome,
            1f
        );

        // Action controls on a chamfered bar below the header.
        var mouse = CanvasPosToLocal(InputHandler.MousePosition);
        // The control bar is centred vertically 96 units down.
        var barY = design.L(96f);
        var controlRight = design.L(10f);
        var owner = Houses.InteriorCapsule;
        var decorateText = Strings.Housing.HudDecorate.ToString();
        var doorText = Strings.Housing.DoorTitle.ToString();
        var sellText = Strings.Housing.SellButton.ToString();
        var upgradeText = Strings.Housing.UpgradeButton.ToString();
        var canUpgrade = Houses.Interior is { CanUpgrade: true };
        var doorWidth = TechniqueArt.Measure(renderer, TechniqueArt.Label, design.Pt(14f), doorText).X + design.L(32f);
        var sellWidth = TechniqueArt.Measure(renderer, TechniqueArt.Label, design.Pt(14f), sellText).X + design.L(32f);
        var upgradeWidth = canUpgrade
            ? TechniqueArt.Measure(renderer, TechniqueArt.Label, design.Pt(14f), upgradeText).X + design.L(32f)
            : 0;
        // The bar width adds up the same parts that are placed below: 10, door, 10, sell, 10, and
        // upgrade plus 10 when it is shown. The Decorate keycap, a gap of 8, its text and 26 are
        // added next when the owner can decorate.
        var barWidth = controlRight + doorWidth + design.L(10f) + sellWidth + design.L(10f) + (canUpgrade
            ? upgradeWidth + design.L(10f)
            : 0);

        if (owner is { OwnerCanDecorate: true })
        {
            barWidth += HouseArt.KeyCapWidth(renderer, design, Strings.Housing.KeyDecorate) + design.L(8f) + TechniqueArt.Measure(
                    renderer,
                    TechniqueArt.Label,
                    design.Pt(14f),
                    decorateText
                ).X + design.L(26f);
        }

        // A chamfered panel 42 tall, centred on barY, filled first and then outlined with the
        // border texture.
        var left = new Rectangle(0, barY - design.L(21f), barWidth, design.L(42f));
        TechniqueArt.Patch(
            renderer,
            "tech_chanfrein8.png",
            left,
            new Color(235, 8, 11, 19),
            10
        );
        TechniqueArt.Patch(renderer, "tech_chanfrein8_bord.png", left, TechniqueArt.Line2, 10);

        // Cleared so a control that is not drawn takes no clicks.
        _decorate = default;
        if (owner is { OwnerCanDecorate: true })
        {
            var ctrlWidth = HouseArt.KeyCap(
                renderer,
                design,
                controlRight,
                barY,
                Strings.Housing.KeyDecorate,
                1f
            );
            // Hover for Decorate is tested on a box 90 units wider than the keycap, before the
            // text width is known.
            var decorateHover = IsHovered
                && new Rectangle(
                    controlRight,
                    barY - design.L(14f),
                    ctrlWidth + design.L(90f),
                    design.L(28f)
                ).Contains(mouse.X, mouse.Y);
            var decorateTextWidth = TechniqueArt.TextMiddle(
                renderer,
                TechniqueArt.Label,
                design.Pt(14f),
                decorateText,
                controlRight + ctrlWidth + design.L(8f),
                barY,
                decorateHover ? TechniqueArt.Text : TechniqueArt.Soft
            );
            // The stored hit rectangle covers the keycap, the gap and the measured text.
            _decorate = new Rectangle(
                controlRight,
                barY - design.L(14f),
                ctrlWidth + design.L(8f) + decorateTextWidth,
                design.L(28f)
            );
            // The next control starts 26 units after Decorate, or 10 from the left when Decorate
            // is absent.
            controlRight = _decorate.Right + design.L(26f);
        }

        _door = new Rectangle(controlRight, barY - design.L(15f), doorWidth, design.L(30f));
        HouseArt.Hollow(
            renderer,
            design,
            _door,
            doorText,
            IsHovered && _door.Contains(mouse.X, mouse.Y)
        );

        // The upgrade rectangle is cleared like _decorate when the upgrade button is not drawn.
        // Door and Sell are always set.
        _upgrade = default;
        if (canUpgrade)
        {
            _upgrade = new Rectangle(
                _door.Right + design.L(10f),
                barY - design.L(15f),
                upgradeWidth,
                design.L(30f)
            );
            HouseArt.Hollow(
                renderer,
                design,
                _upgrade,
                upgradeText,
                IsHovered && _upgrade.Contains(mouse.X, mouse.Y),
                color: TechniqueArt.Gold
            );
        }

        // Sell follows Upgrade when it is shown, and Door otherwise.
        _sell = new Rectangle(
            (canUpgrade ? _upgrade.Right : _door.Right) + design.L(10f),
            barY - design.L(15f),
            sellWidth,
            design.L(30f)
        );
        var sellHover = IsHovered && _sell.Contains(mouse.X, mouse.Y);
        HouseArt.Hollow(
            renderer,
            design,
            _sell,
            sellText,
            sellHover,
            color: TechniqueArt.Red
        );
    }

    /// <summary>Asks the owner to confirm selling the house back for its resale price.</summary>
    private static void AskSell()
    {
        var interior = Houses.Interior;
        if (interior is not { IsOwner: true })
        {
            return; // Only the owner may sell.
        }

        var title = Strings.Housing.SellTitle;
        // The price is formatted once and shared by the prompt and the chip.
        var amount = MarketWindow.FormatAmount(interior.ResalePrice);
        var request = new ConfirmCardRequest
        {
            Title = title,
            Heading = Houses.InteriorCapsule?.Name ?? Strings.Housing.HudOwner.ToString(interior.OwnerName),
            Prompt = Strings.Housing.SellPrompt.ToString(amount),
            Detail = Strings.Housing.SellDetail,
            Chip = Strings.Housing.SellChip.ToString(amount),
            ConfirmLabel = Strings.Housing.SellConfirm,
            CancelLabel = Strings.Housing.SellCancel,
            Danger = true,
            ShowMe = true,
        };

        // The sell packet is sent only if the player confirms.
        ConfirmCardWindow.Open(
            request,
            () => PacketSender.SendHouseSell()
        );
    }

    protected override void OnMouseClicked(
        MouseButton mouseButton,
        Intersect.Point mousePosition,
        bool userAction = true
    )
    {
        // The base handler runs first, and only left clicks go on to trigger an action.
        base.OnMouseClicked(mouseButton, mousePosition, userAction);
        if (mouseButton != MouseButton.Left)
        {
            return;
        }

        // Clicks are tested against the rectangles from the last Render. The else-if chain fires
        // at most one action per click, checking Decorate first.
        var point = CanvasPosToLocal(mousePosition);
        if (_decorate.Contains(point.X, point.Y))
        {
            Audio.AddGameSound("menu_click.wav", false);
            Decoration.Start();
        }
        else if (_door.Contains(point.X, point.Y))
        {
            Audio.AddGameSound("menu_click.wav", false);
            HouseInterface.ToggleDoor();
        }
        else if (_upgrade.Contains(point.X, point.Y))
        {
            Audio.AddGameSound("menu_click.wav", false);
            HouseInterface.OpenUpgrade();
        }
        else if (_sell.Contains(point.X, point.Y))
        {
            Audio.AddGameSound("menu_click.wav", false);
            AskSell();
        }
    }
}
