/*
 * Draws the menu's character selection and character creation screens and registers their click
 * regions. Each screen fades with its own alpha and returns early once that alpha is near zero; it
 * enables hits only while it is the current screen and registers regions through Hit under ids
 * such as "slot:n", "class:n", "outfit:n" and "create:submit". When the selected class has creator
 * bodies, creation switches into creator mode: the class list shows hairstyles, and the outfit row
 * becomes hair colour and skin swatches. NearestBody then maps the chosen hairstyle, colour and
 * skin to the closest sprite sheet. OnCreatorClick routes creator ids through Choose, which wraps
 * indices and records the change time.
 */
using Intersect.Client.Core;
using Intersect.Client.Entities;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.Database;
using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;
using Intersect.Client.Localization;
using Intersect.Client.Networking;
using Intersect.Configuration;
using Intersect.Framework.Core.GameObjects.PlayerClass;

namespace Intersect.Client.Interface.Menu;

internal sealed partial class MenuScene : System.IDisposable
{
    /// <summary>
    /// Draws the selection panel: the slot strip, then either an empty-state prompt to create a
    /// warrior or the fiche for CurrentPreview with its play, delete and logout actions.
    /// </summary>
    private void DrawSelection(long now)
    {
        var alpha = _selectionAlpha.Value(now);
        // Near-zero alpha means the panel is faded out, so nothing is drawn and no hit regions are
        // registered.
        if (alpha <= 0.001f)
        {
            return;
        }

        // During a cross-fade this panel keeps drawing, but _hitsEnabled is false unless selection
        // is the current screen.
        _hitsEnabled = _screen == MenuScreen.Selection;
        // At a slide value of 1 the panel sits at x 1060; at 0.5 it is shifted right by half of
        // PanelPadX, so it slides in from the right as _ficheSlide rises.
        var panelX = 1060f + (1f - _ficheSlide.Value(now)) * PanelPadX;
        var panelY = 404f + Middle;
        var busy = _busyScreen == MenuScreen.Selection;

        // The slot strip sits 104 units above the kicker, so the two panel branches share one
        // layout.
        DrawSlots(panelX, panelY - 104f, alpha);

        if (CurrentPreview is not { } preview)
        {
            // No warrior yet: a fiche with nothing in it would read as broken.
            Kicker(Strings.MenuScene.EmptyKicker, panelX, panelY, alpha);
            MenuDraw.Text(
                MenuDraw.Upper(Strings.MenuScene.EmptyTitle),
                MenuFont.Saira,
                104f,
                panelX,
                panelY + 24f,
                MenuDraw.Alpha(MenuDraw.White, alpha),
                MenuAlign.Left,
                0.005f,
                104f * 0.88f
            );
            // Line height is 0.88 of the 104 font size, so the paragraph starts at panelY + 24 +
            // 91.52 + 8.
            var lines = panelY + 24f + 104f * 0.88f + 8f;
            // The paragraph's return value is used as its height, so everything below follows the
            // wrapped text; another 36 units are added as a gap.
            lines += MenuDraw.Paragraph(
                    Strings.MenuScene.EmptyText,
                    MenuFont.ChakraMedium,
                    21f,
                    panelX,
                    lines,
                    560f,
                    21f * 1.45f,
                    MenuDraw.Alpha(MenuDraw.Mist, alpha)
                ) +
                36f;
            // The button stays enabled while this screen is the busy one even though the client
            // waits on the server, so its busy charge can still be drawn.
            Cta(
                "select:create",
                panelX,
                lines,
                460f,
                76f,
                Strings.MenuScene.CreateWarrior,
                38f,
                alpha,
                now,
                !Globals.WaitingOnServer || busy,
                busy ? BusyCharge(now) : 0f
            );
            // Skips past the 76-unit button and a 29-unit gap.
            lines += 76f + 29f;
            BackButton("select:logout", Strings.MenuScene.Logout, panelX, lines + 1f, alpha);
            return;
        }

        // The lookup can return null, so the class name and technique below fall back or are
        // skipped.
        var entry = ClassInfoFor(preview.Class);

        Kicker(Strings.MenuScene.YourWarrior, panelX, panelY, alpha);

        // A 9-character name stays at 132; a 10-character name drops to 96 so it fits the panel.
        var nameSize = preview.Name.Length > 9 ? 96f : 132f;
        MenuDraw.Text(
            MenuDraw.Upper(preview.Name),
            MenuFont.Saira,
            nameSize,
            panelX,
            panelY + 24f,
            MenuDraw.Alpha(MenuDraw.White, alpha),
            MenuAlign.Left,
            0.005f,
            nameSize * 0.88f
        );
        // With a size of 132, y = panelY + 24 + 116.16 + 8, just under the name's line box.
        var y = panelY + 24f + nameSize * 0.88f + 8f;

        // Class name in caps, then the level in its gold badge.
        var className = entry?.Name ?? preview.Class;
        // The returned width is used to place the level badge right after the class name.
        var nameWidth = MenuDraw.Text(
            MenuDraw.Upper(className),
            MenuFont.Saira,
            34f,
            panelX,
            y + 0.5f,
            MenuDraw.Alpha(MenuDraw.Mist, alpha),
            MenuAlign.Left,
            0.06f,
            34f
        );
        // LevelShort is formatted with the level, so the badge shows a short level label.
        var badge = Strings.MenuScene.LevelShort.ToString(preview.Level);
        var badgeText = MenuDraw.Measure(badge, MenuFont.Saira, 22f, 0.08f).Width;
        // The 24 units are 12 of padding on each side, since the text is drawn at badgeX + 12; 22
        // * 0.08 adds one character's tracking.
        var badgeWidth = badgeText + 24f + 22f * 0.08f;
        // The badge starts after the name, its trailing tracking (34 * 0.06 = 2.04) and a LabelPx
        // gap.
        var badgeX = panelX + nameWidth + 34f * 0.06f + LabelPx;
        MenuDraw.Bevel(badgeX, y, badgeWidth, 35f, 8f, MenuDraw.Alpha(MenuDraw.Gold, alpha));
        MenuDraw.Text(
            badge,
            MenuFont.Saira,
            22f,
            badgeX + 12f,
            y + 7f,
            MenuDraw.Alpha(MenuDraw.Night, alpha),
            MenuAlign.Left,
            0.08f,
            22f
        );
        // Skips past the 35-unit badge and a 32-unit gap.
        y += 35f + 32f;

        // Last position, tier, then the signature.
        var last = MenuLastPlaces.Get(preview.Id);
        // A missing or blank stored place shows the UnknownPlace string.
        var place = string.IsNullOrWhiteSpace(last) ? Strings.MenuScene.UnknownPlace.ToString() : last;
        var x = panelX;

        // Fact returns its width, so each fact starts 38 units after the previous one ends.
        x += Fact(Strings.MenuScene.LastPosition, place, x, y, alpha) + 38f;
        x += Fact(Strings.MenuScene.Tier, TierOf(preview.Level), x, y, alpha) + 38f;

        // The technique fact appears only when the class entry exists and its technique is not
        // blank.
        if (!string.IsNullOrWhiteSpace(entry?.Technique))
        {
            Fact(Strings.MenuScene.SignatureTechnique, entry.Technique, x, y, alpha);
        }

        // Moves past the fact row and a 40-unit gap.
        y += 48.2f + 40f;

        // Play, then Delete left beside Logout.
        Cta(
            "select:play",
            panelX,
            y,
            460f,
            76f,
            Strings.MenuScene.Play,
            38f,
            alpha,
            now,
            !Globals.WaitingOnServer,
            0f
        );
        // Skips past the 76-unit play button, plus 5 and 24 units of spacing.
        y += 76f + 5f + 24f;

        // The delete button's width is its upper-cased label width plus 48 units of padding, 11 *
        // 0.12 of tracking and 2 units of slack.
        var deleteWidth = MenuDraw.Measure(MenuDraw.Upper(Strings.MenuScene.Delete), MenuFont.Saira, 22f, 0.06f)
                              .Width +
                          48f +
                          11f * 0.12f +
                          2f;
        Hollow(
            "select:delete",
            panelX,
            y,
            deleteWidth,
            48f,
            Strings.MenuScene.Delete,
            22f,
            alpha,
            SwatchCut,
            danger: true
        );
        // Logout sits 30 units right of the delete button and is nudged down by LabelPx to line up
        // with it.
        BackButton("select:logout", Strings.MenuScene.Logout, panelX + deleteWidth + 30f, y + LabelPx, alpha);
    }

