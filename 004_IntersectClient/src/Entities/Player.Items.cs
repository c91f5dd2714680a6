using Intersect.Client.Items;
using Intersect.Client.Networking;
using Intersect.Client.Spells;
using Intersect.Framework.Core;
using Intersect.Framework.Core.GameObjects.Items;

namespace Intersect.Client.Entities;

/// <summary>
/// Ce que porte le joueur : le sac, les techniques apprises, les raccourcis, les zénis, et le poids de ce qu'il
/// porte.
/// </summary>
public partial class Player
{
    /// <summary>Les cases du sac montrées par les fenêtres, libres comprises.</summary>
    public static int CapaciteDuSac => Math.Max(0, Options.Instance.Player.MaxInventory);

    /// <summary>Les techniques apprises, par case du livre.</summary>
    public Spell?[] Spells { get; set; } = [];

    /// <summary>Les raccourcis, par case de la barre.</summary>
    public HotbarInstance?[] Hotbar { get; set; }

    /// <summary>Les zénis du porte-monnaie.</summary>
    public long Zeni { get; set; }

    /// <summary>L'objet qui tient lieu de monnaie dans les échanges.</summary>
    public Guid CurrencyItemId { get; set; }

    /// <summary>La fin de la recharge de chaque objet (<see cref="Timing.Global"/>, Milliseconds).</summary>
    public Dictionary<Guid, long> ItemCooldowns { get; } = [];

    /// <summary>La fin de la recharge de chaque technique.</summary>
    public Dictionary<Guid, long> SpellCooldowns { get; } = [];

    /// <summary>Le nombre de cet objet dans le sac.</summary>
    public int GetQuantityOfItemInInventory(Guid itemId)
    {
        var count = 0;
        foreach (var item in Inventory)
        {
            if (item != null && item.ItemId == itemId)
            {
                count += Math.Max(1, item.Quantity);
            }
        }

        return count;
    }

    /// <summary>Les cases du sac qui tiennent un objet.</summary>
    public int ObjetsDansLeSac() => Inventory.Count(item => item != null && item.ItemId != Guid.Empty);

    /// <summary>L'objet d'une case du sac, quand la case en tient un connu.</summary>
    private bool TryGetItem(int slot, out HeldItem item, out ItemDescriptor descriptor)
    {
        item = default;
        descriptor = null!;
        if (slot < 0 || slot >= Inventory.Length || Inventory[slot] is not { } held || held.ItemId == Guid.Empty ||
            !ItemDescriptor.TryGet(held.ItemId, out var found))
        {
            return false;
        }

        item = new HeldItem(held.ItemId, held.Quantity);
        descriptor = found;

        return true;
    }

    private readonly record struct HeldItem(Guid ItemId, int Quantity);

    /// <summary>Si l'objet d'une case du sac recharge encore.</summary>
    public bool IsItemOnCooldown(int slot) => GetItemRemainingCooldown(slot) > 0;

    /// <summary>Le temps de recharge qui reste à l'objet d'une case du sac, en millisecondes.</summary>
    public long GetItemRemainingCooldown(int slot)
    {
        if (!TryGetItem(slot, out var item, out _) || !ItemCooldowns.TryGetValue(item.ItemId, out var until))
        {
            return 0;
        }

        return Math.Max(0, until - Timing.Global.Milliseconds);
    }

    /// <summary>Utilise l'objet d'une case du sac (le boire, le porter...).</summary>
    public void TryUseItem(int slot)
    {
        if (!TryGetItem(slot, out _, out _) || IsItemOnCooldown(slot) || IsDying)
        {
            return;
        }

        PacketSender.SendUseItem(slot, TargetId);
    }

    /// <summary>Jette l'objet d'une case du sac, toute la pile.</summary>
    public void TryDropItem(int slot)
    {
        if (!TryGetItem(slot, out var item, out var descriptor) || !descriptor.CanDrop)
        {
            return;
        }

        PacketSender.SendDropItem(slot, Math.Max(1, item.Quantity));
    }

    /// <summary>
    /// Échange deux cases du sac : tout de suite à l'écran (l'équipement porté suit sa case), puis chez le serveur.
    /// </summary>
    public void SwapItems(int from, int to)
    {
        if (from == to || from < 0 || to < 0 || from >= Inventory.Length || to >= Inventory.Length)
        {
            return;
        }

        (Inventory[from], Inventory[to]) = (Inventory[to], Inventory[from]);
        for (var index = 0; index < MyEquipment.Length; index++)
        {
            MyEquipment[index] = MyEquipment[index] == from ? to : MyEquipment[index] == to ? from : MyEquipment[index];
        }

        PacketSender.SendSwapItems(from, to);
    }

    /// <summary>Lance la technique d'une case du livre, sur la cible.</summary>
    public void TryUseSpell(int slot)
    {
        if (slot < 0 || slot >= Spells.Length || Spells[slot] is not { } spell || spell.Id == Guid.Empty || IsDying)
        {
            return;
        }

        if (SpellCooldowns.TryGetValue(spell.Id, out var until) && until > Timing.Global.Milliseconds)
        {
            return;
        }

        var target = TargetId;
        var held = false;
        OnUsingSpell(slot, ref target, ref held);
        if (held)
        {
            return;
        }

        OnKiUsingSpell(spell.Id);
        PacketSender.SendUseSpell(slot, target);
    }

