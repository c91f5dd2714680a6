using Intersect.Client.Entities;

namespace Intersect.Client.General;

public static partial class Globals
{
    /// <summary>Le monde oublié, le combat oublie tout ce qu'il tenait de lui : effets, états, poussées, mots.</summary>
    static partial void OnWorldCleared()
    {
        Heritage.Effets.Oublier();
        Heritage.EtatsVus.Oublier();
        Heritage.Corps.Oublier();
        Heritage.Soulevement.Oublier();
        Heritage.Bandes.Oublier();
        Heritage.Fantomes.Oublier();
        Heritage.Decor.Oublier();
        Heritage.Marques.Oublier();
        Heritage.Lien.Oublier();
        Heritage.Poussee.Oublier();
        Heritage.Devant.Oublier();
        Heritage.OublierLesImpacts();
        CombatFeedback.OublierLesAvertissements();
        CombatFeedback.OublierLesMots();
    }
}
