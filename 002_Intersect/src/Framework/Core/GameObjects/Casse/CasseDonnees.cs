/*
 * Loads Casse-mode maps from a JSON resource. Lire deserializes the file into private DTO classes
 * and turns each map entry into a CasseCarte. That map holds CasseObjet instances plus an index
 * from each grid cell to the objects that cover it. Map keys that are not GUIDs and maps with no
 * object list are dropped. Silhouettes are decoded from base64 and links from loosely typed rows.
 * Signature is a separate helper that hashes raw bytes with 64-bit FNV-1a.
 */
using Intersect.Framework.Core.IO;

using Newtonsoft.Json;

namespace Intersect.Framework.Core.GameObjects.Casse;

/// <summary>Les cartes du mode Casse, lues depuis un fichier.</summary>
public sealed class CasseDonnees
{
    public int Version { get; init; }

    public string Genere { get; init; } = string.Empty;

    public Dictionary<System.Guid, CasseCarte> Cartes { get; init; } = new();

    /// <summary>Lit le fichier, null s'il est absent ou sans cartes.</summary>
    public static CasseDonnees Lire(string chemin)
    {
        if (!LectureDesRessources.Existe(chemin))
        {
            return null;
        }

        // Reads and deserializes the whole file in one step.
        var fichier = JsonConvert.DeserializeObject<FichierDto>(LectureDesRessources.LireTexte(chemin));

        // A null result or a missing map table returns null, the same as a missing file.
        if (fichier?.cartes == null)
        {
            return null;
        }

        // Layer names shared by every map; objects refer to them by index inside their cell
        // triples.
        var couches = fichier.couches ?? Array.Empty<string>();
        var cartes = new Dictionary<System.Guid, CasseCarte>();

        foreach (var (cle, carte) in fichier.cartes)
        {
            if (!System.Guid.TryParse(cle, out var id) || carte?.objets == null)
            {
                continue;
            }

            var objets = new CasseObjet[carte.objets.Count];
            var parCase = new Dictionary<(int X, int Y), List<int>>();

            for (var numero = 0; numero < objets.Length; numero++)
            {
                var objet = carte.objets[numero];
                // c is a flat run of (layer index, x, y) triples; integer division drops an
                // incomplete tail, so a length of 7 gives 2 cells.
                var cases = new (string Couche, int X, int Y)[objet.c.Length / 3];

                for (var indice = 0; indice < cases.Length; indice++)
                {
                    var indiceCouche = objet.c[(indice * 3) + 0];

                    // A layer index outside the couches array becomes an empty layer name.
                    cases[indice] = (
                        indiceCouche >= 0 && indiceCouche < couches.Length ? couches[indiceCouche] : string.Empty,
                        objet.c[(indice * 3) + 1],
                        objet.c[(indice * 3) + 2]
                    );

                    // The cell key leaves out the layer, so an object on the same x,y in two
                    // layers is indexed there only once, thanks to the Contains check below.
                    var cle2 = (objet.c[(indice * 3) + 1], objet.c[(indice * 3) + 2]);

                    if (!parCase.TryGetValue(cle2, out var liste))
                    {
                        parCase[cle2] = liste = new List<int>();
                    }

                    if (!liste.Contains(numero))
                    {
                        liste.Add(numero);
                    }
                }

                // Parts with null or fewer than two values are dropped, and values after the first
                // two are ignored.
                objets[numero] = new CasseObjet
                {
                    Genre = (Intersect.Config.CasseGenre)objet.g,
                    X = objet.x,
                    Y = objet.y,
                    Largeur = objet.w,
                    Hauteur = objet.h,
                    Cases = cases,
                    Parties = (objet.p ?? Array.Empty<int[]>()).Where(p => p != null && p.Length >= 2).Select(p => (p[0], p[1])).ToArray(),
                    Silhouette = LireSilhouette(objet.m),
                    Rocher = objet.r == 1,
                    Liens = LireLiens(objet.l),
                };
            }

            // Genre is clamped to 0..2 before the cast, so 5 becomes 2 and -1 becomes 0. Objects
            // are numbered in ascending order, so each cell's array lists object numbers in
            // ascending order.
            cartes[id] = new CasseCarte
            {
                Id = id,
                Nom = carte.nom ?? string.Empty,
                Signature = carte.sig ?? string.Empty,
                Genre = (Intersect.Config.CasseCarteGenre)System.Math.Clamp(carte.genre, 0, 2),
                Objets = objets,
                ParCase = parCase.ToDictionary(p => p.Key, p => p.Value.ToArray()),
            };
        }

        return new CasseDonnees
        {
            Version = fichier.version,
            Genere = fichier.genere ?? string.Empty,
            Cartes = cartes,
        };
    }

