using Intersect.Framework.Core.GameObjects.Maps;

namespace Intersect.Client.Maps;

public partial class MapInstance
{
    /// <summary>Les lignes tracées sur la carte qui barrent le pas d'une case à l'autre ; aucune sans elles.</summary>
    public IndexDesLignes IndexDesLignes { get; set; } = IndexDesLignes.Vide;
}
