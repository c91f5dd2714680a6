using Intersect.Client.Entities;
using Intersect.Client.Framework.Gwen.Control;

namespace Intersect.Client.Interface.Game.Inventory;

/// <summary>The name plate the window shows above the sprite, drawn with <see cref="NamePlate.DrawInterface"/>.</summary>
public sealed class NamePlatePreview : Base
{
    public NamePlatePreview(Base parent, string name) : base(parent, name)
    {
        MouseInputEnabled = false;
    }

    public NamePlate.Content? Content { get; set; }

    /// <summary>Bottom edge of the plate inside the window.</summary>
    public int PlateBottom { get; set; }

    protected override void Render(Framework.Gwen.Skin.Base skin)
    {
        // The plate is drawn after the base, so it lies on top of anything the base renders.
        base.Render(skin);

        // Read once so a change from another thread between the check and the draw can't pass
        // null.
        var content = Content;
        if (content != null)
        {
            // Centred horizontally; PlateBottom anchors the bottom edge, so the plate grows
            // upward.
            NamePlate.DrawInterface(content, skin.Renderer, Width / 2, PlateBottom);
        }
    }
}
