using Intersect.Client.Framework.Database;
using Intersect.Client.General;
using Intersect.Client.Interface;
using Intersect.Client.Interface.Shared;
using Intersect.Client.Localization;

namespace Intersect.Client.Core;

/// <summary>
/// Propose une fois le mode performances quand l'image ne passe pas.
/// </summary>
internal static class ConseilDePerformances
{
    private const double ImageLenteMs = 25;
    private const int BilansLentsDeSuite = 3;

    private static int _bilansLents;

    /// <summary>
    /// À chaque bilan : trois bilans lents de suite, en jeu, sans que le joueur ait déjà touché au
    /// mode — le message sort, et ne revient jamais.
    /// </summary>
    public static void Bilan(double imageMoyenneMs)
    {
        // Any other state (no preferences, advice already given, performance mode on, or not in
        // game) resets the streak, so the three slow summaries must come one after another while
        // playing.
        if (Globals.Database is not { ConseilDePerformancesDonne: false, ModePerformances: false } database || Globals.GameState != GameStates.InGame)
        {
            _bilansLents = 0;

            return;
        }

        // One summary at 25 ms or less brings the count back to zero.
        _bilansLents = imageMoyenneMs > ImageLenteMs ? _bilansLents + 1 : 0;

        if (_bilansLents < BilansLentsDeSuite)
        {
            return;
        }

        // The flag is saved before the alert is shown, so the advice is never shown again, even
        // after a restart.
        database.ConseilDePerformancesDonne = true;
        database.SavePreferences();

        Interface.Interface.ShowAlert(
            Strings.OptionsWindow.PerformanceTip.ToString(System.Math.Round(1000 / imageMoyenneMs)),
            null,
            AlertType.Information
        );
    }
}
