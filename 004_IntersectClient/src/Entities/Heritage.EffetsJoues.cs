using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;
using Intersect.Config;
using Intersect.Framework.Core;
using Intersect.Framework.Core.Entities;
using Intersect.Network.Packets.Server;

using static Intersect.Client.General.Globals;

namespace Intersect.Client.Entities
{
    internal static partial class Heritage
    {
        /// <summary>
        /// Les planches d’effets que les corps jouent : placées sur le corps qu’elles suivent, retirées une fois
        /// finies.
        /// </summary>
        internal static partial class Effets
        {
            /// <summary>
            /// Opaque white, used where an effect is drawn without a tint of its own.
            /// </summary>
            private static readonly Color Blanc = new Color(255, 255, 255, 255);

            /// <summary>
            /// Fixed pool of 64 playing effects; live entries are packed at the front, up to
            /// _nombre, so removal shifts rather than leaves holes.
            /// </summary>
            private static readonly Joue[] Joues = new Joue[64];

            /// <summary>
            /// La place d’un corps à l’écran : son origine, relevée de sa hauteur.
            /// </summary>
            internal static (float X, float Y) PlaceDe(Entity entite)
            {
                var position = entite.Origin;

                return (position.X, position.Y - Echanges.Hauteur(entite));
            }

            private static void Placer(ref Joue joue, Entity corps)
            {
                // The offset is added to the body's raised origin, so an effect follows the body's
                // height as well as its ground position.
                var (x, y) = PlaceDe(corps);

                joue.X = x + joue.EcartX;
                joue.Y = y + joue.EcartY;
            }

            private static void Suivre(ref Joue joue)
            {
                // An effect whose body has left the entity table keeps its last position instead
                // of being moved.
                if (joue.Suit && Globals.Entities.TryGetValue(joue.Suivi, out var suivi))
                {
                    Placer(ref joue, suivi);
                }
            }

            /// <summary>
            /// Vrai quand le corps suivi n’est plus là ou qu’il est dans l’air ; dans l’air, l’effet qui le suit
            /// est replacé sur lui.
            /// </summary>
            private static bool SonCorpsNEstPlusDansLeTri(ref Joue joue)
            {
                // A missing body counts as out of the sort as well, so the caller treats the
                // effect as drawn apart.
                if (!Globals.Entities.TryGetValue(joue.Suivi, out var suivi))
                {
                    return true;
                }

                if (!Flight.IsAirborne(suivi))
                {
                    return false;
                }

                // Only an effect that follows its body is moved onto it while airborne; the result
                // is true either way.
                if (joue.Suit)
                {
                    Placer(ref joue, suivi);
                }

                return true;
            }

            /// <summary>Retire les planches finies et recompte celles du tri.</summary>
            private static void Balayer(long maintenant)
            {
                var restees = 0;
                // The sorted-layer count is rebuilt from scratch here, so it stays right even if
                // Retirer's decrements drifted.
                _accroches = 0;

                for (var index = 0; index < _nombre; index++)
                {
                    ref var joue = ref Joues[index];

                    // An effect ends exactly at start plus duration: with Depart 1000 and DureeMs
                    // 250, it is dropped from 1250 on.
                    if (maintenant >= joue.Depart + joue.Bande.DureeMs)
                    {
                        continue;
                    }

                    if (EstDuTri(joue.Couche))
                    {
                        _accroches++;
                    }

                    // Survivors are compacted in place while keeping their order; the copy is
                    // skipped when nothing has been removed yet.
                    if (restees != index)
                    {
                        Joues[restees] = joue;
                    }

                    restees++;
                }

                // Clearing the freed tail releases texture references so the pool holds no
                // finished effects.
                Array.Clear(Joues, restees, _nombre - restees);
                _nombre = restees;
            }

            private static void Retirer(int index)
            {
                // Must run before the shift below, while the index still points at the effect
                // being removed.
                if (EstDuTri(Joues[index].Couche))
                {
                    _accroches--;
                }

                // Shifts the tail down one slot to keep play order; the last slot is then cleared
                // and the count reduced.
                Array.Copy(Joues, index + 1, Joues, index, _nombre - index - 1);
                Joues[--_nombre] = default;
            }

            /// <summary>
            /// Le coup d’un joueur sur sa cible. Un coup du joueur local vers un autre corps que celui de son
            /// dernier coup n’est pris que si c’est une fauche à portée. Sans impact local en attente, le coup
            /// est joué ici.
            /// </summary>
            internal static bool PrendLeCoup(Entity attaquant, Entity cible, bool dejaMontre)
            {
                return PrendLeCoup(attaquant, cible, dejaMontre, Timing.Global.Milliseconds);
            }

            internal static bool PrendLeCoup(Entity attaquant, Entity cible, bool dejaMontre, long maintenant)
            {
                if (!AllureActive || attaquant is not Player)
                {
                    return false;
                }

                // A wounding kiai takes the hit before any blow check, so it counts even when no
                // blow is in progress.
                if (Kiai.Blesse(attaquant.Id, maintenant))
                {
                    return true;
                }

                var coup = Coups.CoupDe(attaquant, maintenant);

                if (coup == CoupHeritage.Aucun)
                {
                    return false;
                }

                // The local player's hit on a body other than its last blow's target is refused
                // unless it is a sweep and that body is within sweep reach.
                if (ReferenceEquals(attaquant, Me) && cible.Id != Me.CibleDuDernierCoupHeritage &&
                    (!HeritageRegles.EstUneFauche(coup) || !Coups.ALaPorteeDeLaFauche(Me, cible)))
                {
                    return false;
                }

                // When the hit was already shown or a local impact is still pending, it is
                // accepted but not played again, so it never plays twice.
                if (!dejaMontre && !LImpactLocalAttend(attaquant, cible))
                {
                    Coups.Jouer(attaquant, cible, coup, 1, maintenant);
                }

                return true;
            }

            /// <summary>
            /// Le critique d’un coup lourd se tait quand son impact sonne grave, sauf si le kiai a blessé.
            /// </summary>
            internal static bool TaitLeCritique(Entity attaquant)
            {
                return TaitLeCritique(attaquant, Timing.Global.Milliseconds);
            }

            internal static bool TaitLeCritique(Entity attaquant, long maintenant)
            {
                // Only the heavy blow can silence its critical; a null attacker never does.
                if (attaquant == null || Coups.CoupDe(attaquant, maintenant) != CoupHeritage.Lourd)
                {
                    return false;
                }

                if (!Son.PiedGrave(attaquant.Id, maintenant) && !LImpactSonneraGrave(attaquant))
                {
                    return false;
                }

                // A wounding kiai always lets the critical through, even when the impact sounds
                // low.
                return !Kiai.Blesse(attaquant.Id, maintenant);
            }

            private struct Joue
            {
                public Bandes.Bande Bande;
                public IGameTexture Planche;
                public float X;
                public float Y;
                public float SensX;
                public float SensY;
                public CoucheDEffet Couche;
                public float Echelle;
                public Color Teinte;
                public Guid Suivi;
                public bool Suit;
                public float EcartX;
                public float EcartY;
                public long Depart;
            }
        }
    }
}
