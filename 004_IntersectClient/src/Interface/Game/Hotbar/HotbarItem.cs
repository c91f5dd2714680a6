using Intersect.Client.Framework.Gwen.Control;

namespace Intersect.Client.Interface.Game.Hotbar;

/// <summary>A case of the hotbar: what is dropped on it is bound to its index.</summary>
public partial class HotbarItem : ImagePanel
{
    public HotbarItem(Base parent, int slotIndex) : base(parent, $"HotbarItem{slotIndex}")
    {
        SlotIndex = slotIndex;
    }

    /// <summary>The case's index in the player's hotbar.</summary>
    public int SlotIndex { get; }
}
