using Intersect.Client.Core.Controls;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Control.EventArguments;
using Intersect.Client.Framework.Input;
using Intersect.Client.General;
using Intersect.Client.Interface.Game.DescriptionWindows;
using Intersect.Client.Interface.Game.EntityPanel;
using Intersect.Client.Interface.Game.Techniques;
using Intersect.Framework.Core.GameObjects.Items;
using Intersect.GameObjects;

namespace Intersect.Client.Interface.Game.Hotbar;

/// <summary>
/// A case of the hotbar: the item or technique bound to its index, with the key that fires it. What
/// the windows drop on it is bound to its index; a click or its key fires it.
/// </summary>
public partial class HotbarItem : ImagePanel
{
    public HotbarItem(Base parent, int slotIndex) : base(parent, $"HotbarItem{slotIndex}")
    {
        SlotIndex = slotIndex;
        MouseInputEnabled = true;
        Clicked += OnClicked;
        HoverEnter += (_, _) => ShowDescription();
        HoverLeave += (_, _) => HideDescription();
    }

    private TechniqueTooltip? _tooltip;

    /// <summary>The case's index in the player's hotbar.</summary>
    public int SlotIndex { get; }

    /// <summary>The id bound to the case: an item's or a technique's, or empty.</summary>
    private Guid Bound => Globals.Me?.Hotbar is { } hotbar && SlotIndex < hotbar.Length ? hotbar[SlotIndex]?.ItemOrSpellId ?? Guid.Empty : Guid.Empty;

    /// <summary>The bag slot holding the bound item, or -1.</summary>
    private static int BagSlotOf(Guid itemId) =>
        Globals.Me?.Inventory is { } bag ? Array.FindIndex(bag, item => item != null && item.ItemId == itemId) : -1;

    private void OnClicked(Base sender, MouseButtonState arguments)
    {
        if (arguments.MouseButton == MouseButton.Left)
        {
            Activate();
        }
    }

    /// <summary>Whether the case's key was held at the last frame.</summary>
    private bool _keyHeld;

    /// <summary>The book slot of the beam the case is charging, or -1.</summary>
    private int _beam = -1;

    /// <summary>
    /// Each frame: a new press of the case's key fires it once, if the bar says it is <paramref name="meant"/>; a beam
    /// charges while the key is held, fires when it is let go, and is dropped by the Cancel key.
    /// </summary>
    internal void UpdateKey(bool meant)
    {
        var held = Controls.IsGameControlPressed(Framework.Input.Control.HotkeyOffset + SlotIndex + 1);
        if (held && !_keyHeld && meant)
        {
            Activate();
        }
        else if (_beam >= 0 && (!held || Controls.IsGameControlPressed(Framework.Input.Control.Cancel)))
        {
            Globals.Me?.TryBeam(_beam, false, held);
            _beam = -1;
        }

        _keyHeld = held;
    }

    /// <summary>Fires the case, by click or key: the bound item is used from the bag, the bound technique cast (a beam begins its charge).</summary>
    public void Activate()
    {
        if (Globals.Me is not { } me || Bound is var id && id == Guid.Empty)
        {
            return;
        }

        if (ItemDescriptor.TryGet(id, out _))
        {
            if (BagSlotOf(id) is var slot and >= 0)
            {
                me.TryUseItem(slot);
            }
        }
        else if (TechniqueProgress.SlotOf(id) is var spell and >= 0)
        {
            if (Options.Instance.Beam.IsBeamSpell(id))
            {
                _beam = spell;
                me.TryBeam(spell, true, false);
            }
            else
            {
                me.TryUseSpell(spell);
            }
        }
    }

    /// <summary>Over a case: the description of the item it holds, or the technique's card above the bar.</summary>
    private void ShowDescription()
    {
        HideDescription();
        var id = Bound;
        if (ItemDescriptor.TryGet(id, out var item))
        {
            Interface.GameUi?.ItemDescriptionWindow.Show(item, Math.Max(1, Globals.Me?.GetQuantityOfItemInInventory(id) ?? 1));
        }
        else if (SpellDescriptor.TryGet(id, out var spell) && Interface.GameUi?.GameCanvas is { } canvas)
        {
            _tooltip = new TechniqueTooltip(canvas, spell);
            var at = ToCanvas(new Point(Width / 2, 0));
            _tooltip.SetPosition(Math.Clamp(at.X - _tooltip.Width / 2, 0, Math.Max(0, canvas.Width - _tooltip.Width)), Math.Max(0, at.Y - _tooltip.Height - 8));
        }
    }

    private void HideDescription()
    {
        Interface.GameUi?.ItemDescriptionWindow.Hide();
        _tooltip?.Dispose();
        _tooltip = null;
    }

    protected override void Render(Framework.Gwen.Skin.Base skin)
    {
        var renderer = skin.Renderer;
        var rect = new Rectangle(0, 0, Width, Height);
        TechniqueArt.Fill(renderer, rect, new Color(204, 7, 10, 18));
        TechniqueArt.Outline(renderer, rect, IsHovered ? TechniqueArt.Gold : TechniqueArt.Line2);

        var id = Bound;
        ItemDescriptor.TryGet(id, out var item);
        var icon = item != null ? Globals.ContentManager.GetTexture(TextureType.Item, item.Icon)
            : SpellDescriptor.TryGet(id, out var spell) ? Globals.ContentManager.GetTexture(TextureType.Spell, spell.Icon)
            : null;
        if (icon != null)
        {
            var side = Math.Min(Width, Height) - 8;
            GalvoriaHud.Draw(renderer, icon, (Width - side) / 2, (Height - side) / 2, side, side, TechniqueArt.White);
        }

        if (item is { IsStackable: true } && Globals.Me is { } me)
        {
            TechniqueArt.TextRight(renderer, TechniqueArt.Body, 9, GalvoriaHud.Amount(me.GetQuantityOfItemInInventory(id)), Width - 3, Height - 7, TechniqueArt.Text);
        }

        var key = DropdownPanel.KeyOf(Framework.Input.Control.Hotkey1 + SlotIndex);
        if (!string.IsNullOrWhiteSpace(key))
        {
            TechniqueArt.Write(renderer, TechniqueArt.Label, 9, key.Trim().ToUpperInvariant(), 3, 2, TechniqueArt.Soft);
        }
    }
}
