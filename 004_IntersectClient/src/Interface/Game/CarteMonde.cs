/*
 * Loads a world map description from a JSON resource file into immutable records and answers
 * position lookups on it. Charger is the entry point: it caches the parsed map in static fields
 * and parses again only when the file's timestamp differs from the cached one. Lire builds the
 * map, first the flat lists and then the grid cells, which are stored both in Grille and in ParId.
 * CaseAu, SilhouetteAu and ZoneDe then turn world or grid coordinates into cells, silhouettes and
 * zones.
 */
using System.Globalization;
using Intersect.Client.Framework.File_Management;
using Intersect.Configuration;
using Intersect.Client.Localization;
using Intersect.Utilities;
using Newtonsoft.Json.Linq;

namespace Intersect.Client.Interface.Game;

// Carte du monde lue depuis carte_monde.json (dossier des ressources du client). Zones, lieux,
// repères, services, récoltes et silhouettes sont donnés en coordonnées monde. Les cases sont
// rangées par position dans la grille et par identifiant ; elles portent les monstres de la carte
// et, le cas échéant, le donjon qui l'occupe. Le fichier n'est relu que si sa date change.
internal sealed class CarteMonde
{
    private const string Fichier = "carte_monde.json";
    /// <summary>
    /// Static cache shared by every caller in the process; it pairs with _dateChargee, and both are
    /// set only after a successful parse.
    /// </summary>
    private static CarteMonde? _chargee;
    private static DateTime _dateChargee;

    public int Colonnes { get; private init; }

    public int Rangees { get; private init; }

    /// <summary>
    /// World size is grid size times cell size, for example 10 columns of 32-unit cells give 320.
    /// </summary>
    public int Largeur => Colonnes * LargeurCarte;

    public int Hauteur => Rangees * HauteurCarte;

    public int LargeurCarte { get; private init; }

    public int HauteurCarte { get; private init; }

    public int PixelsParCase { get; private init; }

    public int OrigineX { get; private init; }

    public int OrigineY { get; private init; }

    public Zone[] Zones { get; private init; } = [];

    public Lieu[] Lieux { get; private init; } = [];

    public Repere[] Reperes { get; private init; } = [];

    public Service[] Services { get; private init; } = [];

    public Recolte[] Recoltes { get; private init; } = [];

    public Metier[] Metiers { get; private init; } = [];

    public Silhouette[] Silhouettes { get; private init; } = [];

    // [colonne, rangée] ; null s'il n'y a rien à dire sur la case.
    public Case?[,] Grille { get; private init; } = new Case[0, 0];

    /// <summary>
    /// Holds the same cell objects as Grille, and only cells whose position fell inside the grid.
    /// </summary>
    public Dictionary<Guid, Case> ParId { get; } = new();

    public Dictionary<string, (float X, float Y)> Destinations { get; } =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Compares the zone key exactly, so a cell whose zone is the empty string matches only a zone
    /// whose key is also empty. If keys repeat, the first zone wins.
    /// </summary>
    public Zone? ZoneDe(Case carte) => Zones.FirstOrDefault(zone => zone.Cle == carte.Zone);

    /// <summary>
    /// The bounds are half-open: a silhouette at column 2 spanning 3 columns covers columns 2, 3
    /// and 4. When silhouettes overlap, the first one in the array is returned.
    /// </summary>
    public Silhouette? SilhouetteAu(int colonne, int rangee) => Silhouettes.FirstOrDefault(s =>
        colonne >= s.Colonne &&
        rangee >= s.Rangee &&
        colonne < (s.Colonne + s.Colonnes) &&
        rangee < (s.Rangee + s.Rangees));

    public Case? CaseAu(float x, float y)
    {
        // Floor rather than a plain cast, so x = -10 with 32-wide cells gives -1 and is rejected
        // by the bounds check; truncation would give 0.
        var colonne = (int)Math.Floor(x / LargeurCarte);
        var rangee = (int)Math.Floor(y / HauteurCarte);
        return colonne >= 0 && rangee >= 0 && colonne < Colonnes && rangee < Rangees
            ? Grille[colonne, rangee]
            : null;
    }

