/*
 * Empties KiCharge and Transformation when ClearWorld forgets the world, after OnWorldCleared.
 */
using Intersect.Client.Entities;

namespace Intersect.Client.General;

public static partial class Globals
{
    static partial void OnKiWorldCleared()
    {
        KiCharge.Clear();
        Transformation.Clear();
    }
}
