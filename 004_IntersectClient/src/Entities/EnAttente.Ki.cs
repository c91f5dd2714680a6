// The smallest versions of the classes that the ki, flight and combat features call and whose first-commit
// files are not in the build yet (CityLife.cs, DungeonWorld.cs, Manette.cs: the town life, the dungeons, the
// gamepad). Only the members those files call are here, each doing what it does while its feature is absent.
// Delete each class here when its file enters the build: its real members replace it.

namespace Intersect.Client.Entities
{
    /// <summary>Sans la vie de la ville, personne ne fuit un impact de ki.</summary>
    public static class CityLife
    {
        public static void OnKiImpact(float x, float y, bool big)
        {
        }
    }
}

namespace Intersect.Client.Dungeons
{
    /// <summary>Sans les donjons, pas de boss colossal à faire trembler.</summary>
    public static class DungeonWorld
    {
        public static void BossFrappe(Entities.Entity boss, Entities.Entity attaquant)
        {
        }
    }
}

namespace Intersect.Client.Core.Controls
{
    /// <summary>Sans la manette, le clavier et la souris sont seuls en usage.</summary>
    public static class Manette
    {
        public static bool EnUsage => false;
    }
}