    /// <summary>
    /// Le rayon d'une case du livre, visé devant soi : sa charge commence (et sa cible liée se fixe), puis il part
    /// ou s'annule.
    /// </summary>
    public void TryBeam(int slot, bool charging, bool cancel)
    {
        var (dx, dy) = Delta(DirectionFacing);
        PacketSender.SendBeam(slot, charging, cancel, MathF.Atan2(dy, dx), Heritage.Lien.CibleVisee(this, charging));
    }

    /// <summary>
    /// Ce que les coups font d'une technique lancée : la retenir le temps de juger le coup en cours, la lier à sa
    /// cible (écrit avec le combat).
    /// </summary>
    partial void OnUsingSpell(int slot, ref Guid target, ref bool held);

    /// <summary>Ce que les techniques de maître font d'une technique lancée (écrit avec le ki).</summary>
    partial void OnKiUsingSpell(Guid spellId);

    /// <summary>Oublie la technique d'une case du livre.</summary>
    public void TryForgetSpell(int slot)
    {
        if (slot < 0 || slot >= Spells.Length || Spells[slot] is not { } spell || spell.Id == Guid.Empty)
        {
            return;
        }

        Spells[slot] = null;
        for (var index = 0; index < Hotbar.Length; index++)
        {
            if (Hotbar[index]?.ItemOrSpellId == spell.Id)
            {
                Hotbar[index] = null;
            }
        }

        PacketSender.SendForgetSpell(slot);
    }

    /// <summary>
    /// Pose un raccourci : l'objet d'une case du sac (<paramref name="type"/> 0) ou la technique d'une case du
    /// livre (1) dans la case <paramref name="hotbarSlot"/> de la barre.
    /// </summary>
    public void AddToHotbar(int hotbarSlot, int type, int itemIndex)
    {
        if (hotbarSlot < 0 || hotbarSlot >= Hotbar.Length)
        {
            return;
        }

        var id = type switch
        {
            0 when itemIndex >= 0 && itemIndex < Inventory.Length => Inventory[itemIndex]?.ItemId ?? Guid.Empty,
            1 when itemIndex >= 0 && itemIndex < Spells.Length => Spells[itemIndex]?.Id ?? Guid.Empty,
            _ => Guid.Empty,
        };

        Hotbar[hotbarSlot] = id == Guid.Empty ? null : new HotbarInstance { ItemOrSpellId = id };
        PacketSender.SendHotbarUpdate(hotbarSlot, type, itemIndex);
    }

    /// <summary>Ce que le joueur porte, et ce qu'il peut porter.</summary>
    public Charge LireLaCharge()
    {
        var porte = 0L;
        var capsule = Guid.Empty;
        var bonus = 0;

        foreach (var item in Inventory)
        {
            if (item == null || item.ItemId == Guid.Empty || !ItemDescriptor.TryGet(item.ItemId, out var descriptor))
            {
                continue;
            }

            porte += (long)ReglesDeCharge.PoidsUnitaire(descriptor) * Math.Max(1, item.Quantity);

            // Seule la meilleure capsule du sac compte.
            var bonusDeCapsule = ReglesDeCharge.BonusDeCapsule(descriptor);
            if (bonusDeCapsule > bonus)
            {
                bonus = bonusDeCapsule;
                capsule = descriptor.Id;
            }
        }

        var capacite = ReglesDeCharge.Capacite(Level, ProfessionLevels, bonus);
        var niveauxDeMetier = ProfessionLevels.Sum(niveau => Math.Max(0, niveau - 1));

        return new Charge(porte, capacite, capsule)
        {
            ParLeNiveau = ReglesDeCharge.ParNiveau * Math.Max(0, Level),
            NiveauxDeMetier = niveauxDeMetier,
            ParLesMetiers = ReglesDeCharge.BonusDesMetiers(ProfessionLevels),
            ParLaCapsule = bonus,
        };
    }

    /// <summary>Le poids porté et la capacité de charge, avec les parts qui font cette capacité.</summary>
    public sealed record Charge(long Porte, long Capacite, Guid Capsule)
    {
        /// <summary>La part du niveau du joueur.</summary>
        public int ParLeNiveau { get; init; }

        /// <summary>Les niveaux de métier qui comptent (le premier de chaque métier n'apporte rien).</summary>
        public int NiveauxDeMetier { get; init; }

        /// <summary>La part des métiers.</summary>
        public int ParLesMetiers { get; init; }

        /// <summary>La part de la meilleure capsule du sac.</summary>
        public int ParLaCapsule { get; init; }

        /// <summary>Le poids porté, en pour cent de la capacité.</summary>
        public int Pourcent => Capacite > 0 ? (int)(Porte * 100 / Capacite) : 0;

        /// <summary>Le joueur porte plus qu'il ne peut.</summary>
        public bool Surcharge => Porte > Capacite;

        /// <summary>Le sac est plein à neuf dixièmes ou plus.</summary>
        public bool PresquePleine => !Surcharge && Capacite > 0 && Porte * 10 >= Capacite * 9;
    }
}
