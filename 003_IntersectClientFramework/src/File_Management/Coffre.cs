using System.Security.Cryptography;
using System.Text;
using Intersect.Configuration;
using Intersect.Core;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace Intersect.Client.Framework.File_Management;

/// <summary>
/// Les fichiers inscrits au coffre s'ouvrent à travers cette classe : le disque
/// ne contient que leur chiffré. Un fichier absent du coffre relève du dossier
/// du client, et rien ne change pour lui.
/// </summary>
/// <remarks>
/// Deux paliers : l'index et les fichiers du palier 0 s'ouvrent avec une clé
/// dérivée dans le client ; les autres avec la clé que le serveur remet après
/// la connexion. Un tel fichier demandé avant elle lève
/// <see cref="CoffreFermeException"/>.
/// </remarks>
public static class Coffre
{
    private static readonly byte[] Melange = new byte[32];

    /// <summary>
    /// Dérive la clé du palier 0 d'une graine constante et du mélange.
    /// xorshift32 est déterministe, si bien que le calcul donne toujours la
    /// même clé.
    /// </summary>
    private static byte[] CleDuCoffre()
    {
        var cle = new byte[Melange.Length];
        uint registre = 2107780709;
        for (var i = 0; i < cle.Length; i++)
        {
            // Each key byte is bits 11 to 18 of the register after one xorshift32 round. Changing
            // the shifts, the start value or the byte taken changes the key, and then no palier-0
            // file or index opens.
            registre ^= registre << 13;
            registre ^= registre >> 17;
            registre ^= registre << 5;
            cle[i] = (byte)(Melange[i] ^ (byte)(registre >> 11));
        }

        return cle;
    }

    /// <summary>
    /// Chemin is the relative path as written in the index, Fichier the ciphertext name inside the
    /// coffre folder. Taille only orders the candidates for key verification.
    /// </summary>
    private sealed record Entree(string Chemin, string Fichier, long Taille, int Palier);

    /// <summary>
    /// La clé reçue, masquée sous un masque tiré au hasard : elle ne vit en
    /// clair que le temps d'ouvrir un fichier.
    /// </summary>
    private sealed record CleMasquee(byte[] Cle, byte[] Masque);

    private static readonly byte[] Signature = "SOC1"u8.ToArray();

    private const uint Graine = 2107780709;
    private const int TailleAlea = 12;
    private const int TailleEtiquette = 16;

    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> DemandesAvantLaCle = new(StringComparer.Ordinal);

    private static readonly object Verrou = new();

    // Publiée pleine ou pas du tout, lue sans verrou.
    private static volatile CleMasquee _cleDuJeu;

    private static string _racine = string.Empty;
    private static string _dossierDuCoffre = string.Empty;

    private static bool _lu;
    private static Dictionary<string, Entree> _index;
    private static Dictionary<string, List<Entree>> _parDossier;
    private static HashSet<string> _dossiers;
    private static DateTime _dateDuCoffre;

    /// <summary>Vrai une fois le coffre posé : l'intégrité de ses fichiers passe par lui.</summary>
    public static bool Actif
    {
        get
        {
            Charger();

            return _index != null;
        }
    }

    /// <summary>Vrai une fois la clé du jeu posée, ou quand le coffre est absent (repli sur le dossier).</summary>
    public static bool CleDuJeuPresente => _cleDuJeu != null || !Actif;

