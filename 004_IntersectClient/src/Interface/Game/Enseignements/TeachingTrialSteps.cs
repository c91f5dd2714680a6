using Intersect.Client.Entities;
using Intersect.Config;
using Intersect.GameObjects;
using Intersect.Client.Localization;
using Strings = Intersect.Client.Localization.Strings;

namespace Intersect.Client.Interface.Game.Enseignements;

/// <summary>
///     Ce que la réussite d'une épreuve conduit à : la suite logique proposée dans le texte
///     d'issue et pendant quelques secondes à l'écran. Le serveur fait seul foi — ce calcul
///     ne fait que dire au joueur où aller sans tâtonner.
/// </summary>
internal static class TeachingTrialSteps
{
    private static string NomDuMaitre(TeachingMaster master) => TeachingTexts.Of(master).Name;

    /// <summary>D'où la voie d'une technique se prend, ou l'indication qui manque.</summary>
    public static string? ToOpenPath(Player? me, TeachingMaster master)
    {
        // No player or no oath trial defined for this master leaves nothing to suggest.
        if (me is null || TeachingTrials.ForOath(master) is not { } path)
        {
            return null;
        }

        if (me.HasPassedTrial(path))
        {
            return Strings.TeachingsScreen.SwearNext.ToString(NomDuMaitre(master));
        }

        // Looks for any attack trial of this master already passed, to explain that an attack does
        // not open the path.
        var attaque = TeachingTrials.All.FirstOrDefault(trial =>
            trial.Master == master && trial.Attaque != TechniqueDeMaitre.Aucune && me.HasPassedTrial(trial)
        );

        return attaque is null
            ? Strings.TeachingsScreen.WhyPassMasterTrial.ToString(Traduction.Contenu(path.Name), NomDuMaitre(master))
            : Strings.TeachingsScreen.AttackNotPath.ToString(Traduction.Contenu(attaque.Name), Traduction.Contenu(path.Name), NomDuMaitre(master));
    }

    /// <summary>
    ///     La suite à proposer après la réussite d'une épreuve ; <c>null</c> quand il
    ///     n'y en a pas — matière déjà prise, ou rien d'autre à proposer.
    /// </summary>
    public static string? AfterSuccess(Player? me, string trialId)
    {
        // An unknown trial id or missing player yields no suggestion and hence no chat line.
        if (me is null || TeachingTrials.Find(trialId) is not { } trial)
        {
            return null;
        }

        var master = NomDuMaitre(trial.Master);

        // L'attaque : on dit le serment qui ouvre sa voie, à défaut.
        if (trial.Attaque != TechniqueDeMaitre.Aucune)
        {
            // An attack only leads to the oath while no main master is sworn; otherwise there is
            // nothing to propose.
            if (me.TeachingMain != TeachingMaster.Aucun || TeachingTrials.ForOath(trial.Master) is not { } path)
            {
                return null;
            }

            return me.HasPassedTrial(path)
                ? Strings.TeachingsScreen.SwearNext.ToString(master)
                : Strings.TeachingsScreen.AttackNotPath.ToString(Traduction.Contenu(trial.Name), Traduction.Contenu(path.Name), master);
        }

        // La voie : on propose le serment, ou la seconde matière si le premier est pris.
        if (trial.Id == TeachingTrials.ForOath(trial.Master)?.Id
            && me.TeachingMain == TeachingMaster.Aucun)
        {
            return Strings.TeachingsScreen.SwearNext.ToString(master);
        }

        // The secondary oath is proposed only once a main master is sworn, this master is not it,
        // and no secondary is chosen yet.
        return trial.Id == TeachingTrials.ForOath(trial.Master, true)?.Id
            && me.TeachingMain != TeachingMaster.Aucun
            && me.TeachingMain != trial.Master
            && me.TeachingSecondary == TeachingMaster.Aucun
            ? Strings.TeachingsScreen.SwearNextSecondary.ToString(master)
            : null;
    }
}
