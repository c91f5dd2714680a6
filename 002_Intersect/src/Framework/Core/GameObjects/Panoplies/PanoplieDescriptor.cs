using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;
using Intersect.Models;

namespace Intersect.Framework.Core.GameObjects.Panoplies;

public class PanoplieDescriptor : DatabaseObject<PanoplieDescriptor>, IFolderable
{
    /// <summary>
    /// Le fait de porter au moins deux pièces de la même panoplie donne droit à son bonus : bonus cumulatif.
    /// </summary>
    [NotMapped, JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
    public List<Guid> Items { get; set; } = [];

    [NotMapped, JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
    public List<PanoplieBonus> Bonuses { get; set; } = [];

    public string Folder { get; set; } = string.Empty;

    [JsonConstructor]
    public PanoplieDescriptor(Guid id) : base(id)
    {
        Name = "Nouvelle panoplie";
    }

    public PanoplieDescriptor()
    {
        Name = "Nouvelle panoplie";
    }

    /// <summary>
    /// The list is stored as one JSON text column; EF maps this property, not Items.
    /// </summary>
    [Column("Items"), JsonIgnore]
    public string ItemsJson
    {
        get => JsonConvert.SerializeObject(Items);
        // Null, blank or "null" column text all give an empty list rather than null.
        set => Items = string.IsNullOrWhiteSpace(value) ? [] : JsonConvert.DeserializeObject<List<Guid>>(value) ?? [];
    }

    [Column("Bonuses"), JsonIgnore]
    public string BonusesJson
    {
        get => JsonConvert.SerializeObject(Bonuses);
        // Same rule as ItemsJson: a blank or null column yields an empty list.
        set => Bonuses = string.IsNullOrWhiteSpace(value)
            ? []
            : JsonConvert.DeserializeObject<List<PanoplieBonus>>(value) ?? [];
    }

    /// <summary>
    /// Nombre de pièces distinctes de cette panoplie parmi celles portées.
    /// </summary>
    public int PiecesPortees(IReadOnlySet<Guid> portes) => Items.Distinct().Count(portes.Contains);

    /// <summary>
    /// Bonus atteints avec autant de pièces distinctes portées.
    /// </summary>
    public IEnumerable<PanoplieBonus> BonusAtteints(int pieces) =>
        Bonuses.Where(bonus => bonus.Pieces >= 2 && bonus.Pieces <= pieces);

    /// <summary>
    /// Panoplie à laquelle appartient la pièce donnée.
    /// </summary>
    public static PanoplieDescriptor? DeLObjet(Guid itemId)
    {
        // An empty id never names a piece, so it is refused before scanning every set.
        if (itemId == Guid.Empty)
        {
            return null;
        }

        // Only the first set listing the item is returned; an item placed in two sets counts for
        // the first one found only.
        return Lookup.Values.OfType<PanoplieDescriptor>().FirstOrDefault(set => set.Items.Contains(itemId));
    }

    /// <summary>
    /// Tous les bonus actifs pour un ensemble de pièces: un bonus à N pièces
    /// n'est conféré qu'une fois le N-ième palier atteint.
    /// </summary>
    public static IEnumerable<PanoplieBonus> BonusActifs(IEnumerable<Guid> portes)
    {
        var ids = portes.Where(id => id != Guid.Empty).ToHashSet();
        // Fewer than two distinct non-empty pieces can never reach a bonus, since BonusAtteints
        // ignores tiers below 2.
        if (ids.Count < 2)
        {
            return [];
        }

        // Pieces are counted per set, so wearing pieces from two sets unlocks tiers in each
        // independently; tiers stack, e.g. 4 pieces unlocks the 2, 3 and 4 tiers.
        return Lookup.Values.OfType<PanoplieDescriptor>().SelectMany(set => set.BonusAtteints(set.PiecesPortees(ids))).ToList();
    }

    /// <summary>
    /// Bonus de stat d'un personnage: somme des bonus de stat atteints
    /// pour les pièces portées, sur ses panoplies.
    /// </summary>
    public static int BonusDeStat(IEnumerable<Guid> portes, Intersect.Enums.Stat stat) =>
        BonusActifs(portes).Sum(bonus => (int) stat < bonus.Stats.Length ? bonus.Stats[(int) stat] : 0);

    /// <summary>
    /// Bonus de PV ou PM (flat).
    /// </summary>
    public static long BonusDeVital(IEnumerable<Guid> portes, int vital) =>
        BonusActifs(portes).Sum(bonus => vital >= 0 && vital < bonus.Vitals.Length ? bonus.Vitals[vital] : 0L);

    /// <summary>
    /// Somme des pourcentages des bonus actifs portant l'effet donné.
    /// </summary>
    public static int BonusDEffet(IEnumerable<Guid> portes, Intersect.Framework.Core.GameObjects.Items.ItemEffect effect) =>
        effect == Intersect.Framework.Core.GameObjects.Items.ItemEffect.None
            ? 0
            : BonusActifs(portes).Where(bonus => bonus.Effect == effect).Sum(bonus => bonus.EffectPercentage);
}
