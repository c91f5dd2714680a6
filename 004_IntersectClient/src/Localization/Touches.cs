using System.Text.RegularExpressions;
using Intersect.Client.Core.Controls;
using Intersect.Client.Framework.Input;

namespace Intersect.Client.Localization;

/// <summary>
/// Remplace les jetons « {touche:Controle} » par la touche effectivement affectée au
/// contrôle, au moment où le texte est écrit.
/// </summary>
/// <remarks>
/// Un libellé fixe est faux dès que l'on réaffecte la touche.
/// </remarks>
public static partial class Touches
{
    [GeneratedRegex(@"\{touche:([A-Za-z]+)\}")]
    private static partial Regex Jeton();

    public static string Remplacer(string texte)
    {
        // Fast path for text without tokens. A null text becomes empty.
        if (string.IsNullOrEmpty(texte) || !texte.Contains("{touche:", StringComparison.Ordinal))
            return texte ?? string.Empty;

        // An unknown control or an unnamed key leaves the token as written.
        return Jeton().Replace(texte, jeton => Nom(jeton.Groups[1].Value) ?? jeton.Value);
    }

    private static string? Nom(string controle)
    {
        // Control names are matched without regard to case.
        return !Enum.TryParse<Control>(controle, true, out var parsed) ? null : NomDe(parsed);
    }

    public static string NomDe(Control control)
    {
        var contrôles = Controls.ActiveControls.TryGetMappingFor(control, out var mapping) ? mapping.Bindings : [];

        // A keyboard binding is preferred over a mouse one. A key of 0 means unbound.
        var touche = contrôles.FirstOrDefault(candidate => candidate is { IsMouseKey: false, Key: not 0 }) ??
                     contrôles.FirstOrDefault(candidate => candidate.Key != 0);

        try
        {
            // With no binding, the result is the name FormatKeyName gives for (0, 0).
            return touche is null ? Strings.Keys.FormatKeyName(0, 0) : Strings.Keys.FormatKeyName(touche.Modifier, touche.Key);
        }
        catch (KeyNotFoundException)
        {
            // Touche sans nom : laisser le jeton brut plutôt qu'un nom faux.
            return null;
        }
    }
}
