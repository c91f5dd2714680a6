using Intersect.Client.Entities;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Control.EventArguments;
using Intersect.Client.Framework.Gwen.DragDrop;
using Intersect.Client.Framework.Gwen.Input;
using Intersect.Client.Framework.Input;
using Intersect.Client.General;
using Intersect.Client.Interface.Game.Hotbar;
using Intersect.Client.Networking;
using Intersect.Configuration;
using Intersect.Framework.Core.GameObjects.Items;
using Intersect.Models;

namespace Intersect.Client.Interface.Game.Inventory;

/// <summary>One slot of the equipment grid.</summary>
public class EquipmentSlotItem : SlotItem
{
    /// <summary>Size of the slot on screen, in pixels.</summary>
    public const int Size = 52;

    /// <summary>
    /// The glyph is 30 px square and sits 11 px in from the bottom-right corner: 52 - 30 - 11 = 11,
    /// so it lands at (11, 11).
    /// </summary>
    private const int GlyphSize = 30;

    /// <summary>
    /// Argb order: fully opaque, a dim slate tint that marks the slot as empty.
    /// </summary>
    private static readonly Color EmptyGlyph = new(255, 70, 78, 96);

    // The two frame states of the slot.
    private const string FrameIdle = "inv_case_equipement.png";

    private const string FrameHover = "inv_case_equipement_survol.png";

    // Frame drawn while an item is dragged over the slot.
    private const string FrameHighlight = "inv_case_equipement_cible.png";

    private readonly InventoryWindow _window;
    private readonly ImagePanel _glyph;
    private readonly ImagePanel _highlight;
    private readonly string _displayName;
    private Guid _shownItemId;
    private bool _hovered;

    public EquipmentSlotItem(
        InventoryWindow window,
        Framework.Gwen.Control.Base parent,
        int slotIndex,
        string displayName,
        string glyph
    ) : base(parent, $"EquipmentSlot{slotIndex}", slotIndex)
    {
        _window = window;
        _displayName = displayName;

        MinimumSize = new Point(Size, Size);
        Margin = new Framework.Gwen.Margin(0);
        SetSize(Size, Size);

        // The parent default is inv_case.png, the slot of the bag.
        TextureFilename = FrameIdle;

        // Behind the item: empty silhouette of the slot, it disappears once the item is shown.
        _glyph = new ImagePanel(this, "Glyph")
        {
            MouseInputEnabled = false,
            RenderColor = EmptyGlyph,
        };
        // A null glyph leaves the silhouette panel without a texture, so an empty slot shows only
        // its frame.
        if (glyph != null)
        {
            _glyph.TextureFilename = glyph;
        }

        _glyph.SetSize(GlyphSize, GlyphSize);
        _glyph.SetPosition(Size - GlyphSize - 11, Size - GlyphSize - 11);

        // Above the frame, below the icon: the halo shows around the slot, not across it.
        _highlight = new ImagePanel(this, "Highlight")
        {
            MouseInputEnabled = false,
            IsHidden = true,
            TextureFilename = FrameHighlight,
        };
        _highlight.SetSize(Size, Size);

        // The icon keeps 32 px, centred in the slot.
        Icon.SetSize(32, 32);
        // 10 + 32 + 10 = 52: a 10 px border on every side of the icon.
        Icon.SetPosition(10, 10);
        // Hidden until Update finds an equipped item, so a slot never shows a stale icon before
        // the first update.
        Icon.IsVisibleInParent = false;

        // Behind the equipped slot only: a hover on an empty place opens no window, it holds nothing.
        Icon.HoverEnter += Icon_HoverEnter;
        Icon.HoverLeave += (_, _) => Interface.GameUi.ItemDescriptionWindow?.Hide();

        // Double click to unequip.
        Icon.DoubleClicked += (_, _) => PacketSender.SendUnequipItem(SlotIndex);

        // Right click too: with context menus off it unequips like a double click, otherwise it opens the context menu.
        Icon.Clicked += Icon_Clicked;

        SetToolTipText(displayName);
    }

    /// <summary>Shows or hides the highlight frame of this slot; <paramref name="alpha" /> sets its opacity while shown.</summary>
    public void SetHighlight(bool on, int alpha)
    {
        // The opacity is only applied while shown; a hidden halo keeps its last colour until the
        // next call with on set.
        _highlight.IsHidden = !on;

        if (on)
        {
            _highlight.RenderColor = new Color(alpha, 255, 255, 255);
        }
    }