    /// <summary>
    /// Pose la clé qu'il faut pour le coffre des fichiers du jeu, vérifiée sur
    /// le plus petit fichier du palier 1.
    /// </summary>
    public static bool PoserLaCleDuJeu(byte[] cle)
    {
        var logger = ApplicationContext.Context.Value?.Logger;

        // AesGcm here is given a 32-byte key; any other length is refused before anything is
        // stored.
        if (cle == null || cle.Length != 32)
        {
            logger?.LogError("Coffre : clé du jeu reçue illisible ({Longueur} octets)", cle?.Length ?? 0);

            return false;
        }

        var masque = RandomNumberGenerator.GetBytes(cle.Length);
        var cleMasquee = new byte[cle.Length];
        for (var i = 0; i < cle.Length; i++)
        {
            cleMasquee[i] = (byte)(cle[i] ^ masque[i]);
        }

        // The caller's array is wiped here, so the caller must not reuse it after this call.
        CryptographicOperations.ZeroMemory(cle);
        // Published before the test below, because Dechiffrer reads the key from this field; it is
        // reset to null if the test fails.
        _cleDuJeu = new CleMasquee(cleMasquee, masque);

        Charger();
        if (_index == null)
        {
            return true;
        }

        // The smallest palier-1 file is the cheapest trial decryption. With no palier-1 entry, or
        // no vault, the key is accepted untested.
        var fichier = _index.Values.Where(entree => entree.Palier == 1).OrderBy(entree => entree.Taille).FirstOrDefault();
        if (fichier == null)
        {
            return true;
        }

        try
        {
            Dechiffrer(LireLeFichier(fichier, true), fichier.Palier, fichier.Chemin);
            logger?.LogInformation("Coffre : clé du jeu reçue et vérifiée ({Demandes} fichier(s) demandé(s) avant elle)", DemandesAvantLaCle.Count);

            return true;
        }
        catch (Exception ex)
        {
            logger?.LogError(ex, "Coffre : la clé du jeu reçue n'ouvre pas le coffre (serveur et client d'éditions différentes ?)");
            _cleDuJeu = null;

            return false;
        }
    }

    /// <summary>Vrai si le chemin désigne un fichier du coffre — sans jamais ouvrir l'entrée.</summary>
    public static bool Existe(string chemin)
    {
        // Inside the resources folder and indexed gives true; inside but not indexed gives false,
        // with no fallback to the disk.
        return !Trouver(chemin, out var entree) ? File.Exists(chemin) : entree != null;
    }

    public static bool DossierExiste(string dossier)
    {
        Charger();

        var cle = Cle(dossier);
        if (_index == null || cle == null)
        {
            return Directory.Exists(dossier);
        }

        // An empty key is the resources root itself, which always exists under the vault.
        return cle.Length == 0 || _dossiers.Contains(cle);
    }

    /// <summary>
    /// Les noms complets des fichiers du dossier. Sous le coffre le motif se
    /// limite à « * », « *.* », « *.ext » ou un nom exact.
    /// </summary>
    public static string[] Fichiers(string dossier, string motif = "*")
    {
        Charger();

        var cle = Cle(dossier);
        if (_index == null || cle == null)
        {
            return Directory.Exists(dossier) ? Directory.GetFiles(dossier, motif) : [];
        }

        if (!_parDossier.TryGetValue(cle, out var liste))
        {
            return [];
        }

        var noms = new List<string>(liste.Count);
        foreach (var entree in liste)
        {
            // Index paths use '/'. A name with no slash gives -1 + 1 = 0, which keeps the whole
            // name.
            var nom = entree.Chemin[(entree.Chemin.LastIndexOf('/') + 1)..];
            if (Correspond(nom, motif))
            {
                noms.Add(Path.Combine(dossier, nom));
            }
        }

        return noms.ToArray();
    }

    public static Stream Ouvrir(string chemin)
    {
        if (!Trouver(chemin, out var entree))
        {
            // Outside the vault the file comes straight from disk, and the caller owns the stream.
            return File.OpenRead(chemin);
        }

        if (entree == null)
        {
            throw new FileNotFoundException("Absent du coffre des ressources", chemin);
        }

        // The whole file is decrypted into memory, and the stream is read-only.
        return new MemoryStream(Dechiffrer(LireLeFichier(entree), entree.Palier, entree.Chemin), writable: false);
    }

    public static byte[] LireOctets(string chemin)
    {
        if (!Trouver(chemin, out var entree))
        {
            return File.ReadAllBytes(chemin);
        }

        if (entree == null)
        {
            throw new FileNotFoundException("Absent du coffre des ressources", chemin);
        }

        return Dechiffrer(LireLeFichier(entree), entree.Palier, entree.Chemin);
    }

    private static byte[] LireLeFichier(Entree entree, bool bloquant = false) => File.ReadAllBytes(Path.Combine(_dossierDuCoffre, entree.Fichier));

    public static string LireTexte(string chemin)
    {
        if (!Trouver(chemin, out _))
        {
            return File.ReadAllText(chemin);
        }

        // Reads UTF-8 and honours a byte-order mark if one is present.
        using var lecteur = new StreamReader(Ouvrir(chemin), Encoding.UTF8, true);

        return lecteur.ReadToEnd();
    }

