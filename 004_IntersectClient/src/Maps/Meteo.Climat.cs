/*
 * Drives the client's weather from two JSON resource files and a shared game clock. Relire and
 * RelireMonde reload those files only when their timestamps change; they fill the per-map climate,
 * window-pane and country tables that ZoneDe, GenreDuCiel and VitresDe read. The sky for each time
 * slot is a pure function of the slot number, so it can be recomputed for any slot. NouvelleImage
 * runs once per frame: it eases the live settings _p toward a target blend, accumulates wetness
 * and snow cover, then runs the particle, water, storm and sound updates. The first exception
 * latches _enPanne through Panne, and from then on the queries return neutral values.
 */
using System.Numerics;
using Newtonsoft.Json.Linq;
using Intersect.Client.Core;
using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.General;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
namespace Intersect.Client.Maps;

public static partial class Meteo
{
    private static void Relire()
    {
        // The file is looked at no more than once every 2000 ms, however often ZoneDe is called.
        var maintenant = Intersect.Framework.Core.Timing.Global.Milliseconds;
        if (maintenant < _verificationFichier)
        {
            return;
        }

        _verificationFichier = maintenant + 2000;

        var chemin = Path.Combine(Configuration.ClientConfiguration.ResourcesDirectory, Fichier);
        try
        {
            // A missing file gives the default date, so deleting it clears the tables once and
            // later checks return early. Because the date is stored before parsing, a file that
            // fails to parse is not read again until its timestamp changes.
            var date = Coffre.Existe(chemin) ? Coffre.DateUtc(chemin) : default;
            if (date == _dateFichier)
            {
                return;
            }

            _dateFichier = date;
            ZonesCartes.Clear();
            VitresCartes.Clear();
            if (date == default)
            {
                return;
            }

            var racine = JObject.Parse(Coffre.LireTexte(chemin));
            // The defaults are active, 8 minutes per weather and 75 seconds of transition. The
            // transition is capped at half a slot: 2 minutes per weather allows at most 60 s.
            _actif = racine.Value<bool?>("actif") ?? true;
            _minutesParMeteo = Math.Clamp(racine.Value<float?>("minutesParMeteo") ?? 8, 1f, 240f);
            _secondesTransition = Math.Clamp(racine.Value<float?>("secondesDeTransition") ?? 75, 5f, _minutesParMeteo * 30f);

            if (racine["cartes"] is JObject cartes)
            {
                foreach (var (identifiant, valeur) in cartes)
                {
                    // Keys that are not Guids and values that do not name a GenreZone (ignoring
                    // case) are skipped without a warning.
                    if (Guid.TryParse(identifiant, out var id) && Enum.TryParse(valeur?.Value<string>(), true, out GenreZone genre))
                    {
                        ZonesCartes[id] = genre;
                    }
                }
            }

            if (racine["vitres"] is JObject vitres)
            {
                foreach (var (identifiant, valeur) in vitres)
                {
                    if (!Guid.TryParse(identifiant, out var id) || valeur is not JArray liste)
                    {
                        continue;
                    }

                    var lues = new List<Vitre>();
                    // Each pane is an array of at least four numbers, with an optional fifth that
                    // defaults to 1. Shorter arrays and non-array items are dropped, so a map can
                    // end up with an empty list.
                    foreach (var donnees in liste.OfType<JArray>())
                    {
                        if (donnees.Count >= 4)
                        {
                            lues.Add(new Vitre(
                                donnees[0].Value<float>(), donnees[1].Value<float>(),
                                donnees[2].Value<float>(), donnees[3].Value<float>(),
                                donnees.Count > 4 ? donnees[4].Value<float>() : 1f
                            ));
                        }
                    }

                    VitresCartes[id] = lues;
                }
            }
        }
        catch (Exception exception)
        {
            Intersect.Core.ApplicationContext.Context.Value?.Logger.LogWarning(exception, "Lecture de {Fichier} impossible", chemin);
        }
    }

    /// <summary>Zone déclarée pour une map, à défaut le climat que décrit la map elle-même.</summary>
    internal static GenreZone ZoneDe(MapInstance carte)
    {
        Relire();

        if (EstAuDela(carte))
        {
            return GenreZone.Interieur;
        }

        // Resolution order: EstAuDela forces indoor, then the declared zone, then the map's own
        // IsIndoors flag, and finally temperate.
        return ZonesCartes.TryGetValue(carte.Id, out var decidee) ? decidee : carte.IsIndoors ? GenreZone.Interieur : GenreZone.Tempere;
    }

