using Intersect.Models;
using Newtonsoft.Json;

namespace Intersect.Framework.Core.GameObjects.Ornaments;

public class OrnamentDescriptor : DatabaseObject<OrnamentDescriptor>, IFolderable
{
    // Parties d'un style, dans les fichiers ornement_<style>_<partie>.png.
    public const string FramePart = "cadre";

    public const string EmblemPart = "embleme";

    public const string GlowPart = "lueur";

    public const string LeftPart = "gauche";

    public const string RightPart = "droite";

    public const string TopPart = "sommet";

    public const string BottomPart = "socle";

    public const string TexturePrefix = "ornement_";

    public string Style { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public string Folder { get; set; } = string.Empty;

    [JsonConstructor]
    public OrnamentDescriptor(Guid id) : base(id)
    {
        Name = "Nouvel ornement";
    }

    public OrnamentDescriptor()
    {
        Name = "Nouvel ornement";
    }

    /// <summary>
    /// Niveau requis pour l'utiliser.
    /// </summary>
    public int UnlockLevel { get; set; }

    /// <summary>
    /// Nom du fichier template d'une partie d'un style donné.
    /// </summary>
    public static string TextureName(string style, string part) => $"{TexturePrefix}{style}_{part}.png";

    /// <summary>
    /// Style d'une texture d'ornement à partir du nom du fichier.
    /// </summary>
    public static string? StyleFromFileName(string fileName)
    {
        var name = Path.GetFileNameWithoutExtension(fileName);
        // Case is ignored, so "Ornement_X_Cadre.PNG" still yields style "X".
        if (!name.StartsWith(TexturePrefix, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Parts are tried in array order and the first matching suffix wins.
        foreach (var part in Parts)
        {
            var suffix = $"_{part}";
            // The length check rejects a name made only of prefix and suffix, which would give an
            // empty style.
            if (name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase) &&
                name.Length > TexturePrefix.Length + suffix.Length)
            {
                // For "ornement_bleu_cadre" the prefix is 9 chars and the suffix "_cadre" 6, so
                // the style is the 4 chars "bleu".
                return name.Substring(TexturePrefix.Length, name.Length - TexturePrefix.Length - suffix.Length);
            }
        }

        return null;
    }

    /// <summary>
    /// Toutes les parties d'un style.
    /// </summary>
    public static readonly string[] Parts =
    [
        FramePart, EmblemPart, GlowPart, LeftPart, RightPart, TopPart, BottomPart,
    ];
}
