using LiteNetLib;

using Microsoft.Extensions.Logging;

namespace Intersect.Network;

/// <summary>
/// Le délai d'essai : une latence imposée, pour tester le jeu dans de mauvaises conditions réseau,
/// avec une borne supérieure tenue de force.
/// </summary>
public static class HeritageDelaiDEssai
{
    /// <summary>
    /// La borne supérieure, tenue de force dans le code.
    /// </summary>
    public const int PlafondMs = 300;

    /// <summary>
    /// En dessous de ce plancher, la demande de délai est refusée.
    /// </summary>
    public const int PlancherMs = 6;

    private static ILogger? _journal;
    private static bool _mesureDite;

    /// <summary>
    /// Le délai réellement retenu ce lancement-ci : 0 si la demande a été refusée.
    /// </summary>
    public static int Ms { get; private set; }

    /// <summary>
    /// Vrai si le délai sera effectivement injecté dans le réseau.
    /// </summary>
    public static bool Operant => false;

    /// <summary>
    /// Retient le délai d'essai demandé, ou refuse dans le bruit s'il n'a pas lieu d'être. À appeler une
    /// fois, au démarrage, avant toute autre action réseau.
    /// </summary>
    /// <param name="demandeMs">Le délai demandé, en millisecondes.</param>
    /// <param name="hote">L'hôte visé : le réseau n'est soumis au délai que s'il pointe ce poste.</param>
    /// <param name="journal">Le journal, pour refuser dans le bruit.</param>
    public static void Demander(int demandeMs, string? hote, ILogger? journal)
    {
        _journal = journal;
        // Reset on every call, so a refused request leaves Ms at 0, which makes Poser and
        // DireLaMesure do nothing.
        Ms = 0;
        _mesureDite = false;

        if (demandeMs < PlancherMs)
        {
            journal?.LogWarning(
                "delai d'essai refuse : {Demande} ms demandes, rien n'est retenu sous {Plancher} ms",
                demandeMs,
                PlancherMs
            );

            return;
        }

        if (!EstLocal(hote))
        {
            journal?.LogWarning(
                "delai d'essai refuse : le serveur {Hote} n'est pas sur ce poste",
                hote
            );

            return;
        }

        // Requests above the ceiling are clamped rather than refused: 500 requested keeps 300,
        // while 120 keeps 120.
        Ms = Math.Min(demandeMs, PlafondMs);

        journal?.LogWarning(
            "delai d'essai demande au lancement : {Ms} ms (--delai-essai {Demande}), pour ce lancement seulement",
            Ms,
            demandeMs
        );
    }

    /// <summary>
    /// Injecte le délai dans un gestionnaire de réseau : à appeler à la création de chaque gestionnaire,
    /// côté client comme côté serveur. Le serveur ne reçoit pas le délai.
    /// </summary>
    /// <param name="reseau">Le gestionnaire à instrumenter.</param>
    /// <param name="serveur">Vrai pour le gestionnaire du serveur.</param>
    /// <param name="hote">L'hôte auquel ce gestionnaire parle : le délai n'est posé que s'il est local.</param>
    public static void Poser(NetManager reseau, bool serveur, string? hote)
    {
        // The server manager is never delayed, even with a retained delay, so only what the client
        // receives is held back.
        if (Ms <= 0 || serveur)
        {
            return;
        }

        if (!EstLocal(hote))
        {
            _journal?.LogWarning(
                "delai d'essai refuse : ce reseau appelle {Hote}, qui n'est pas ce poste",
                hote
            );

            return;
        }

        if (!Operant)
        {
            _journal?.LogWarning(
                "delai d'essai demande mais inoperant : la retenue des paquets n'existe que dans une compilation Debug"
            );

            return;
        }

        reseau.SimulateLatency = true;
        // Equal minimum and maximum give a fixed delay with no jitter.
        reseau.SimulationMinLatency = Ms;
        reseau.SimulationMaxLatency = Ms;
        // Rearmed so the round trip is announced again for the newly instrumented manager.
        _mesureDite = false;

        _journal?.LogWarning(
            "delai d'essai : {Ms} ms (chaque paquet recu est retenu, les envois partent tout de suite)",
            Ms
        );
    }

    /// <summary>
    /// Annonce une seule fois l'aller-retour mesuré, tant qu'un délai d'essai est retenu.
    /// </summary>
    /// <param name="demiAllerRetourMs">L'aller-retour mesuré, divisé par deux.</param>
    public static void DireLaMesure(int demiAllerRetourMs)
    {
        // A negative value returns before the flag is set, so the one announcement is kept for the
        // first valid measure.
        if (Ms <= 0 || _mesureDite || demiAllerRetourMs < 0)
        {
            return;
        }

        _mesureDite = true;

        // Doubled back to a full round trip, so a half of 150 is reported as about 300.
        _journal?.LogWarning(
            "delai d'essai : aller-retour mesure a environ {Mesure} ms, pour {Ms} ms demandes",
            demiAllerRetourMs * 2,
            Ms
        );
    }

    private static bool EstLocal(string? hote)
    {
        // Surrounding spaces would otherwise make TryParse and the name comparison fail on a local
        // host.
        hote = hote?.Trim();

        // Only the literal name localhost or a loopback address counts. Any other name for this
        // machine is not resolved and is refused, and a null host fails both tests.
        return string.Equals(hote, "localhost", StringComparison.OrdinalIgnoreCase) ||
               (System.Net.IPAddress.TryParse(hote, out var adresse) && System.Net.IPAddress.IsLoopback(adresse));
    }
}
