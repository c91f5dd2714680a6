using Intersect.Client.Entities;
using Intersect.Client.General;

namespace Intersect.Client.Core;

public static partial class Main
{
    /// <summary>La fin du dernier coup du joueur de ce client que la récolte a vu.</summary>
    private static long _dernierCoupVu;

    /// <summary>
    /// La vie du monde à chaque image : les lieux (Main.Places.cs), les coins de pêche sous la souris, et le coup
    /// que le joueur vient de porter devant une ressource, joué tout de suite sans attendre le serveur.
    /// </summary>
    static partial void OnWorldUpdatedLife()
    {
        OnWorldUpdatedPlaces();
        Recolte.SurvolerLesCoinsDePeche();

        if (Globals.Me is not { } moi || moi.AttackTimer == _dernierCoupVu)
        {
            return;
        }

        _dernierCoupVu = moi.AttackTimer;
        if (moi.IsAttacking && moi.Target is null or Resource && RessourceDevant(moi) is { } ressource)
        {
            Recolte.SurCoupLocal(ressource, moi);
        }
    }

    /// <summary>Les passants de la ville, et la touche d'action devant une porte ou l'entrée d'un donjon.</summary>
    static partial void OnWorldUpdatedPlaces();

    /// <summary>La ressource que le coup du joueur frappe : sur la case devant lui, ou le coin de pêche où il lance.</summary>
    private static Resource? RessourceDevant(Player moi)
    {
        if (!Recolte.FaitFaceARessource(moi))
        {
            return null;
        }

        var (x, y) = moi.DirectionFacing switch
        {
            Enums.Direction.Up => (moi.X, moi.Y - 1),
            Enums.Direction.Down => (moi.X, moi.Y + 1),
            Enums.Direction.Left => (moi.X - 1, moi.Y),
            Enums.Direction.Right => (moi.X + 1, moi.Y),
            _ => (-1, -1),
        };

        return Globals.Entities.Values.OfType<Resource>()
                   .FirstOrDefault(ressource => !ressource.IsDead && ressource.MapId == moi.MapId && ressource.X == x && ressource.Y == y)
               ?? Recolte.CoinDePecheDevant(moi);
    }
}