    /// <summary>
    /// Lays out one slot per preview across a fixed 460-unit strip; nothing is drawn when there are
    /// zero or one previews.
    /// </summary>
    private void DrawSlots(float x, float y, float alpha)
    {
        if (_previews.Length <= 1 || alpha <= 0.001f)
        {
            return;
        }

        // Slots share 460 units minus 10-unit gaps; with 3 previews each slot is (460 - 20) / 3 ≈
        // 146.7 units wide.
        var slot = (460f - 10f * (_previews.Length - 1)) / _previews.Length;
        // Clamping keeps an out-of-range _previewIndex from leaving every slot unmarked.
        var current = Math.Clamp(_previewIndex, 0, _previews.Length - 1);

        Label(Strings.MenuScene.SlotsLabel, x, y - 24f, alpha, null, 0.18f);

        for (var index = 0; index < _previews.Length; index++)
        {
            var preview = _previews[index];
            var id = $"slot:{index}";
            var sx = x + index * (slot + 10f);
            var chosen = index == current;
            var hovered = IsHovered(id);

            // The chosen slot gets an orange-tinted fill; the others get a dark translucent one.
            MenuDraw.Bevel(
                sx,
                y,
                slot,
                64f,
                10f,
                chosen ? MenuDraw.Rgba(255, 122, 26, 0.16f * alpha) : MenuDraw.Rgba(10, 13, 22, 0.55f * alpha)
            );
            // For the outline, the chosen state wins over hover, and hover wins over the plain
            // faint border.
            MenuDraw.BevelOutline(
                sx,
                y,
                slot,
                64f,
                10f,
                chosen
                    ? MenuDraw.Alpha(MenuDraw.KiLight, alpha)
                    : hovered
                        ? MenuDraw.Rgba(255, 172, 82, 0.6f * alpha)
                        : MenuDraw.Rgba(255, 255, 255, 0.18f * alpha),
                1f
            );

            // A preview with an empty id is a free slot, which shows the centred SlotCreate label
            // instead of a name.
            if (preview.Id == Guid.Empty)
            {
                MenuDraw.Text(
                    MenuDraw.Upper(Strings.MenuScene.SlotCreate),
                    MenuFont.Saira,
                    20f,
                    sx + slot / 2f,
                    y,
                    MenuDraw.Alpha(hovered ? MenuDraw.KiLight : MenuDraw.Steel, alpha),
                    MenuAlign.Center,
                    0.06f,
                    64f
                );
            }
            else
            {
                // Size the name to the slot so a long one cannot bleed into the next.
                var nameText = MenuDraw.Upper(preview.Name);
                // Shrinks the font in steps of 2 from 22 until the name fits slot - 28; it stops
                // at 14 even if the name is still wider.
                var nameSize = 22f;
                while (nameSize > 14f &&
                       MenuDraw.Measure(nameText, MenuFont.Saira, nameSize, 0.02f).Width > slot - 28f)
                {
                    nameSize -= 2f;
                }

                MenuDraw.Text(
                    nameText,
                    MenuFont.Saira, 
                    nameSize,
                    sx + SwatchGap,
                    y + SwatchCut,
                    MenuDraw.Alpha(chosen || hovered ? MenuDraw.White : MenuDraw.Mist, alpha),
                    MenuAlign.Left,
                    0.02f,
                    22f
                );
                MenuDraw.Text(
                    Strings.MenuScene.LevelShort.ToString(preview.Level),
                    MenuFont.Chakra, 
                    LabelPx,
                    sx + SwatchGap,
                    y + 24f + 14f,
                    MenuDraw.Alpha(chosen ? MenuDraw.Gold : MenuDraw.Mist, alpha),
                    MenuAlign.Left,
                    0f,
                    LabelPx
                );
            }

            // The whole 64-unit-high slot is clickable under "slot:index".
            Hit(id, sx, y, slot, 64f);
        }
    }

