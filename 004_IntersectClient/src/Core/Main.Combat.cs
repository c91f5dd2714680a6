using Intersect.Client.Entities;

namespace Intersect.Client.Core;

public static partial class Main
{
    /// <summary>Les coups reçus que le combat a retenus partent quand leur auteur a levé son arme.</summary>
    static partial void OnWorldUpdated() => CoupsDifferes.Maj();

    /// <summary>Un arrêt sur un coup fige les corps un instant.</summary>
    static partial void MondeFige(ref bool fige) => fige = CombatFeedback.IsFrozen;
}
