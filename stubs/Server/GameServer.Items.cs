using Intersect.Enums;
using Intersect.Framework.Core.GameObjects.Items;
using Intersect.Network.Packets.Client;
using Intersect.Network.Packets.Server;

using Newtonsoft.Json.Linq;

namespace Intersect.Server;

/// <summary>
/// What the player carries and spends: inventory, equipment, stat points, spells, zeni.
/// </summary>
public sealed partial class GameServer
{
    private void RegisterItemHandlers()
    {
        On<UseItemPacket>(OnUseItem);
        On<DropItemPacket>(OnDropItem);
        On<SwapItemsPacket>(OnSwapItems);
        On<UnequipItemPacket>(OnUnequipItem);
        On<UpgradeStatPacket>(OnUpgradeStat);
        On<ReinitialiserLesPointsPacket>(OnResetPoints);
        On<UseSpellPacket>(OnUseSpell);
        On<EvolveSpellPacket>(OnEvolveSpell);
        On<ForgetSpellPacket>(OnForgetSpell);
        On<HotbarUpdatePacket>(OnHotbarUpdate);
    }

    public JObject? Item(Guid id) => Data.Find(Kinds.Item, id);

    public string ItemName(Guid id) => Item(id)?.Value<string>("Name") ?? "?";

    /// <summary>
    /// Items the player picks up: into the inventory, and shown as picked up when they fit.
    /// </summary>
    public void PickUp(Session session, Guid itemId, int quantity)
    {
        if (GiveItem(session, itemId, quantity))
        {
            Send(session, new ItemPickedUpPacket(itemId, quantity));
        }
    }

    /// <summary>
    /// Puts items in the inventory, on a stack of the same item or in free slots; false, and nothing
    /// changed, when they do not fit.
    /// </summary>
    public bool GiveItem(Session session, Guid itemId, int quantity)
    {
        var inventory = session.Character!.Inventory;
        var stack = Array.FindIndex(inventory, slot => slot.ItemId == itemId && slot.Quantity > 0);
        var stackable = Item(itemId)?.Value<bool?>("Stackable") ?? true;
        if (stackable && stack >= 0)
        {
            inventory[stack].Quantity += quantity;
            SendInventory(session, stack);
            return true;
        }

        var free = Enumerable.Range(0, inventory.Length).Where(index => inventory[index].ItemId == Guid.Empty).Take(stackable ? 1 : quantity).ToArray();
        if (free.Length == 0 || (!stackable && free.Length < quantity))
        {
            return false;
        }

        foreach (var index in free)
        {
            inventory[index] = (itemId, stackable ? quantity : 1, null);
        }

        SendInventory(session, free);
        return true;
    }

    /// <summary>
    /// Takes items from a slot; false when it holds fewer.
    /// </summary>
    public bool TakeItem(Session session, int slot, int quantity)
    {
        var character = session.Character!;
        if (slot < 0 || slot >= character.Inventory.Length || quantity <= 0 || character.Inventory[slot].Quantity < quantity)
        {
            return false;
        }

        character.Inventory[slot].Quantity -= quantity;
        if (character.Inventory[slot].Quantity == 0)
        {
            character.Inventory[slot] = (Guid.Empty, 0, null);
            if (Array.IndexOf(character.Equipment, slot) is var worn and >= 0)
            {
                character.Equipment[worn] = -1;
                SendEquipment(session);
            }
        }

        SendInventory(session, slot);
        return true;
    }

    public void SendInventory(Session session, params int[] slots)
    {
        var inventory = session.Character!.Inventory;
        Send(session, new InventoryPacket(slots.Select(slot => new InventorySlotPacket(slot, inventory[slot].ItemId, inventory[slot].Quantity, inventory[slot].Properties)).ToArray()));
    }

    public void SendEquipment(Session session)
    {
        var character = session.Character!;
        Send(session, new EquipmentPacket(character.Id, character.Equipment.ToArray(), EquippedItems(character)));
        SendToMap(character.MapId, new EquipmentPacket(character.Id, [], EquippedItems(character)), session);
        SendStats(session);
    }

    /// <summary>
    /// The character's stats with what its worn items give: their data's stats and their rolls.
    /// </summary>
    public int[] StatsOf(Character character) =>
        character.Stats.Select(
                (stat, index) => stat + (int)Worn(character).Sum(worn => Given(worn.ItemId, "StatsGiven", index) + (worn.Properties?.StatModifiers ?? []).ElementAtOrDefault(index))
            )
            .ToArray();

    /// <summary>
    /// The character's maximum vitals with what its worn items give.
    /// </summary>
    public long[] MaxVitalsOf(Character character) =>
        character.MaxVitals.Select((vital, index) => vital + Worn(character).Sum(worn => Given(worn.ItemId, "VitalsGiven", index))).ToArray();

