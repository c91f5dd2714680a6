using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Intersect.Client.Core;
using Intersect.Client.Entities;
using Intersect.Client.General;
using Intersect.Client.Localization;
using Intersect.Configuration;
using Intersect.Core;
using Intersect.Framework.Core.GameObjects.Maps;
using Intersect.Models;
using Intersect.Network;
using Intersect.Network.Packets.Client;
using Intersect.Network.Packets.Server;
using Microsoft.Extensions.Logging;

namespace Intersect.Client.Maps;

/// <summary>
/// Lit les cartes hors du fil du jeu, depuis le serveur ou depuis le cache, puis les installe sur le fil
/// du jeu.
///
/// <para>La lecture des donnees d'une carte se fait sur une tache. Seule l'installation (sons, autotiles,
/// evenements) reste sur le fil du jeu, dans l'ordre ou les travaux ont ete demandes et sous un budget
/// par image.</para>
/// </summary>
internal static class ChargementDesCartes
{
    /// <summary>
    /// Le temps, en millisecondes, que l'installation des cartes peut prendre sur une image.
    /// </summary>
    private const double BudgetParImageMs = 4;

    /// <summary>
    /// Les travaux, dans l'ordre ou ils ont ete demandes. L'installation suit cet ordre.
    /// </summary>
    private static readonly List<Travail> Travaux = new();

    /// <summary>
    /// Le travail demande. <see cref="Tache"/> rend la part de l'installation a faire sur le fil du jeu.
    /// <see cref="Bloquant"/> retient les travaux suivants tant qu'il n'est pas installe.
    /// </summary>
    private sealed class Travail
    {
        public required Task<Action?> Tache { get; init; }

        public required bool Bloquant { get; init; }
    }

