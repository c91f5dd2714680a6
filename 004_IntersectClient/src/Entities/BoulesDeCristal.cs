/*
 * Draws seven crystal balls orbiting any entity that has equipped an item whose paperdoll file,
 * without extension, is "boules_cristal". DrawBehind and DrawFront are two passes around the body.
 * Each pass computes all seven angles, sorts the balls from back to front by the sine of their
 * angle, and keeps only the balls on its own side. Each ball is cut from an atlas row, in a column
 * chosen by how close the ball is, and shaded darker the farther back it is. DessinerApercu
 * temporarily routes these draws, and the equipped auras, through a callback with its own scale;
 * Tracer and EchelleDuDessin are the shared sink and scale that this redirection switches.
 */
using System;
using Intersect.Client.Core;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Microsoft.Extensions.Logging;

using Intersect.Client.General;
using Intersect.Client.Maps;
using Intersect.Enums;
using Intersect.Framework.Core;
using Intersect.Framework.Core.GameObjects.Items;
using Intersect.Models;

namespace Intersect.Client.Entities
{

    /// <summary>
    /// Sept boules de cristal en orbite autour du personnage qui porte le paperdoll des boules.
    ///
    /// Chaque boule a sa hauteur, son rayon, son inclinaison, sa dérive verticale, sa vitesse et sa
    /// phase : le groupe respire au lieu de tourner comme une roue dentée. Les boules de derrière se
    /// dessinent avant le corps, celles de devant après, triées de l'arrière vers l'avant. Plus une
    /// boule est proche, plus elle est grande et claire.
    /// </summary>
    public static class BoulesDeCristal
    {
        /// <summary>
        /// Matched against the equipped item's paperdoll file name without extension, ignoring
        /// case.
        /// </summary>
        private const string PaperdollDesBoules = "boules_cristal";

        /// <summary>Une rangée par boule, une colonne par taille, en cellules de 24 px posées à 12 px.</summary>
        private const string Atlas = "boules_cristal_orbite.png";
        private const int Cellule = 24;
        /// <summary>
        /// Column index 0 is the farthest-looking ball and 3 the closest.
        /// </summary>
        private const int Tailles = 4;

        /// <summary>Hauteur, rayon, inclinaison, dérive verticale, vitesse (tours), phase.</summary>
        private static readonly float[,] Orbites = new float[7, 6]
        {
            // hauteur, rayon, inclinaison, dérive, vitesse, phase
            {-22, 7, 2.5f, +1.0f, 2, 0.00f},
            { 10, 11, 3.5f, -2.0f, 1, 0.55f},
            { -4, 12, 4.0f, +3.0f, 1, 0.30f},
            { 15, 10, 3.0f, +1.0f, 2, 0.80f},
            { -8, 11, 3.5f, -3.0f, 1, 0.12f},
            {  4,  9, 3.0f, -2.0f, 2, 0.66f},
            {-18, 10, 3.0f, +2.0f, 1, 0.42f},
        };

        /// <summary>Durée d'un tour à vitesse 1, en millisecondes.</summary>
        private const float Boucle = 6400f;

        /// <summary>Quand il est posé, l'aperçu reçoit les dessins à la place de l'écran.</summary>
        private static Action<IGameTexture, FloatRect, FloatRect, Color>? _apercu;

        public static void DrawBehind(Entity entity, FloatRect corps, Color couleur) =>
            Dessiner(entity, corps, couleur, devant: false);

        public static void DrawFront(Entity entity, FloatRect corps, Color couleur) =>
            Dessiner(entity, corps, couleur, devant: true);

        public static void DessinerApercu(
            Entity entity,
            FloatRect corps,
            bool devant,
            float echelle,
            Action<IGameTexture, FloatRect, FloatRect, Color> poser
        )
        {
            // While _apercu is set, Tracer sends every draw to the callback. A scale of zero or
            // less falls back to 1.
            _apercu = poser;
            _echelleApercu = echelle > 0f ? echelle : 1f;
            try
            {
                // The preview draws with white so that its tint comes only from the depth shading.
                Dessiner(entity, corps, Color.White, devant);
                if (devant)
                {
                    AurasEquipees.DrawFront(entity, corps, Color.White);
                }
                else
                {
                    AurasEquipees.DrawBehind(entity, corps, Color.White);
                }
            }
            finally
            {
                // Clearing the callback in finally keeps an exception from leaving later on-screen
                // draws redirected to the preview.
                _apercu = null;
            }
        }

        /// <summary>
        /// This scale is read only while _apercu is set, so a stale value is harmless after the
        /// preview ends.
        /// </summary>
        private static float _echelleApercu = 1f;
        /// <summary>
        /// On screen, the scale is the world scale when it is positive and 1 otherwise; in a
        /// preview it is the requested scale.
        /// </summary>
        internal static float EchelleDuDessin =>
            _apercu is null ? Core.Graphics.WorldScale is > 0 and var e ? e : 1f : _echelleApercu;

        internal static void Tracer(IGameTexture atlas, FloatRect source, FloatRect destination, Color couleur)
        {
            if (_apercu != null)
            {
                _apercu(atlas, source, destination, couleur);
                return;
            }

            // Screen draws use additive blending; the preview callback receives no blend mode.
            Core.Graphics.DrawGameTexture(atlas, source, destination, couleur, null, GameBlendModes.Add);
        }

