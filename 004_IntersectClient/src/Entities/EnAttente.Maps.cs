using Intersect.Network.Packets.Server;

// The smallest versions of the classes that the map features (Casse, Meteo, Feuillage) call and whose
// first-commit files are not in the build yet (KiLight.cs, CombatFeedback.cs, Figurants.cs, Flight.cs,
// Heritage*.cs: the combat and town-life features). Only the members those files call are here, each
// doing what it does while its feature is absent. Delete each class here when its file enters the build:
// its real members replace it.

namespace Intersect.Client.Entities
{
    /// <summary>La lumière d'un point du monde (la même que celle de KiLight.cs).</summary>
    public static class KiLight
    {
        public readonly record struct Light(float X, float Y, float Radius, float Intensity, Color Color);
    }

    /// <summary>Sans le retour des coups, l'écran ne tremble pas.</summary>
    public static class CombatFeedback
    {
        public static void StartShake(float strength, long durationMs, float dirX = 0f, float dirY = 0f)
        {
        }
    }

    /// <summary>Sans figurants, personne à alerter.</summary>
    public static class Figurants
    {
        public static void Alerte(Guid mapId, float x, float y, int portee)
        {
        }

        public static int PassantsAutourDeMoi(int cases) => 0;
    }

    /// <summary>Sans le vol, personne n'est en l'air.</summary>
    public static class Flight
    {
        public static bool IsAirborne(Entity entity) => false;
    }

    /// <summary>Sans l'héritage, ni marques ni sillons de combat à mêler à ceux de la casse.</summary>
    internal static partial class Heritage
    {
        internal static bool Actif => false;

        internal static partial class Marques
        {
            internal static CasseSillonPacket[] RecevoirLaCarte(Guid carte, CasseSillonPacket[] sillons) => sillons;
        }
    }
}