    /// <summary>
    /// Draws the creation screen: the class or hairstyle list, the class details, either the
    /// creator swatches or the outfit row, and the name field with its submit button.
    /// </summary>
    private void DrawCreation(long now)
    {
        var alpha = _creationAlpha.Value(now);
        // An empty class list returns here, because every step below indexes
        // _classes[_classIndex].
        if (alpha <= 0.001f || _classes.Count == 0)
        {
            return;
        }

        _hitsEnabled = _screen == MenuScreen.Creation;

        DrawClassList(now, alpha);
        DrawClassDetails(alpha);
        // In creator mode the hair colour and skin rows replace the outfit row in the same spot.
        if (CreatorMode)
        {
            DrawCreatorChoices(alpha);
        }
        else
        {
            DrawOutfits(alpha);
        }

        DrawCreationValidation(now, alpha);

        BackButton("create:back", Strings.MenuScene.Back, 96f, 950f + Middle + 1f, alpha);
    }

    /// <summary>
    /// Draws the left-hand list behind an animated KiBand highlight; each row has an icon, a name
    /// that slides in and an optional description.
    /// </summary>
    private void DrawClassList(long now, float alpha)
    {
        var top = 300f + Middle;
        KiBand(
            178f,
            top + _classBandY.Value(now),
            _classBandWidth.Value(now),
            SwatchSize,
            alpha,
            now,
            1
        );

        var creator = CreatorMode;

        // The heading over the rows.
        if (creator)
        {
            Label(Strings.MenuScene.Coiffure, 96f, top - 26f, alpha, null, 0.18f);
        }

        // Each row's content comes from HairstyleRow in creator mode or ClassRow otherwise, and
        // both return the same tuple shape.
        var rows = ListRows;
        for (var row = 0; row < rows; row++)
        {
            (string Sprite, string Name, string Description, string Id, bool Chosen) content;
            if (creator)
            {
                content = HairstyleRow(row);
            }
            else
            {
                content = ClassRow(row);
            }

            var sprite = content.Sprite;
            var name = content.Name;
            var small = content.Description;
            var id = content.Id;
            var chosen = content.Chosen;

            var y = top + row * ClassRowHeight;
            // Centres the 64-unit icon box vertically inside the row.
            var iy = y + (ClassRowHeight - 64f) / 2f;
            var ramp = SlotRamp;
            // The ramp backdrop is optional; without it, only the outline is drawn.
            if (ramp is not null)
            {
                // This call goes straight to the renderer, so positions and sizes are multiplied
                // by MenuDraw.Scale here.
                MenuDraw.Renderer.DrawTexture(
                    ramp,
                    0f,
                    0f,
                    1f,
                    256f,
                    96f * MenuDraw.Scale,
                    iy * MenuDraw.Scale,
                    64f * MenuDraw.Scale,
                    64f * MenuDraw.Scale,
                    MenuDraw.Alpha(Color.White, alpha)
                );
            }

            // The chosen row gets two outlines: a soft ring one unit outside and a KiLight border
            // on the box.
            if (chosen)
            {
                OutlineRect(
                    95f,
                    iy - 1f,
                    66f,
                    66f,
                    MenuDraw.Rgba(255, 172, 82, 0.45f * alpha),
                    1f
                );
                OutlineRect(
                    96f,
                    iy,
                    64f,
                    64f,
                    MenuDraw.Alpha(MenuDraw.KiLight, alpha),
                    1f
                );
            }
            else
            {
                OutlineRect(
                    96f,
                    iy,
                    64f,
                    64f,
                    MenuDraw.Rgba(255, 255, 255, 0.14f * alpha),
                    1f
                );
            }

            // Uses the head crop of the row's sprite when one exists; the crop is drawn as a
            // square using its width for both sides.
            if (sprite is not null && MenuCharacterStage.HeadCrop(sprite) is { } direction)
            {
                DrawPixelArt(
                    direction.Texture,
                    101f,
                    iy + 5f,
                    54f,
                    54f,
                    alpha,
                    direction.X,
                    direction.Y,
                    direction.Width,
                    direction.Width
                );
            }
            else
            {
                // A "?" stands in when a row has no sprite or no crop, for example a hairstyle
                // with no matching body.
                MenuDraw.Text(
                    "?",
                    MenuFont.Saira,
                    30f,
                    128f,
                    iy,
                    MenuDraw.Alpha(MenuDraw.Steel, alpha),
                    MenuAlign.Center,
                    0f,
                    64f
                );
            }

            // The name glides from the left border to the row's own place as
            // it appears, and settles there; shown from the start it stays put.
            var nameX = 192f + (row < _classShift.Length ? _classShift[row].Value(now) : 0f);
            // Chosen rows use Night text; other rows are white when hovered and a 76% grey
            // otherwise.
            var color = chosen ? MenuDraw.Alpha(MenuDraw.Night, alpha) :
                    IsHovered(id) ? MenuDraw.Alpha(MenuDraw.White, alpha) : MenuDraw.Rgba(242, 242, 242, 0.76f * alpha);

            // Name and description centred together in the row; a lone name is centred by itself.
            var pair = small.Length > 0 ? 52f : 34f;
            // 52 is the 39-unit offset to the description plus its 13-unit height; a row with only
            // a name centres just its 34 units.
            var nameY = y + (ClassRowHeight - pair) / 2f;
            MenuDraw.Text(MenuDraw.Upper(name), MenuFont.Saira, 34f, nameX, nameY, color, MenuAlign.Left, 0.01f, 34f);
            MenuDraw.Text(
                MenuDraw.Upper(small),
                MenuFont.Chakra, 
                13f,
                nameX,
                nameY + 39f,
                chosen ? MenuDraw.Rgba(11, 14, 23, 0.72f * alpha) : MenuDraw.Alpha(MenuDraw.Steel, alpha),
                MenuAlign.Left,
                0.14f,
                13f
            );
            // The click region spans 560 units from x 96, covering the icon and the text.
            Hit(id, 96f, y, 560f, ClassRowHeight);
        }
    }

