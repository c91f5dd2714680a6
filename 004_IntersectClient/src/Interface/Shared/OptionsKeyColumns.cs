/*
 * Draws three capitalized, dimmed captions across the top of the key binding sheet. The action
 * caption sits at the left edge, and the two key captions are centered over their columns, which
 * are positioned from SheetWidth on each render.
 */
using Intersect.Client.Framework.Gwen;
using Intersect.Client.Framework.Gwen.Control;
using Skin = Intersect.Client.Framework.Gwen.Skin;

namespace Intersect.Client.Interface.Shared;

/// <summary>
/// Column captions above the key binding rows: the action, then the primary and secondary keys.
/// </summary>
internal sealed class OptionsKeyColumns : Base
{
    public string Action { get; set; } = string.Empty;

    public string Primary { get; set; } = string.Empty;

    public string Secondary { get; set; } = string.Empty;

    public OptionsKeyColumns(Base parent, string name) : base(parent, name)
    {
        MouseInputEnabled = false;
    }

    public int SheetWidth { get; set; }

    protected override void Render(Skin.Base skin)
    {
        var renderer = skin.Renderer;
        var right = SheetWidth - 16;
        OptionsStyle.Caps(renderer, Action, 16, 0, Height, OptionsStyle.Dim);
        // Both centers are measured back from a 16-pixel right inset. With SheetWidth 600, right
        // is 584, so the primary caption centers at 388 and the secondary at 522.
        Centered(renderer, Primary, right - 248 - 10 + 62);
        Centered(renderer, Secondary, right - 62);
    }

    private void Centered(Framework.Gwen.Renderer.Base renderer, string text, int center)
    {
        var width = OptionsStyle.CapsWidth(renderer, text);
        OptionsStyle.Caps(renderer, text, center - width / 2, 0, Height, OptionsStyle.Dim);
    }
}
