using Intersect.Client.Dungeons;
using Intersect.Client.Housing;

namespace Intersect.Client.General;

public static partial class Globals
{
    /// <summary>Le monde quitté, la course du donjon et les maisons connues s'oublient avec lui.</summary>
    static partial void OnWorldClearedLife()
    {
        Dungeon.Reset();
        Houses.Reset();
    }
}