    /// <summary>
    /// Supplies a class row: its sprite, name, short text, a "class:row" id, and whether it is the
    /// selected class.
    /// </summary>
    private (string Sprite, string Name, string Description, string Id, bool Chosen) ClassRow(int row)
    {
        return (
            _classes[row].Sprite,
            _classes[row].Info.Name,
            ClassSmallText(_classes[row]),
            $"class:{row}",
            row == _classIndex
        );
    }

    /// <summary>
    /// Draws the right-hand column at x 1296: title, name, wrapped description, a divider, then the
    /// optional signature technique and passive.
    /// </summary>
    private void DrawClassDetails(float alpha)
    {
        var top = 290f + Middle;
        var entry = _classes[_classIndex];
        var info = entry.Info;

        if (!string.IsNullOrWhiteSpace(info.Title))
        {
            Kicker(info.Title, 1296f, top, alpha);
        }

        // Names longer than 12 characters drop from 96 to 76.
        var nameSize = info.Name.Length > 12 ? 76f : 96f;
        MenuDraw.Text(
            MenuDraw.Upper(info.Name),
            MenuFont.Saira,
            nameSize,
            1296f,
            top + 24f,
            MenuDraw.Alpha(MenuDraw.White, alpha),
            MenuAlign.Left,
            0.005f,
            nameSize * 0.92f
        );

        var y = top + 24f + nameSize * 0.92f + 14f;
        var lines = MenuDraw.Wrap(info.Text, MenuFont.ChakraMedium, 20f, 560f);
        // Wrapped lines are placed 29 units apart.
        for (var line = 0; line < lines.Count; line++)
        {
            MenuDraw.Text(
                lines[line],
                MenuFont.ChakraMedium, 
                20f,
                1296f,
                y + line * 29,
                MenuDraw.Alpha(MenuDraw.Mist, alpha),
                MenuAlign.Left,
                0f,
                29f
            );
        }

        // At least 87 units (three lines) are reserved, so the divider does not jump for short
        // texts; one line still gives 87, five lines give 145.
        y += Math.Max(87f, lines.Count * 29) + 24f;
        // The divider is a 1-unit-high horizontal ramp, 560 units wide.
        MenuDraw.HorizontalRamp(
            FadeRightRamp,
            1296f,
            y,
            560f,
            1f,
            MenuDraw.Alpha(Color.White, alpha)
        );
        y += 25f;

        if (!string.IsNullOrWhiteSpace(info.Technique))
        {
            Label(Strings.MenuScene.SignatureTechnique, 1296f, y, alpha, null, 0.2f);
            y += 23f;
            MenuDraw.Text(
                MenuDraw.Upper(info.Technique),
                MenuFont.Saira,
                44f,
                1296f,
                y,
                MenuDraw.Alpha(MenuDraw.Gold, alpha),
                MenuAlign.Left,
                0.02f,
                44f
            );
            y += 70f;
        }

        // Without a passive the column ends after the technique.
        if (string.IsNullOrWhiteSpace(info.Passive))
        {
            return;
        }

        Label(Strings.MenuScene.Passive, 1296f, y, alpha, null, 0.2f);
        y += 23f;
        var passives = MenuDraw.Wrap(info.Passive, MenuFont.ChakraMedium, 20f, 560f);
        for (var line = 0; line < passives.Count; line++)
        {
            MenuDraw.Text(
                passives[line],
                MenuFont.ChakraMedium, 
                20f,
                1296f,
                y + line * 29,
                MenuDraw.Alpha(MenuDraw.White, alpha),
                MenuAlign.Left,
                0f,
                29f
            );
        }
    }

