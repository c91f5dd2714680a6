using Intersect.Client.General;
using Intersect.Framework.Core;

namespace Intersect.Client.Entities;

/// <summary>
/// N°324 — l'ennemi visé garde le temps de lever son arme; le tir sur le client
/// est lui aussi décalé pour n'appliquer le coup qu'avec l'arme en main.
/// </summary>
internal static class CoupsDifferes
{
    /// <summary>
    /// How long a ViseMoi mark keeps hits from that attacker undelayed.
    /// </summary>
    private const long VisePendantMs = 2500;

    private static readonly List<Differe> File = [];

    /// <summary>Quand son auteur est venu à moi.</summary>
    private static readonly Dictionary<Guid, long> VisentMoi = [];

    private static long Maintenant => Timing.Global.Milliseconds;

    /// <param name="auteur">Qui a visé — un autre joueur est déjà à sa position.</param>
    public static bool Differer(Entity? auteur, Action faire)
    {
        // Mon ennemi local glisse ou attend déjà sur son nœud — un coup plus tôt
        // ferait jouer la cible à deux endroits. Moi-même : jamais de retard.
        if (
            auteur == null ||
            ReferenceEquals(auteur, Globals.Me) ||
            !auteur.EstInterpoleeLibrement
        )
        {
            // False tells the caller to apply the hit itself, right away.
            return false;
        }

        var now = Maintenant;

        // Il vise ET ferme le poing vers moi : on figure la CHARGE déjà lue sur
        // son visage. Il me range vers son arme, c'est le bon côté. Le gardé passé.
        if (VisentMoi.TryGetValue(auteur.Id, out var charge) && now - charge < VisePendantMs)
        {
            // A recent ViseMoi means the attacker is already drawn in place, so no wait is needed.
            return false;
        }

        // Entries are appended with now plus a fixed delay per entity kind, so the list is only
        // roughly ordered by due time; Maj stops at the first entry not yet due.
        File.Add(new Differe(now + DeplacementLibre.RetardDe(auteur), auteur.Id, faire));
        // Past 256 pending hits everything is played at once rather than growing without limit.
        if (File.Count > 256)
        {
            // Le plafond : on jouera, mais jamais dans le mauvais sens.
            ToutFaire();
        }

        return true;
    }

    /// <summary>
    /// N°351 — Le coup sort quand son auteur est déjà venu. Attendre le coup
    /// libérait la charge avant de lire son arme à une main et, à deux mains, il donnait un
    /// geste en trop, la frappe venue sur une pose oubliée. Le temps de lever l'arme suffisait
    /// à retarder le coup d'autant et passe-muraille verrouillée.
    /// </summary>
    public static void ViseMoi(Guid auteur)
    {
        if (auteur == Guid.Empty)
        {
            return;
        }

        VisentMoi[auteur] = Maintenant;

        // Une ancre ne retombe que le jour d'un gel ou d'un changement de carte,
        // jamais sinon : sans élagage elle s'accumule pour toute la session.
        if (VisentMoi.Count > 64)
        {
            var now = Maintenant;
            foreach (var obsolete in VisentMoi
                .Where(paire => now - paire.Value > VisePendantMs)
                .Select(paire => paire.Key)
                .ToArray())
            {
                VisentMoi.Remove(obsolete);
            }
        }

        // Every queued hit from this attacker is released now; i-- keeps the index on the element
        // that slid into the removed slot.
        for (var i = 0; i < File.Count; i++)
        {
            if (File[i].Auteur != auteur)
            {
                continue;
            }

            var faire = File[i].Faire;
            File.RemoveAt(i);
            i--;
            Faire(faire);
        }
    }

    public static void Maj()
    {
        if (File.Count == 0)
        {
            return;
        }

        var now = Maintenant;
        // Plays due hits from the front; a later entry that is already due waits behind an earlier
        // one that is not.
        while (File.Count > 0 && File[0].A <= now)
        {
            var faire = File[0].Faire;
            File.RemoveAt(0);
            Faire(faire);
        }
    }

    /// <summary>N°352 — un coup différé ne lit jamais une instance déjà retirée.</summary>
    private static void Faire(Action faire)
    {
        // Any exception from the deferred action is swallowed so one failed hit cannot stop the
        // rest of the queue.
        try
        {
            faire();
        }
        catch (Exception)
        {
            // L'entité a quitté la vue : le coup n'existe plus.
        }
    }

    /// <summary>Jouer tout de suite : fin de partie, carte déchargée.</summary>
    public static void ToutFaire()
    {
        // Reads Count on each pass because an action may enqueue further hits.
        while (File.Count > 0)
        {
            var faire = File[0].Faire;
            File.RemoveAt(0);
            Faire(faire);
        }
    }

    private readonly record struct Differe(long A, Guid Auteur, Action Faire);
}
