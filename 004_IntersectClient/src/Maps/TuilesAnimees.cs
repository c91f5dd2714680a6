using Intersect.Client.Core;
using Intersect.Client.Framework.File_Management;
using Intersect.Configuration;
using Intersect.Framework.Core;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace Intersect.Client.Maps;

/// <summary>
/// Les tuiles animées, du côté du rendu.
///
/// La version change à chaque rechargement du fichier.
/// </summary>
public static class TuilesAnimees
{
    private const string Fichier = "tuiles-animees.json";

    private static Dictionary<(string Planche, int X, int Y), (Animation Animation, int Decalage, int Ligne)> _index = new();

    private static DateTime _date = DateTime.MinValue;

    private static long _verification;

    public static int Version { get; private set; }

    public sealed class Animation
    {
        /// <summary>
        /// Largeur en cases d'une animation sur plusieurs tuiles.
        /// </summary>
        public int Largeur { get; init; } = 1;

        public int Hauteur { get; init; } = 1;

        /// <summary>
        /// Ms par image.
        /// </summary>
        public int Duree { get; init; } = 250;

        /// <summary>
        /// Les cases de la planche, une par image.
        /// </summary>
        public (string Planche, int X, int Y)[] Images { get; init; } = Array.Empty<(string Planche, int X, int Y)>();
    }

    /// <summary>
    /// Relit le fichier quand il a changé — on vérifie au plus une fois par seconde,
    /// pas à chaque image.
    /// </summary>
    public static void Relire()
    {
        var maintenant = Timing.Global.Milliseconds;

        if (maintenant < _verification)
        {
            return;
        }

        // The next check is set before reading, so a failing read is retried no sooner than one
        // second later.
        _verification = maintenant + 1000;

        var chemin = Path.Combine(ClientConfiguration.ResourcesDirectory, Fichier);

        try
        {
            var date = Coffre.Existe(chemin) ? Coffre.DateUtc(chemin) : DateTime.MinValue;

            // A missing file maps to DateTime.MinValue, so removing the file also triggers a
            // reload with an empty index.
            if (date == _date)
            {
                return;
            }

            // The date is stored before parsing; a file that fails to parse is not retried until
            // its date changes again.
            _date = date;

            var index = new Dictionary<(string, int, int), (Animation, int, int)>();

            if (date != DateTime.MinValue)
            {
                foreach (var animation in JArray.Parse(Coffre.LireTexte(chemin)).OfType<JObject>())
                {
                    var images = (animation["images"] as JArray)?.OfType<JObject>()
                        .Select(i => ((string)i["planche"] ?? "", (int?)i["x"] ?? 0, (int?)i["y"] ?? 0))
                        .Where(i => i.Item1.Length > 0)
                        .ToArray() ?? Array.Empty<(string, int, int)>();

                    // Fewer than two valid frames is not an animation and the entry is skipped.
                    if (images.Length < 2)
                    {
                        continue;
                    }

                    var trame = new Animation
                    {
                        Largeur = Math.Max(1, (int?)animation["largeur"] ?? 1),
                        Hauteur = Math.Max(1, (int?)animation["hauteur"] ?? 1),
                        Duree = Math.Clamp((int?)animation["duree"] ?? 250, 30, 60000),
                        Images = images
                    };

                    var (planche, x, y) = images[0];

                    // Chaque case du motif pointe vers la trame, avec son décalage.
                    for (var dx = 0; dx < trame.Largeur; dx++)
                    {
                        for (var dy = 0; dy < trame.Hauteur; dy++)
                        {
                            // Sheet names are lowercased here and in Trouver, making lookup
                            // case-insensitive; a later animation overwrites an earlier one on the
                            // same cell.
                            index[(planche.ToLowerInvariant(), x + dx, y + dy)] = (trame, dx, dy);
                        }
                    }
                }
            }

            // The index is swapped whole, so readers see either the old or the new table, never a
            // half-built one.
            _index = index;
            // Version changes only after a successful reload, letting callers detect new
            // definitions.
            Version++;
        }
        catch (Exception exception)
        {
            Intersect.Core.ApplicationContext.Context.Value?.Logger.LogWarning(
                exception,
                "Lecture de {Fichier} impossible",
                chemin
            );
        }
    }

    /// <summary>
    /// La trame d'une tuile animée, et le décalage dans sa largeur ou sa hauteur —
    /// faux pour une autre tuile, ou quand il n'y a pas d'animation.
    /// </summary>
    public static bool Trouver(string planche, int x, int y, out Animation? animation, out int dx, out int dy)
    {
        if (_index.TryGetValue((planche.ToLowerInvariant(), x, y), out var trouve))
        {
            (animation, dx, dy) = trouve;

            return true;
        }

        animation = null;
        dx = dy = 0;

        return false;
    }

    /// <summary>
    /// La case de la planche à afficher à présent — la base de l'animation plus le
    /// décalage de la tuile dans son motif.
    /// </summary>
    public static (string Planche, int X, int Y) Image(Animation animation, int dx, int dy, long millisecondes)
    {
        // Frame = (ms / Duree) mod frame count; e.g. 1100 ms at 250 ms with 4 frames gives frame
        // 0.
        var (planche, x, y) = animation.Images[(int)((millisecondes / animation.Duree) % animation.Images.Length)];

        return (planche, x + dx, y + dy);
    }
}