    private static void RelireMonde()
    {
        var maintenant = Intersect.Framework.Core.Timing.Global.Milliseconds;
        if (maintenant < _verificationMonde)
        {
            return;
        }

        // The world file is checked at most every 5000 ms.
        _verificationMonde = maintenant + 5000;

        var chemin = Path.Combine(Configuration.ClientConfiguration.ResourcesDirectory, FichierMonde);
        try
        {
            var date = Coffre.Existe(chemin) ? Coffre.DateUtc(chemin) : default;
            if (date == _dateMonde)
            {
                return;
            }

            _dateMonde = date;
            PaysDesCartes.Clear();
            GenreDesPays.Clear();
            if (date == default)
            {
                return;
            }

            var racine = JObject.Parse(Coffre.LireTexte(chemin));
            if (racine["cartes"] is not JArray cartes)
            {
                return;
            }

            // Each entry needs a Guid "id" and a non-blank "zone" (a country name). A later entry
            // for the same id overwrites an earlier one.
            foreach (var entree in cartes.OfType<JObject>())
            {
                var zone = entree.Value<string>("zone");
                if (Guid.TryParse(entree.Value<string>("id"), out var id) && !string.IsNullOrWhiteSpace(zone))
                {
                    PaysDesCartes[id] = zone!;
                }
            }

            // For each country this counts the declared climates of its maps, skipping indoor and
            // undeclared maps. The vote reads ZonesCartes as it is at this moment and is redone
            // only when the world file's timestamp changes.
            var comptes = new Dictionary<string, Dictionary<GenreZone, int>>(StringComparer.OrdinalIgnoreCase);
            foreach (var (carte, zone) in PaysDesCartes)
            {
                if (!ZonesCartes.TryGetValue(carte, out var genre) || genre == GenreZone.Interieur)
                {
                    continue;
                }

                if (!comptes.TryGetValue(zone, out var en))
                {
                    en = [];
                    comptes[zone] = en;
                }

                en[genre] = en.GetValueOrDefault(genre) + 1;
            }

            foreach (var (zone, en) in comptes)
            {
                // The most frequent climate wins, and a tie goes to the lower enum value. A
                // country whose maps are all indoor or undeclared gets no entry.
                GenreDesPays[zone] = en.OrderByDescending(v => v.Value).ThenBy(v => (byte)v.Key).First().Key;
            }
        }
        catch (Exception exception)
        {
            Intersect.Core.ApplicationContext.Context.Value?.Logger.LogWarning(exception, "Lecture de {Fichier} impossible", chemin);
        }
    }

    /// <summary>
    /// Climat auquel obéit cette carte. Une map intérieure reste intérieure, une map extérieure prend
    /// le climat de son pays.
    /// </summary>
    internal static GenreZone GenreDuCiel(MapInstance carte)
    {
        var zone = ZoneDe(carte);
        if (zone == GenreZone.Interieur)
        {
            return zone;
        }
        RelireMonde();
        // An outdoor map takes its country's majority climate; a map without a country, or whose
        // country has no vote, keeps its own zone.
        return PaysDesCartes.TryGetValue(carte.Id, out var pays) && GenreDesPays.TryGetValue(pays, out var genre) ? genre : zone;
    }

    internal static IReadOnlyList<Vitre> VitresDe(MapInstance carte)
    {
        return VitresCartes.TryGetValue(carte.Id, out var vitres) ? vitres : [];
    }

    private static ulong Melanger(ulong x)
    {
        // Alternating xor-shifts and multiplications scatter the bits, so neighbouring slot
        // numbers give unrelated outputs, while the same input always gives the same result.
        x ^= x >> LampadaireGlobeX;
        x *= 18397679294719823053UL;
        x ^= x >> LampadaireGlobeX;
        x *= 14181476777654086739UL;
        x ^= x >> LampadaireGlobeX;
        return x;
    }

