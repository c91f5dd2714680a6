using System.Collections.Concurrent;
using Intersect.Framework.Core;
using Intersect.Framework.Core.Entities;
using Intersect.Network.Packets.Server;

namespace Intersect.Client.Entities
{
    internal static partial class Heritage
    {
        /// <summary>
        /// Les états que le serveur annonce sur les corps (<see cref="EchangePacket"/>), avec leur début, leur
        /// fin et leur auteur, tenus par corps dans une table bornée.
        /// </summary>
        internal static class EtatsVus
        {
            /// <summary>
            /// Le nombre de corps tenus à la fois ; au-delà, les corps aux états finis, puis ceux qui finissent
            /// le plus tôt, cèdent leur place.
            /// </summary>
            internal const int EntitesMax = 64;

            private static long _rang;

            private struct Vu

            {

                public Guid Par;

                public long Rang;

                public long Depuis;

                public long Jusqua;

            }

            /// <summary>
            /// Slots are indexed by state minus one, so states run 1 to this highest value.
            /// </summary>
            private static readonly int Dernier = (int)Enum.GetValues<EtatHeritage>().Max();

            private static readonly Dictionary<Guid, Vu[]> ParEntite = [];

            /// <summary>
            /// Le filtre qui prend tous les états.
            /// </summary>
            internal const uint Tous = uint.MaxValue;

            internal static int Entites => ParEntite.Count;


            /// <summary>
            /// Note l’état reçu, le transmet au corps et, sur une parade, lance la riposte.
            /// </summary>
            internal static void Recevoir(Entity entite, EchangePacket paquet)
            {
                var maintenant = Timing.Global.Milliseconds;
                var etat = (EtatHeritage)paquet.Index;

                Noter(entite.Id, etat, maintenant, paquet.DureeMs, paquet.AutreId);

                Corps.SurEtat(entite, etat, paquet.DureeMs, paquet.AutreId, maintenant);

                // The state is recorded and passed to the body before a parry's riposte is
                // started.
                if (Actif && etat == EtatHeritage.Parade)
                {
                    Riposte.SurRiposte(entite);
                }
            }

            /// <summary>
            /// Note un état d’un corps et son auteur. La valeur 255 oublie le corps ; une durée nulle efface
            /// l’état.
            /// </summary>
            internal static void Noter(Guid id, EtatHeritage etat, long maintenant, int dureeMs, Guid par)
            {
                // 255 is checked before the range test, so it forgets the body even though it lies
                // outside the enum range.
                if ((int)etat == 255)
                {
                    ParEntite.Remove(id);
                    return;
                }

                var index = (int)etat;

                if (index < 1 || index > Dernier)
                {
                    return;
                }

                // A non-positive duration only clears the slot and never creates an entry for an
                // unknown body.
                if (dureeMs <= 0)
                {
                    if (ParEntite.TryGetValue(id, out var vus))
                    {
                        vus[index - 1] = default;
                    }

                    return;
                }

                if (!ParEntite.TryGetValue(id, out var etats))
                {
                    // Room is made only for a new body; updating a known body never evicts
                    // another.
                    FaireDeLaPlace(maintenant);

                    etats = new Vu[Dernier];
                    ParEntite[id] = etats;
                }

                // A global increasing rank orders states by when they were recorded, across all
                // bodies.
                etats[index - 1] = new Vu { Depuis = maintenant, Jusqua = maintenant + dureeMs, Par = par, Rang = ++_rang };
            }

            /// <summary>
            /// Vrai tant que l’état du corps n’est pas fini.
            /// </summary>
            internal static bool Vif(Guid id, EtatHeritage etat)
            {
                return Vif(id, etat, Timing.Global.Milliseconds);
            }

            internal static bool Vif(Guid id, EtatHeritage etat, long maintenant)
            {
                var index = (int)etat;

                // A cleared slot has Jusqua 0, so it is never live at any positive time.
                return index >= 1 && index <= Dernier && ParEntite.Count > 0 && ParEntite.TryGetValue(id, out var vus) && maintenant < vus[index - 1].Jusqua;
            }