    /// <summary>
    /// Shows one swatch per outfit that also has a colour entry; with fewer than two such pairs
    /// there is nothing to choose, so no row is drawn.
    /// </summary>
    private void DrawOutfits(float alpha)
    {
        var entry = _classes[_classIndex];
        var pairs = Math.Min(entry.Outfits.Count, entry.Info.Colors.Count);
        if (pairs < 2)
        {
            return;
        }

        // Each swatch is split between the cloth colour and the second colour.
        var swatches = entry.Info.Colors.Take(pairs)
            .Select(color => (
                    SwatchColor(color.Cloth, alpha),
                    SwatchColor(color.Second, alpha),
                    color.Name
                )
            )
            .ToArray();
        // The index is clamped so a stale _outfitIndex still marks a swatch inside the row.
        SwatchRow(
            Strings.MenuScene.Outfit,
            "outfit",
            swatches,
            Math.Clamp(_outfitIndex, 0, pairs - 1),
            true,
            _stageX,
            862f + Middle,
            alpha
        );
    }

    /// <summary>
    /// Three swatches take 3 * SwatchSize + 2 * SwatchGap.
    /// </summary>
    private static float SwatchRowWidth(int count)
    {
        return count * SwatchSize + (count - 1) * SwatchGap;
    }

    /// <summary>
    /// Draws a labelled row of swatches centred on centerX, with the chosen swatch raised and named
    /// below; chosenIndex must be a valid index, because the closing name reads
    /// swatches[chosenIndex].
    /// </summary>
    private void SwatchRow(
        string label,
        string idPrefix,
        IReadOnlyList<(Color First, Color Second, string Name)> swatches,
        int chosenIndex,
        bool numbered,
        float centerX,
        float top,
        float alpha
    )
    {
        MenuDraw.Text(
            MenuDraw.Upper(label),
            MenuFont.Chakra, 
            LabelPx,
            centerX,
            top,
            MenuDraw.Alpha(MenuDraw.Mist, alpha),
            MenuAlign.Center,
            0.2f,
            LabelPx
        );

        var y = top + 26f;
        // Starts the row half its width left of the centre.
        var startX = centerX - SwatchRowWidth(swatches.Count) / 2f;
        for (var index = 0; index < swatches.Count; index++)
        {
            var id = $"{idPrefix}:{index}";
            var chosen = index == chosenIndex;
            var x = startX + index * (SwatchSize + SwatchGap);
            // The chosen swatch is lifted 4 units.
            var sy = y - (chosen ? 4 : 0);
            // The glow appears only when the radial texture is available.
            if (chosen && MenuTextures.Radial is { } glow)
            {
                MenuDraw.Texture(
                    glow,
                    x - 18f,
                    sy - 18f,
                    SwatchSize * 1.6f,
                    SwatchSize * 1.6f,
                    MenuDraw.Rgba(255, 122, 26, 0.55f * alpha)
                );
            }

            MenuDraw.Bevel(
                x,
                sy,
                SwatchSize,
                SwatchSize,
                SwatchCut,
                chosen ? MenuDraw.Alpha(MenuDraw.KiLight, alpha) :
                    IsHovered(id) ? MenuDraw.Rgba(255, 172, 82, 0.6f * alpha) :
                    MenuDraw.Rgba(255, 255, 255, 0.24f * alpha)
            );
            // Fills the bevel with the two-colour split, inset by 2 units on each side.
            SplitSwatch(
                x + 2f,
                sy + 2f,
                FieldHeight,
                FieldHeight,
                SwatchCut - 1f,
                swatches[index].First,
                swatches[index].Second
            );

            // Numbers are 1-based and formatted with the invariant culture.
            if (numbered)
            {
                MenuDraw.Text(
                    (index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
                    MenuFont.Chakra, 
                    SwatchCut,
                    x + SwatchSize - 7f,
                    sy + SwatchSize - 17f,
                    MenuDraw.Rgba(255, 255, 255, 0.85f * alpha),
                    MenuAlign.Right,
                    0f,
                    SwatchCut
                );
            }

            // The hit region starts 4 units higher, so it still covers the chosen swatch when it
            // is raised.
            Hit(id, x, y - 4f, SwatchSize, 64f);
        }

        // The chosen one's name, under the row, where the menu keeps reading.
        MenuDraw.Text(
            MenuDraw.Upper(swatches[chosenIndex].Name),
            MenuFont.Saira, 
            30f,
            centerX,
            y + SwatchSize + SwatchCut,
            MenuDraw.Alpha(MenuDraw.White, alpha),
            MenuAlign.Center,
            0.06f,
            30f
        );
    }

    /// <summary>
    /// Fills a square with two colours split along the diagonal, cutting the top-right and
    /// bottom-left corners, in whole screen pixels so the edge stays crisp.
    /// </summary>
    private static void SplitSwatch(
        float x,
        float y,
        float width,
        float height,
        float cut,
        Color first,
        Color second
    )
    {
        // Split along the diagonal, one screen pixel row at a time.
        var left = MathF.Round(x * MenuDraw.Scale);
        // Rounding each edge to screen pixels makes adjacent rows line up exactly.
        var top = MathF.Round(y * MenuDraw.Scale);
        var right = MathF.Round((x + width) * MenuDraw.Scale);
        var bottom = MathF.Round((y + height) * MenuDraw.Scale);
        // One 1-pixel stripe is drawn per screen row.
        var high = (int)(bottom - top);
        // The cut is capped at half the height, so the top and bottom corner cuts never overlap.
        var cutoff = (int)Math.Min(MathF.Round(cut * MenuDraw.Scale), high / 2);
        for (var step = 0; step < high; step++)
        {
            // The cut edge stops the stripes short of the corners, so neither
            // colour ever reaches them.
            var from = left + (step >= high - cutoff ? step - (high - cutoff) + 1 : 0);
            // Top rows end early: row 0 loses cutoff pixels on the right, and row cutoff - 1 loses
            // one; bottom rows likewise start later on the left.
            var to = right - (step < cutoff ? cutoff - step : 0);
            // The split moves from right to left down the rows; with 40 rows, row 0 splits at
            // 0.9875 of the width, so the first colour fills the upper-left triangle. The clamp
            // keeps the split inside the shortened row.
            var split = Math.Clamp(MathF.Round(left + (right - left) * (1f - (step + 0.5f) / high)), from, to);

            // A zero-width segment is skipped.
            if (split > from)
            {
                MenuDraw.ScreenRect(from, top + step, split - from, 1f, first);
            }

            if (to > split)
            {
                MenuDraw.ScreenRect(split, top + step, to - split, 1f, second);
            }
        }
    }

    /// <summary>
    /// Turns a "#RRGGBB" or "RRGGBB" string into a colour; "#FF8000" gives 255, 128, 0. Null, the
    /// wrong length or non-hex text gives mid grey.
    /// </summary>
    private static Color SwatchColor(string hex, float alpha)
    {
        var value = (hex ?? string.Empty).Trim().TrimStart('#');
        // HexNumber parsing does not accept a leading '#', which is why the string is trimmed
        // first.
        if (value.Length != 6 ||
            !int.TryParse(
                value,
                System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture,
                out var packed
            ))
        {
            return MenuDraw.Rgba(128, 128, 128, alpha);
        }

        return MenuDraw.Rgba((packed >> 16) & 255, (packed >> 8) & 255, packed & 255, alpha);
    }

    /// <summary>
    /// Draws the character name field and the create button, both shifted sideways by ShakeOffset
    /// from _creationShakeAt, with any creation error lines underneath.
    /// </summary>
    private void DrawCreationValidation(long now, float alpha)
    {
        var x = 1296f + ShakeOffset(_creationShakeAt, now);
        var y = 858f + Middle;
        var active = _screen == MenuScreen.Creation;
        var entry = _classes[_classIndex];
        Label(Strings.MenuScene.CharacterName, x, y, alpha, null, 0.18f);
        // The field counts as active only while creation is the current screen.
        FieldBox(
            _characterName,
            x,
            y + 23f,
            354f,
            alpha,
            active,
            Strings.MenuScene.CharacterNamePlaceholder
        );

        var busy = _busyScreen == MenuScreen.Creation;
        // Bottom-aligns the 64-unit button with the field; it is enabled by the class's Available
        // flag and shows _busyText while this screen is busy.
        Cta(
            "create:submit",
            x + 354f + 16f,
            y + 23f + FieldHeight - 64f,
            190f,
            64f,
            busy ? _busyText : Strings.MenuScene.Create,
            30f,
            alpha,
            now,
            entry.Available,
            busy ? BusyCharge(now) : 0f
        );

        // Error text wraps at 560 units and starts 10 units below the field.
        DrawErrorLines(ErrorLines(_creationError, 560f), x, y + 23f + FieldHeight + 10f, alpha);
    }

    /// <summary>
    /// The bounds check comes first, so an index past the end means no creator mode rather than an
    /// exception.
    /// </summary>
    private bool CreatorMode => _classIndex < _classes.Count && _classes[_classIndex].Bodies.Count > 0;

    /// <summary>
    /// Builds creator bodies from a class's sprites. It keeps only sprites that
    /// CorpsDuCreateur.TryLire reads, whose keys are all in the choice tables and whose entity
    /// texture loads; it drops repeated triples and sorts the rest. Number keeps the sprite's
    /// original position.
    /// </summary>
    private static List<CreatorBody> CreatorBodies(ClassDescriptor? descriptor)
    {
        if (descriptor is null)
        {
            return [];
        }

        List<CreatorBody> bodies = [];
        HashSet<(int, int, int)> seen = [];
        for (var number = 0; number < descriptor.Sprites.Count; number++)
        {
            // A missing sprite entry gives a null name, which is still handed to TryLire.
            var sprite = descriptor.Sprites[number]?.Sprite;
            if (!CorpsDuCreateur.TryLire(sprite, out var hairstyle, out var hairColor, out var skin))
            {
                continue;
            }

            var body = new CreatorBody(Find(CreatorHairstyles, hairstyle), Find(CreatorHairColors, hairColor), Find(CreatorSkins, skin), number, sprite);
            // Find returns -1 for a key not in its table, so such sheets are skipped.
            if (body.Hairstyle < 0 || body.HairColor < 0 || body.Skin < 0 || GameContentManager.Current.GetTexture(TextureType.Entity, body.Sprite) is null)
            {
                continue;
            }

            // Two sheets that collapse to the same triple would only list a choice twice.
            if (seen.Add((body.Hairstyle, body.HairColor, body.Skin)))
            {
                bodies.Add(body);
            }
        }

        // Sorting by the hairstyle, colour, skin triple gives a stable order that MinBy resolves
        // ties against.
        bodies.Sort((a, b) => (a.Hairstyle, a.HairColor, a.Skin).CompareTo((b.Hairstyle, b.HairColor, b.Skin)));

        int Find(CreatorChoice[] choices, string key)
        {
            // Keys match case-insensitively, and the first matching choice wins.
            return System.Array.FindIndex(choices, choice => string.Equals(choice.Key, key, StringComparison.OrdinalIgnoreCase));
        }

        return bodies;
    }

    /// <summary>
    /// Scores each body by distance with weights 100, 10 and 1. Asking for (2, 1, 0), body (2, 3,
    /// 0) scores 20 and body (1, 1, 0) scores 100, so the first wins; on ties MinBy keeps the
    /// earlier body in sorted order.
    /// </summary>
    private static CreatorBody? NearestBody(CreationClass entry, int hairstyle, int hairColor, int skin)
    {
        return entry.Bodies.Count == 0
            ? null
            : entry.Bodies.MinBy(body => Math.Abs(body.Hairstyle - hairstyle) * 100 + Math.Abs(body.HairColor - hairColor) * 10 + Math.Abs(body.Skin - skin));
    }

    /// <summary>
    /// Resolves the current hairstyle, colour and skin choices to a body.
    /// </summary>
    private CreatorBody? CurrentBody(CreationClass entry) => NearestBody(entry, _hairstyle, _hairColor, _skin);

    /// <summary>
    /// Resets the choices to hairstyle 0, colour 0 and skin 1, and moves the band to the first row;
    /// force is passed through to MoveBand.
    /// </summary>
    private void StartCreator(long now, bool force)
    {
        _hairstyle = 0;
        _hairColor = 0;
        _skin = 1;
        MoveBand(_hairstyle, CreatorHairstyles[_hairstyle].Name(), string.Empty, now, force);
    }

    /// <summary>
    /// Wraps the index into 0..count-1; with count 5, -1 becomes 4 and 7 becomes 2. It returns
    /// false without sound or a timestamp when the choice is unchanged.
    /// </summary>
    private bool Choose(ref int choice, int index, int count, long now)
    {
        var wrapped = ((index % count) + count) % count;
        if (wrapped == choice)
        {
            return false;
        }

        choice = wrapped;
        _materializedAt = now;
        Sound("menu_hover.wav");
        return true;
    }

    /// <summary>
    /// Only an actual change moves the band, so clicking the current hairstyle does nothing.
    /// </summary>
    private void SelectHairstyle(int index, long now)
    {
        if (Choose(ref _hairstyle, index, CreatorHairstyles.Length, now))
        {
            MoveBand(_hairstyle, CreatorHairstyles[_hairstyle].Name(), string.Empty, now, false);
        }
    }

    /// <summary>
    /// Returns true for any "coiffure", "cheveux" or "peau" id with an integer suffix, even when it
    /// is ignored, so the caller stops routing it; other ids return false.
    /// </summary>
    private bool OnCreatorClick(string id, long now)
    {
        var colon = id.IndexOf(':');
        // The prefix is matched exactly, and the text after the colon must parse as an integer.
        if (colon < 0 || id[..colon] is not ("coiffure" or "cheveux" or "peau") || !int.TryParse(id[(colon + 1)..], out var index))
        {
            return false;
        }

        // Only once the creator is actually shown, with a warrior to dress.
        if (_screen != MenuScreen.Creation || !CreatorMode)
        {
            // Claims the click but changes nothing outside the creator.
            return true;
        }

        switch (id[..colon])
        {
            case "coiffure":
                SelectHairstyle(index, now);
                break;
            case "cheveux":
                // Colour and skin changes leave the band in place, since the list rows show
                // hairstyles.
                Choose(ref _hairColor, index, CreatorHairColors.Length, now);
                break;
            case "peau":
                Choose(ref _skin, index, CreatorSkins.Length, now);
                break;
        }

        return true;
    }

    /// <summary>
    /// Previews a hairstyle row with the nearest body for that hairstyle and the current colour and
    /// skin; it shows the sprite only when that body really has this row's hairstyle, otherwise
    /// null, which draws the "?".
    /// </summary>
    private (string Sprite, string Name, string Description, string Id, bool Chosen) HairstyleRow(int row)
    {
        var entry = _classes[_classIndex];
        var body = NearestBody(entry, row, _hairColor, _skin);
        string sprite = null;
        if (body is { } chosenBody && chosenBody.Hairstyle == row)
        {
            sprite = chosenBody.Sprite;
        }

        return (sprite, CreatorHairstyles[row].Name(), string.Empty, $"coiffure:{row}", row == _hairstyle);
    }

    /// <summary>
    /// The hair colour and the skin, with the figure they pick.
    /// </summary>
    private void DrawCreatorChoices(float alpha)
    {
        // The two rows sit side by side with a FieldHeight gap and are centred together on
        // _stageX.
        var hairs = SwatchRowWidth(CreatorHairColors.Length);
        var skin = SwatchRowWidth(CreatorSkins.Length);

        // This is the left edge of the whole group; each row is centred half its own width in from
        // its start.
        var middle = _stageX - ((hairs + FieldHeight + skin) / 2f);
        var top = 862f + Middle;

        SwatchRow(
            Strings.MenuScene.Cheveux,
            "cheveux",
            Shades(CreatorHairColors, alpha),
            _hairColor,
            false,
            middle + hairs / 2f,
            top,
            alpha
        );
        // Only the skin row shows numbers.
        SwatchRow(
            Strings.MenuScene.Peau,
            "peau",
            Shades(CreatorSkins, alpha),
            _skin,
            true,
            middle + hairs + FieldHeight + skin / 2f,
            top,
            alpha
        );
    }

    /// <summary>
    /// Each choice uses its swatch colour for both halves, so the split swatch looks like a solid
    /// colour.
    /// </summary>
    private static (Color First, Color Second, string Name)[] Shades(CreatorChoice[] choices, float alpha)
    {
        return choices.Select(
            choice => (SwatchColor(choice.Swatch, alpha), SwatchColor(choice.Swatch, alpha), choice.Name())
        ).ToArray();
    }
}
