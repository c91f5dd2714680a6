using System.ComponentModel.DataAnnotations.Schema;

using Intersect.Enums;
using Intersect.Models;

using Newtonsoft.Json;

namespace Intersect.GameObjects;

/// <summary>
/// Template for a companion pet that follows its owner, renders with optional light and grants stat
/// bonuses.
/// </summary>
public class FamiliarDescriptor : DatabaseObject<FamiliarDescriptor>, IFolderable
{
    /// <summary>
    /// One entry per Stat value, so the array length tracks the Stat enum; indexing by (int)stat
    /// relies on that.
    /// </summary>
    private int[] _statBonuses = new int[Enum.GetValues<Stat>().Length];

    [JsonConstructor]
    public FamiliarDescriptor(Guid id) : base(id)
    {
        Name = "New Familiar";
    }

    public FamiliarDescriptor()
    {
        Name = "New Familiar";
    }

    /// <summary>
    /// Animated sprite.
    /// </summary>
    public string Sprite { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// Whether the familiar can pass through walls/obstacles.
    /// </summary>
    public bool Intangible { get; set; } = true;

    /// <summary>
    /// Multiplier applied to the sprite's base dimensions. 1.0 = normal, 0.5 = half size, 2.0 = double size.
    /// </summary>
    public float SpriteScale { get; set; } = 1.0f;
    /// <summary>
    /// Pixel offsets of the sprite relative to its default position.
    /// </summary>
    public int OffsetX { get; set; } = 0;
    public int OffsetY { get; set; } = 0;
    /// <summary>
    /// Optional render layer name. Empty = no layer; rendered in the default
    /// forward pass (respects RenderInFront).
    /// </summary>
    public string RenderLayer { get; set; } = string.Empty;

    /// <summary>
    /// When true, the familiar renders above its owner (and above other entities
    /// on the map). When false, the familiar renders below its owner.
    /// </summary>
    public bool RenderInFront { get; set; } = true;

    /// <summary>
    /// Light source radius around the familiar. 0 = no light.
    /// </summary>
    public int LightSize { get; set; }

    /// <summary>
    /// Glow spread multiplier. Higher = softer/wider falloff.
    /// </summary>
    public float LightExpand { get; set; }

    /// <summary>
    /// Peak brightness of the light (0-255).
    /// </summary>
    public byte LightIntensity { get; set; } = 255;

    /// <summary>
    /// Light color channels, 0-255 each; all 255 gives white light.
    /// </summary>
    public byte LightColorR { get; set; } = 255;
    public byte LightColorG { get; set; } = 255;
    public byte LightColorB { get; set; } = 255;

    /// <summary>
    /// Minimum player level required to equip this familiar.
    /// </summary>
    public int LevelRequired { get; set; }

    public string Folder { get; set; } = string.Empty;

    #region Stat Bonuses

    /// <summary>
    /// Flat stat bonus values, indexed by Stat.
    /// </summary>
    [NotMapped]
    [JsonIgnore]
    public int[] StatBonuses
    {
        // Returns the backing array itself, so callers that write into it change this familiar's
        // bonuses.
        get => _statBonuses;
        set => _statBonuses = value;
    }

    /// <summary>
    /// This dictionary is what JSON reads and writes, under the name StatBonuses, keyed by stat
    /// instead of by position.
    /// </summary>
    [JsonProperty(nameof(StatBonuses))]
    [NotMapped]
    public IReadOnlyDictionary<Stat, int> StatBonusesLookup
    {
        // Turns the array into Stat -> value pairs; for example [5, 0, 3] gives {stat 0: 5, stat
        // 1: 0, stat 2: 3}.
        get => StatBonuses.Select((value, index) => (value, index)).ToDictionary(t => (Stat)t.index, t => t.value).AsReadOnly();
        set
        {
            // Only stats present in the incoming dictionary are overwritten; missing stats keep
            // their current values.
            foreach (var (stat, bonus) in value)
            {
                // A stat whose index is outside the array throws, so saved data must match the
                // current Stat enum.
                StatBonuses[(int)stat] = bonus;
            }
        }
    }

    #endregion Stat Bonuses

    #region Derived Stat Bonuses

    /// <summary>
    /// Flat bonuses added on top of stat bonuses while the familiar is equipped.
    /// </summary>
    public int HpBonus { get; set; }
    public int MpBonus { get; set; }
    public int HpRegenBonus { get; set; }
    public int MpRegenBonus { get; set; }
    public int ExpBonus { get; set; }
    public int LootBonus { get; set; }
    public int CritChanceBonus { get; set; }
    public int DamageBonus { get; set; }
    public int DamageReduction { get; set; }
    public int LifestealBonus { get; set; }
    public int CooldownReduction { get; set; }

    #endregion Derived Stat Bonuses
}