        private static void Dessiner(Entity entity, FloatRect corps, Color couleur, bool devant)
        {
            // Nothing is drawn for an empty body, a transparent colour, or an entity not wearing
            // the ball paperdoll.
            if (corps.Width <= 0 || couleur.A == 0 || !Porte(entity, PaperdollDesBoules))
            {
                return;
            }

            var atlas = Globals.ContentManager?.GetTexture(TextureType.Misc, Atlas);
            if (atlas is null)
            {
                return;
            }

            var cx = corps.X + corps.Width / 2f;
            var cy = corps.Y + corps.Height * 0.63f;
            // Time is measured in orbit turns. Adding the low 16 bits of the Id hash (0 to 65535
            // ms, up to about 10 turns) shifts each wearer's phase so several wearers do not orbit
            // in lockstep.
            var temps = (Timing.Global.Milliseconds + (entity.Id.GetHashCode() & 0xffff)) / Boucle;
            var echelle = EchelleDuDessin;

            // Stack buffers avoid a heap allocation on every frame.
            Span<float> sens = stackalloc float[7];
            Span<int> ordre = stackalloc int[7];
            for (var i = 0; i < 7; i++)
            {
                // The sine of the angle is the depth, from −1 (farthest back) to +1 (closest in
                // front).
                sens[i] = MathF.Sin(Angle(i, temps));
                ordre[i] = i;
            }

            // De l'arrière vers l'avant : la dernière boule posée est la plus proche.
            for (var i = 1; i < ordre.Length; i++)
            {
                for (var j = i; j > 0 && sens[ordre[j]] < sens[ordre[j - 1]]; j--)
                {
                    (ordre[j], ordre[j - 1]) = (ordre[j - 1], ordre[j]);
                }
            }

            foreach (var boule in ordre)
            {
                var profondeur = sens[boule];
                // Positive depth goes to the front pass; a depth of exactly 0 is drawn behind.
                if (profondeur > 0f != devant)
                {
                    continue;
                }

                var cosinus = MathF.Cos(Angle(boule, temps));
                var x = cx + Orbites[boule, 1] * cosinus;
                // Y combines the ball's height, its tilt scaled by depth, and its drift scaled by
                // cosine. It adds a shared 0.8 px bob that cycles twice per turn, offset by 1.3
                // rad per ball.
                var y = cy + Orbites[boule, 0] + Orbites[boule, 2] * profondeur + Orbites[boule, 3] * cosinus
                    + 0.8f * MathF.Sin(MathF.PI * 2f * temps * 2f + boule * 1.3f);

                // Plus proche : plus grande et plus claire.
                var proximite = (profondeur + 1f) / 2f;
                var taille = Math.Clamp((int)(proximite * Tailles), 0, Tailles - 1);
                var ombre = 1f - 0.24f * (1f - proximite);
                var teinte = new Color(couleur.A, (int)(couleur.R * ombre), (int)(couleur.G * ombre), (int)(couleur.B * ombre));

                // Calée sur le pixel de l'écran, centrée sur son point.
                var gauche = MathF.Round(x * echelle) / echelle - 6f;
                var haut = MathF.Round(y * echelle) / echelle - 6f;
                Tracer(
                    atlas,
                    new FloatRect(taille * Cellule, boule * Cellule, Cellule, Cellule),
                    new FloatRect(gauche, haut, 12, 12),
                    teinte
                );
            }
        }

        /// <summary>
        /// Converts turns to radians: speed in turns per Boucle plus a phase given as a fraction of
        /// a turn.
        /// </summary>
        private static float Angle(int boule, float temps) =>
            MathF.PI * 2f * (temps * Orbites[boule, 4] + Orbites[boule, 5]);

        /// <summary>
        /// Returns false when the entity is transformed and the transformation drops paperdolls,
        /// when its map is unknown or hides equipment, or when its equipment array does not match
        /// the configured slot count. Otherwise it returns true on the first slot whose gendered
        /// paperdoll file name matches.
        /// </summary>
        internal static bool Porte(Entity entity, string paperdollObjet)
        {
            if (!string.IsNullOrEmpty(entity.TransformedSprite) && !Transformation.KeepsPaperdolls(entity))
            {
                return false;
            }

            var map = MapInstance.Get(entity.MapId);
            if (map == null || map.HideEquipment)
            {
                return false;
            }

            var emplacements = Options.Instance.Equipment.Slots.Count;
            if (entity.Equipment.Length != emplacements)
            {
                return false;
            }

            for (var slot = 0; slot < emplacements; slot++)
            {
                var itemId = Guid.Empty;
                Intersect.Framework.Core.GameObjects.Items.ItemDescriptor? item;

                // For the local player, the equipment array holds inventory indices that are
                // resolved through the inventory. For other entities, it holds item ids directly.
                if (entity == Globals.Me)
                {
                    var inventorySlot = slot < entity.MyEquipment.Length ? entity.MyEquipment[slot] : -1;
                    if (inventorySlot > -1 && inventorySlot < entity.Inventory.Length)
                    {
                        itemId = entity.Inventory[inventorySlot]?.ItemId ?? Guid.Empty;
                    }
                }
                else
                {
                    itemId = entity.Equipment[slot];
                }

                // Empty slots and ids missing from the item database are skipped rather than
                // treated as a failure.
                if (itemId == Guid.Empty || !DatabaseObject<ItemDescriptor>.TryGet(itemId, out item))
                {
                    continue;
                }

                // Every gender other than Male uses the female paperdoll.
                var fichier = entity.Gender == Gender.Male
                    ? item.MalePaperdoll
                    : item.FemalePaperdoll;

                var emplacementNom = System.IO.Path.GetFileNameWithoutExtension(fichier);
                if (string.Equals(emplacementNom, paperdollObjet, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