    private static (int Case, System.Guid Monstre, int X, int Y)[] LireLiens(List<List<object>>? liens)
    {
        if (liens == null)
        {
            return Array.Empty<(int, System.Guid, int, int)>();
        }

        // Une ligne incomplète ou sans identifiant valide est sautée.
        var resultat = new List<(int Case, System.Guid Monstre, int X, int Y)>();

        foreach (var lien in liens)
        {
            if (lien == null || lien.Count < 4)
            {
                continue;
            }

            if (!System.Guid.TryParse(lien[1]?.ToString(), out var monstre))
            {
                continue;
            }

            // Values after the fourth are ignored; the numeric cells come in as boxed JSON values,
            // so they are converted rather than cast.
            resultat.Add((
                Convert.ToInt32(lien[0]),
                monstre,
                Convert.ToInt32(lien[2]),
                Convert.ToInt32(lien[3])
            ));
        }

        return resultat.ToArray();
    }

    /// <summary>Le masque 1 bit/maille du contour exact d'un objet, vide s'il n'y en a pas.</summary>
    private static byte[] LireSilhouette(string? base64)
    {
        if (string.IsNullOrEmpty(base64))
        {
            return Array.Empty<byte>();
        }

        try
        {
            // Text that is not valid base64 falls to the catch and yields an empty mask, the same
            // as a missing one.
            return Convert.FromBase64String(base64);
        }
        catch (FormatException)
        {
            return Array.Empty<byte>();
        }
    }

    /// <summary>Empreinte FNV-1a 64 bits des octets d'un fichier.</summary>
    public static string Signature(byte[] octets)
    {
        // A null array gives an empty string; an empty array gives the unchanged offset basis,
        // "cbf29ce484222325".
        if (octets == null)
        {
            return string.Empty;
        }

        // These are the standard FNV-1a 64-bit offset basis and prime.
        const ulong depart = 14695981039346656037UL;
        const ulong premier = 1099511628211UL;

        var empreinte = depart;

        foreach (var octet in octets)
        {
            // XOR comes before the multiply, which is what makes this FNV-1a; the multiply wraps
            // modulo 2^64.
            empreinte ^= octet;
            empreinte *= premier;
        }

        // Formats the hash as 16 lowercase hex digits, zero-padded.
        return empreinte.ToString("x16");
    }

    /// <summary>
    /// Mirrors the file's top-level JSON, with the property names matching its keys.
    /// </summary>
    private sealed class FichierDto
    {
        public int version { get; set; }

        public string genere { get; set; } = string.Empty;

        public string[] couches { get; set; } = Array.Empty<string>();

        public Dictionary<string, CarteDto> cartes { get; set; } = new();
    }

    private sealed class CarteDto
    {
        public string nom { get; set; } = string.Empty;

        public string sig { get; set; } = string.Empty;

        public int genre { get; set; }

        public List<ObjetDto> objets { get; set; } = new();
    }

    /// <summary>
    /// Lire maps these short keys as follows: g is the genre, x/y/w/h the position and size, c the
    /// cell triples, p the parts, m the base64 silhouette, r the rock flag (only 1 counts as true),
    /// and l the link rows.
    /// </summary>
    private sealed class ObjetDto
    {
        public int g { get; set; }

        public int x { get; set; }

        public int y { get; set; }

        public int w { get; set; }

        public int h { get; set; }

        public int[] c { get; set; } = Array.Empty<int>();

        public int[][] p { get; set; } = Array.Empty<int[]>();

        public string m { get; set; }

        public int r { get; set; }

        /// <summary>Les liens de l'objet : case, identifiant du monstre, X, Y.</summary>
        public List<List<object>> l { get; set; }
    }
}
