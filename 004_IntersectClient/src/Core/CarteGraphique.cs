using System;
using System.IO;
using System.Runtime.InteropServices;
using Intersect.Core;
using Microsoft.Extensions.Logging;

namespace Intersect.Client.Core;

/// <summary>
/// Demande à Windows la carte graphique la plus puissante pour le jeu, et relève laquelle tourne.
/// Sur un portable avec carte intégrée + dédiée, Windows prend souvent l'économe.
/// La demande est un réglage Windows ordinaire (Paramètres > Affichage > Graphiques) : on l'écrit donc
/// une seule fois, tant que le joueur n'y a jamais touché lui-même.
/// </summary>
internal static class CarteGraphique
{
    private const string CleDesPreferences = @"Software\Microsoft\DirectX\UserGpuPreferences";

    // Le format attendu — persisté tel quel dans le registre.
    // 0 = choix de Windows, 1 = économie, 2 = hautes performances.
    private const string HautesPerformances = "GpuPreference=2;";

    // Relevés sur la carte graphique : la marque du matériel, le nom de la carte, et la version
    // d'OpenGL.
    private const uint GlVendor = 0x1F00;
    private const uint GlRenderer = 0x1F01;
    private const uint GlVersion = 0x1F02;

    [DllImport("opengl32.dll", EntryPoint = "glGetString")]
    private static extern nint GlGetString(uint nom);

    private static string _preference = "non demandee";

    /// <summary>
    /// Demande la carte puissante, une seule fois. N'insiste jamais quand le joueur a déjà un avis :
    /// le choix explicite est un réglage qu'on ne remplace pas à sa place.
    /// </summary>
    public static void DemanderLaCartePuissante()
    {
        // Hors de Windows la clé n'existe pas.
        if (!OperatingSystem.IsWindows() || Environment.ProcessPath is not { Length: > 0 } chemin)
        {
            return;
        }

        // Only the file name is compared, case-insensitively, so "DOTNET.exe" on any path is
        // caught too.
        if (string.Equals(Path.GetFileNameWithoutExtension(chemin), "dotnet", StringComparison.OrdinalIgnoreCase))
        {
            // `dotnet Intersect.Client.dll` : l'exe est dotnet.exe, et écrire dedans collerait la
            // carte puissante à tout ce qui le lance.
            _preference = "lance par dotnet, rien demande";
            return;
        }

        try
        {
            // CreateSubKey opens the key if it exists and creates it otherwise, so the first run
            // works even without a preferences key.
            using var cle = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(CleDesPreferences, writable: true);

            // Any existing string for this exe path, including one written by an earlier run, is
            // kept; this is what makes the write happen only once.
            if (cle.GetValue(chemin) is string existant)
            {
                _preference = $"choix du joueur garde ({existant.Trim()})";

                return;
            }

            // The value name is the full exe path, so moving or renaming the game gives it a
            // fresh, unset entry.
            cle.SetValue(chemin, HautesPerformances, Microsoft.Win32.RegistryValueKind.String);
            _preference = "hautes performances demandees a Windows";
        }
        catch (Exception exception)
        {
            // Registry failures only change the logged status; startup goes on.
            _preference = $"impossible a demander ({exception.GetType().Name})";
        }
    }

    /// <summary>
    /// Écrit la ligne bilan dans le journal : appelé après InitWindow — les informations OpenGL
    /// n'existent qu'à partir du moment où la fenêtre en porte un.
    /// </summary>
    public static void Noter()
    {
        var carte = "?";

        if (OperatingSystem.IsWindows())
        {
            try
            {
                // glGetString needs a current OpenGL context, which is why this runs after the
                // window exists; without a context it may return null, which shows up as "?".
                carte = $"{Lire(GlRenderer)} ({Lire(GlVendor)}), OpenGL {Lire(GlVersion)}";
            }
            catch (Exception exception)
            {
                carte = $"illisible ({exception.GetType().Name})";
            }
        }

        ApplicationContext.Context.Value?.Logger.LogInformation(
            "Carte graphique : {Carte} ; preference de Windows : {Preference} ; synchro : {Synchro}",
            carte,
            _preference,
            Intersect.Client.MonoGame.Graphics.MonoRenderer.Synchro
        );
    }

    /// <summary>
    /// A null pointer from glGetString gives a null string here, which is reported as "?".
    /// </summary>
    private static string Lire(uint nom) => Marshal.PtrToStringAnsi(GlGetString(nom)) ?? "?";
}
