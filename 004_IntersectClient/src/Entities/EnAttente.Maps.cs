// The smallest versions of the classes that the map features (Casse, Meteo, Feuillage) call and whose
// first-commit files are not in the build yet (Figurants.cs: the town life). Only the members those files
// call are here, each doing what it does while its feature is absent. Delete each class here when its file
// enters the build: its real members replace it.

namespace Intersect.Client.Entities
{
    /// <summary>Sans figurants, personne à alerter.</summary>
    public static class Figurants
    {
        public static void Alerte(Guid mapId, float x, float y, int portee)
        {
        }

        public static int PassantsAutourDeMoi(int cases) => 0;
    }
}
