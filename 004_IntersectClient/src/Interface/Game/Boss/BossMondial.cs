/*
 * Keeps the client's copy of the world boss state, fed by two server packets. OnEtat stores the
 * latest state and any announcement, and OnResultat stores the end-of-fight result, each stamped
 * with its arrival time. The read properties derive the countdown, the health fraction and the
 * fade levels from that time, so the HUD can poll them every frame between packets. A state packet
 * with Etat 3 clears the state, and the properties then fall back to zero or empty.
 */
using System;
using Intersect.Client.General;
using Intersect.Client.Localization;
using Intersect.Framework.Core;
using Intersect.Network.Packets.Server;

namespace Intersect.Client.Interface.Game.Boss;

/// <summary>
/// L'état du dragon mondial côté client. Tout arrive par deux
/// paquets serveur ; l'horloge s'extrapole entre deux rappels.
/// </summary>
public static class BossMondial
{
    /// <summary>Durée d'affichage des grandes annonces, en millisecondes.</summary>
    private const long BandeauMs = 5200;
    private const long ResultatMs = 11000;

    private static BossMondialPacket? _etat;
    private static long _recuA;
    private static string _annonce = string.Empty;
    private static string _sous = string.Empty;
    /// <summary>
    /// Start times begin one full duration in the past, so at startup the age already exceeds the
    /// duration and nothing shows.
    /// </summary>
    private static long _annonceA = -BandeauMs;

    private static BossMondialResultPacket? _resultat;
    private static long _resultatA = -ResultatMs;

    private static long Maintenant => Timing.Global.MillisecondsUtc;

    public static BossMondialPacket? Paquet => _etat;
    public static int Etat => _etat?.Etat ?? 0;
    public static string Nom => _etat?.Nom ?? string.Empty;
    public static string Zone => _etat?.Zone ?? string.Empty;
    public static string NomAffiche => Traduction.Contenu(Nom);
    public static string ZoneAffichee => Traduction.Contenu(Zone);
    public static int Cristaux => _etat?.Cristaux ?? 0;
    public static int CristauxTotal => _etat?.CristauxTotal ?? 0;
    public static int Phase => _etat?.Phase ?? 0;

    /// <summary>Le temps restant, lissé entre deux rappels pour que l'horloge bouge seule.</summary>
    public static long RestantMs => _etat is { } e ? Math.Max(0, e.RestantMs - (Maintenant - _recuA)) : 0;

    /// <summary>
    /// VieMax has a floor of 1 to avoid dividing by zero. 3000 out of 12000 gives 0.25.
    /// </summary>
    public static float Vie => _etat is { } e ? Math.Clamp(e.Vie / (float)Math.Max(1, e.VieMax), 0f, 1f) : 0f;

    public static bool SurPlace => _etat is { } e && Globals.Me?.MapId == e.CarteId;

    /// <summary>La grande annonce en cours, fonduée ; faux quand il n'y en a plus.</summary>
    public static bool BandeauVisible(out float fondu, out string titre, out string sous)
    {
        var age = Maintenant - _annonceA;
        titre = _annonce;
        sous = _sous;
        // The fade rises over the first 320 ms and falls over the last 420 ms, capped at 1. Age
        // 160 gives 0.5 and age 5000 gives about 0.48, and anything below 0.01 counts as hidden.
        fondu = age < 0 || age > BandeauMs || string.IsNullOrEmpty(_annonce)
            ? 0f
            : Math.Min(1f, Math.Min(age / 320f, (BandeauMs - age) / 420f));
        return fondu > 0.01f;
    }

    public static bool ResultatVisible(out float fondu)
    {
        var age = Maintenant - _resultatA;
        // The result fade works the same way, over 11000 ms, with a 360 ms rise and a 500 ms fall.
        fondu = age < 0 || age > ResultatMs || _resultat == null
            ? 0f
            : Math.Min(1f, Math.Min(age / 360f, (ResultatMs - age) / 500f));
        return fondu > 0.01f;
    }

    public static BossMondialResultPacket? Resultat => _resultat;

    public static void OnEtat(BossMondialPacket paquet)
    {
        // The arrival time is stored first, because RestantMs counts down from this moment.
        _recuA = Maintenant;

        // An empty announcement leaves the previous one running, while a new one restarts its
        // timer.
        if (!string.IsNullOrEmpty(paquet.Annonce))
        {
            _annonce = paquet.Annonce;
            _sous = paquet.Sous;
            _annonceA = _recuA;
        }

        // Etat 3 drops the state, yet an announcement carried by that same packet is still kept.
        _etat = paquet.Etat == 3 ? null : paquet;
    }

    public static void OnResultat(BossMondialResultPacket paquet)
    {
        _resultat = paquet;
        _resultatA = Maintenant;
    }

    /// <summary>Mise en forme d'une durée : « 14:32 » ou « 0:42 ».</summary>
    public static string Horloge(long ms)
    {
        // Seconds are truncated and minutes are not capped. 872000 ms gives "14:32", and a
        // negative value gives "0:00".
        var secondes = Math.Max(0, ms / 1000);
        return $"{secondes / 60}:{secondes % 60:00}";
    }
}
