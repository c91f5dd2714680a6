using System;
using System.Collections.Generic;
using System.IO;
using Intersect.Client.Core;
using Intersect.Client.Entities.Events;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;
using Intersect.Configuration;
using Intersect.Framework.Core.GameObjects.Events;
using Intersect.Enums;
using Intersect.Client.Framework.GenericClasses;
using Newtonsoft.Json.Linq;

namespace Intersect.Client.Entities
{
    // Cercles des pieds (personnage, monstre, PNJ).
    // Jeu de 3 textures selon la largeur de l'emprise — un golem aura un grand cercle, un
    // rat un petit — et ombres.json peut retirer ce cercle à un sprite qui dessine le sien.
    public static class GroundShadow
    {
        private static HashSet<string> _withoutShadow;

        public static void Draw(Entity entity, FloatRect bounds, byte alpha)
        {
            // Only players, critters, global entities and events shown with a sprite get a circle;
            // tile-graphic events and other entities return here.
            if (!(entity is Player || entity is Critter || entity.Type == EntityType.GlobalEntity ||
                  (entity is Events.Event ev &&
                   ev.Graphic?.Type == EventGraphicType.Sprite))) { return; }

            if (entity is Player) Mort.DessinerFlaque(entity, bounds);

            // Un sprite qui dessine déjà son cercle de sol doit rester nu. La liste vient
            // de ombres.json, ce qui permet de nettoyer des ressources déjà en jeu sans
            // toucher à la BDD.
            var sprite = string.IsNullOrEmpty(entity.TransformedSprite) ? entity.Sprite : entity.TransformedSprite;
            // Names are compared without extension, so a list entry matches a sprite whatever its
            // file type.
            if (!string.IsNullOrEmpty(sprite) &&
                WithoutShadow().Contains(Path.GetFileNameWithoutExtension(sprite)))
            {
                return;
            }

            // Une monture en course élargit l'emprise : elle garde le petit cercle, plus pâle.
            // Une monture volante, elle, décroche (Flight).
            var dashing = entity.Dashing != null;
            var height = Flight.Altitude(entity);
            // This check runs before texture lookup, so a hidden body shadow costs no texture
            // fetch.
            if (Flight.HidesBodyShadow(entity)) return;

            // Width below 24 picks the small circle, below 44 the regular one, else the large; a
            // dash or an altitude above 14 always forces the small one. Example: width 30 on foot
            // gives ombre.png, while dashing gives ombre_petite.png.
            var texture_nom = bounds.Width < 24f || dashing || height > 14f ? "ombre_petite.png"
                : bounds.Width < 44f ? "ombre.png" : "ombre_grande.png";
            var shadow = Globals.ContentManager.GetTexture(TextureType.Misc, texture_nom);
            if (shadow == null) return;

            var opacity = dashing ? alpha * 0.55f : alpha;
            // Altitude fades the circle linearly but never below half: at height 20 the factor is
            // 1 - 20/80 = 0.75, and from height 40 up it stays at 0.5, before the flight strength
            // multiplies in.
            if (height > 0) opacity *= System.Math.Clamp(1f - height / 80f, 0.5f, 1f) * Flight.ShadowStrength(entity);
            // A dying player whose Mort.Couche check holds gets zero opacity; other dying entities
            // take their alpha from CombatFeedback.
            if (entity.IsDying) opacity = entity is Player ? (Mort.Couche(entity) ? 0 : Mort.Alpha(entity, (int) opacity))
                                                           : CombatFeedback.DeathAlpha(entity, (int) opacity);
            // Anything under one alpha step would draw nothing visible, so the draw call is
            // skipped.
            if (opacity < 1f) return;

            var centre_x = bounds.X + bounds.Width / 2f;

            // Cercle centré sous l'emprise, juste au-dessus du bas, abaissé de l'altitude.
            var rect = new FloatRect(
                System.MathF.Round(centre_x - shadow.Width / 2f) + 1f,
                System.MathF.Round((bounds.Y + bounds.Height - 2f) + height - shadow.Height / 2f),
                shadow.Width,
                shadow.Height
            );

            // L'opacité vient du même alpha que le reste du corps, bornée à 0–255.
            Graphics.DrawGameTexture(
                shadow,
                new FloatRect(0, 0, shadow.Width, shadow.Height),
                rect,
                new Color((int) System.Math.Clamp(opacity, 0f, 255f), 255, 255, 255)
            );
        }

        // Sprites qui dessinent leur pied eux-mêmes : ombres.json, liste SansOmbre.
        // Extension retirée et casse ignorée.
        private static HashSet<string> WithoutShadow()
        {
            // The set is built once and cached; a missing or broken file still leaves an empty
            // set, so the file is never read again.
            if (_withoutShadow != null) return _withoutShadow;
            _withoutShadow = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                var path = Path.Combine(ClientConfiguration.ResourcesDirectory, "ombres.json");
                if (Coffre.Existe(path) &&
                    JObject.Parse(Coffre.LireTexte(path))["SansOmbre"] is JArray liste)
                {
                    foreach (var nom in liste.Values<string>())
                    {
                        if (!string.IsNullOrWhiteSpace(nom))
                        {
                            _withoutShadow.Add(Path.GetFileNameWithoutExtension(nom.Trim()));
                        }
                    }
                }
            }
            catch
            {
                // Fichier absent ou mal formé : tous les cercles s'affichent.
            }

            return _withoutShadow;
        }
    }
}
