/*
 * Draws one cell of an equipped bag's contents and turns a drag released from it into a server
 * request. Each slot holds two indices: which equipped bag it belongs to and which position inside
 * that bag it shows. On drop, the slot walks up from the control under the cursor to the first
 * ancestor of a known kind. It then sends a swap, retrieve or use packet built from those indices.
 */
using Intersect.Client.Framework.Gwen;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Control.EventArguments;
using Intersect.Client.Framework.Gwen.DragDrop;
using Intersect.Client.Interface.Game.Hotbar;
using Intersect.Client.Interface.Game.Inventory;

using Color = Intersect.Color;

namespace Intersect.Client.Interface.Game.Character;

public class BagContentSlot : ImagePanel
{
    /// <summary>
    /// Alpha comes first in Intersect.Color, so this is an opaque fill that Render paints behind
    /// the icon.
    /// </summary>
    private static readonly Color BagSlotBgColor = new(255, 190, 120, 60);

    public int BagEquipIndex { get; }
    public int BagSlotIndex { get; }
    public Draggable Icon { get; }

    public BagContentSlot(Base parent, string name, int bagEquipIndex, int bagSlotIndex)
        : base(parent, name)
    {
        BagEquipIndex = bagEquipIndex;
        BagSlotIndex = bagSlotIndex;
        MinimumSize = new Intersect.Point(34, 34);
        Margin = new Margin(4);
        MouseInputEnabled = true;

        Icon = new Draggable(this, "Icon");
        Icon.MinimumSize = new Intersect.Point(32, 32);
        Icon.MouseInputEnabled = true;
        Icon.Alignment = [Alignments.Center];
        // Created hidden, so an empty slot shows only the background square.
        Icon.Hide();
    }

    protected override void Render(Framework.Gwen.Skin.Base skin)
    {
        var bounds = RenderBounds;

        skin.Renderer.DrawColor = BagSlotBgColor;
        // The fill is inset by 3 px on each side, so a 34x34 slot gets a 28x28 fill at (3,3) and
        // leaves the border uncovered.
        skin.Renderer.DrawFilledRect(new Framework.GenericClasses.Rectangle(bounds.X + 3, bounds.Y + 3, bounds.Width - 6, bounds.Height - 6));

        var oldColor = RenderColor;
        // The first argument is alpha, so the base image is drawn at alpha 180 with the slot's own
        // RGB. The stored color is put back right after, so the change lasts only for this draw.
        RenderColor = new Color(180, oldColor.R, oldColor.G, oldColor.B);
        base.Render(skin);
        RenderColor = oldColor;
    }

    public override bool DragAndDrop_CanAcceptPackage(Package package)
    {
        // Accepts any package, whatever it carries.
        return true;
    }

    public override bool DragAndDrop_HandleDrop(Package package, int x, int y)
    {
        // Starts at the deepest control under the cursor and climbs through its parents, so a drop
        // on a child of a slot or panel still counts. The first ancestor that matches one of the
        // four type checks decides the request.
        for (Base? hovered = Interface.FindComponentUnderCursor(); hovered is not null; hovered = hovered.Parent)
        {
            if (hovered is BagContentSlot otherSlot)
            {
                if (otherSlot.BagEquipIndex == BagEquipIndex && otherSlot.BagSlotIndex == BagSlotIndex)
                {
                    // Released on the same bag and position, so nothing is sent and false is
                    // returned.
                    return false;
                }

                // Two different bag cells, possibly in different equipped bags. This slot's
                // indices are sent first and the hovered slot's second.
                Networking.PacketSender.SendSwapEquippedBagSlots(BagEquipIndex, BagSlotIndex, otherSlot.BagEquipIndex, otherSlot.BagSlotIndex);
                return true;
            }

            // Inventory item -> object coming out of bag
            if (hovered is InventoryItem)
            {
                Networking.PacketSender.SendRetrieveFromEquippedBag(BagEquipIndex, BagSlotIndex);
                return true;
            }

            // Equipment slot (weapon, shield, etc.) -> just extract, don't equip directly
            if (hovered is EquipmentSlotPanel)
            {
                // Over an equipment slot a use request is sent for this bag cell, unlike the
                // retrieve request sent for inventory and hotbar targets.
                Networking.PacketSender.SendUseItemFromEquippedBag(BagEquipIndex, BagSlotIndex);
                return true;
            }

            // Hotbar item -> object coming out of bag (add to hotbar)
            if (hovered is HotbarItem)
            {
                Networking.PacketSender.SendRetrieveFromEquippedBag(BagEquipIndex, BagSlotIndex);
                return true;
            }
        }

        // Reached when no ancestor matched, including when nothing is under the cursor, so
        // releasing over empty space also retrieves the item from the bag.
        Networking.PacketSender.SendRetrieveFromEquippedBag(BagEquipIndex, BagSlotIndex);
        return true;
    }
}
