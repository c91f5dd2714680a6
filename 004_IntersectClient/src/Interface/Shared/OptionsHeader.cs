/*
 * Paints an options page header with no child controls: the title on a 30-pixel line and the
 * description beneath it. Only when DescriptionEnd is non-empty does an icon follow, with that
 * closing text continuing on the description's line. All three strings are read on every render,
 * so a change shows on the next frame.
 */
using Intersect.Client.Framework.Gwen;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Interface.Game.EntityPanel;
using Skin = Intersect.Client.Framework.Gwen.Skin;

namespace Intersect.Client.Interface.Shared;

/// <summary>
/// Title and description at the top of an options page, optionally followed by an icon and
/// a closing piece of description.
/// </summary>
internal sealed class OptionsHeader : Base
{
    public string Title { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public string DescriptionEnd { get; set; } = string.Empty;

    public OptionsHeader(Base parent, string name) : base(parent, name)
    {
        MouseInputEnabled = false;
    }

    protected override void Render(Skin.Base skin)
    {
        var renderer = skin.Renderer;
        GalvoriaHud.TextLeft(renderer, OptionsStyle.Strong, 14, Title, 2, 0, 30, OptionsStyle.White, true);
        GalvoriaHud.TextLeft(renderer, OptionsStyle.Body, 10, Description, 2, 26, 22, OptionsStyle.Soft, false);
        if (string.IsNullOrEmpty(DescriptionEnd))
        {
            return;
        }

        // The icon starts 6 pixels past the measured description. For a description 100 pixels
        // wide, it sits at x 108 and the closing text at 128.
        var iconX = 2 + GalvoriaHud.Measure(renderer, OptionsStyle.Body, 10, Description).X + 6;
        OptionsStyle.Draw(renderer, "galvoria_option_relance.png", iconX, 29, OptionsStyle.Glyph);
        GalvoriaHud.TextLeft(renderer, OptionsStyle.Body, 10, DescriptionEnd, iconX + 20, 26, 22, OptionsStyle.Soft, false);
    }
}