    /// <summary>
    /// La date du disque pour un fichier du dossier, la date figée du coffre
    /// pour les entrées enfouies.
    /// </summary>
    public static DateTime DateUtc(string chemin)
    {
        // Every vault entry reports the same time, the write time of index.bin.
        return Trouver(chemin, out _) ? _dateDuCoffre : File.GetLastWriteTimeUtc(chemin);
    }

    /// <summary>Faux si le coffre est absent, le chemin hors du dossier jeu, ou dans le coffre lui-même.</summary>
    private static bool Trouver(string chemin, out Entree entree)
    {
        entree = null;
        Charger();

        if (_index == null)
        {
            return false;
        }

        var cle = Cle(chemin);
        if (cle == null)
        {
            return false;
        }

        _index.TryGetValue(cle, out entree);

        return true;
    }

    private static string Cle(string chemin)
    {
        if (string.IsNullOrEmpty(chemin))
        {
            return null;
        }

        string absolu;
        try
        {
            absolu = Path.GetFullPath(chemin);
        }
        catch (Exception)
        {
            return null;
        }

        // _racine ends with a separator, so a sibling folder sharing the prefix, such as
        // "resources2", does not match.
        if (!absolu.StartsWith(_racine, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // For example, root "C:\game\resources\" and "C:\game\resources\sounds\a.wav" give
        // "sounds/a.wav". Lower-casing this key against lower-cased index keys makes lookups
        // case-insensitive.
        var relatif = absolu[_racine.Length..].Replace('\\', '/').Trim('/');

        // Paths inside the coffre folder are never looked up, so index.bin and the ciphertexts are
        // read as plain disk files.
        if (relatif.StartsWith("coffre/", StringComparison.OrdinalIgnoreCase) || relatif.Equals("coffre", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Les données personnelles et le cache de cartes n'entrent pas au coffre,
        // quand bien même un fichier de ce nom y serait par mégarde.
        if (relatif.Equals("mapcache.db", StringComparison.OrdinalIgnoreCase) || relatif.Equals("config.json", StringComparison.OrdinalIgnoreCase) || relatif.Equals("default_settings.json", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return relatif.ToLowerInvariant();
    }

    /// <summary>
    /// Un motif simple : <c>*</c> et <c>*.*</c> prennent tout, <c>*.ext</c> une
    /// extension, tout autre motif un nom exact, sans égard à la casse.
    /// </summary>
    private static bool Correspond(string nom, string motif)
    {
        if (string.IsNullOrEmpty(motif) || motif == "*" || motif == "*.*")
        {
            return true;
        }

        // Only a lone "*." prefix with no other wildcard counts as an extension: "*.png" matches
        // names ending in ".png". Anything else, such as "a*.png", is compared literally.
        if (motif.StartsWith("*.", StringComparison.Ordinal) && motif.IndexOf('*', 1) < 0 && motif.IndexOf('?') < 0)
        {
            return nom.EndsWith(motif[1..], StringComparison.OrdinalIgnoreCase);
        }

        return string.Equals(nom, motif, StringComparison.OrdinalIgnoreCase);
    }

    private static void Charger()
    {
        // Loading happens once per process. After _lu is set, even after a failure, a vault added
        // later is not seen.
        if (_lu)
        {
            return;
        }

        lock (Verrou)
        {
            if (_lu)
            {
                return;
            }

            try
            {
                _racine = Path.GetFullPath(ClientConfiguration.ResourcesDirectory).TrimEnd(['\\', '/']) + Path.DirectorySeparatorChar;
                _dossierDuCoffre = Path.Combine(_racine, "coffre");

                var chemin = Path.Combine(_dossierDuCoffre, "index.bin");
                // With no index.bin, _index stays null, every call falls back to disk, and the
                // finally still sets _lu.
                if (!File.Exists(chemin))
                {
                    return;
                }

                _dateDuCoffre = File.GetLastWriteTimeUtc(chemin);

                var index = JObject.Parse(Encoding.UTF8.GetString(Dechiffrer(File.ReadAllBytes(chemin), 0, "index")));
                var fichiers = new Dictionary<string, Entree>(StringComparer.Ordinal);
                var parDossier = new Dictionary<string, List<Entree>>(StringComparer.Ordinal);
                var dossiers = new HashSet<string>(StringComparer.Ordinal);

                foreach (var entree in (JArray)index["f"])
                {
                    var chemin2 = (string)entree[0];
                    // Entries with only three fields are palier 0.
                    var palier = ((JArray)entree).Count > 3 ? (int)entree[3] : 0;
                    var item = new Entree(chemin2, (string)entree[1], (long)entree[2], palier);
                    var cle = chemin2.ToLowerInvariant();

                    fichiers[cle] = item;

                    var coupure = cle.LastIndexOf('/');
                    var dossier = coupure < 0 ? string.Empty : cle[..coupure];
                    if (!parDossier.TryGetValue(dossier, out var liste))
                    {
                        liste = [];
                        parDossier[dossier] = liste;
                    }

                    liste.Add(item);

                    var d = dossier;
                    // Registers every ancestor folder: "a/b/c" adds "a/b/c", "a/b" and "a". The
                    // loop stops at the first folder already known, since its ancestors were added
                    // with it.
                    while (d.Length > 0)
                    {
                        if (!dossiers.Add(d))
                        {
                            break;
                        }

                        var coupureDossier = d.LastIndexOf('/');
                        d = coupureDossier > 0 ? d[..coupureDossier] : string.Empty;
                    }
                }

                // _index is assigned last, and a non-null _index is the sign of a loaded vault, so
                // the other tables are in place before it.
                _parDossier = parDossier;
                _dossiers = dossiers;
                _index = fichiers;
            }
            catch (Exception)
            {
                // Un coffre illisible ne coupe pas le client : les fichiers restent sur disque.
                _index = null;
            }
            finally
            {
                _lu = true;
            }
        }
    }

    private static byte[] Dechiffrer(byte[] donnees, int palier, string chemin)
    {
        // The layout is a 4-byte signature, a 12-byte nonce, a 16-byte tag, then the ciphertext,
        // so at least 32 bytes are needed. A 100-byte file yields 68 bytes of plaintext.
        if (donnees.Length < Signature.Length + TailleAlea + TailleEtiquette || !donnees.AsSpan(0, Signature.Length).SequenceEqual(Signature))
        {
            throw new InvalidDataException("Fichier du coffre abîmé");
        }

        var nonce = donnees.AsSpan(Signature.Length, TailleAlea);
        var balise = donnees.AsSpan(Signature.Length + TailleAlea, TailleEtiquette);
        var contenu = donnees.AsSpan(Signature.Length + TailleAlea + TailleEtiquette);
        var clair = new byte[contenu.Length];

        var cle = palier == 0 ? CleDuCoffre() : CleDuJeu(chemin);

        try
        {
            using var aead = new AesGcm(cle, TailleEtiquette);
            // Throws if the tag does not match, whether the key is wrong or the file has changed;
            // nothing is returned in that case.
            aead.Decrypt(nonce, contenu, balise, clair);
        }
        finally
        {
            // The key is a fresh copy from CleDuCoffre or CleDuJeu, so wiping it leaves the stored
            // masked key intact.
            CryptographicOperations.ZeroMemory(cle);
        }

        return clair;
    }

    private static byte[] CleDuJeu(string chemin)
    {
        var masquee = _cleDuJeu; // lecture sans verrou : champ publié pleine ou pas du tout
        if (masquee == null)
        {
            // Cinquante signalements au plus, un par chemin.
            if (DemandesAvantLaCle.Count < 50 && DemandesAvantLaCle.TryAdd(chemin, 0))
            {
                ApplicationContext.Context.Value?.Logger.LogWarning("Coffre : {Chemin} demandé avant la clé du jeu", chemin);
            }

            // The exception is thrown on every early request, even after the log limit is reached.
            throw new CoffreFermeException(chemin);
        }

        // Returns an unmasked fresh array that the caller must wipe, as Dechiffrer does.
        var dissimulee = new byte[masquee.Cle.Length];
        for (var i = 0; i < dissimulee.Length; i++)
        {
            dissimulee[i] = (byte)(masquee.Cle[i] ^ masquee.Masque[i]);
        }

        return dissimulee;
    }
}

/// <summary>
/// Un fichier du coffre demandé avant que sa clé ne soit parvenue.
/// </summary>
public sealed class CoffreFermeException(string chemin) : IOException($"« {chemin} » ne s'ouvre qu'après la connexion")
{
    public string Chemin { get; } = chemin;
}