    private static Ciel CielDuCreneau(long creneau)
    {
        // Un créneau peut reprendre le ciel du précédent, sur au plus 24 créneaux en arrière.
        var source = creneau;
        // The loop body is empty on purpose. Each step hashes the current source slot; a result of
        // 50 or more out of 100 moves back one slot, for at most 24 steps. If slot 10 passes and
        // slot 9 fails, slot 10 reuses slot 9's draw, which produces runs of identical skies.
        for (var pas = 0; pas < 24 && Melanger(unchecked((ulong)(source * -2960836687051489901L + 11L))) % 100UL >= 50UL; source--, pas++)
        {
        }

        // Weighted draw: a value in [0, sum) is reduced by each weight until it falls below one.
        // With weights {5,3,2}, a draw of 6 fails the first weight, becomes 1 and picks index 1.
        var tirage = (int)(Melanger(unchecked((ulong)(source * -7046029254386353131L + 7L))) % (ulong)PoidsCiel.Sum());
        for (var i = 0; i < PoidsCiel.Length; i++)
        {
            if (tirage < PoidsCiel[i])
            {
                return (Ciel)i;
            }

            tirage -= PoidsCiel[i];
        }

        return Ciel.Beau;
    }

    private static Temps TempsDuCreneau(GenreZone genre, long creneau)
    {
        // The sky goes through the climate's table and TeinteDuLieu to pick the key into
        // TousLesTemps.
        return TousLesTemps[TeinteDuLieu(genre, ParClimat[ClimatDe(genre)][(int)CielDuCreneau(creneau)])];
    }

    /// <summary>
    /// Shared time in milliseconds: game time elapsed since OrigineDuJeu, divided by Time.Vitesse.
    /// </summary>
    private static long MaintenantPartage => (long)((Time.TempsDuJeu - OrigineDuJeu).TotalMilliseconds / Time.Vitesse);

    private static Reglages CibleZone(GenreZone genre, bool nommer)
    {
        var duree = (long)(_minutesParMeteo * 60000f);
        var maintenant = MaintenantPartage;
        var creneau = maintenant / duree;
        var dansLeCreneau = maintenant % duree;
        var actuel = TempsDuCreneau(genre, creneau);
        var suivant = TempsDuCreneau(genre, creneau + 1);
        var transition = _secondesTransition * 1000f;
        // The blend stays 0 until the last `transition` ms of the slot, then rises to 1 and is
        // smoothstepped. With 8 minutes and 75 s, duree is 480000; at 442500 ms into the slot the
        // raw value is 0.5 and stays 0.5, while at 420000 ms it is 0.2 and becomes 0.104.
        var melange = Math.Clamp((dansLeCreneau - (duree - transition)) / transition, 0f, 1f);
        melange = melange * melange * (3f - 2f * melange);

        if (nommer)
        {
            // The displayed name switches halfway through the transition.
            var affiche = melange < 0.5f ? actuel : suivant;
            _cleTemps = affiche.Cle;
            _nomTemps = affiche.Affiche;

            var ecart = 1;
            // This counts how many slots ahead the weather key first changes, up to 24. The name
            // and countdown then describe that slot's start, or slot +24 if nothing changes.
            while (ecart < 24 && TempsDuCreneau(genre, creneau + ecart).Cle == actuel.Cle)
            {
                ecart++;
            }

            _nomSuivant = TempsDuCreneau(genre, creneau + ecart).Affiche;
            _secondesAvantSuivant = ((creneau + ecart) * duree - maintenant) / 1000f;
        }

        var depart = actuel.R;
        var arrivee = suivant.R;
        return Reglages.Melange(in depart, in arrivee, melange);
    }

