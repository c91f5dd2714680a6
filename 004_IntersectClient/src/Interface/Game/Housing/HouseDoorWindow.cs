/*
 * A modal window where a house's owner picks who may enter, previews the name plate passers-by
 * will see, and lists who is inside now. Show seeds the pending choice in _access from
 * Houses.Interior. The option rows change only that field, and Save sends it and hides the window.
 * DrawScreen rebuilds the whole layout on every frame and registers a hit area for each clickable
 * part with AddHit. The IsHot keys it passes match those hit keys. Nothing is drawn unless the
 * player is inside a house they own.
 */
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Gwen;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Housing;
using Intersect.Client.Interface.Game.Techniques;
using Intersect.Client.Localization;
using Intersect.Framework.Core;
using Intersect.Framework.Core.GameObjects.Housing;
using Intersect.Network.Packets.Server;
using Base = Intersect.Client.Framework.Gwen.Renderer.Base;

namespace Intersect.Client.Interface.Game.Housing;

/// <summary>
/// Door settings for the house you are in — which passers-by may step inside — plus the list of who is in there now.
/// </summary>
internal sealed class HouseDoorWindow : CharteScreen
{
    /// <summary>Top of the card, in design units.</summary>
    private const float Top = 118f;

    /// <summary>Width of the card.</summary>
    private const float CardWidth = 620f;

    /// <summary>The most visitors listed at once.</summary>
    private const int MaxVisitors = 5;

    /// <summary>
    /// The pending access choice. Show seeds it, option clicks overwrite it, the plate preview
    /// shows it, and Save sends it only when it differs from the interior's current access.
    /// </summary>
    private HouseAccess _access;

    public HouseDoorWindow(Canvas gameCanvas) : base(gameCanvas, nameof(HouseDoorWindow))
    {
        // Modal: the world behind does not react while it is open.
        Interface.InputBlockingComponents.Add(this);
    }

    /// <summary>
    /// The window is added to InputBlockingComponents once, in the constructor, and blocks input
    /// only while it is shown.
    /// </summary>
    public override bool IsBlockingInput => !IsHidden;

    public override void Show()
    {
        // Reseeding on every Show throws away a choice left unsaved from an earlier opening. With
        // no interior it falls back to Open.
        _access = Houses.Interior?.Access ?? HouseAccess.Open;

        base.Show();
    }

    private void Save()
    {
        var interior = Houses.Interior;
        // A packet goes out only when the choice really changed, and the window hides either way.
        // An unchanged Save therefore just closes it, and with no interior nothing is sent.
        if (interior != null && interior.Access != _access)
        {
            Networking.PacketSender.SendHouseAccess(_access);
        }

        Hide();
    }