    private IEnumerable<(Guid ItemId, int Quantity, ItemProperties? Properties)> Worn(Character character) =>
        character.Equipment.Where(slot => slot >= 0 && slot < character.Inventory.Length).Select(slot => character.Inventory[slot]);

    private long Given(Guid itemId, string field, int index) => (Item(itemId)?[field]?.ToObject<long[]>() ?? []).ElementAtOrDefault(index);

    /// <summary>
    /// Spends zeni; false, with a word in the chat, when the player has too few.
    /// </summary>
    public bool Spend(Session session, long amount)
    {
        var character = session.Character!;
        if (amount < 0 || character.Zeni < amount)
        {
            Tell(session, "Vous n'avez pas assez de zeni.", ChatMessageType.StatusChannels);
            return false;
        }

        character.Zeni -= amount;
        SendWallet(session);
        return true;
    }

    public void Earn(Session session, long amount)
    {
        session.Character!.Zeni += amount;
        SendWallet(session);
    }

    public void SendWallet(Session session) => Send(session, new WalletPacket(session.Character!.Zeni, CurrencyItemId));

    /// <summary>
    /// Equipment is worn in the slot its data names, or taken off when already worn; anything else
    /// is used up, one at a time.
    /// </summary>
    private void OnUseItem(Session session, UseItemPacket packet)
    {
        var character = session.Character!;
        if (packet.Slot < 0 || packet.Slot >= character.Inventory.Length || Item(character.Inventory[packet.Slot].ItemId) is not { } item)
        {
            return;
        }

        var equipmentSlot = item.Value<int?>("EquipmentSlot") ?? -1;
        if (equipmentSlot >= 0 && equipmentSlot < character.Equipment.Length)
        {
            character.Equipment[equipmentSlot] = character.Equipment[equipmentSlot] == packet.Slot ? -1 : packet.Slot;
            SendEquipment(session);
            Send(session, EntityOf(character, true));
            return;
        }

        // Only a consumable is used up; a material or any other item stays as it is.
        if ((ItemType)(item.Value<int?>("ItemType") ?? 0) == ItemType.Consumable && TakeItem(session, packet.Slot, 1))
        {
            Tell(session, $"Vous utilisez {item.Value<string>("Name")}.", ChatMessageType.StatusChannels);
        }
    }

    private void OnDropItem(Session session, DropItemPacket packet)
    {
        var character = session.Character!;
        if (packet.Slot >= 0 && packet.Slot < character.Inventory.Length)
        {
            TakeItem(session, packet.Slot, Math.Min(Math.Max(1, packet.Quantity), character.Inventory[packet.Slot].Quantity));
        }
    }

    /// <summary>
    /// Two inventory slots trade places; a worn item stays worn from its new slot.
    /// </summary>
    private void OnSwapItems(Session session, SwapItemsPacket packet)
    {
        var character = session.Character!;
        if (packet.From < 0 || packet.To < 0 || packet.From >= character.Inventory.Length || packet.To >= character.Inventory.Length)
        {
            return;
        }

        (character.Inventory[packet.From], character.Inventory[packet.To]) = (character.Inventory[packet.To], character.Inventory[packet.From]);
        for (var worn = 0; worn < character.Equipment.Length; worn++)
        {
            character.Equipment[worn] = character.Equipment[worn] == packet.From ? packet.To : character.Equipment[worn] == packet.To ? packet.From : character.Equipment[worn];
        }

        SendInventory(session, packet.From, packet.To);
        SendEquipment(session);
    }

    private void OnUnequipItem(Session session, UnequipItemPacket packet)
    {
        var character = session.Character!;
        if (packet.Slot >= 0 && packet.Slot < character.Equipment.Length)
        {
            character.Equipment[packet.Slot] = -1;
            SendEquipment(session);
        }
    }

    private void OnUpgradeStat(Session session, UpgradeStatPacket packet)
    {
        var character = session.Character!;
        var points = Math.Min(packet.Points, character.StatPoints);
        if (packet.Stat >= character.Stats.Length || points <= 0)
        {
            return;
        }

        character.Stats[packet.Stat] += points;
        character.SpentPoints[packet.Stat] += points;
        character.StatPoints -= points;
        SendStats(session);
    }

    private void OnResetPoints(Session session, ReinitialiserLesPointsPacket packet)
    {
        var character = session.Character!;
        for (var stat = 0; stat < character.Stats.Length; stat++)
        {
            character.Stats[stat] -= character.SpentPoints[stat];
            character.StatPoints += character.SpentPoints[stat];
            character.SpentPoints[stat] = 0;
        }

        SendStats(session);
    }