    public static void NouvelleImage(TimeSpan duree)
    {
        if (_enPanne)
        {
            return;
        }

        try
        {
            Relire();
            // The frame time is clamped to 0–100 ms, so a stall does not jump the weather or the
            // accumulators forward.
            var ecoule = (float)Math.Clamp(duree.TotalMilliseconds, 0d, 100d);
            _t += ecoule;

            var carte = Globals.Me?.MapInstance as MapInstance;
            _zone = carte == null ? GenreZone.Interieur : ZoneDe(carte);
            var ciel = carte == null ? GenreZone.Interieur : GenreDuCiel(carte);

            Reglages cible;
            if (!_actif || ciel == GenreZone.Interieur)
            {
                // Indoors or when disabled, the target is all-default settings labelled "calme".
                cible = default;
                _cleTemps = "calme";
                _nomTemps = TousLesTemps["calme"].Affiche;
                _nomSuivant = "";
            }
            else
            {
                cible = CibleZone(ciel, true);
            }

            // The temperate and mountain targets are computed wherever the player is, because
            // wetness and snow cover follow them rather than the local sky.
            var tempere = CibleZone(GenreZone.Tempere, false);
            var montagne = CibleZone(GenreZone.Montagne, false);

            var heure = Heure;
            // Haze runs from 0.62 to 1: it is full within 2 h of 5.5 or at night. At 21 h, NuitDe
            // gives (8−7.5)/1.5 ≈ 0.33, so voile ≈ 0.75.
            var voile = 0.62f + 0.38f * Math.Max(Cloche(heure, 5.5f, 2f), NuitDe(heure));
            cible.Brume *= voile;
            cible.BrumeEau *= voile;

            // The first frame snaps every state to its target. After that the state eases with
            // factor 1−exp(−dt/3500), which does not depend on the frame rate; a 16 ms frame moves
            // about 0.46% of the gap.
            if (!_initialise)
            {
                _p = cible;
                _mouille = EquilibreMouille(in tempere);
                _enneigement = EquilibreNeige(in montagne);
                _initialise = true;
            }
            else
            {
                _p.Approcher(in cible, 1f - MathF.Exp(-ecoule / 3500f));
            }

            if (tempere.Pluie > 0.05f)
            {
                // At full rain, wetness climbs from 0 to 1 in 40 s; without rain it dries in 180
                // s.
                _mouille = Math.Min(1f, _mouille + ecoule / 40000f * tempere.Pluie);
            }
            else
            {
                _mouille = Math.Max(0f, _mouille - ecoule / 180000f);
            }

            if (montagne.Neige > 0.08f)
            {
                // Snow cover builds in 90 s at full snowfall. It melts over 900 s, but only while
                // it is above the equilibrium for the current mountain settings.
                _enneigement = Math.Min(1f, _enneigement + ecoule / 90000f * montagne.Neige);
            }
            else if (_enneigement > EquilibreNeige(in montagne))
            {
                _enneigement = Math.Max(0f, _enneigement - ecoule / 900000f);
            }

            // Each update is timed separately by ChronoImage and always runs in this order.
            using (ChronoImage.Etape("meteo : particules et analyses", false))
            {
                MajParticules(ecoule, carte);
            }

            using (ChronoImage.Etape("meteo : eau", false))
            {
                MajEau(ecoule);
            }

            using (ChronoImage.Etape("meteo : orage", false))
            {
                MajOrage(ecoule);
            }

            using (ChronoImage.Etape("meteo : sons", false))
            {
                MajSons(ecoule);
            }

            using (ChronoImage.Etape("meteo : cascades", false))
            {
                MajSonDesChutes(ecoule);
            }
        }
        catch (Exception exception)
        {
            // Any failure in the frame stops the weather for good.
            Panne(exception);
        }
    }

    public static void HorsDuJeu()
    {
        if (Globals.GameState != GameStates.InGame)
        {
            // Sounds are cut whenever the game is not in the InGame state.
            CouperSons();
        }
    }

    private static float EquilibreMouille(in Reglages r)
    {
        // While it rains, the wetness equilibrium runs from 0.55 to 1 in proportion to the rain;
        // otherwise it is 0.
        return r.Pluie > 0.05f ? 0.55f + 0.45f * r.Pluie : 0f;
    }

    private static float EquilibreNeige(in Reglages r)
    {
        if (r.Neige > 0.05f)
        {
            return Douceur;
        }

        // Without snowfall, cold above 0.5 still keeps 0.45 of cover.
        return r.Froid > 0.5f ? 0.45f : 0f;
    }

    internal static float Cloche(float heure, float centre, float largeur)
    {
        var ecart = Math.Abs(heure - centre);
        // The distance is measured around a 24-hour circle, giving a triangle of half-width
        // `largeur`. For heure 23.5, centre 0.5 and largeur 2, the distance is 1 and the result
        // 0.5.
        ecart = Math.Min(ecart, 24f - ecart);
        return Math.Clamp(1f - ecart / largeur, 0f, 1f);
    }

    private static float NuitDe(float heure)
    {
        // Gives 0 between 5.5 h and 20.5 h, then ramps to 1 by 4 h and 22 h.
        return Math.Clamp((Math.Abs(heure - 13f) - 7.5f) / 1.5f, 0f, 1f);
    }

