using Intersect.Client.Entities;

namespace Intersect.Client.Core;

public static partial class Main
{
    /// <summary>Les coups reçus que le combat a retenus partent quand leur auteur a levé son arme.</summary>
    static partial void OnWorldUpdated() => CoupsDifferes.Maj();
}
