/*
 * Tracks pending hits per target Guid as a queue of timestamps, plus the latest timestamp of a
 * PiedbdArmes hit. Entrer records hits. Sortir throws away stale entries and consumes the oldest
 * fresh one. CoupDePiedEntendu consumes the kick record, and EnAttente counts fresh entries
 * without removing any. Each dictionary is wiped whole once it holds more than 64 targets, which
 * keeps memory bounded but drops every pending entry.
 */
using System;
using System.Collections.Generic;

using Intersect.Framework.Core.Entities;

namespace Intersect.Client.Entities;

internal static partial class Heritage
{
    internal static class ImpactsPredits
    {
        /// <summary>
        /// An entry aged exactly 900 ms counts as stale: Sortir drops it because it tests &gt;=,
        /// and EnAttente skips it because it tests &lt;.
        /// </summary>
        internal const long FenetreMs = 900L;

        private static readonly Dictionary<Guid, Queue<long>> Files = new();
        private static readonly Dictionary<Guid, long> CoupsDePied = new();

        internal static void Entrer(Guid cibleId, CoupHeritage coup, long maintenant)
        {
            // With 65 targets stored, the next Entrer clears every queue and then adds its own,
            // leaving one target.
            if (Files.Count > 64)
            {
                Files.Clear();
            }

            if (!Files.TryGetValue(cibleId, out var file))
            {
                Files[cibleId] = file = new Queue<long>(4);
            }

            // Timestamps are not deduplicated. Two hits at the same time are queued twice, and
            // each one satisfies a separate Sortir.
            file.Enqueue(maintenant);

            if (coup == CoupHeritage.PiedbdArmes)
            {
                if (CoupsDePied.Count > 64)
                {
                    CoupsDePied.Clear();
                }

                // Only the latest kick time per target is kept, so a second kick overwrites the
                // first.
                CoupsDePied[cibleId] = maintenant;
            }
        }

        internal static bool Sortir(Guid cibleId, long maintenant, out long joueA)
        {
            joueA = 0L;
            if (!Files.TryGetValue(cibleId, out var file))
            {
                return false;
            }

            // Trace: the queue holds 100 and 600, and maintenant is 1050. Entry 100 is 950 ms old,
            // so it is dropped. Entry 600 is 450 ms old, so it is returned. The queue is then
            // empty and the key is removed.
            while (file.Count > 0 && maintenant - file.Peek() >= FenetreMs)
            {
                file.Dequeue();
            }

            var coup = file.Count > 0;
            if (coup)
            {
                joueA = file.Dequeue();
            }

            if (file.Count == 0)
            {
                Files.Remove(cibleId);
            }

            return coup;
        }

        internal static void Retirer(Guid cibleId, long maintenant)
        {
            // At most one queued entry is consumed here. Other fresh entries for the target stay
            // queued.
            Sortir(cibleId, maintenant, out _);
            CoupsDePied.Remove(cibleId);
        }

        /// <summary>
        /// The kick record is removed even when it is too old. For a kick at 1000, maintenant 1800
        /// returns true, 1900 returns false, and any call after that returns false.
        /// </summary>
        internal static bool CoupDePiedEntendu(Guid cibleId, long maintenant) =>
            CoupsDePied.Remove(cibleId, out var joueA) && maintenant - joueA < FenetreMs;

        internal static int EnAttente(Guid cibleId, long maintenant)
        {
            if (!Files.TryGetValue(cibleId, out var file))
            {
                return 0;
            }

            int n = 0;
            // EnAttente only counts; stale entries stay in the queue until Sortir removes them.
            foreach (var t in file)
            {
                if (maintenant - t < FenetreMs)
                {
                    n++;
                }
            }

            return n;
        }

        internal static void Vider()
        {
            Files.Clear();
            CoupsDePied.Clear();
        }
    }
}
