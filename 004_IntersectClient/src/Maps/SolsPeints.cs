using System.Linq;
using Intersect.Client.Core;
using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.Graphics;
using Intersect.Configuration;
using Microsoft.Extensions.Logging;

namespace Intersect.Client.Maps;

/// <summary>
/// Les sols peints, décodés du côté client.
///
/// Décodage hors du thread principal, deux à la fois, posé au thread principal, et
/// remplacé de façon atomique : l'ancien dessin reste affiché tant que le nouveau
/// n'est pas prêt.
/// </summary>
public static class SolsPeints
{
    private const int DecodagesSimultanes = 2;

    private const long OctetsGardes = 160 * 1024 * 1024;

    private static readonly Dictionary<(Guid Carte, string Couche), Sol> Prets = new();

    private static readonly Dictionary<Guid, int> Generations = new();

    private static readonly object Verrou = new();

    private static readonly HashSet<(Guid Carte, string Couche)> EnCours = [];

    private static readonly Queue<(Guid Carte, string Couche, int Generation)> AFaire = [];

    private static readonly Queue<Decode> APoser = new();

    private static int _decodages;

    private static long _image;

    private static long _octets;

    /// <summary>
    /// La planche d'un sol, image posée, ou nulle si le décodage n'est pas encore
    /// terminé.
    /// </summary>
    public static IGameTexture? Texture(Guid carte, string couche)
    {
        if (Prets.TryGetValue((carte, couche), out var sol))
        {
            sol.Vue = _image;

            return sol.Texture;
        }

        Demander(carte, couche);

        return null;
    }

    /// <summary>
    /// Commande les décodages de toutes les couches d'une carte, dans l'ordre de la
    /// pile — les premières tombent les premières.
    /// </summary>
    public static void Preparer(Guid carte)
    {
        foreach (var couche in Options.Instance.Map.Layers.All)
        {
            if (!Prets.ContainsKey((carte, couche)))
            {
                Demander(carte, couche);
            }
        }
    }

    /// <summary>
    /// Vrai quand toutes les couches sont lues et décodées.
    /// </summary>
    public static bool ToutLu(Guid carte)
    {
        var tout = true;

        foreach (var couche in Options.Instance.Map.Layers.All)
        {
            if (!Prets.ContainsKey((carte, couche)))
            {
                Demander(carte, couche);
                tout = false;
            }
        }

        return tout;
    }

    private static void Demander(Guid carte, string couche)
    {
        // The generation is read before the lock and travels with the request; Servir compares it
        // to discard decodes that finished after Oublier.
        var generation = Generations.GetValueOrDefault(carte);

        lock (Verrou)
        {
            // Add fails when a decode for this key is already queued or running, so repeated calls
            // each frame start at most one decode.
            if (!EnCours.Add((carte, couche)))
            {
                return;
            }

            AFaire.Enqueue((carte, couche, generation));
            Lancer();
        }
    }

    private static void Lancer()
    {
        // At most DecodagesSimultanes tasks run at once; every finished decode calls back here to
        // start the next queued one.
        while (_decodages < DecodagesSimultanes && AFaire.Count > 0)
        {
            var (carte, couche, generation) = AFaire.Dequeue();

            _decodages++;

            _ = Task.Run(() => Decoder(carte, couche, generation));
        }
    }

    private static void Decoder(Guid carte, string couche, int generation)
    {
        // Brut du côté du décodage, nom de fichier du côté de la pose.
        byte[]? rgba = null;
        var largeur = 0;
        var hauteur = 0;
        string? fichier = null;

        try
        {
            var chemin = Path.Combine(
                ClientConfiguration.ResourcesDirectory,
                "sols",
                $"{carte}_{couche.Replace(' ', '_')}.png"
            );

            if (Coffre.Existe(chemin))
            {
                fichier = chemin;

                using var fichiers = Coffre.Ouvrir(chemin);

                var image = PngBrut.Lire(fichiers);

                if (image is { } decode)
                {
                    (rgba, largeur, hauteur) = decode;
                }
            }
        }
        catch (Exception exception)
        {
            Intersect.Core.ApplicationContext.Context.Value?.Logger.LogWarning(
                exception,
                "Sol peint {Carte} / {Couche} illisible",
                carte,
                couche
            );
        }
        finally
        {
            // This block runs even when the read throws, so the counter always drops and the key
            // always reaches Servir, which frees it from EnCours.
            lock (Verrou)
            {
                APoser.Enqueue(new Decode(carte, couche, generation, rgba, largeur, hauteur, fichier));
                _decodages--;
                Lancer();
            }
        }
    }