            /// <summary>
            /// L’état encore vif noté le plus récemment sur le corps, avec son début, sa fin et son auteur.
            /// </summary>
            internal static EtatHeritage LePlusRecent(Guid id, out long depuis, out long jusqua, out Guid par)
            {
                return LePlusRecent(id, Timing.Global.Milliseconds, out depuis, out jusqua, out par);
            }

            internal static EtatHeritage LePlusRecent(Guid id, long maintenant, out long depuis, out long jusqua, out Guid par)
            {
                return LePlusRecent(id, maintenant, Tous, out depuis, out jusqua, out par);
            }

            /// <summary>Le bit d’un état dans un filtre de <see cref="LePlusRecent(System.Guid,long,uint,out long,out long,out System.Guid)"/>.</summary>
            internal static uint Bit(EtatHeritage etat)
            {
                var index = (int)etat;

                // States 32 and above have no bit and give an empty mask; the bit is the state
                // number itself, not number minus one.
                return index >= 1 && index < 32 ? 1u << (int)etat : 0;
            }

            /// <summary>
            /// L’état vif le plus récent parmi ceux du filtre. Un corps dont aucun état ne vit est oublié.
            /// </summary>
            internal static EtatHeritage LePlusRecent(Guid id, long maintenant, uint parmi, out long depuis, out long jusqua, out Guid par)
            {
                depuis = jusqua = 0;
                par = Guid.Empty;

                if (ParEntite.Count == 0 || !ParEntite.TryGetValue(id, out var etats))
                {
                    return default;
                }

                var pris = -1;
                var vif = false;

                for (var index = 0; index < etats.Length; index++)
                {
                    if (maintenant >= etats[index].Jusqua)
                    {
                        continue;
                    }

                    vif = true;

                    if (DansLeFiltre(parmi, index + 1) && (pris < 0 || etats[index].Rang > etats[pris].Rang))
                    {
                        pris = index;
                    }
                }

                // Reading has a side effect: a body with no live state is dropped even when the
                // filter matched nothing.
                if (!vif)
                {
                    ParEntite.Remove(id);
                    return default;
                }

                if (pris < 0)
                {
                    return default;
                }

                depuis = etats[pris].Depuis;
                jusqua = etats[pris].Jusqua;
                par = etats[pris].Par;

                return (EtatHeritage)(pris + 1);
            }

            private static bool DansLeFiltre(uint parmi, int numero)
            {
                // The all-states filter also lets through states 32 and above, which no single bit
                // can name.
                return parmi == Tous || (numero < 32 && (parmi & (1u << numero)) != 0);
            }

            /// <summary>
            /// Oublie tous les états notés.
            /// </summary>
            internal static void Oublier()
            {
                ParEntite.Clear();
                _rang = 0;
            }

            /// <summary>
            /// Quand la table est pleine, retire les corps dont tous les états sont finis, puis ceux dont les
            /// états finissent le plus tôt.
            /// </summary>
            private static void FaireDeLaPlace(long maintenant)
            {
                if (ParEntite.Count < EntitesMax)
                {
                    return;
                }

                // Materialised to an array first, because the dictionary cannot be changed while
                // it is being enumerated.
                foreach (var id in ParEntite.Where(paire => FinDe(paire.Value) <= maintenant).Select(paire => paire.Key).ToArray())
                {
                    ParEntite.Remove(id);
                }

                // If expired bodies were not enough, bodies whose last state ends soonest are
                // evicted until one slot is free.
                while (ParEntite.Count >= EntitesMax)
                {
                    ParEntite.Remove(ParEntite.MinBy(paire => FinDe(paire.Value)).Key);
                }
            }

            private static long FinDe(Vu[] vus)
            {
                var fin = 0L;

                foreach (var vu in vus)
                {
                    fin = Math.Max(fin, vu.Jusqua);
                }

                return fin;
            }
        }
    }
}
