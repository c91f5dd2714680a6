using Intersect.Client.Maps;

namespace Intersect.Client.Entities;

/// <summary>
/// Le suivi de la position des cartes visibles d'un passage à l'autre.
/// </summary>
internal sealed class SuiviGrille
{
    // La position de chaque carte visible au passage précédent.
    private readonly Dictionary<Guid, (int X, int Y)> _vues = new();

    /// <summary>
    /// Si le suivi est continu : aucune carte visible, premier passage, ou au moins une carte visible restée à la même
    /// place depuis le passage précédent.
    /// </summary>
    public bool Continu()
    {
        var cartes = Meteo.CartesVisibles();

        if (cartes.Count == 0)
        {
            return true;
        }

        // On the first pass nothing is known yet, so it counts as continuous.
        var continu = _vues.Count == 0;

        foreach (var carte in cartes)
        {
            if (_vues.TryGetValue(carte.Id, out var vue) && vue.X == carte.X && vue.Y == carte.Y)
            {
                continu = true;

                break;
            }
        }

        // The snapshot is replaced wholesale so maps that left the view are forgotten and cannot
        // match later.
        _vues.Clear();

        foreach (var carte in cartes)
        {
            _vues[carte.Id] = (carte.X, carte.Y);
        }

        return continu;
    }
}