    protected override void DrawScreen(Base renderer, long now)
    {
        var interior = Houses.Interior;
        // Returning here also registers no hit areas, so non-owners get an empty window that still
        // blocks input.
        if (interior == null || !interior.IsOwner)
        {
            return;
        }

        var design = _d;
        var cardLeft = 490f;
        // The layout stacks downward from the plate. With 3 visitors, peopleTop = 418 + 56 + 38 =
        // 512, peopleHeight = 150, saveTop = 674 and bottom = 734, so the card is 616 tall. With
        // no visitors peopleHeight is 34 and bottom is 618.
        var visitors = interior.Visitors.Take(MaxVisitors).ToArray();
        var plateTop = 418f;
        var plateHeight = 56f;
        var peopleTop = plateTop + plateHeight + 38f;
        var peopleHeight = visitors.Length == 0 ? 34f : visitors.Length * 50f;
        var saveTop = peopleTop + peopleHeight + 12f;
        var bottom = saveTop + 46f + 14f;

        // A whole-screen hit area with an empty action, registered before the card's own. Clicks
        // outside the card do nothing.
        AddHit(
            new Rectangle(0, 0, Width, Height),
            "fond",
            static () => { }
        );

        var card = design.R(cardLeft, Top, CardWidth, bottom - Top);
        HouseArt.Window(renderer, card, _fade);
        AddHit(card, "carte", static () => { });
        HouseArt.WindowHeader(renderer, design, card, Strings.Housing.DoorTitle, Strings.Housing.DoorVisible, _fade);

        // ---------------------------------------------------------------- access

        var options = new (HouseAccess value, string label, string help, string tag)[]
        {
            (HouseAccess.Open, Strings.Housing.OptionOpen, Strings.Housing.OptionOpenHelp, Strings.Housing.TagOpen),
            (HouseAccess.Friends, Strings.Housing.OptionFriends, Strings.Housing.OptionFriendsHelp, Strings.Housing.TagFriends),
            (HouseAccess.Locked, Strings.Housing.OptionLocked, Strings.Housing.OptionLockedHelp, Strings.Housing.TagLocked),
        };

        // The rows start at 190, 256 and 322. The last one ends at 380, above the plate heading at
        // 404.
        const float optionTop = 190f;
        const float optionHeight = 58f;
        const float optionGap = 8f;
        for (var index = 0; index < options.Length; ++index)
        {
            DrawOption(
                renderer,
                cardLeft + 18f,
                optionTop + index * (optionHeight + optionGap),
                CardWidth - 36f,
                options[index]
            );
        }

        // -------------------------------------------------------------- visitors

        Heading(renderer, cardLeft + 18f, plateTop - 14f, CardWidth - 36f, Strings.Housing.PassersBy, null);

        // The name plate as passers-by see it.
        var plate = design.R(cardLeft + 18f, plateTop, CardWidth - 36f, plateHeight);
        TechniqueArt.FillVertical(
            renderer,
            plate,
            A(new Color(255, 30, 44, 34)),
            A(new Color(255, 18, 26, 22))
        );
        TechniqueArt.Outline(renderer, plate, A(TechniqueArt.Line));

        // The plate is built from the pending _access, not the saved one, so the preview changes
        // as soon as a row is clicked. The last flag is true only for Locked.
        var plateContent = new HouseArt.PlateContent(
            Strings.Housing.PlateOwner.ToString(interior.OwnerName),
            TechniqueArt.Text,
            Houses.AccessText(_access),
            HouseArt.AccessColor(_access),
            false,
            _access == HouseAccess.Locked
        );
        // The plate art is clipped to the plate rectangle, and EndClip must follow to restore the
        // previous clip.
        var clip = TechniqueArt.BeginClip(renderer, plate);
        HouseArt.Plate(renderer, design, plate.X + plate.Width / 2, plate.Y + design.L(51f), plateContent, _fade);
        TechniqueArt.EndClip(renderer, clip);

        Heading(renderer, cardLeft + 18f, peopleTop - 16f, CardWidth - 36f, Strings.Housing.InYourHouse, null);

        if (visitors.Length == 0)
        {
            TechniqueArt.TextMiddle(
                renderer,
                TechniqueArt.Body,
                Pt(12f),
                Strings.Housing.NobodyInside,
                design.X(cardLeft + 18f),
                design.Y(peopleTop + 16f),
                A(TechniqueArt.Dim)
            );
        }

        // Whole seconds since the interior data arrived, floored by integer division. Each visitor
        // adds this to their received SecondsInside, so their time keeps growing between updates.
        var elapsed = (Timing.Global.MillisecondsUtc - Houses.InteriorReceivedAt) / 1000L;
        for (var index = 0; index < visitors.Length; ++index)
        {
            DrawVisitor(
                renderer,
                cardLeft + 18f,
                peopleTop + index * 50f,
                CardWidth - 36f,
                visitors[index],
                elapsed
            );
        }

        // --------------------------------------------------------------- save

        var saveRect = design.R(cardLeft + 14f, saveTop, CardWidth - 28f, 46f);
        // "enregistrer" is the same key registered for the click on the next line, so the hover
        // state and the click refer to the same button.
        HouseArt.Cta(renderer, design, saveRect, Strings.Housing.Save, true, IsHot("enregistrer"), _fade);
        AddHit(saveRect, "enregistrer", Save);
    }