    public static void Servir()
    {
        // Each call counts as one frame; Vue stamps compare against this counter to spare recently
        // drawn images.
        _image++;

        Decode decode;

        lock (Verrou)
        {
            // Only one decode is placed per call, spreading texture uploads over frames.
            if (APoser.Count == 0)
            {
                return;
            }

            decode = APoser.Dequeue();
            // The key is freed only here on the render thread, so a layer cannot be requested
            // again while its result waits in APoser.
            EnCours.Remove((decode.Carte, decode.Couche));
        }

        // A decode requested before Oublier bumped this map's generation is dropped here, so an
        // image of an unloaded map is never placed.
        if (Generations.GetValueOrDefault(decode.Carte) != decode.Generation)
        {
            return;
        }

        IGameTexture? texture = null;
        long octets = 0;

        var reference = $"sols/{decode.Carte}_{decode.Couche}";

        // Brut décodé hors du thread principal, posé ici.
        if (decode.Rgba is { } rgba && decode.Fichier is { } nomFichier)
        {
            texture = Graphics.Renderer?.CreateTextureFromPixels(reference, decode.Largeur, decode.Hauteur, rgba, () => Coffre.Ouvrir(nomFichier));

            // Four bytes per RGBA pixel, e.g. 1024 × 512 × 4 = 2 097 152 bytes charged to the
            // budget.
            octets = (long)decode.Largeur * decode.Hauteur * 4;
        }
        else if (decode.Fichier is { } fichier)
        {
            // A texture loaded from file keeps Octets at 0, so Ranger never counts or evicts it.
            texture = Graphics.Renderer?.LoadTexture(reference, fichier);
        }

        // L'image précédente reste visible jusqu'ici — entre les deux, l'ancienne.
        if (Prets.Remove((decode.Carte, decode.Couche), out var ancienne))
        {
            _octets -= ancienne.Octets;
            Liberer(ancienne.Texture);
        }

        Prets[(decode.Carte, decode.Couche)] = new Sol
        {
            Texture = texture,
            Octets = octets,
            Vue = _image
        };

        _octets += octets;
        Ranger();
    }

    public static void Oublier(Guid carte)
    {
        Generations[carte] = Generations.GetValueOrDefault(carte) + 1;

        // The keys are copied to an array because Prets is modified inside the loop.
        foreach (var cle in Prets.Keys.Where(cle => cle.Carte == carte).ToArray())
        {
            if (Prets.Remove(cle, out var sol))
            {
                _octets -= sol.Octets;
                Liberer(sol.Texture);
            }
        }

        lock (Verrou)
        {
            // Clearing EnCours lets the map be requested again at once; stale decodes still in
            // flight are rejected by generation.
            EnCours.RemoveWhere(cle => cle.Carte == carte);
        }
    }

    /// <summary>
    /// On libère les images les moins vues — et seulement au-delà des octets gardés,
    /// jamais une image servie dans les dernières images.
    /// </summary>
    private static void Ranger()
    {
        if (_octets <= OctetsGardes)
        {
            return;
        }

        // Oldest-viewed first; eviction stops as soon as the total is back under 160 MiB.
        foreach (var (cle, sol) in Prets.Where(entree => entree.Value.Octets > 0).OrderBy(entree => entree.Value.Vue).ToArray())
        {
            // An image viewed within the last 60 frames is never evicted, even if the budget stays
            // exceeded.
            if (_octets <= OctetsGardes || sol.Vue > _image - 60)
            {
                break;
            }

            Prets.Remove(cle);
            _octets -= sol.Octets;
            Liberer(sol.Texture);
        }
    }

    private static void Liberer(IGameTexture? texture)
    {
        try
        {
            texture?.Dispose();
        }
        catch (Exception exception)
        {
            // A failed Dispose is only logged so eviction and replacement continue.
            Intersect.Core.ApplicationContext.Context.Value?.Logger.LogWarning(exception, "Sol peint non libere");
        }
    }

    private sealed class Sol
    {
        public IGameTexture? Texture;

        /// <summary>
        /// Octets de l'image en mémoire GPU.
        /// </summary>
        public long Octets;

        public long Vue;
    }

    /// <summary>
    /// Rgba is null when the file is missing or unreadable; Fichier is null when the file does not
    /// exist.
    /// </summary>
    private readonly record struct Decode(Guid Carte, string Couche, int Generation, byte[]? Rgba, int Largeur, int Hauteur, string? Fichier);
}
