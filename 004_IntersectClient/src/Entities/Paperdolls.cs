using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.File_Management;
using Intersect.Client.General;
using Intersect.Framework.Core.GameObjects.PlayerClass;
using Intersect.Models;

namespace Intersect.Client.Entities;

/// <summary>
/// Résout les variantes d'une planche (paperdoll) selon la classe ou la transformation d'une entité.
/// </summary>
public static class Paperdolls
{
    /// <summary>
    /// La planche portée par une classe : le suffixe du nom de fichier porte le nom de la classe.
    ///
    /// Un suffixe qui porte déjà le nom d'une classe est remplacé ; tout autre suffixe fait partie du
    /// nom de la planche et reste. Le résultat est retenu par planche et par classe.
    /// </summary>
    public static string? ForClass(string? paperdoll, Guid classId)
    {
        // An empty or blank name, an empty class id or an unknown class returns the input
        // unchanged, and nothing is cached for it.
        if (string.IsNullOrWhiteSpace(paperdoll) ||
            classId == Guid.Empty ||
            !ClassDescriptor.TryGet(classId, out var descriptor))
        {
            return paperdoll;
        }

        // The cache key is the name as passed. "hat_mage.png" and "hat.png" therefore get separate
        // entries, even when both resolve to the same variant.
        if (Resolved.TryGetValue((paperdoll, classId), out var cached))
        {
            return cached;
        }

        var extension = Path.GetExtension(paperdoll);
        var stem = Path.GetFileNameWithoutExtension(paperdoll);
        // A separator at index 0 does not count, so a name like "_x" keeps its whole stem. The
        // stem is never emptied.
        var separator = stem.LastIndexOf('_');
        if (separator > 0)
        {
            var suffix = Key(stem[(separator + 1)..]);
            // The suffix is stripped only when it matches some class name after both are reduced
            // by Key. Example: "robe_Mage" with class "Rogue" becomes "robe_rogue". "robe_long"
            // keeps "long" because no class is named that.
            if (ClassDescriptor.Lookup.Values.OfType<ClassDescriptor>().Any(entry => Key(entry.Name) == suffix))
            {
                stem = stem[..separator];
            }
        }

        var variant = $"{stem}_{Key(descriptor.Name)}{extension}";
        // Sans planche de classe, le modèle reste affiché tel quel plutôt que rien du tout.
        var resolved = Exists(variant) ? variant : paperdoll;
        // A miss is cached as well, so a class variant added after the first lookup stays unseen
        // until the process restarts.
        Resolved[(paperdoll, classId)] = resolved;
        return resolved;
    }

    /// <summary>
    /// La planche d'une entité transformée : la partie du nom de la forme qui prolonge celui du modèle
    /// suffixe la planche.
    ///
    /// <see langword="null"/> quand la transformation ne garde pas les planches —
    /// <see cref="Transformation.KeepsPaperdolls"/>. La planche revient telle quelle quand la variante
    /// n'existe pas.
    /// </summary>
    public static string? ForForm(Entity entity, string? paperdoll)
    {
        if (string.IsNullOrWhiteSpace(paperdoll) || string.IsNullOrEmpty(entity.TransformedSprite))
        {
            return paperdoll;
        }

        // This check comes after the blank checks. An entity that is not transformed keeps its
        // paperdoll even when KeepsPaperdolls would say no.
        if (!Transformation.KeepsPaperdolls(entity))
        {
            return null;
        }

        var stemOf = static (string path) => Path.GetFileNameWithoutExtension(path);
        var model = stemOf(entity.Sprite);
        var form = stemOf(Transformation.TextureNameFor(entity.Sprite, entity.TransformedSprite));

        // Le nom de la forme doit dépasser celui du modèle et son séparateur.
        if (form.Length <= model.Length + 1)
        {
            return paperdoll;
        }

        var variant = Path.GetFileNameWithoutExtension(paperdoll) + '_' + form[(model.Length + 1)..] + Path.GetExtension(paperdoll);
        // Here the check only asks for a non-null texture, not a positive size as in Exists. If
        // the content manager is absent, the variant is not used.
        return Globals.ContentManager?.GetTexture(TextureType.Paperdoll, variant) is null ? paperdoll : variant;
    }

    [SuppressMessage("Style", "IDE0046", Justification = "Significant que la variante qui n'existe pas redonne le modèle à l'appelant.")]
    public static string? ForClassNamed(string? paperdoll, string? className)
    {
        var target = Key(className);
        if (string.IsNullOrWhiteSpace(paperdoll) || target.Length == 0)
        {
            return paperdoll;
        }

        // D'abord la variante ajoutée au nom, puis celle qui remplace son dernier suffixe.
        var extension = Path.GetExtension(paperdoll);
        // Appending is tried before swapping, so "robe_mage" with class "rogue" first tries
        // "robe_mage_rogue", then "robe_rogue".
        var candidate = Path.GetFileNameWithoutExtension(paperdoll) + "_" + target + extension;
        if (Exists(candidate))
        {
            return candidate;
        }

        var previous = Path.GetFileNameWithoutExtension(paperdoll);
        var separator = previous.LastIndexOf('_');
        if (separator <= 0)
        {
            return paperdoll;
        }

        var swapped = previous[..separator] + "_" + target + extension;
        return Exists(swapped) ? swapped : paperdoll;
    }

    // Les variantes de classe déjà résolues, par planche et par classe.
    private static readonly Dictionary<(string Paperdoll, Guid ClassId), string> Resolved = new();

    /// <summary>
    /// Le nom réduit à ses lettres et chiffres, en minuscules.
    /// </summary>
    private static string Key(string? name) => new string([.. (name ?? string.Empty).Where(char.IsLetterOrDigit)]).ToLowerInvariant();

    /// <summary>
    /// The "-c" check is only a cheap gate in front of the regex. The pattern removes "-c" plus
    /// digits only when "_", "." or the end of the name follows.
    /// </summary>
    public static string SansCouleur(string? name) =>
        !string.IsNullOrEmpty(name) && name.Contains("-c", StringComparison.OrdinalIgnoreCase)
            ? Regex.Replace(name, @"-c\d+(?=_|\.|$)", string.Empty)
            : name ?? string.Empty;

    /// <summary>La planche commune au nom, une fois son groupe de couleur effacé.</summary>
    public static string PlancheDesEnveloppes(string? name) => CorpsDuCreateur.Commun(SansCouleur(name));

    /// <summary>
    /// A texture with zero width or height counts as missing, just like a null one.
    /// </summary>
    private static bool Exists(string paperdoll)
    {
        var source = GameContentManager.Current?.GetTexture(TextureType.Paperdoll, paperdoll);
        return source is { Width: > 0, Height: > 0 };
    }
}
