using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using Intersect.Framework.Core.GameObjects.PlayerClass;

namespace Intersect.Client.Entities;

/// <summary>Numéro 143 — Écrit et lit le nom des créations sauvegardées.</summary>
public static class CorpsDuCreateur
{
    /// <summary>
    /// Returns true only for an exact "galvoria-hair-colour-skin" name with no "_" suffix; on failure
    /// all three outputs are empty strings, never null.
    /// </summary>
    public static bool TryLire([NotNullWhen(true)] string? sprite, out string coiffure, out string couleur, out string peau)
    {
        var match = Nom.Match(Path.GetFileNameWithoutExtension(sprite ?? string.Empty));
        var exact = match.Success && !match.Groups["suite"].Success;
        coiffure = exact ? match.Groups["coiffure"].Value : string.Empty;
        couleur = exact ? match.Groups["couleur"].Value : string.Empty;
        peau = exact ? match.Groups["peau"].Value : string.Empty;
        return exact;
    }

    public static string Commun(string planche)
    {
        var match = Nom.Match(planche);
        // Keeps any "_..." suffix, so "galvoria-a-b-c_run" becomes "galvoria_run"; names that do not
        // match come back unchanged.
        return match.Success ? "galvoria" + match.Groups["suite"].Value : planche;
    }

    public static string? Forme(string sprite, string forme)
    {
        var nom = Path.GetFileNameWithoutExtension(sprite);
        // Only a created body can borrow a form; any other sprite yields null.
        if (!TryLire(nom, out _, out _, out _))
        {
            return null;
        }

        var formeFn = Path.GetFileNameWithoutExtension(forme);
        // The longest body name that prefixes the form plus "_" wins, so a short class sprite
        // cannot steal part of a longer one's suffix.
        var prefixe = ClassDescriptor.Lookup.Values
            .OfType<ClassDescriptor>()
            .SelectMany(classe => classe.Sprites)
            .Select(entree => Path.GetFileNameWithoutExtension(entree?.Sprite ?? string.Empty))
            .Append(nom)
            .Where(nomDeCorps => nomDeCorps.Length > 0 && formeFn.StartsWith(nomDeCorps + "_", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(nomDeCorps => nomDeCorps.Length)
            .FirstOrDefault();
        // Null when the form already belongs to this body or matches no known body; otherwise the
        // suffix moves over, e.g. "mage_fly.png" on "galvoria-a-b-c" gives "galvoria-a-b-c_fly.png".
        return prefixe != null && !string.Equals(prefixe, nom, StringComparison.OrdinalIgnoreCase)
            ? nom + formeFn[prefixe.Length..] + Path.GetExtension(forme)
            : null;
    }

    /// <summary>
    /// Parts cannot contain "-" or "_", so the first "_" always starts the suffix.
    /// </summary>
    private static readonly Regex Nom = new(
        "^galvoria-(?<coiffure>[^-_]+)-(?<couleur>[^-_]+)-(?<peau>[^-_]+)(?<suite>_.*)?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}