    internal static void Panne(Exception exception)
    {
        // Only the first failure is handled. Cleanup errors are swallowed so the error is still
        // logged.
        if (_enPanne)
        {
            return;
        }

        _enPanne = true;
        try
        {
            CouperSons();
            ViderParticules();
        }
        catch
        {
        }

        Intersect.Core.ApplicationContext.Context.Value?.Logger.LogError(exception, "Meteo coupee apres un incident");
    }

    /// <summary>Vrai quand la météo est arrêtée.</summary>
    internal static bool EnPanne => _enPanne;

    internal static int NiveauVentAuto(MapInstance carte)
    {
        if (_enPanne || ZoneDe(carte) == GenreZone.Interieur)
        {
            // When stopped or on an indoor-like map, this gives 0 for IsIndoors maps and 1
            // otherwise.
            return carte.IsIndoors ? 0 : 1;
        }
        // Live wind above 0.62 gives level 2.
        return _p.Vent > 0.62f ? 2 : 1;
    }

    internal static bool AuDesert => !_enPanne && _actif && _initialise && _zone == GenreZone.Desert;

    internal static float ForceDuVent => !_enPanne && _initialise ? Math.Clamp(_p.Vent, 0f, 1f) : 0f;

    internal static float JourActuel => !_enPanne && _initialise ? Math.Clamp(_etal.Jour, 0f, 1f) : 1f;

    internal static DonneesDesert? DesertDe(MapInstance carte)
    {
        return _enPanne ? null : AnalyseDe(carte)?.Desert;
    }

    internal static (MapInstance, DonneesDesert)? DesertEn(float x, float y)
    {
        var largeur = Options.Instance.Map.TileWidth * Options.Instance.Map.MapWidth;
        var hauteur = Options.Instance.Map.TileHeight * Options.Instance.Map.MapHeight;

        // The first visible map containing the point decides the result, even if it has no desert
        // data. An analysis stored under the same id for a different MapInstance object is
        // ignored.
        foreach (var carte in _visibles)
        {
            if (x < carte.X || y < carte.Y || x >= carte.X + largeur || y >= carte.Y + hauteur)
            {
                continue;
            }

            return Analyses.TryGetValue(carte.Id, out var analyse) && ReferenceEquals(analyse.Carte, carte) && analyse.Desert is { } desert
                ? (carte, desert)
                : null;
        }

        return null;
    }

    internal static int BlocDesert(DonneesDesert desert, MapInstance carte, float x, float y)
    {
        // Row-major index of 4-pixel cells. An offset of (10, 9) with 8 columns gives 2·8+2 = 18.
        return (int)(y - carte.Y) / 4 * desert.Colonnes + (int)(x - carte.X) / 4;
    }

    internal static void OnduleSol(float x, float y, float largeur, float hauteur, float force)
    {
        // Forces of 0.02 or less are not drawn.
        if (_enPanne || force <= 0.02f)
        {
            return;
        }

        var temps = (float)_t;
        foreach (var carte in _visibles)
        {
            if (!Analyses.TryGetValue(carte.Id, out var analyse) || !ReferenceEquals(analyse.Carte, carte) || analyse.TexTerre is not { } terre)
            {
                continue;
            }

            // The rectangle is clipped to the analysed texture in map-local pixels.
            var gauche = (int)Math.Max(0f, x - carte.X);
            var droite = (int)Math.Min(analyse.L, x + largeur - carte.X);
            var haut = (int)Math.Max(0f, y - carte.Y);
            var bas = (int)Math.Min(analyse.H, y + hauteur - carte.Y);

            // Every second row is drawn as a 2-pixel strip, shifted by a rounded sine of row and
            // time. Zero shifts are skipped, and each strip is drawn additively over the ground.
            for (var ligne = haut; ligne < bas; ligne += 2)
            {
                var decalage = MathF.Round(MathF.Sin(ligne * 0.7f + temps * 0.011f) * 1.4f * force);
                if (decalage != 0f && droite > gauche)
                {
                    Graphics.DrawGameTexture(
                        terre,
                        new FloatRect(gauche, ligne, droite - gauche, 2f),
                        new FloatRect(carte.X + gauche + decalage, carte.Y + ligne, droite - gauche, 2f),
                        Color.White,
                        null,
                        GameBlendModes.Add,
                        null,
                        0f,
                        false
                    );
                }
            }
        }
    }
}
