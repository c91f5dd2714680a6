using Intersect.Framework.Core.GameObjects.Maps;

namespace Intersect.Client.Maps;

public partial class MapInstance
{
    /// <summary>Les lignes tracées sur la carte qui barrent le pas d'une case à l'autre ; aucune sans elles.</summary>
    public IndexDesLignes IndexDesLignes { get; set; } = IndexDesLignes.Vide;

    /// <summary>
    /// Les fleurs du décor de la carte, en coordonnées du monde. Les cartes ne disent pas le genre de
    /// végétation (<see cref="GenreVent"/>) de leurs décors : leurs fleurs sont celles de l'herbe, que la météo
    /// ajoute (<see cref="Meteo.AjouterFleursDuSol"/>).
    /// </summary>
    public void AjouterFleurs(List<(float x, float y)> fleurs)
    {
    }
}