    /// <summary>
    /// Returns null when the file is absent or when reading or parsing throws. A failed attempt
    /// leaves the previous cache and its date as they were.
    /// </summary>
    public static CarteMonde? Charger()
    {
        var chemin = Path.Combine(ClientConfiguration.ResourcesDirectory, Fichier);

        try
        {
            if (!Coffre.Existe(chemin))
            {
                return null;
            }

            var date = Coffre.DateUtc(chemin);
            if (_chargee is not null && date == _dateChargee)
            {
                return _chargee;
            }

            // The cache and the date are assigned only after Lire returns, so a throwing parse
            // never pairs a new date with an old map.
            _chargee = Lire(JObject.Parse(Coffre.LireTexte(chemin)));
            _dateChargee = date;
            return _chargee;
        }
        catch
        {
            return null;
        }
    }

    private static string T(string texte) => Traduction.Contenu(texte);

    /// <summary>
    /// Required fields are read with non-null casts and throw when missing or malformed, which
    /// Charger turns into null. Optional arrays fall back to empty ones.
    /// </summary>
    private static CarteMonde Lire(JObject json)
    {
        var colonnes = (int)json["colonnes"]!;
        var rangees = (int)json["rangees"]!;

        var recoltes = (JArray?)json["recolte"] ?? new JArray();

        var monde = new CarteMonde
        {
            Colonnes = colonnes,
            Rangees = rangees,
            LargeurCarte = (int)json["largeurCarte"]!,
            HauteurCarte = (int)json["hauteurCarte"]!,
            PixelsParCase = (int)json["pixelsParCase"]!,
            OrigineX = (int?)json["origineX"] ?? 0,
            OrigineY = (int?)json["origineY"] ?? 0,
            Zones = ((JArray?)json["zones"] ?? new JArray())
                .Select(z => new Zone(
                    (string)z["cle"]!,
                    T((string)z["nom"]!),
                    (string)z["niveaux"]!,
                    Couleur((string)z["couleur"]!),
                    (float)z["x"]!,
                    (float)z["y"]!))
                .ToArray(),
            Lieux = ((JArray?)json["lieux"] ?? new JArray())
                .Select(l => new Lieu(T((string)l["nom"]!), (float)l["x"]!, (float)l["y"]!))
                .ToArray(),
            Reperes = ((JArray?)json["reperes"] ?? new JArray())
                .Select(r => new Repere(
                    T((string)r["nom"]!),
                    (string?)r["genre"] ?? string.Empty,
                    (string?)r["filtre"] ?? "lieux",
                    (int?)r["image"] ?? 0,
                    (float)r["x"]!,
                    (float)r["y"]!))
                .ToArray(),
            Services = ((JArray?)json["services"] ?? new JArray())
                .Select(s => new Service(
                    T((string)s["nom"]!),
                    (string?)s["icone"] ?? string.Empty,
                    (float)s["x"]!,
                    (float)s["y"]!))
                .ToArray(),
            Recoltes = recoltes
                .Select(r =>
                {
                    // Every property of a harvest entry other than x and y becomes a
                    // name-to-integer entry. For example, {"x":5,"y":8,"peche":3} yields the pair
                    // peche → 3.
                    var metiers = new Dictionary<string, int>();
                    foreach (var proprieteCle in ((JObject)r).Properties())
                    {
                        if (proprieteCle.Name is not ("x" or "y"))
                        {
                            metiers[proprieteCle.Name] = (int)proprieteCle.Value!;
                        }
                    }
                    return new Recolte((float)r["x"]!, (float)r["y"]!, metiers);
                })
                .ToArray(),
            Metiers = ((JArray?)json["metiers"] ?? new JArray())
                .Select(m => new Metier(
                    (string)m["cle"]!,
                    T((string?)m["nom"] ?? string.Empty),
                    (string?)m["icone"] ?? string.Empty))
                .ToArray(),
            Silhouettes = ((JArray?)json["silhouettes"] ?? new JArray())
                .Select(s => new Silhouette(
                    (string)s["image"]!,
                    (int)s["colonne"]!,
                    (int)s["rangee"]!,
                    (int)s["colonnes"]!,
                    (int)s["rangees"]!))
                .ToArray(),
            Grille = new Case[colonnes, rangees],
        };

        foreach (var carte in (JArray?)json["cartes"] ?? new JArray())
        {
            // Each monster is a positional array: name, level, count.
            var monstres = ((JArray?)carte["monstres"] ?? new JArray())
                .Select(m => new Monstre(T((string)m[0]!), (int)m[1]!, (int)m[2]!))
                .ToArray();

            Donjon? donjon = null;
            if (carte["donjon"] is JObject d)
            {
                donjon = new Donjon(
                    T((string)d["nom"]!),
                    (int)d["niveauMin"]!,
                    (int)d["niveauMax"]!,
                    (int?)d["salles"] ?? 0,
                    ((JArray?)d["difficultes"] ?? new JArray()).Values<string>().Select(s => s ?? string.Empty).ToArray());
            }

            var c = new Case(
                Guid.Parse((string)carte["id"]!),
                (int)carte["x"]!,
                (int)carte["y"]!,
                T((string)carte["nom"]!),
                (string?)carte["zone"] ?? string.Empty,
                monstres,
                donjon);

            // Cells outside the grid are left out of both Grille and ParId. A later cell with the
            // same position or the same id replaces the earlier one.
            if (c.X >= 0 && c.Y >= 0 && c.X < colonnes && c.Y < rangees)
            {
                monde.Grille[c.X, c.Y] = c;
                monde.ParId[c.Id] = c;
            }
        }

        // Each property name becomes a destination key mapped to the x and y read from its object.
        if (json["destinations"] is JObject destinations)
        {
            foreach (var d in destinations.Properties())
            {
                monde.Destinations[d.Name] = ((float)d.Value["x"]!, (float)d.Value["y"]!);
            }
        }

        return monde;
    }