    /// <summary>One exclusive-choice row: a diamond mark, the option's label, its help and its tag.</summary>
    private void DrawOption(
        Base renderer,
        float x,
        float y,
        float width,
        (HouseAccess, string, string, string) option
    )
    {
        var design = _d;
        var (value, label, help, tag) = option;
        // One key, for example "acces:Friends", serves both IsHot and AddHit, which ties this
        // row's hover to its click.
        var input = $"acces:{value}";
        var chosen = _access == value;
        // The chosen row never shows hover, because its gold outline takes priority.
        var hovered = !chosen && IsHot(input);
        var rect = design.R(x, y, width, 58f);

        if (chosen)
        {
            TechniqueArt.FillHorizontal(
                renderer,
                rect,
                A(TechniqueArt.Gold, 0.14f),
                A(TechniqueArt.Gold, 0.07f),
                A(TechniqueArt.White, 0.02f)
            );
        }
        else
        {
            TechniqueArt.Fill(renderer, rect, A(TechniqueArt.White, 0.03f));
        }

        TechniqueArt.Outline(
            renderer,
            rect,
            A(chosen ? TechniqueArt.Gold : hovered ? TechniqueArt.Line2 : TechniqueArt.Line)
        );

        const float padding = 12f;
        const float slot = 36f;
        // The diamond is centred in a 36-unit slot after 12 units of padding, at x + 30. The text
        // starts at x + 60.
        var markCenter = design.X(x + padding + slot * 0.5f);
        var centerY = rect.Y + rect.Height / 2;
        var radius = design.L(15f);

        Diamond(renderer, markCenter, centerY, radius, A(chosen ? TechniqueArt.Gold : TechniqueArt.Line2), design.L(2f));
        if (chosen)
        {
            TechniqueArt.Image(
                renderer,
                "tech_point.png",
                new Rectangle(
                    markCenter - design.L(5f),
                    centerY - design.L(5f),
                    design.L(10f),
                    design.L(10f)
                ),
                A(TechniqueArt.Gold)
            );
        }

        const float indicatorGap = 12f;
        var textX = design.X(x + padding + slot + indicatorGap);
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(19f), label, textX, design.Y(y + 21f), A(TechniqueArt.Text));
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(13f), help, textX, design.Y(y + 41f), A(TechniqueArt.Soft));
        TechniqueArt.SpacedRight(
            renderer,
            TechniqueArt.Label,
            Pt(12f),
            tag,
            rect.Right - design.L(12f),
            centerY,
            design.Em(0.08f, 12f),
            A(HouseArt.AccessColor(value))
        );

        // A click only sets the pending choice. Nothing reaches the server until Save.
        AddHit(
            rect,
            input,
            () => { _access = value; }
        );
    }

    /// <summary>A diamond centered on a pixel, drawn a scanline at a time so it stays sharp at any size.</summary>
    private static void Diamond(
        Base renderer,
        int centerX,
        int centerY,
        int radius,
        Color color,
        int thickness
    )
    {
        // The diamond is drawn one scanline at a time, with half-width radius − |offset|. Where
        // the inner edge (half − thickness·1.41) is at or below zero the line is filled solid.
        // Otherwise only the two edge segments are drawn. A 45° edge's perpendicular thickness is
        // its horizontal width divided by √2, which is why thickness is scaled up here.
        for (var offset = -radius; offset <= radius; ++offset)
        {
            var half = radius - Math.Abs(offset);
            var inner = half - thickness * 1.41f;
            if (inner <= 0f)
            {
                TechniqueArt.Fill(renderer, new Rectangle(centerX - half, centerY + offset, half * 2 + 1, 1), color);

                continue;
            }

            // For example, radius 15 and thickness 2 at offset 0 give inner = 12.18 and ring =
            // ceil(2.82) = 3. At offset ±13, half = 2 and inner < 0, so a solid 5-pixel span is
            // drawn.
            var ring = Math.Max(1, (int)MathF.Ceiling(half - inner));
            TechniqueArt.Fill(renderer, new Rectangle(centerX - half, centerY + offset, ring, 1), color);
            // The right segment ends at centerX + half inclusive, which mirrors the left one
            // exactly around the centre pixel.
            TechniqueArt.Fill(renderer, new Rectangle(centerX + half - ring + 1, centerY + offset, ring, 1), color);
        }
    }

    /// <summary>
    /// One 50-unit visitor row: a faint top rule, a green presence pip, the name, the time inside,
    /// and a Show out pill aligned right.
    /// </summary>
    private void DrawVisitor(
        Base renderer,
        float x,
        float y,
        float width,
        HouseVisitorInfo visitor,
        long elapsedSeconds
    )
    {
        var design = _d;
        var rect = design.R(x, y, width, 50f);

        TechniqueArt.Fill(renderer, new Rectangle(rect.X, rect.Y, rect.Width, 1), A(TechniqueArt.White, 0.05f));

        var centerY = rect.Y + rect.Height / 2;
        // Glow first, then the pip on top of it.
        TechniqueArt.Glow(renderer, rect.X + design.L(4f), centerY, design.L(8f), A(TechniqueArt.Green, 0.5f));
        TechniqueArt.Image(
            renderer,
            "tech_point.png",
            new Rectangle(rect.X, centerY - design.L(4f), design.L(8f), design.L(8f)),
            A(TechniqueArt.Green)
        );

        // Female changes the wording only for friends and plain guests. Guild members get a single
        // text.
        var who = visitor.Relation switch
        {
            HouseVisitorRelation.Friend => visitor.Female
                ? Strings.Housing.VisitorFriendFemale
                : Strings.Housing.VisitorFriend,
            HouseVisitorRelation.Guild => Strings.Housing.VisitorGuild,
            _ => visitor.Female ? Strings.Housing.VisitorGuestFemale : Strings.Housing.VisitorGuest,
        };

        // Negative elapsed time is clamped to zero, so a local clock behind the receive time never
        // shrinks the count.
        var insideSeconds = visitor.SecondsInside + Math.Max(0L, elapsedSeconds);
        // Under a minute the row reads as just arrived. Otherwise it shows floored minutes, so 125
        // seconds shows 2.
        var since = insideSeconds < 60L
            ? Strings.Housing.VisitorJustNow.ToString(who)
            : (visitor.Female ? Strings.Housing.VisitorEnteredFemale : Strings.Housing.VisitorEntered).ToString(
                who,
                insideSeconds / 60L
            );

        const float textX = 22f;
        TechniqueArt.TextMiddle(
            renderer,
            TechniqueArt.Label,
            Pt(16f),
            visitor.Name,
            rect.X + design.L(textX),
            centerY - design.L(8f),
            A(TechniqueArt.Text)
        );
        TechniqueArt.TextMiddle(
            renderer,
            TechniqueArt.Body,
            Pt(12.5f),
            since,
            rect.X + design.L(textX),
            centerY + design.L(10f),
            A(TechniqueArt.Soft)
        );

        // Show out is a hollow button sized to its own text.
        var action = $"raccompagner:{visitor.Id}";
        var label = Strings.Housing.ShowOut.ToString();
        var labelWidth = TechniqueArt.Measure(renderer, TechniqueArt.Label, Pt(13f), label).X;
        // The pill is the measured label plus 28 units of padding, with its right edge on the
        // row's right edge.
        var pillWidth = labelWidth + design.L(28f);
        var pill = new Rectangle(rect.Right - pillWidth, centerY - design.L(15f), pillWidth, design.L(30f));
        var hovered = IsHot(action);
        TechniqueArt.Outline(renderer, pill, A(TechniqueArt.Gold, hovered ? 0.9f : 0.5f));
        TechniqueArt.TextCenter(
            renderer,
            TechniqueArt.Label,
            Pt(13f),
            label,
            pill.X + pill.Width / 2,
            centerY,
            A(TechniqueArt.Gold)
        );

        var id = visitor.Id;
        // The click sends the show-out request straight away, with no confirmation.
        AddHit(pill, action, () => Networking.PacketSender.SendHouseShowOut(id));
    }
}
