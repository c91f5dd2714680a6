using System.Globalization;
using Intersect.Client.Core;
using Intersect.Client.Framework.Database;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.General;
using Intersect.Core;
using Microsoft.Extensions.Logging;

namespace Intersect.Client.Localization;

/// <summary>
/// Langue d'interface, choisie par le joueur ou déduite de celle du poste.
/// </summary>
/// <remarks>
/// Le choix est un réglage du client : il s'écrit dans les préférences locales.
/// </remarks>
public static class Langue
{
    /// <summary>Langues proposées : la notre d'abord, les suivantes par usage.</summary>
    public static readonly (string Code, string Nom)[] Disponibles =
    {
        ("fr", "Français"),
        ("en", "English"),
        ("es", "Español"),
        ("de", "Deutsch"),
        ("it", "Italiano"),
    };

    public const string Source = "fr";

    private const string Preference = "Langue";
    private static bool _lue;

    /// <summary>Code de la langue en vigueur.</summary>
    public static string Actuelle { get; private set; } = Source;

    /// <summary>Code choisi par le joueur, y compris s'il reste à appliquer.</summary>
    public static string Choisie { get; private set; } = Source;

    /// <summary>Vrai quand l'interface est en français.</summary>
    public static bool EstSource => Actuelle == Source;

    /// <summary>Applique le choix enregistré, ou celui du poste.</summary>
    public static void Lire()
    {
        // Reads only once per process. Later calls change nothing, even if the preference was
        // saved since.
        if (_lue)
            return;

        _lue = true;

        string? choisi = null;
        try
        {
            // Unreadable preferences fall back to system detection.
            choisi = new JsonDatabase().LoadPreference(Preference);
        }
        catch (Exception exception)
        {
            ApplicationContext.Context.Value?.Logger.LogWarning(exception, "Langue : preferences illisibles");
        }

        // A saved code not in Disponibles is ignored.
        var code = Connue(choisi);

        Actuelle = code ?? Detecter();
        Choisie = Actuelle;

        ApplicationContext.Context.Value?.Logger.LogInformation(
            "Langue : {Langue} ({Origine})",
            Actuelle,
            code is null ? "langue de Windows" : "choisie par le joueur");
    }

    /// <summary>
    /// Mémorise un choix. Il prend effet au prochain démarrage.
    /// </summary>
    public static void Choisir(string code)
    {
        // Unknown codes are ignored without a message.
        var connu = Connue(code);
        if (connu is null)
            return;

        Choisie = connu;
        // Actuelle is unchanged, so the choice applies only on the next Lire. With no database,
        // nothing is saved.
        Globals.Database?.SavePreference<string>(Preference, connu);
    }

    /// <summary>
    /// Returns -1 when the code is not in the list.
    /// </summary>
    public static int Indice(string code)
    {
        return Array.FindIndex(Disponibles, langue => langue.Code == code);
    }

    private static string? Connue(string? code)
    {
        return !string.IsNullOrWhiteSpace(code) && Disponibles.Any(langue => langue.Code == code) ? code : null;
    }

    private static string Detecter()
    {
        try
        {
            // Falls back to "en" when the system language is not offered or its lookup throws.
            return Connue(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName) ?? "en";
        }
        catch
        {
            return "en";
        }
    }
}
