/*
 * Keeps a short, shared list of feedback entries and draws them each frame as a stack of panels
 * above the local player's body. The entries are item pickups, crafted items with a quality tag,
 * profession experience gains and completed set announcements. The On* methods add entries, while
 * Draw ages, fades, prunes and lays them out. Pickups and experience arriving within MergeMs of a
 * matching entry are folded into it instead of stacking. Adding past MaxEntries drops the oldest
 * entry. StackHeight reports the height of the visible stack from the same list, using the same
 * expiry rule Draw applies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;
using Intersect.Framework.Core.GameObjects.Items;
using Intersect.Framework.Core.Timing;
using Intersect.Models;
using Intersect.Client.Core;
using Intersect.Client.Framework.Maps;
using Intersect.Client.Localization;

namespace Intersect.Client.Entities;

/// <summary>
///     Feedback de recolte, style jeu d'action : quand le joueur ramasse un objet, son nom et la
///     quantite s'affichent juste au-dessus de lui, un bref instant, pour qu'il voie ce qu'il a
///     cueilli sans ouvrir l'inventaire, puis le texte s'efface tout seul.
/// </summary>
public static class LootFeedback
{
    /// <summary>
    /// One row of the stack. Which fields are set decides what it shows: Title for a set
    /// announcement, Item for a pickup or craft, and otherwise Profession for experience. Quantity
    /// and ShownAt stay mutable so merges can update them in place.
    /// </summary>
    private sealed class Entry
    {
        public ItemDescriptor? Item { get; init; }

        public long Quantity { get; set; }

        /// <summary>
        /// Timing.Global milliseconds. The age (now - ShownAt) drives fade-in, fade-out and expiry,
        /// and Draw pushes it forward while the interface is hidden.
        /// </summary>
        public long ShownAt { get; set; }

        /// <summary>
        /// A non-null Tag marks craft and set entries. OnPickup never merges into a tagged entry,
        /// so those always keep their own row.
        /// </summary>
        public string? Tag { get; init; }

        public Color TagColor { get; init; } = Color.White;

        public int Rarity { get; init; }

        public string? Title { get; init; }

        public string? IconName { get; init; }

        /// <summary>
        /// Stays -1 on item and set entries; only experience reminders set a profession here.
        /// </summary>
        public int Profession { get; init; } = -1;

        /// <summary>
        /// Lifetime in milliseconds before Draw removes the entry. Fade-out starts FadeOutMs before
        /// it ends, so a 2200 ms entry begins fading at age 1750.
        /// </summary>
        public long Duration { get; init; } = 2200;
    }

    private static readonly Color Gold = new(255, 245, 190, 90);

    private static readonly Color QuantityColor = new(255, 242, 242, 242);

    private static readonly Color DefaultNameColor = new(255, 196, 204, 220);

    /// <summary>
    /// Kept oldest first. Index 0 is what the cap removes, and Draw walks it from the end so the
    /// newest entry takes the row nearest the head.
    /// </summary>
    private static readonly List<Entry> Entries = [];

    /// <summary>
    ///     Panoplie completee : l'annonce reste plus longtemps a l'ecran, le
    ///     moment merite qu'on le lise, pas qu'on le manque par reflexe.
    /// </summary>
    private const long PanoplieShownMs = 4000;

    /// <summary>
    /// A set announcement is never merged. Its Title replaces both the quantity prefix and the item
    /// name, is drawn in gold, and its icon comes from IconName.
    /// </summary>
    public static void OnPanoplie(string name, string icon, string bonus)
    {
        Entries.Add(
            new Entry
            {
                Title = name,
                IconName = icon,
                Tag = bonus,
                TagColor = Gold,
                ShownAt = Timing.Global.Milliseconds,
                Duration = PanoplieShownMs,
            }
        );

        // Entries are added one at a time, so a single removal of the oldest entry keeps the list
        // at MaxEntries (4).
        if (Entries.Count > MaxEntries)
        {
            Entries.RemoveAt(0);
        }
    }

    public static void OnCrafted(
        Guid itemId,
        int quantity,
        ItemProperties? properties,
        bool precise
    )
    {
        // Non-positive quantities and unknown item ids produce no feedback at all.
        if (quantity <= 0 || !ItemDescriptor.TryGet(itemId, out var item))
        {
            return;
        }

        var quality = JetDObjet.Qualite(item, properties);
        var tag = default(string?);
        var tagColor = Gold;
        if (quality is { } roll)
        {
            // The nullable roll is shown as a whole percent; for example, a roll of 0.874 becomes
            // Math.Round(87.4) = 87.
            var percent = (int)Math.Round(roll * 100);

            tag = precise ? Strings.CraftedLoot.PreciseRoll.ToString(percent) : Strings.CraftedLoot.Roll.ToString(percent);
            // Precise crafts and perfect rolls both get gold; every other roll is colored by the
            // RollColor bands.
            tagColor = precise || JetDObjet.EstParfait(roll) ? Gold : RollColor(roll);
        }
        else if (precise)
        {
            tag = Strings.CraftedLoot.Precise;
        }

        // With no roll and no precise flag there is nothing to tag, so the craft is handled as a
        // plain pickup, which can merge and also calls Recolte.SurButin.
        if (tag is null)
        {
            OnPickup(itemId, quantity);

            return;
        }
        // Tagged craft entries never merge, and their name color comes from JetDObjet.Rarete
        // rather than the descriptor's own Rarity.
        Entries.Add(
            new Entry
            {
                Item = item,
                Quantity = quantity,
                ShownAt = Timing.Global.Milliseconds,
                Tag = tag,
                TagColor = tagColor,
                Rarity = JetDObjet.Rarete(item, properties),
            }
        );

        if (Entries.Count > MaxEntries)
        {
            Entries.RemoveAt(0);
        }
    }

    /// <summary>
    ///     Le jet etiquette en clair : or pour la qualite maximale, vert pour un jet
    ///     bien roule, gris-bleu pale pour un jet moyen et plus terne pour un jet faible.
    /// </summary>
    public static Color RollColor(double quality) => quality switch
    {
        >= 0.9999 => Gold,
        >= 0.7 => new Color(255, 142, 214, 124),
        >= 0.35 => new Color(255, 196, 204, 220),
        _ => new Color(255, 150, 160, 182),
    };

    public static void OnPickup(Guid itemId, int quantity)
    {
        if (quantity <= 0 || !ItemDescriptor.TryGet(itemId, out var item))
        {
            return;
        }

        // La quete de recolte se leve ici, la ou l'objet entre effectivement dans
        // l'inventaire, a la sensation du ramassage pres.
        Recolte.SurButin(itemId);

        var now = Timing.Global.Milliseconds;

        // Finds the oldest untagged entry for the same item that is younger than MergeMs. For
        // example, a pickup at 1000 ms and another at 1800 ms has age 800 < 1200, so the
        // quantities add up.
        var last = Entries.FirstOrDefault(entry => entry.Item?.Id == itemId
                                                && entry.Tag is null
                                                && now - entry.ShownAt < MergeMs);

        if (last is not null)
        {
            last.Quantity += quantity;
            // Setting the age to exactly FadeInMs keeps the merged row fully opaque without
            // replaying the slide-in. Because ShownAt moves forward, a steady stream of pickups
            // keeps merging into the same row.
            last.ShownAt = now - FadeInMs;

            return;
        }

        Entries.Add(
            new Entry
            {
                Item = item,
                Quantity = quantity,
                ShownAt = now,
                Rarity = item.Rarity,
            }
        );

        if (Entries.Count > MaxEntries)
        {
            Entries.RemoveAt(0);
        }
    }

    /// <summary>
    ///     Rappel d'XP de metier : un court texte au-dessus du joueur quand l'XP tombe,
    ///     qui se cumule avec le rappel precedent du meme metier.
    /// </summary>
    public static void OnProfessionExperience(int profession, long experience)
    {
        if (experience <= 0 || !Professions.IsValid(profession))
        {
            return;
        }

        var now = Timing.Global.Milliseconds;
        // Matching is by profession number alone, so experience entries for different professions
        // show as separate rows.
        var last = Entries.FirstOrDefault(entry => entry.Profession == profession
                                                && now - entry.ShownAt < MergeMs);

        if (last is not null)
        {
            last.Quantity += experience;
            last.ShownAt = now - FadeInMs;

            return;
        }

        Entries.Add(
            new Entry
            {
                Profession = profession,
                Quantity = experience,
                ShownAt = now,
            }
        );

        if (Entries.Count > MaxEntries)
        {
            Entries.RemoveAt(0);
        }
    }

    private const int TagGap = 10;

    private const int TagFontSize = 11;

    /// <summary>
    /// Loaded lazily on the first Draw that reaches a row. If it stays null, tags are neither
    /// measured nor drawn.
    /// </summary>
    private static IFont? _tagFont;

    private const int IconSize = 32;

    private const int Padding = 3;

    private const int AccentWidth = 2;

    private const int IconGap = 6;

    private const int RowGap = 4;

    private const int HeadGap = 6;

    private const int FontSize = 12;

    private const long ShownMs = 2200;

    private const long FadeInMs = 160;

    private const long FadeOutMs = 450;

    private const long MergeMs = 1200;

    private const int MaxEntries = 4;

    private static IFont? _font;

    /// <summary>
    /// Time of the previous Draw call. Zero means there has been no frame yet, so the first dt is
    /// 0.
    /// </summary>
    private static long _dernierDessin;

    /// <summary>
    ///     Hauteur occupee par la pile des entrees encore visibles, a l'echelle des reperes.
    /// </summary>
    public static int StackHeight()
    {
        var now = Timing.Global.Milliseconds;
        var shown = Entries.Count(entry => now - entry.ShownAt <= entry.Duration);
        // Two visible entries give 6 + 2 × (32 + 6) + 1 × 4 = 86 units, then scaled. An empty
        // stack still reports HeadGap.
        var height = shown == 0 ? HeadGap : HeadGap + shown * (IconSize + Padding * 2) + (shown - 1) * RowGap;

        // Counts with <= Duration, which is the same rule Draw's RemoveAll keeps, so the height
        // matches what is drawn even before pruning.
        return (int)MathF.Round(height * Core.Graphics.ReductionDesReperes);
    }

    /// <summary>
    ///     Les textes se dessinent au-dessus du joueur, dans le monde. Les entrees sont
    ///     remontees d'autant plus haut qu'elles sont anciennes, pour ne jamais se
    ///     recouvrir meme en rafale.
    /// </summary>
    public static void Draw()
    {
        var now = Timing.Global.Milliseconds;
        // Clamped at zero so a backward step in time cannot shrink ages.
        var dt = _dernierDessin == 0 ? 0L : Math.Max(0, now - _dernierDessin);
        _dernierDessin = now;

        if (Interface.Game.BandesDeCinema.InterfaceEscamotee)
        {
            // L'écran fige : le temps sur lequel la disparition anime s'arrête avec
            // lui, sinon l'entrée se volatiliserait sur scène.
            foreach (var entry in Entries)
            {
                // Adding the elapsed time to ShownAt keeps each age constant, so no entry expires
                // or fades while nothing is drawn.
                entry.ShownAt += dt;
            }

            return;
        }

        // La pile est ancree sur le joueur, pas sur l'ecran.
        if (Entries.Count == 0 || Core.Graphics.Renderer is not { } renderer || Globals.Me is not { } me)
        {
            return;
        }

        // Loaded once. If the font is missing, Draw returns before pruning, so the list relies on
        // the MaxEntries cap alone.
        _font ??= Globals.ContentManager.GetFont("chakrapetch");

        if (_font is null)
        {
            return;
        }

        now = Timing.Global.Milliseconds;

        // Uses > Duration, mirroring StackHeight's <= test.
        Entries.RemoveAll(entry => now - entry.ShownAt > entry.Duration);

        // Zoom is floored at 0.25. texel is one screen pixel in world units, and pixel turns the
        // layout constants into world units scaled by ReductionDesReperes, so panels keep their
        // screen size at any zoom.
        var zoom = Math.Max(0.25f, Core.Graphics.WorldScale);
        var texel = 1f / zoom;
        var pixel = Core.Graphics.ReductionDesReperes / zoom;
        var size = Core.Graphics.TailleDeRepere(FontSize);
        var tagSize = Core.Graphics.TailleDeRepere(TagFontSize);
        var view = Core.Graphics.CurrentView;

        var body = me.BodyWorldPos;
        var center = body.X + (body.Width / 2f);
        var row = (IconSize + Padding * 2) * pixel;
        // The stack's base sits HeadGap units above the top of the player's body box.
        var bottom = body.Y - (HeadGap * pixel);
        var placed = 0;

        for (var i = Entries.Count - 1; i >= 0; i--)
        {
            var entry = Entries[i];
            var age = now - entry.ShownAt;
            // With a 2200 ms duration, age 80 gives alpha 0.5, ages 160 to 1750 give 1, and age
            // 2000 gives 200 / 450 ≈ 0.44.
            var alpha = age < FadeInMs
                ? age / (float)FadeInMs
                : age > entry.Duration - FadeOutMs
                    ? Math.Max(0f, (entry.Duration - age) / (float)FadeOutMs)
                    : 1f;
            // During fade-in the row is offset by up to 8 units and eases back to its slot by age
            // FadeInMs.
            var lift = age < FadeInMs ? (1f - (age / (float)FadeInMs)) * 8f * pixel : 0;

            var item = entry.Item;
            // Items show "+N ", experience shows "+N" followed by the experience label, and set
            // announcements show no prefix.
            var prefix = entry.Title is null
                ? item is not null ? $"+{entry.Quantity} " : $"+{entry.Quantity} {Strings.Professions.Exp} "
                : string.Empty;
            var name = entry.Title ?? (item is null ? Professions.Name(entry.Profession) : item.Name);
            var prefixWidth = renderer.MeasureText(prefix, _font, size, texel);
            var nameWidth = renderer.MeasureText(name, _font, size, texel);
            _tagFont ??= Globals.ContentManager.GetFont("rajdhanibold");

            // L'étiquette ne se mesure que quand elle a vraiment une police pour être
            // tracée.
            var tagWidth = entry.Tag is not null && _tagFont is not null
                ? (10f * pixel) + renderer.MeasureText(entry.Tag, _tagFont, tagSize, texel).X
                : 0f;

            // The fixed part is 2 + 3 + 32 + 6 + 3 = 46 units of accent, padding, icon and gap,
            // plus the measured text; the panel is centered on the body's horizontal center.
            var width = (AccentWidth + Padding + IconSize + IconGap + Padding) * pixel
                      + (prefixWidth.X + nameWidth.X + tagWidth);
            var left = Snap(center - (width / 2f), view.X, zoom);
            // For row k: bottom − (k + 1) × row − k × RowGap. At pixel 1, row 0 starts 38 units
            // above the base and row 1 starts 80 units above it.
            var top = Snap(bottom - ((placed + 1) * row) - (placed * RowGap * pixel) + lift, view.Y, zoom);

            var iconColor = item?.Color ?? Color.White;
            // Color precedence: set entries are gold, experience uses the profession tint, and
            // items use their rarity color when one exists and is not default, else
            // DefaultNameColor.
            var textColor =
                entry.Title is not null
                    ? Gold
                    : item is null
                        ? Professions.Tint(entry.Profession)
                        : CustomColors.Items.Rarities.TryGetValue(entry.Rarity, out var rarityColor) &&
                          rarityColor != default
                            ? rarityColor
                            : DefaultNameColor;

            // The dark panel background peaks at alpha 200, so it stays slightly see-through even
            // when fully faded in.
            Graphics.DrawGameTexture(
                renderer.WhitePixel,
                new FloatRect(0, 0, 1, 1),
                new FloatRect(left, top, width, row),
                new Color((int)(200 * alpha), 11, 14, 23)
            );

            // A thin accent bar on the left edge repeats the name color at full fade alpha.
            Graphics.DrawGameTexture(
                renderer.WhitePixel,
                new FloatRect(0, 0, 1, 1),
                new FloatRect(left, top, AccentWidth * pixel, row),
                new Color((int)(255 * alpha), textColor.R, textColor.G, textColor.B)
            );

            var contentX = left + (AccentWidth + Padding) * pixel;
            var contentY = top + (Padding * pixel);

            // An explicit IconName wins; otherwise the item icon is used, or the profession icon
            // for experience.
            var iconName = entry.IconName ?? (item is not null ? item.Icon : Professions.Icon(entry.Profession));
            var icon = Globals.ContentManager.GetTexture(TextureType.Item, iconName);

            if (icon is not null && icon.Width > 0 && icon.Height > 0)
            {
                // The source is frame × full height, so an icon wider than tall shows only its
                // leftmost square.
                var frame = Math.Min(icon.Width, icon.Height);

                Graphics.DrawGameTexture(
                    icon,
                    new FloatRect(0, 0, frame, icon.Height),
                    new FloatRect(contentX, contentY, IconSize * pixel, IconSize * pixel),
                    new Color((int)(iconColor.A * alpha), iconColor.R, iconColor.G, iconColor.B)
                );
            }

            var textX = contentX + (IconSize + IconGap) * pixel;
            // The text line is centered vertically on the panel using the measured height of the
            // name.
            var textY = Snap(top + ((row - nameWidth.Y) / 2f), view.Y, zoom);

            DrawText(
                renderer,
                prefix,
                textX,
                textY,
                texel,
                QuantityColor,
                alpha,
                null,
                size
            );

            // The name starts right after the measured prefix, snapped separately so it lands on a
            // whole screen pixel.
            DrawText(
                renderer,
                name,
                Snap(textX + prefixWidth.X, view.X, zoom),
                textY,
                texel,
                textColor,
                alpha,
                null,
                size
            );

            // Drawn only when tagWidth was measured. The 10-unit gap here matches the 10 units
            // added to tagWidth, so the tag fits inside the panel.
            if (tagWidth > 0f && _tagFont is not null)
            {
                var tagSizeV = renderer.MeasureText(entry.Tag!, _tagFont, tagSize, texel);
                var tagY = Snap(top + ((row - tagSizeV.Y) / 2f), view.Y, zoom);
                var tagX = Snap(textX + prefixWidth.X + nameWidth.X + 10f * pixel, view.X, zoom);

                DrawText(renderer, entry.Tag!, tagX, tagY, texel, entry.TagColor, alpha, _tagFont, tagSize);
            }

            placed++;
        }
    }

    /// <summary>
    /// Each string is drawn twice: a black shadow shifted by one pixel argument, then the colored
    /// text. Draw passes texel here, so the shadow sits one screen pixel down-right. World
    /// coordinates become screen coordinates by subtracting the view origin.
    /// </summary>
    private static void DrawText(
        GameRenderer renderer,
        string text,
        float x,
        float y,
        float pixel,
        Color color,
        float alpha,
        IFont? font = null,
        int size = FontSize)
    {
        var view = Core.Graphics.CurrentView;
        var viewport = new FloatRect(0, 0, renderer.ScreenWidth, renderer.ScreenHeight);
        // Callers reach this only after Draw has checked _font for null, so the fallback always
        // has a font.
        font ??= _font!;

        // The shadow's alpha is capped at 180 so it stays softer than the text as both fade.
        renderer.DrawString(
            text,
            font,
            size,
            x + pixel - view.X,
            y + pixel - view.Y,
            pixel,
            new Color((int)(180 * alpha), 0, 0, 0),
            true,
            null,
            viewport
        );

        renderer.DrawString(
            text,
            font,
            size,
            x - view.X,
            y - view.Y,
            pixel,
            new Color((int)(255 * alpha), color.R, color.G, color.B),
            true,
            null,
            viewport
        );
    }

    /// <summary>
    ///     Fait converger sur une frontiere du pixel-ecran reel, pour que les textes
    ///     n'oscillent pas d'un pixel avec la camera.
    /// </summary>
    private static float Snap(float world, float viewOrigin, float zoom) =>
        viewOrigin + (MathF.Round((world - viewOrigin) * zoom) / zoom);
}