    /// <summary>Dropping the equipped item: on a bag slot or the bag area it unequips, on a hotbar slot it is added to the hotbar, back over an equipment slot nothing happens.</summary>
    public override bool DragAndDrop_HandleDrop(Package package, int x, int y)
    {
        var player = Globals.Me;
        // Nothing is worn here: the drop is refused and the drag undone.
        if (player == null || Equipped(out var inventorySlot) == null)
        {
            return false;
        }

        // A release outside every interface control leaves the item worn.
        if (!Interface.DoesMouseHitInterface())
        {
            return false;
        }

        var component = Interface.FindComponentUnderCursor();
        // The walk climbs from the control under the cursor through its parents, so a drop on a
        // child of a slot or of the bag area still counts; the first match wins.
        while (component != null)
        {
            // A release back over an equipment slot undoes the drag instead of moving the item onto itself.
            if (component is EquipmentSlotItem)
            {
                return false;
            }

            if (component is InventoryItem)
            {
                // Released on a bag slot: the item is unequipped.
                PacketSender.SendUnequipItem(SlotIndex);

                return true;
            }

            // Released over a hotbar slot: the hotbar keeps the item's inventory slot.
            if (component is HotbarItem slot)
            {
                // The hotbar entry points at the inventory slot of the worn item, not at the
                // equipment slot.
                player.AddToHotbar(slot.SlotIndex, 0, inventorySlot);

                return true;
            }

            // Released over the bag's area: the item is unequipped.
            if (_window.IsBagArea(component))
            {
                PacketSender.SendUnequipItem(SlotIndex);

                return true;
            }

            component = component.Parent;
        }

        return false;
    }

    private ItemDescriptor? Equipped(out int inventorySlot)
    {
        inventorySlot = -1;
        var me = Globals.Me;
        // MyEquipment holds one inventory slot index per equipment slot; an index past its end
        // counts as empty.
        if (me == null || SlotIndex >= me.MyEquipment.Length)
        {
            return null;
        }

        inventorySlot = me.MyEquipment[SlotIndex];
        // A negative value means nothing is worn; an index past the bag counts as empty too.
        if (inventorySlot < 0 || inventorySlot >= me.Inventory.Length)
        {
            return null;
        }

        // An empty inventory slot or an unknown item id both give null, so the slot shows as
        // empty.
        return ItemDescriptor.TryGet(me.Inventory[inventorySlot]?.ItemId ?? Guid.Empty, out var item)
            ? item
            : null;
    }

    public override void Update()
    {
        // Stays hovered while the mouse rests on the icon: the frame covers the whole slot.
        var hovered = IsHovered || Icon.IsHovered;
        if (hovered != _hovered)
        {
            _hovered = hovered;
            TextureFilename = hovered ? FrameHover : FrameIdle;
        }

        var item = Equipped(out _);
        if (item == null)
        {
            // Only resets once; after that, empty frames return without touching the controls.
            if (_shownItemId != Guid.Empty || Icon.IsVisibleInParent)
            {
                _shownItemId = Guid.Empty;
                Icon.Texture = null;
                Icon.IsVisibleInParent = false;
                _glyph.IsVisibleInParent = true;
                SetToolTipText(_displayName);
            }

            return;
        }

        // Only when the equipped item changes.
        if (item.Id == _shownItemId && Icon.Texture != null)
        {
            return;
        }

        _shownItemId = item.Id;
        var texture = GameContentManager.Current.GetTexture(TextureType.Item, item.Icon);
        Icon.Texture = texture;
        Icon.RenderColor = item.Color;
        // A missing texture keeps the silhouette visible rather than showing an empty icon.
        Icon.IsVisibleInParent = texture != null;
        _glyph.IsVisibleInParent = texture == null;
        // The description window replaces the plain tooltip once an item is worn.
        SetToolTipText(null);
    }

    private void Icon_HoverEnter(Intersect.Client.Framework.Gwen.Control.Base sender, EventArgs arguments)
    {
        // No description while something has the mouse focus or the left button is held.
        if (InputHandler.MouseFocus != null ||
            Globals.InputManager.IsMouseButtonDown(MouseButton.Left))
        {
            return;
        }

        // The number of the slot: the window is open on its worn item.
        var item = Equipped(out var slot);
        if (item == null)
        {
            return;
        }

        var me = Globals.Me;
        if (me == null)
        {
            return;
        }

        // Shown with a quantity of 1 and the properties of the bag item backing this slot.
        Interface.GameUi.ItemDescriptionWindow?.Show(item, 1, me.Inventory[slot]?.ItemProperties, "");
    }

    /// <summary>Right click: with context menus enabled it opens the context menu of the worn item, otherwise the item unequips like a double click.</summary>
    private void Icon_Clicked(Intersect.Client.Framework.Gwen.Control.Base sender, MouseButtonState arguments)
    {
        if (arguments.MouseButton != MouseButton.Right ||
            Equipped(out var slot) == null)
        {
            return;
        }

        // The context menu is opened on the inventory slot, so its actions act on the bag item.
        if (ClientConfiguration.Instance.EnableContextMenus)
        {
            _window.OpenContextMenu(slot);
        }
        else
        {
            PacketSender.SendUnequipItem(SlotIndex);
        }
    }
}
