/*
 * Renders one strip under the key bindings. It shows the Hint in dim text, or, whenever Notice is
 * non-empty, a veiled highlight with an orange left bar, an alert icon and the notice text in the
 * hint's place.
 */
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Gwen;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Interface.Game.EntityPanel;
using Skin = Intersect.Client.Framework.Gwen.Skin;

namespace Intersect.Client.Interface.Shared;

/// <summary>
/// Strip below the key bindings: a hint, or a highlighted notice when one is set.
/// </summary>
internal sealed class OptionsKeyNotice : Base
{
    public string Hint { get; set; } = string.Empty;

    public OptionsKeyNotice(Base parent, string name) : base(parent, name)
    {
        MouseInputEnabled = false;
    }

    public string Notice { get; set; }

    protected override void Render(Skin.Base skin)
    {
        var renderer = skin.Renderer;
        if (string.IsNullOrEmpty(Notice))
        {
            GalvoriaHud.TextLeft(renderer, OptionsStyle.Body, 10, Hint, 14, 0, Height, OptionsStyle.Dim, false);
            return;
        }

        // The veil covers the whole strip. The bar is 3 pixels wide and full height, and the
        // notice text starts at x 40, to the right of the icon.
        GalvoriaHud.Draw(renderer, OptionsStyle.Texture("galvoria_menu_survol.png"), 0, 0, Width, Height, OptionsStyle.NoticeVeil, 0f, 0f, 1f, 1f);
        renderer.DrawColor = OptionsStyle.Orange;
        renderer.DrawFilledRect(new Rectangle(0, 0, 3, Height));
        OptionsStyle.Draw(renderer, "galvoria_option_alerte.png", 14, Height / 2 - 9, GalvoriaHud.White);
        GalvoriaHud.TextLeft(renderer, OptionsStyle.Body, 10, Notice, 40, 0, Height, OptionsStyle.Label, false);
    }
}
