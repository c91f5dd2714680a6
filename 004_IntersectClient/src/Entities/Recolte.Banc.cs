/*
 * Models a small school of three fish around a centre point, each fish carrying position,
 * velocity, heading, target, state, deadlines and fade values. A Banc lines its fish up near the
 * centre, and each method then rewrites their fields. Effrayer sends them away from a point,
 * Curiosite staggers curious approaches, and Ferrer marks the nearest fish as hooked.
 * SortirLaPrise removes the hooked fish and fades the rest, and Repeupler rebuilds three invisible
 * fish at the rim. These methods only set states, targets, speeds and deadlines; no position is
 * advanced over time here.
 */
using Intersect.Client.Framework.Database;
using Intersect.Client.Framework.Entities;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Gwen;
using Intersect.Client.Framework.Gwen.Input;
using Intersect.Client.Framework.Input;
using Intersect.Client.Framework.Maps;
using Intersect.Client.Maps;
using Intersect.Core;
using Intersect.Framework.Core;
using Intersect.GameObjects;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;
using Intersect.Client.Interface;
using Intersect.Client.Interface.Game;
using Intersect.Client.Interface.Menu;
using Intersect.Client.Interface.Shared;
using Intersect.Client.Items;
using Intersect.Client.Localization;
using Intersect.Client.Networking;
using Intersect.Client.Spells;
using Intersect.Config;
using Intersect.Enums;
using Intersect.Framework.Core.GameObjects.Events;
using Intersect.Framework.Core.GameObjects.Mapping;
using Intersect.Framework.Core.GameObjects.Maps;
using Intersect.Framework.Core.GameObjects.Resources;
using Intersect.Network;
using Microsoft.Extensions.Logging;
using static Intersect.Client.Entities.Recolte;

namespace Intersect.Client.Entities;

public static partial class Recolte
{
    /// <summary>
    /// Mutable per-fish record; the fields are public and are changed in place by the Banc methods.
    /// </summary>
    private sealed class PoissonDuBanc
    {
        public float X,
            Y,
            Vx,
            Vy;
        public float Angle;
        public float Phase;
        public float CibleX,
            CibleY;
        public EtatPoisson Etat;
        public long Pause;
        public long Jusqua;
        public bool Approche;
        /// <summary>
        /// Alpha is the current opacity and AlphaCible the opacity it should reach. Visible counts
        /// a fish as shown while its target is above zero or its current opacity is above 0.02.
        /// </summary>
        public float Alpha = 1f;
        public float AlphaCible = 1f;
        /// <summary>
        /// Default speed; ChoisirCible replaces it with 90 or 30.
        /// </summary>
        public float Vitesse = 30;

        /// <summary>
        /// Starts far in the past. Dividing by 4 leaves room, so subtracting it from a timestamp
        /// stays within long range, which long.MinValue itself would not.
        /// </summary>
        public long DerniereGrignote = long.MinValue / 4;
    }

    private sealed partial class Banc
    {
        public float CentreX,
            CentreY;
        public Action<PoissonDuBanc>? SurGrignote;
        public readonly List<PoissonDuBanc> Poissons = [];

        /// <summary>
        /// Places fish i at offset (i - 1), so at -1, 0 and +1 steps of 10 in X and 3 in Y. For a
        /// centre of (100, 50) the fish sit at (90, 47), (100, 50) and (110, 53). When epuise is
        /// set, both opacity and target are 0, so Visible is false from the start.
        /// </summary>
        public Banc(float centreX, float centreY, bool epuise)
        {
            CentreX = centreX;
            CentreY = centreY;
            for (var i = 0; i < 3; i++)
            {
                var p = Nouveau(
                    centreX + (i - 1) * 10,
                    centreY + (i - 1) * 3,
                    i
                );

                if (epuise)
                    p.Alpha = p.AlphaCible = 0;

                Poissons.Add(p);
            }
        }

        /// <summary>
        /// The target equals the start point, so a new fish has no pending move. Angle (i * 2) and
        /// Phase (i) differ per index, so the three fish do not share a heading or phase.
        /// </summary>
        private static PoissonDuBanc Nouveau(float x, float y, int i) =>
            new()
            {
                X = x,
                Y = y,
                Angle = i * 2,
                CibleX = x,
                CibleY = y,
                Phase = i,
            };

        /// <summary>
        /// Picks a random point inside the ellipse of radii rx, ry around (cx, cy) and a new speed.
        /// </summary>
        private static void ChoisirCible(
            PoissonDuBanc poisson,
            float cx,
            float cy,
            float rx,
            float ry
        )
        {
            var a = (float)Hasard.NextDouble() * MathF.PI * 2;
            // Racine pour la loi uniforme sur l'aire de l'ellipse.
            var d = MathF.Sqrt((float)Hasard.NextDouble());

            poisson.CibleX = cx + MathF.Cos(a) * rx * d;
            poisson.CibleY = cy + MathF.Sin(a) * ry * d;
            // About 35% of new targets get the fast speed 90; the rest get 30.
            poisson.Vitesse = Hasard.NextDouble() < 0.35 ? 90 : 30;
        }