    /// <summary>
    /// A vrai tant qu'un travail bloquant reste a installer.
    /// </summary>
    public static bool Bloque
    {
        get
        {
            foreach (Travail travail in Travaux)
            {
                if (travail.Bloquant)
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// L'un des paquets que cette partie lit hors du fil du jeu.
    /// </summary>
    /// <param name="paquet">Le paquet recu.</param>
    /// <returns>Vrai s'il decrit une carte.</returns>
    public static bool SeLitAPart(object? paquet) => paquet is MapPacket or MapAreaPacket;

    /// <summary>
    /// Oublie ce qui reste a installer.
    /// </summary>
    public static void Vider() => Travaux.Clear();

    /// <summary>
    /// Installe les cartes dont la lecture est finie. A appeler sur le fil du jeu, a chaque image,
    /// dans l'ordre ou les paquets sont arrives.
    /// </summary>
    public static void Installer()
    {
        if (Travaux.Count == 0)
        {
            return;
        }

        // Start of the per-image budget; also the base of the time reported to ChronoImage when
        // anything was installed.
        var debut = ChronoImage.Maintenant;
        var nombre = 0;
        var indice = 0;

        // Dans l'ordre, sous un budget. Derriere un travail bloquant qui n'est pas fini le reste attend son
        // tour. Si le budget est depasse, la suite attend la prochaine image.
        while (indice < Travaux.Count)
        {
            var travail = Travaux[indice];
            // A non-blocking travail still reading is stepped over, so travaux after it can be
            // installed first; a blocking one stops the loop and keeps the order behind it.
            if (!travail.Tache.IsCompleted)
            {
                if (travail.Bloquant)
                {
                    break;
                }

                indice++;
                continue;
            }

            // The budget is checked only after at least one travail has been installed, so every
            // image makes progress even when a single installation exceeds the 4 ms.
            if (nombre > 0 && ChronoImage.Maintenant - debut > BudgetParImageMs)
            {
                break;
            }

            // Removed before running, so a failed read or an installation that throws is dropped
            // and never retried on a later image.
            Travaux.RemoveAt(indice);
            nombre++;

            // A faulted or cancelled task is logged and skipped; its installation block is never
            // run.
            if (!travail.Tache.IsCompletedSuccessfully)
            {
                ApplicationContext.Context.Value?.Logger.LogError(travail.Tache.Exception, "Lecture d'une carte hors du fil du jeu : echec");

                continue;
            }

            try
            {
                // The block may call AjouterPret, which appends to Travaux; the loop re-reads
                // Count, so those new travaux can still be installed on this same image if the
                // budget allows.
                travail.Tache.Result?.Invoke();
            }
            catch (Exception exception)
            {
                ApplicationContext.Context.Value?.Logger.LogError(exception, "Installation d'une carte : echec");
            }
        }

        if (nombre > 0)
        {
            ChronoImage.Ajouter("cartes (installation)", ChronoImage.Maintenant - debut);
        }
    }

    /// <summary>
    /// Lance un travail hors du fil du jeu.
    /// </summary>
    /// <param name="lecture">Ce qu'il fait : le bloc que la tache rend est installe ensuite sur le fil du
    /// jeu.</param>
    /// <param name="bloquant">Retient les travaux suivants tant qu'il n'est pas installe.</param>
    private static void Lancer(Func<Action> lecture, bool bloquant) =>
        Travaux.Add(new Travail { Tache = Task.Run(lecture), Bloquant = bloquant });

    /// <summary>
    /// Ajoute un bloc qui est deja pret : un travail termine avant d'etre installe, comme une carte lue
    /// dans le cache.
    /// </summary>
    private static void AjouterPret(Action installation, bool bloquant) =>
        Travaux.Add(new Travail { Tache = Task.FromResult<Action?>(installation), Bloquant = bloquant });

    /// <summary>
    /// Lit une carte recue du serveur, la range dans le cache et l'installe.
    /// </summary>
    public static void LireDuServeur(MapPacket paquet, bool chercherLesVoisines)
    {
        // Marked as requested on the game thread before the read starts.
        MapInstance.UpdateMapRequestTime(paquet.MapId);

        Lancer(
            () =>
            {
                // Dans le cache avant d'etre installee : une connexion suivante la relira de la.
                RangerDansLeCache(paquet);
                // Runs on a worker thread, so Lire must touch only the new MapInstance and no
                // shared client state.
                var carte = Lire(paquet);
                // The returned block runs later on the game thread, from Installer.
                return () => InstallerLaCarte(paquet, carte, depuisLeCache: false, chercherLesVoisines);
            },
            bloquant: true);
    }

    /// <summary>
    /// Reprend dans le cache les cartes qu'il detient a jour, et demande le reste.
    /// </summary>
    public static void LireDuCache(Guid[] identifiants)
    {
        Lancer(
            () =>
            {
                // Reads the disk cache and parses the maps on the worker thread; nothing shared is
                // touched until the returned block runs.
                var (cles, pretes) = LireLeCache(identifiants);
                return () =>
                {
                    // Every identifier is sent, cached or not: cached ones carry their checksum
                    // and version, the rest carry null ones.
                    Intersect.Client.Networking.PacketSender.SendNeedMap(cles);
                    foreach (var (paquet, carte) in pretes)
                    {
                        // Queued behind the current travaux as already finished, blocking, so they
                        // keep their order relative to later server maps.
                        AjouterPret(() => InstallerLaCarte(paquet, carte, depuisLeCache: true, chercherLesVoisines: false), true);
                    }
                };
            },
            bloquant: true);
    }

    /// <summary>
    /// Cherche les cartes voisines d'une carte qu'on vient de recevoir, qu'on detenait deja ou non.
    /// </summary>
    public static void DemanderLesVoisines(Guid[] identifiants)
    {
        // Marquees comme demandees des l'appel, avant la lecture du cache.
        MapInstance.UpdateMapRequestTime(identifiants);

        // Not blocking: a neighbour lookup must not hold back installing the maps queued after it.
        Lancer(
            () =>
            {
                var (cles, pretes) = LireLeCache(identifiants);
                return () =>
                {
                    // Only maps absent from MapInstance when the block runs are requested, so a
                    // map installed while the cache was read is not fetched again.
                    var manquantes = cles.Where(cle => !MapInstance.TryGet(cle.Id.Guid, out _)).ToArray();
                    if (manquantes.Length > 0)
                    {
                        Intersect.Client.Networking.Network.SendPacket(new GetObjectData<MapDescriptor>(manquantes));
                        // The request time is refreshed again for what was actually sent.
                        MapInstance.UpdateMapRequestTime(manquantes.Select(cle => cle.Id.Guid).ToArray());
                    }

                    foreach (var (paquet, carte) in pretes)
                    {
                        AjouterPret(() => InstallerLaCarte(paquet, carte, depuisLeCache: true, chercherLesVoisines: false), true);
                    }
                };
            },
            bloquant: false);
    }

    /// <summary>
    /// Lit dans le cache les cartes demandees, sans toucher a l'ecran.
    /// </summary>
    private static (ObjectCacheKey<MapDescriptor>[] Cles, List<(MapPacket Paquet, MapInstance Carte)> Pretes) LireLeCache(Guid[] identifiants)
    {
        var cles = new List<ObjectCacheKey<MapDescriptor>>(identifiants.Length);
        var pretes = new List<(MapPacket, MapInstance)>(identifiants.Length);

        foreach (var guid in identifiants)
        {
            // A cached entry counts as ready only if it deserializes and parses; otherwise it
            // falls through and is requested with no checksum or version.
            if (ObjectDataDiskCache<MapDescriptor>.TryLoad(guid, out var entree))
            {
                var paquet = MessagePacker.Instance.Deserialize<MapPacket>(entree.Data, true);
                MapInstance? carte = null;

                if (paquet != null)
                {
                    try
                    {
                        carte = Lire(paquet);
                    }
                    catch (Exception exception)
                    {
                        ApplicationContext.Context.Value?.Logger.LogWarning(exception, "Carte {Id} du cache illisible, elle sera redemandee", guid);
                    }
                }

                if (paquet != null && carte != null)
                {
                    // The stored checksum and version let the server tell whether the cached copy
                    // is still current.
                    cles.Add(new ObjectCacheKey<MapDescriptor>(entree.Id, entree.Checksum, entree.Version));
                    pretes.Add((paquet, carte));

                    continue;
                }

                ApplicationContext.Context.Value?.Logger.LogWarning("Failed to deserialized cached data for {Id}, will fetch again", guid);
            }

            // Reached for a missing entry and for an unreadable one alike.
            cles.Add(new ObjectCacheKey<MapDescriptor>(new Intersect.Framework.Id<MapDescriptor>(guid), null, null));
        }

        return (cles.ToArray(), pretes);
    }

    /// <summary>
    /// Garde une carte dans le cache, d'ou une connexion suivante la relit sans demander.
    /// </summary>
    /// <param name="paquet">Le paquet recu du serveur.</param>
    private static void RangerDansLeCache(MapPacket paquet)
    {
        ApplicationContext.Context.Value?.Logger.LogDebug(
            "Saving map {Id} @ ({GridX}, {GridY}) revision {Revision} version {Version} holds {CameraHolds}",
            paquet.MapId,
            paquet.GridX,
            paquet.GridY,
            paquet.Revision,
            paquet.CacheVersion,
            '[' + string.Join(", ", paquet.CameraHolds ?? []) + ']'
        );

        var entree = new ObjectCacheData<MapDescriptor>
        {
            Id = new Intersect.Framework.Id<MapDescriptor>(paquet.MapId),
            Data = ((IntersectPacket)paquet).Data,
            Version = paquet.CacheVersion,
        };

        // A failed save is only logged; the map is still read and installed.
        if (!ObjectDataDiskCache<MapDescriptor>.TrySave(entree))
        {
            ApplicationContext.Context.Value?.Logger.LogWarning("Failed to save cache for map {Id}", paquet.MapId);
        }
    }

    /// <summary>
    /// Lit les donnees d'une carte, sans toucher a l'etat partage du client.
    /// </summary>
    private static MapInstance Lire(MapPacket paquet)
    {
        var mapInstance = new MapInstance(paquet.MapId);
        // Locks the new instance, although no other thread can see it yet, keeping the same lock
        // discipline as its other users.
        lock (mapInstance.MapLock)
        {
            mapInstance.LireDonnees(paquet.Data);
            mapInstance.LoadTileData(paquet.TileData);
            mapInstance.AttributeData = paquet.AttributeData;
        }

        return mapInstance;
    }

    /// <summary>
    /// Place une carte lue dans le monde : sons, autotiles, evenements.
    /// </summary>
    private static void InstallerLaCarte(MapPacket packet, MapInstance mapInstance, bool depuisLeCache, bool chercherLesVoisines)
    {
        var carteRecue = packet.MapId;
        MapInstance.UpdateMapRequestTime(carteRecue);

        if (MapInstance.TryGet(carteRecue, out var ancienneCarte))
        {
            // A cached copy never replaces a map already present; a server copy always does, and
            // the old instance is disposed first.
            if (depuisLeCache)
            {
                // Delivered meanwhile from the server, and already loaded: keep it.
                return;
            }

            ancienneCarte.Dispose();
        }

        // Registered before the lock so that lookups during FinirChargement and event adding find
        // this instance.
        MapInstance.Lookup.Set(carteRecue, mapInstance);
        lock (mapInstance.MapLock)
        {
            mapInstance.FinirChargement();

            mapInstance.Name = Traduction.NomTraduit(carteRecue, mapInstance.Name);

            mapInstance.CreateMapSounds();

            // Music changes only when the installed map is the one the player stands on.
            if (carteRecue == Globals.Me?.MapId)
            {
                Audio.PlayMusic(
                    mapInstance.Music,
                    ClientConfiguration.Instance.MusicFadeTimer,
                    ClientConfiguration.Instance.MusicFadeTimer,
                    true
                );
            }

            if (!Globals.GridMaps.TryGetValue(packet.MapId, out var gridPos))
            {
                // Pas de position dans la grille : celle du paquet
                ApplicationContext.Context.Value?.Logger.LogDebug(
                    "Falling back to packet position for map '{MapName}' ({MapId})",
                    mapInstance.Name,
                    mapInstance.Id
                );

                gridPos = new Point(packet.GridX, packet.GridY);
            }

            mapInstance.GridX = gridPos.X;
            mapInstance.GridY = gridPos.Y;

            // Without holds from the packet, all four sides default to false.
            mapInstance.CameraHolds = packet.CameraHolds ?? [false, false, false, false];

            ApplicationContext.Context.Value?.Logger.LogDebug(
                "Loading map {Id} ({Name}) @ ({GridX}, {GridY}) revision {Revision} version {Version} holds {CameraHolds}",
                mapInstance.Id,
                mapInstance.Name,
                gridPos.X,
                gridPos.Y,
                mapInstance.Revision,
                packet.CacheVersion,
                '[' + string.Join(", ", mapInstance.CameraHolds) + ']'
            );

            mapInstance.Autotiles.InitAutotiles(mapInstance.GenerateAutotileGrid());

            // Events that arrived before their map was loaded are attached now, then cleared so
            // they are not added twice.
            if (Globals.PendingEvents.TryGetValue(carteRecue, out var evenementsAttendus))
            {
                foreach (var (entiteId, evenement) in evenementsAttendus)
                {
                    mapInstance.AddEvent(entiteId, evenement);
                }

                evenementsAttendus.Clear();
            }
        }

        // Flagged loaded only after sounds, autotiles and events are in place.
        mapInstance.MarkLoadFinished();

        if (chercherLesVoisines)
        {
            // Only server maps may trigger a neighbour search; cached installs pass false, so
            // loading does not loop.
            Player.FetchNewMaps();
        }
    }
}
