using System;

using Intersect.Enums;
using Intersect.Framework.Core.GameObjects.Items;

using Newtonsoft.Json;

namespace Intersect.Framework.Core.GameObjects.Panoplies;

/// <summary>One tier of a set: granted while at least <see cref="Pieces"/> distinct parts are equipped.</summary>
public class PanoplieBonus
{
    /// <summary>Equipped parts required.</summary>
    public int Pieces { get; set; } = 2;

    /// <summary>Item effect granted by this tier.</summary>
    public ItemEffect Effect { get; set; }

    /// <summary>
    /// Strength of Effect for this tier, as a percentage.
    /// </summary>
    public int EffectPercentage { get; set; }

    /// <summary>Flat additions indexed by <see cref="Stat"/>.</summary>
    [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
    public int[] Stats { get; set; } = new int[Enum.GetValues<Stat>().Length];

    /// <summary>Indexed by <see cref="Vital"/>.</summary>
    [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
    public long[] Vitals { get; set; } = new long[Enum.GetValues<Vital>().Length];
}
