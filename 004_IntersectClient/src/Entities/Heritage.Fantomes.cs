using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Config;
using Intersect.Framework.Core;
using Intersect.Framework.Core.Entities;
using Intersect.Network.Packets.Server;
using static Intersect.Client.General.Globals;

namespace Intersect.Client.Entities;

internal static partial class Heritage
{
    /// <summary>
    /// Les images fantômes des corps : la dernière image de chaque corps, tenue dans une table bornée, et les
    /// copies laissées derrière lui.
    /// </summary>
    internal static partial class Fantomes
    {
        /// <summary>
        /// Le nombre de corps dont on tient la dernière image ; au-delà, le corps noté le plus anciennement cède
        /// sa place.
        /// </summary>
        internal const int EntitesMax = 64;

        private static long _rang;

        internal const int LaisseesMax = 32;

        internal const int ParCorpsMax = 3;

        private static int _laissees;

        internal static Func<IGameTexture, FloatRect, IGameTexture> Masque;

        internal static int Entites => Images.Count;

        /// <summary>
        /// Note la dernière image d’un corps.
        /// </summary>
        internal static void Noter(Entity entite, IGameTexture texture, FloatRect source, FloatRect destination)
        {
            Noter(entite.Id, texture, source, destination);
        }

        internal static void Noter(Guid id, IGameTexture texture, FloatRect source, FloatRect destination)
        {
            // Only a new body evicts; the oldest is the one with the lowest rank, so re-recording
            // a body counts as using it.
            if (Images.Count >= EntitesMax && !Images.ContainsKey(id))
            {
                var plusAncien = Guid.Empty;
                var rang = long.MaxValue;

                foreach (var (cle, image) in Images)
                {
                    if (image.Item4 < rang)
                    {
                        rang = image.Item4;
                        plusAncien = cle;
                    }
                }

                Images.Remove(plusAncien);
            }

            // Every write takes a fresh rank, moving this body to the newest position.
            Images[id] = (texture, source, destination, ++_rang);
        }

        /// <summary>
        /// La dernière image notée du corps ; <c>false</c> s’il n’y en a pas.
        /// </summary>
        internal static bool DerniereImage(Guid id, out IGameTexture texture, out FloatRect source, out FloatRect destination)
        {
            if (Images.Count > 0 && Images.TryGetValue(id, out var image))
            {
                texture = image.Item1;
                source = image.Item2;
                destination = image.Item3;

                return true;
            }

            texture = null;
            source = default;
            destination = default;

            return false;
        }

        internal static int Laissees => _laissees;

        /// <summary>
        /// Une glissade sans écho ne laisse pas de fantômes, quand l’allure et ses fantômes sont activés.
        /// </summary>
        internal static bool SansEcho(Entity entite)
        {
            var allure = Options.Instance.Combat.Heritage.Allure;

            if (!allure.Actif || !allure.Fantomes)
            {
                return false;
            }

            var glissade = entite.Dashing;

            if (glissade == null)
            {
                return false;
            }

            // Bit 0x80 of the form marks a dash without echo; a blink is always without echo.
            return ((int)glissade.FormeHeritage & 0x80) != 0 || glissade.Nature == NatureDeGlissade.Clignement;
        }

        /// <summary>
        /// Laisse derrière le corps une copie qui s’efface le temps de sa vie.
        /// </summary>
        internal static void Laisser(Entity corps, int vieMs, float force, Color couleur, float ecartMin = 14f)
        {
            Laisser(corps.Id, vieMs, force, couleur, ecartMin, Timing.Global.Milliseconds);
        }
    }
}
