using System.IO.Pipes;
using System.Text;
using System.Text.RegularExpressions;

using Intersect.Client.Entities;
using Intersect.Client.General;
using Intersect.Client.Localization;
using Intersect.Client.Maps;
using Intersect.Core;
using Intersect.Framework.Core;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Intersect.Client.Core;

/// <summary>
///     Affiche dans le profil Discord du joueur où il joue, perso, carte et forme Galvoria.
///
///     Tout passe par le tuyau local du client Discord ouvert en lecture/écriture.
///     Rien n'est lu ni écrit ailleurs sur la machine, et un client restant fermé
///     n'est jamais une erreur.
/// </summary>
public static class PresenceDiscord
{
    /// <summary>
    /// Sent as client_id in the handshake; Discord only answers READY for an identifier it accepts,
    /// otherwise the refusal is logged and the next pipe is tried.
    /// </summary>
    private const string Application = "DISCORD_APPLICATION_ID";

    private const string Images = "https://maj.jeu.example/discord/";

    private const string LienDiscord = "https://discord.gg/exemple";

    private const string LienSite = "https://jeu.example";

    /// <summary>
    /// Discord limite les changements d'activité à 5 par 20 s.
    /// Un cran de sécurité au-dessus, et seulement pour ce qui se voit.
    /// </summary>
    private const int EcartEntreEnvois = 5_000;

    /// <summary>
    /// A failed or refused connection waits this long before Connecter scans the pipes again, so a
    /// closed Discord costs one scan every 20 s, not one every 250 ms loop.
    /// </summary>
    private const int EcartEntreConnexions = 20_000;

