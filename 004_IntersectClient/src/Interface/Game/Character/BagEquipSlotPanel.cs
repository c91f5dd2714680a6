/*
 * Gives the panel for one equipped bag the name BagEquipSlot plus its index, lets it take mouse
 * input and accepts any dragged package; it defines no drop handling of its own.
 */
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.DragDrop;
using Intersect.Client.Framework.Gwen.Control.EventArguments;
using Color = Intersect.Color;

namespace Intersect.Client.Interface.Game.Character;

public class BagEquipSlotPanel : ImagePanel
{
    public int BagEquipIndex { get; }

    public BagEquipSlotPanel(Base parent, int bagEquipIndex) : base(parent, $"BagEquipSlot{bagEquipIndex}")
    {
        BagEquipIndex = bagEquipIndex;
        MouseInputEnabled = true;
    }

    public override bool DragAndDrop_CanAcceptPackage(Package package)
    {
        return true;
    }
}