        /// <summary>
        /// Pushes every fish that is not hooked directly away from (x, y) and sets it to Fuite. The
        /// speed is 130 * force times a random factor in [0.8, 1.2), so with force 1 it falls
        /// between 104 and 156. The vertical component is then scaled by 0.55.
        /// </summary>
        public void Effrayer(float x, float y, long maintenant, float force)
        {
            foreach (var p in Poissons)
            {
                if (p.Etat == EtatPoisson.Ferre)
                    continue;

                var dx = p.X - x;
                var dy = p.Y - y;
                // A fish exactly on the point has no direction, so a small random one is used
                // instead; the Max below also keeps the divisor from being zero.
                if (dx == 0 && dy == 0)
                {
                    dx = (float)Hasard.NextDouble() - 0.5f;
                    dy = (float)Hasard.NextDouble() - 0.5f;
                }

                var d = MathF.Max(0.001f, MathF.Sqrt(dx * dx + dy * dy));
                var vitesse = 130 * force * (0.8f + (float)Hasard.NextDouble() * 0.4f);

                p.Vx = (dx / d) * vitesse;
                p.Vy = (dy / d) * vitesse * 0.55f;

                p.Etat = EtatPoisson.Fuite;
                // Next(180) adds 0 to 179 on top of EboulisFondu, so the fish do not all stop
                // fleeing at once.
                p.Jusqua = maintenant + EboulisFondu + Hasard.Next(180);
            }
        }

        /// <summary>
        /// Only fish in Croisiere or Effraye become curious. The deadlines are staggered by list
        /// index, so fish 2 gets Pause = now + 520 and Jusqua = now + 2400. After a removal the
        /// indices shift, so the stagger follows the current list order.
        /// </summary>
        public void Curiosite(long maintenant)
        {
            for (var i = 0; i < Poissons.Count; i++)
            {
                var p = Poissons[i];
                if (p.Etat is not (EtatPoisson.Croisiere or EtatPoisson.Effraye))
                    continue;

                p.Etat = EtatPoisson.Curieux;

                p.Pause = maintenant + i * 260;
                p.Jusqua = maintenant + 1100 + i * 650;
            }
        }

        /// <summary>
        /// Ferre le poisson du banc le plus proche du point visé.
        /// </summary>
        public void Ferrer(float x, float y)
        {
            // Compares squared distances, which avoids a square root. With strict <, a tie keeps
            // the earlier fish, and an empty list changes nothing.
            PoissonDuBanc? meilleur = null;
            var dMin = float.MaxValue;

            foreach (var p in Poissons)
            {
                var d2 = (p.X - x) * (p.X - x) + (p.Y - y) * (p.Y - y);
                if (d2 < dMin)
                {
                    dMin = d2;
                    meilleur = p;
                }
            }

            if (meilleur != null)
                meilleur.Etat = EtatPoisson.Ferre;
        }

        /// <summary>
        /// Removes the first hooked fish, or, if none is hooked, the first fish in the list. Then
        /// it scares the survivors with force 1.3 (speed 135 to 202.8) and sets all their targets
        /// to 0 so they fade out.
        /// </summary>
        public void SortirLaPrise(float x, float y, long maintenant)
        {
            var idx = Poissons.FindIndex(p => p.Etat == EtatPoisson.Ferre);
            if (idx >= 0)
                Poissons.RemoveAt(idx);
            else if (Poissons.Count > 0)
                Poissons.RemoveAt(0);

            // Les survivants fuient tous, puis s'effacent.
            Effrayer(x, y, maintenant, 1.3f);
            foreach (var p in Poissons)
                p.AlphaCible = 0;
        }

        /// <summary>
        /// Only the fade targets change; states, positions and velocities are left as they are.
        /// </summary>
        public void Disparaitre()
        {
            foreach (var p in Poissons)
                p.AlphaCible = 0;
        }

        /// <summary>
        /// Remet un banc « achevé » : les trois poissons repartent, invisibles, du bord
        /// du banc vers leur place.
        /// </summary>
        public void Repeupler()
        {
            // The angles are PI * 0.10, 0.45 and 0.80, placed on an ellipse of 38 by 16 around the
            // centre. The targets are spaced 9 apart in X instead of the constructor's 10. Alpha
            // starts at 0 while AlphaCible keeps its default 1, so each fish fades in as it swims
            // to its target at speed 42.
            Poissons.Clear();
            for (var i = 0; i < 3; i++)
            {
                var a = MathF.PI * (0.10f + i * 0.35f);
                var p = Nouveau(
                    CentreX + MathF.Cos(a) * 38f,
                    CentreY + MathF.Sin(a) * 16f,
                    i
                );
                p.Alpha = 0;
                p.CibleX = CentreX + (i - 1) * 9;
                p.CibleY = CentreY + (i - 1) * 3;
                p.Vitesse = 42;
                Poissons.Add(p);
            }
        }

        public bool Visible => Poissons.Any(poisson => poisson.AlphaCible > 0 || poisson.Alpha > 0.02f);
    }
}
