using Intersect.Models;

using Newtonsoft.Json;

namespace Intersect.Framework.Core.GameObjects.PlayerClass;

/// <summary>A class: its looks, its starting stats and vitals, how they grow, and its techniques.</summary>
public class ClassDescriptor : DatabaseObject<ClassDescriptor>, IFolderable
{
    [JsonConstructor]
    public ClassDescriptor(Guid id) : base(id)
    {
    }

    public ClassDescriptor()
    {
    }

    /// <summary>A locked class cannot be picked for a new character.</summary>
    public bool Locked { get; set; }

    public List<ClassSprite> Sprites { get; set; } = [];

    /// <summary>The starting value of each stat and vital, by stat and by vital.</summary>
    public int[] BaseStat { get; set; } = new int[5];

    public long[] BaseVital { get; set; } = new long[2];

    /// <summary>
    /// What each level adds to each stat and vital; in percent of the base when
    /// <see cref="IncreasePercentage"/> is set.
    /// </summary>
    public int[] StatIncrease { get; set; } = new int[5];

    public long[] VitalIncrease { get; set; } = new long[2];

    public bool IncreasePercentage { get; set; }

    /// <summary>The stat points each level gives to spend.</summary>
    public int PointIncrease { get; set; }

    public List<ClassSpell> Spells { get; set; } = [];

    public string Folder { get; set; } = string.Empty;
}