    /// <summary>
    /// Experience, with a level and its stat points for each threshold passed.
    /// </summary>
    public void GiveExperience(Session session, long amount)
    {
        var character = session.Character!;
        character.Experience += Math.Max(0, amount);
        while (character.Experience >= ExperienceToNext(character))
        {
            character.Experience -= ExperienceToNext(character);
            character.Level++;
            character.StatPoints += 5;
        }

        SendStats(session);
    }

    public void SendStats(Session session)
    {
        var character = session.Character!;
        Send(session, new EntityStatsPacket(character.Id, StatsOf(character)));
        Send(session, new EntityVitalsPacket(character.Id, character.Vitals.ToArray(), MaxVitalsOf(character)));
        Send(session, new ExperiencePacket(character.Level, character.Experience, ExperienceToNext(character), character.StatPoints));
    }

    /// <summary>
    /// A spell shows its caster striking, to the others on the map. A technique with mastery gains
    /// the experience its data gives per cast, and a rank each time it has gathered what the rank owes.
    /// </summary>
    private void OnUseSpell(Session session, UseSpellPacket packet)
    {
        var character = session.Character!;
        if (packet.Slot < 0 || packet.Slot >= character.Spells.Length || character.Spells[packet.Slot] == Guid.Empty)
        {
            return;
        }

        SendToMap(character.MapId, new EntityAttackPacket(character.Id, packet.TargetId, 600));

        var perRank = Data.Find(Kinds.Spell, character.Spells[packet.Slot])?["Mastery"]?.Value<int?>("ExperiencePerRank") ?? 0;
        if (perRank <= 0 || character.SpellRanks[packet.Slot] >= 5)
        {
            return;
        }

        character.SpellExperience[packet.Slot] += perRank;
        var owed = perRank * character.SpellRanks[packet.Slot];
        if (character.SpellExperience[packet.Slot] >= owed)
        {
            character.SpellExperience[packet.Slot] -= owed;
            character.SpellRanks[packet.Slot]++;
        }

        SendSpells(session, packet.Slot);
    }

    /// <summary>
    /// A spell at its top rank evolves into the one its data names as its next stage, which starts
    /// at the first rank.
    /// </summary>
    private void OnEvolveSpell(Session session, EvolveSpellPacket packet)
    {
        var character = session.Character!;
        if (packet.Slot < 0 || packet.Slot >= character.Spells.Length || character.SpellRanks[packet.Slot] < 5 ||
            Data.Find(Kinds.Spell, character.Spells[packet.Slot])?["Mastery"]?.Value<string>("EvolvesIntoId") is not { } next ||
            !Guid.TryParse(next, out var nextId) || nextId == Guid.Empty)
        {
            Tell(session, "Cette technique ne peut pas encore évoluer.", ChatMessageType.StatusChannels);
            return;
        }

        character.Spells[packet.Slot] = nextId;
        character.SpellRanks[packet.Slot] = 1;
        character.SpellExperience[packet.Slot] = 0;
        SendSpells(session, packet.Slot);
    }

    /// <summary>
    /// A forgotten spell leaves its slot and the hotbar.
    /// </summary>
    private void OnForgetSpell(Session session, ForgetSpellPacket packet)
    {
        var character = session.Character!;
        if (packet.Slot < 0 || packet.Slot >= character.Spells.Length || character.Spells[packet.Slot] == Guid.Empty)
        {
            return;
        }

        var spell = character.Spells[packet.Slot];
        character.Spells[packet.Slot] = Guid.Empty;
        character.SpellRanks[packet.Slot] = 1;
        character.SpellExperience[packet.Slot] = 0;
        for (var index = 0; index < character.Hotbar.Length; index++)
        {
            if (character.Hotbar[index] == spell)
            {
                character.Hotbar[index] = Guid.Empty;
            }
        }

        SendSpells(session, packet.Slot);
    }

    /// <summary>
    /// The hotbar slot keeps the item of the inventory slot or the spell of the spell slot named,
    /// for the next time the character enters the game.
    /// </summary>
    private void OnHotbarUpdate(Session session, HotbarUpdatePacket packet)
    {
        var character = session.Character!;
        if (packet.Slot < 0 || packet.Slot >= character.Hotbar.Length)
        {
            return;
        }

        character.Hotbar[packet.Slot] = packet.Type switch
        {
            0 when packet.Index >= 0 && packet.Index < character.Inventory.Length => character.Inventory[packet.Index].ItemId,
            1 when packet.Index >= 0 && packet.Index < character.Spells.Length => character.Spells[packet.Index],
            _ => Guid.Empty,
        };
    }

    public void SendSpells(Session session, params int[] slots)
    {
        var character = session.Character!;
        Send(session, new SpellsPacket(slots
            .Select(slot => new SpellSlotPacket(slot, character.Spells[slot], character.SpellRanks[slot], character.SpellExperience[slot]))
            .ToArray()));
    }
}
