/*
 * An image panel for one equipment slot that stores its slot index, takes mouse input and accepts
 * every offered drag-and-drop package unchecked.
 */
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.DragDrop;

namespace Intersect.Client.Interface.Game.Character;

public class EquipmentSlotPanel : ImagePanel
{
    public int EquipIndex { get; }

    public EquipmentSlotPanel(Base parent, int equipIndex) : base(parent, $"EquipSlot{equipIndex}")
    {
        EquipIndex = equipIndex;
        MouseInputEnabled = true;
    }

    public override bool DragAndDrop_CanAcceptPackage(Package package)
    {
        return true;
    }
}
