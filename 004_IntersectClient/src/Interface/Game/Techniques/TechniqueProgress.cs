using Intersect.Client.General;
using Intersect.Client.Spells;
using Intersect.Framework.Core;
using Intersect.GameObjects;

namespace Intersect.Client.Interface.Game.Techniques;

/// <summary>
/// Ce que le serveur a dit dernièrement des progrès des techniques : le dernier rang gagné (que le
/// toast annonce) et la dernière évolution (que la cinématique attend) ; et où une technique se
/// tient dans le livre.
/// </summary>
public static class TechniqueProgress
{
    /// <summary>Un rang gagné par une technique, à l'instant <see cref="At"/> (MillisecondsUtc).</summary>
    public sealed record RankUp(Guid SpellId, int Rank, long At);

    /// <summary>Une case du livre passée d'une technique à celle en laquelle elle évolue.</summary>
    public sealed record Evolution(int Slot, Guid FromId, Guid ToId, long At);

    public static RankUp? LastRankUp { get; private set; }

    public static Evolution? LastEvolution { get; private set; }

    /// <summary>La case du livre qui tient cette technique, ou -1.</summary>
    public static int SlotOf(Guid spellId) =>
        spellId == Guid.Empty || Globals.Me?.Spells is not { } spells ? -1 : Array.FindIndex(spells, spell => spell?.Id == spellId);

    /// <summary>Le rang de la technique dans le livre ; le premier quand elle n'y est pas.</summary>
    public static int RankOf(Guid spellId) =>
        SlotOf(spellId) is var slot and >= 0 ? SpellMastery.Clamp(Globals.Me!.Spells[slot]!.Rank) : SpellMastery.Clamp(0);

    /// <summary>
    /// Une case du livre que le serveur change : un rang de plus sur la même technique, ou la
    /// technique remplacée par celle en laquelle elle évolue.
    /// </summary>
    public static void Receive(int slot, Spell? before, Spell? after)
    {
        if (before == null || after == null || before.Id == Guid.Empty)
        {
            return;
        }

        var now = Timing.Global.MillisecondsUtc;
        if (before.Id == after.Id)
        {
            if (after.Rank > before.Rank)
            {
                LastRankUp = new RankUp(after.Id, after.Rank, now);
            }

            return;
        }

        if (SpellDescriptor.TryGet(before.Id, out var from) && SpellMastery.EvolvesInto(from)?.Id == after.Id)
        {
            LastEvolution = new Evolution(slot, before.Id, after.Id, now);
        }
    }
}