    /// <summary>
    /// X and Y are grid column and row indices, not world coordinates like those of the other
    /// records.
    /// </summary>
    public sealed record Case(
        Guid Id,
        int X,
        int Y,
        string Nom,
        string Zone,
        Monstre[] Monstres,
        Donjon? Donjon);

    public sealed record Monstre(string Nom, int Niveau, int Nombre);

    public sealed record Zone(string Cle, string Nom, string Niveaux, Color Couleur, float X, float Y);

    public sealed record Lieu(string Nom, float X, float Y);

    public sealed record Repere(string Nom, string Genre, string Filtre, int Image, float X, float Y);

    public sealed record Service(string Nom, string Icone, float X, float Y);

    public sealed record Recolte(float X, float Y, Dictionary<string, int> Metiers);

    public sealed record Metier(string Cle, string Nom, string Icone);

    public sealed record Silhouette(string Image, int Colonne, int Rangee, int Colonnes, int Rangees);

    /// <summary>
    /// Salles is 0 when the JSON omits it.
    /// </summary>
    public sealed record Donjon(string Nom, int NiveauMin, int NiveauMax, int Salles, string[] Difficultes);

    /// <summary>
    /// Accepts only "#" followed by six hex digits; any other input, including null, gives the
    /// fixed fallback color. For example, "#FF8000" parses to 0xFF8000 and yields the components
    /// 255, 128, 0.
    /// </summary>
    private static Color Couleur(string? hexa)
    {
        if (string.IsNullOrWhiteSpace(hexa) ||
            hexa.Length != 7 ||
            hexa[0] != '#' ||
            !int.TryParse(hexa.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb))
        {
            return new Color(255, 245, 190, 90);
        }

        // The shifts take the top, middle and low bytes of the 24-bit value. The first argument is
        // 255 here and in the fallback.
        return new Color(255, (rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF);
    }
}
