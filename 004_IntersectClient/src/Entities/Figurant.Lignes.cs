namespace Intersect.Client.Entities;

public partial class Figurant
{
    /// <summary>Une ligne tracée sur la carte barre le pas de sa case à la voisine.</summary>
    private bool LigneBarreMonPas(int nx, int ny) => Figurants.LigneBarre(Foyer, X, Y, nx, ny);
}