    /// <summary>
    /// Matches the sprite file name without extension; the optional "forme" group picks the
    /// small-image caption, and a sprite with no suffix still matches as a plain Galvoria.
    /// </summary>
    private static readonly Regex Corps = new(@"^galvoria-[a-z]+-[a-z]+-[a-z]+(?<forme>_(ssj1|ssj2|ssg|ui))?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // Tout ce qui touche à l'état partagé passe par cette serrure.
    private static readonly object Verrou = new();

    /// <summary>
    /// Created at most once, the first time a non-empty activity is wanted; it loops forever as a
    /// background thread and never blocks process exit.
    /// </summary>
    private static Thread? _fil;

    /// <summary>
    /// Serialized activity JSON, or empty to ask the thread to drop the connection. Written by
    /// Suivre and read by Boucle, always under Verrou.
    /// </summary>
    private static string _voulu = string.Empty;

    /// <summary>
    /// Owned by the caller of Suivre; read without the lock, so Suivre is meant to be called from a
    /// single thread.
    /// </summary>
    private static long _prochainReleve;

    /// <summary>
    /// Set once, in Unix seconds, so Discord's elapsed time counts from the first activity built
    /// and does not restart on reconnects or activity changes.
    /// </summary>
    private static long _debut;

    /// <summary>
    /// Only this thread touches the pipe. "actuelle" is what Discord is believed to show; it is
    /// reset to empty whenever the pipe is lost so the next connection resends the wanted activity.
    /// </summary>
    private static void Boucle()
    {
        NamedPipeClientStream? tuyau = null;

        var actuelle = string.Empty;
        var prochaineConnexion = 0L;
        var prochaineEcriture = 0L;

        while (true)
        {
            try
            {
                string voulue;

                lock (Verrou)
                {
                    voulue = _voulu;
                }

                var maintenant = Environment.TickCount64;

                if (voulue.Length == 0)
                {
                    // Empty means presence is off: the pipe is closed and nothing more is sent
                    // until Suivre provides an activity again.
                    Fermer(ref tuyau);
                    actuelle = string.Empty;
                }
                else if (tuyau == null)
                {
                    if (maintenant >= prochaineConnexion)
                    {
                        prochaineConnexion = maintenant + EcartEntreConnexions;

                        tuyau = Connecter();
                        actuelle = string.Empty;
                    }
                }
                else if (voulue != actuelle && maintenant >= prochaineEcriture)
                {
                    // The delay is set before sending, so a send that throws still holds back the
                    // next attempt by 5 s.
                    prochaineEcriture = maintenant + EcartEntreEnvois;

                    Envoyer(tuyau, voulue);

                    actuelle = voulue;
                }
            }
            catch (Exception exception)
            {
                ApplicationContext.Context.Value?.Logger.LogInformation(
                    "Presence Discord : liaison perdue ({Raison})",
                    exception.Message
                );

                // Any error, including a Close frame or a read timeout, ends in a full reconnect;
                // the 20 s connection spacing then throttles retries.
                Fermer(ref tuyau);
                actuelle = string.Empty;
            }

            Thread.Sleep(250);
        }
    }

    private static NamedPipeClientStream? Connecter()
    {
        // Discord listens on the first free name among discord-ipc-0 to discord-ipc-9, so each is
        // tried in turn with a 100 ms connect timeout.
        for (var i = 0; i < 10; i++)
        {
            var tuyau = new NamedPipeClientStream(".", $"discord-ipc-{i}", PipeDirection.InOut, PipeOptions.Asynchronous);

            try
            {
                tuyau.Connect(100);

                Ecrire(
                    tuyau,
                    op: 0,
                    new JObject
                    {
                        ["v"] = 1,
                        ["client_id"] = Application,
                    }
                );

                var (op, reponse) = Lire(tuyau);

                if (op == 1 && reponse?["evt"]?.ToString() == "READY")
                {
                    ApplicationContext.Context.Value?.Logger.LogInformation(
                        "Presence Discord : reliee (discord-ipc-{Numero})",
                        i
                    );

                    return tuyau;
                }

                ApplicationContext.Context.Value?.Logger.LogWarning(
                    "Presence Discord : refusee par Discord ({Reponse})",
                    reponse?.ToString(Formatting.None)
                );
            }
            catch (Exception)
            {
                // Pas de Discord sur ce tuyau : on essaie le suivant.
            }

            // Reached on refusal and on failure alike; only a READY pipe escapes disposal.
            tuyau.Dispose();
        }

        return null;
    }

    private static void Envoyer(Stream tuyau, string activite)
    {
        Ecrire(
            tuyau,
            op: 1,
            new JObject
            {
                ["cmd"] = "SET_ACTIVITY",
                ["nonce"] = Guid.NewGuid().ToString(),
                ["args"] = new JObject
                {
                    ["pid"] = Environment.ProcessId,
                    ["activity"] = JObject.Parse(activite),
                },
            }
        );

        // Discord répond même quand tout se passe bien :
        // le relire garde la trame alignée pour le prochain envoi.
        for (var essai = 0; essai < 4; essai++)
        {
            // Up to four frames are read: pings (op 3) are answered with a pong (op 4) echoing the
            // same body and do not count as the reply. Four pings in a row end the loop with no
            // reply read.
            var (op, reponse) = Lire(tuyau);

            if (op == 2)
            {
                // Trame Close : on retentera de se relier.
                throw new IOException($"Discord ferme la liaison : {reponse?.ToString(Formatting.None)}");
            }

            if (op == 3)
            {
                Ecrire(tuyau, op: 4, reponse);
                continue;
            }

            if (reponse?["evt"]?.ToString() == "ERROR")
            {
                ApplicationContext.Context.Value?.Logger.LogWarning(
                    "Presence Discord : activite refusee ({Reponse})",
                    reponse["data"]?.ToString(Formatting.None)
                );
            }

            return;
        }
    }

    private static void Ecrire(Stream tuyau, int op, JObject? corps)
    {
        // Frame layout: 4-byte opcode, 4-byte payload length, then UTF-8 JSON. BitConverter uses
        // machine byte order, little-endian on the Windows hosts this runs on. A null body becomes
        // "{}", 2 bytes, so a 10-byte frame.
        var contenu = Encoding.UTF8.GetBytes(corps?.ToString(Formatting.None) ?? "{}");

        var trame = new byte[8 + contenu.Length];

        BitConverter.GetBytes(op).CopyTo(trame, 0);
        BitConverter.GetBytes(contenu.Length).CopyTo(trame, 4);

        contenu.CopyTo(trame, 8);

        tuyau.Write(trame);
        tuyau.Flush();
    }

    private static (int op, JObject? contenu) Lire(Stream tuyau)
    {
        // Headers are read whole before the length is trusted; any short read throws instead of
        // returning partial data.
        var entete = LireExactement(tuyau, 8);

        var op = BitConverter.ToInt32(entete, 0);
        var longueur = BitConverter.ToInt32(entete, 4);

        // Discord ne renvoie jamais des paquets anormalement gros. Sans ce
        // garde-fou, une longueur corrompue bloquerait le fil pour de bon.
        if (longueur is < 0 or > 1_048_576)
        {
            throw new IOException("trame de Discord illisible");
        }

        var contenu = LireExactement(tuyau, longueur);

        // A zero-length payload yields null rather than a parse of an empty string.
        return (op, longueur == 0 ? null : JObject.Parse(Encoding.UTF8.GetString(contenu)));
    }

    private static byte[] LireExactement(Stream tuyau, int longueur)
    {
        var octets = new byte[longueur];

        var lus = 0;

        // Borné dans le temps : un Discord qui se tait ne doit jamais figer le fil.
        while (lus < longueur)
        {
            // Asynchronous pipe reads are used so the wait can be cut off: each chunk gets at most
            // 5 s, and a read that returns 0 bytes means the other end closed.
            var lecture = tuyau.ReadAsync(octets, lus, longueur - lus);

            if (!lecture.Wait(EcartEntreEnvois))
            {
                throw new IOException("Discord ne repond pas");
            }

            if (lecture.Result == 0)
            {
                throw new IOException("Discord a ferme le tuyau");
            }

            lus += lecture.Result;
        }

        return octets;
    }

    private static void Fermer(ref NamedPipeClientStream? tuyau)
    {
        try
        {
            tuyau?.Dispose();
        }
        catch
        {
            // Déjà fermé : c'est le résultat voulu.
        }

        tuyau = null;
    }

    /// <summary>
    ///     Peut être appelé après chaque trame : il ne fait rien entre deux relevés
    ///     et l'envoi n'intervient que si l'activité a changé.
    /// </summary>
    public static void Suivre()
    {
        var maintenant = Environment.TickCount64;

        if (maintenant < _prochainReleve)
        {
            return;
        }

        // At most one snapshot every 2 s; the thread then decides whether it differs from what was
        // last sent.
        _prochainReleve = maintenant + 2_000;

        try
        {
            // A missing database counts as enabled; only an explicit false setting turns presence
            // off.
            var activite = Globals.Database?.PresenceDiscord ?? true ? Activite().ToString(Formatting.None) : string.Empty;

            lock (Verrou)
            {
                _voulu = activite;

                // The thread is not started while presence is disabled, so a player who never
                // enables it never opens the pipe.
                if (_fil == null && activite.Length > 0)
                {
                    _fil = new Thread(Boucle) { IsBackground = true, Name = "Presence Discord" };
                    _fil.Start();
                }
            }
        }
        catch (Exception exception)
        {
            ApplicationContext.Context.Value?.Logger.LogWarning(
                exception,
                "Presence Discord : etat du joueur illisible"
            );
        }
    }

    /// <summary>
    ///     Ce que voient les autres : le monde, le nom du perso, la carte et,
    ///     si le joueur en a bien une, la tête Galvoria de son apparence.
    /// </summary>
    private static JObject Activite()
    {
        if (_debut == 0)
        {
            _debut = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        var activite = new JObject
        {
            ["large_image"] = $"{Images}logo.png",
            ["large_text"] = "Monde Exemple",
        };

        var presence = new JObject
        {
            ["timestamps"] = new JObject { ["start"] = _debut },
            ["assets"] = activite,
            ["buttons"] = new JArray
            {
                new JObject
                {
                    ["label"] = Borne(Strings.PresenceDiscord.BoutonDiscord, 32),
                    ["url"] = LienDiscord,
                },
                new JObject
                {
                    ["label"] = Borne(Strings.PresenceDiscord.BoutonSite, 32),
                    ["url"] = LienSite,
                },
            },
        };

        // Hors partie, il n'y a ni perso ni carte à montrer : un état propre
        // suffit, et le fil sait quoi comparer au prochain passage.
        if (Globals.GameState is not global::Intersect.Client.General.GameStates.InGame || Globals.Me is not { } joueur)
        {
            presence["details"] = Borne(Strings.PresenceDiscord.Menu, 128);

            return presence;
        }

        // CombatTimer holds the time until which the player counts as in combat, compared with the
        // game clock.
        var enCombat = joueur.CombatTimer > Timing.Global.Milliseconds;

        presence["details"] = Borne(
            (enCombat ? Strings.PresenceDiscord.NiveauEnCombat : Strings.PresenceDiscord.Niveau).ToString(joueur.Level),
            128
        );

        var carte = MapInstance.Get(joueur.MapId)?.Name;

        // Map names shorter than two characters are left out, and the "state" line with them.
        if (carte is { Length: >= 2 })
        {
            presence["state"] = Borne(carte, 128);
        }

        // En cours de métamorphose, c'est l'apparence de la forme qui fait foi.
        var sprite = Path.GetFileNameWithoutExtension(
            string.IsNullOrWhiteSpace(joueur.TransformedSprite) ? joueur.Sprite : Transformation.TextureNameFor(joueur.Sprite, joueur.TransformedSprite)
        ) ?? string.Empty;

        var corps = Corps.Match(sprite);

        if (corps is { Success: true })
        {
            // The image name follows the sprite name lowercased, e.g. "Galvoria-A-B-C_SSJ1" becomes
            // tetes/galvoria-a-b-c_ssj1.png.
            activite["small_image"] = $"{Images}tetes/{sprite.ToLowerInvariant()}.png";

            // Discord n'a qu'une ligne de texte pour l'image ; le suffixe compte.
            activite["small_text"] = (corps.Groups["forme"].Value.ToLowerInvariant() switch
            {
                "_ssj1" => Strings.PresenceDiscord.SuperGalvoria,
                "_ssj2" => Strings.PresenceDiscord.SuperGalvoria2,
                "_ssg" => Strings.PresenceDiscord.SuperGalvoriaGod,
                "_ui" => Strings.PresenceDiscord.UltraInstinct,
                _ => Strings.PresenceDiscord.Galvoria,
            }).ToString();
        }

        return presence;
    }

    /// <summary>
    ///     Discord tronque tout seul, mais mieux vaut ne pas dépendre de
    ///     ce comportement quelle que soit la version.
    /// </summary>
    private static string Borne(string texte, int longueur) => texte.Length > longueur ? texte[..longueur] : texte;
}
