using System.IO;

namespace Intersect.Client.Entities;

internal static partial class Heritage
{
    /// <summary>La tenue des gestes hérités : quels calques suivent le corps pendant un geste.</summary>
    internal static class Tenues
    {
        /// <summary>
        /// Les calques de tenue que le moteur sait dessiner lui-même, comparés au nom sans extension.
        /// </summary>
        private static readonly string[] DessinesParLeMoteur =
        [
            "boules_cristal",
            "aura_roches",
            "aura_boules_ki",
        ];

        /// <summary>
        /// A null layer is treated as an empty name and matches none of the listed layers.
        /// </summary>
        internal static bool DessineParLeMoteur(string calque)
        {
            var nom = Path.GetFileNameWithoutExtension(calque ?? string.Empty);
            foreach (var dessine in DessinesParLeMoteur)
            {
                if (string.Equals(nom, dessine, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Le calque suit-il le corps pendant un geste ? Un calque sans image d'attaque n'a rien à
        /// suivre ; sinon il lui faut sa planche d'enveloppe, ou une image à la taille exacte du corps.
        /// </summary>
        internal static bool Suit(
            string calque,
            string corps,
            string poings,
            string forme,
            string planche,
            int largeur,
            int hauteur,
            Func<string, (int, int)?> taille)
        {
            // No layer, or one the engine draws itself, never blocks the gesture.
            if (string.IsNullOrEmpty(calque) || DessineParLeMoteur(calque))
            {
                return true;
            }

            var nom = Path.GetFileNameWithoutExtension(calque);

            // Whether the layer has a wrapping sheet matching the body's sheet.
            var peignoir =
                taille(nom + "-" + Paperdolls.PlancheDesEnveloppes(planche) + ".png") is not null;

            // A sheet made for the fists exists: the answer rests only on the body sheet having
            // one too.
            if (taille(nom + "-" + Paperdolls.PlancheDesEnveloppes(poings) + ".png") is not null)
            {
                return peignoir;
            }

            // Looks for any attack image: fists suffix after the first underscore, shape attack,
            // plain attack, or the layer itself.
            var attaque =
                taille(nom + "_" + poings[(poings.IndexOf('_') + 1)..] + ".png") is not null ||
                (!string.IsNullOrEmpty(forme) && taille(nom + "_" + forme + "_Attack.png") is not null) ||
                taille(nom + "_Attack.png") is not null ||
                taille(calque) is not null;

            if (!attaque)
            {
                return true;
            }

            if (peignoir)
            {
                return true;
            }

            // The body sheet must be the body name plus an underscore and a suffix; otherwise no
            // exact-size image can be found.
            if (string.IsNullOrEmpty(corps) || planche.Length <= corps.Length + 1 ||
                !planche.StartsWith(corps + "_", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Example: body "hero", sheet "hero_run" looks for name_run.png, which must be exactly
            // largeur by hauteur.
            return taille(nom + "_" + planche[(corps.Length + 1)..] + ".png") is { } mesure &&
                   mesure.Item1 == largeur && mesure.Item2 == hauteur;
        }

        /// <summary>
        /// Vrai quand tous les calques suivent le corps.
        /// </summary>
        internal static bool Suivent(
            IEnumerable<string> calques,
            string corps,
            string poings,
            string forme,
            string planche,
            int largeur,
            int hauteur,
            Func<string, (int, int)?> taille)
        {
            // Colour is stripped once here, before every per-layer check compares file names.
            poings = Paperdolls.SansCouleur(poings);
            planche = Paperdolls.SansCouleur(planche);

            // An empty list passes.
            foreach (var calque in calques)
            {
                if (!Suit(calque, corps, poings, forme, planche, largeur, hauteur, taille))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
