using Intersect.Core;
using Microsoft.Extensions.Logging;

namespace Intersect.Client.Framework.Audio;

/// <summary>
/// Les sons demandés que le poste ne possède pas : chacun n'est signalé
/// qu'une fois.
/// </summary>
public static class SonsAbsents
{
    private static readonly HashSet<string> DejaSignales = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Un signalement par nom et par session : un son réclamé à chaque frappe
    /// atteindrait plusieurs centaines d'entrées.
    /// </summary>
    public static void Signaler(string nom)
    {
        if (string.IsNullOrWhiteSpace(nom))
        {
            return;
        }

        // The lock makes the check and the add one step, so two threads reporting the same name
        // log it once. Names differ only by case count as one.
        lock (DejaSignales)
        {
            if (!DejaSignales.Add(nom))
            {
                return;
            }
        }

        var logger = ApplicationContext.Context.Value?.Logger;
        logger?.LogWarning("Son introuvable : « {Son} » est demandé mais absent du dossier sounds", nom);
    }
}
