using Intersect.Config;
using Intersect.Network.Packets.Server;

namespace Intersect.Framework.Core.Entities;

/// <summary>The guard's shared rules: the axis of a blow on a guard, and the sound it makes.</summary>
public static class GardeRefaite
{
    /// <summary>The main axis of a gap, as a unit step (-1, 0 or 1 on one axis); (0, 0) for none.</summary>
    public static (int X, int Y) Axe(float ecartX, float ecartY)
    {
        if (ecartX == 0f && ecartY == 0f)
        {
            return (0, 0);
        }

        return MathF.Abs(ecartX) >= MathF.Abs(ecartY) ? (Math.Sign(ecartX), 0) : (0, Math.Sign(ecartY));
    }

    /// <summary>
    /// The sound of a guard event, its volume from 0 to 1, and whether it loops (a beam held on
    /// the guard). A blow on the guard sounds by its kind; a shortened guard sounds the parry;
    /// a broken one the break. Other events are silent.
    /// </summary>
    public static (string Fichier, float Volume, bool Boucle) Son(GardeOptions garde, GuardEvent evenement, GenreDeCoupGarde genre)
    {
        if (garde == null)
        {
            return (string.Empty, 0f, false);
        }

        return evenement switch
        {
            GuardEvent.Coup => genre switch
            {
                GenreDeCoupGarde.Boule => (garde.SonBoule, garde.VolumeBoule / 100f, false),
                GenreDeCoupGarde.Rayon => (garde.SonRayon, garde.VolumeRayon / 100f, true),
                GenreDeCoupGarde.Aucun => (string.Empty, 0f, false),
                _ => (garde.SonCoup, garde.VolumeCoup / 100f, false),
            },
            GuardEvent.Ecourte => (garde.SonParade, garde.VolumeParade / 100f, false),
            GuardEvent.Rebuffade => (garde.SonBrisee, garde.VolumeBrisee / 100f, false),
            _ => (string.Empty, 0f, false),
        };
    }
}
