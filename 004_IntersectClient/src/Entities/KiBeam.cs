using Intersect.Client.General;
using Intersect.Config;
using Intersect.Network.Packets.Server;

namespace Intersect.Client.Entities;

/// <summary>
/// Le rayon de ki de chaque entité tel que le serveur le dit (<see cref="EntityBeamPacket"/>) : sa phase, où
/// il vise ; et d'où il part.
/// </summary>
public static class KiBeam
{
    private sealed record Rayon(BeamPhase Phase, float Angle);

    private static readonly Dictionary<Guid, Rayon> Rayons = [];

    /// <summary>La phase d'un rayon a changé : elle est retenue, et le joueur qui charge ou tire le sait.</summary>
    public static void OnPacket(EntityBeamPacket packet)
    {
        if (packet.Phase == BeamPhase.None)
        {
            Rayons.Remove(packet.Id);
        }
        else
        {
            Rayons[packet.Id] = new Rayon(packet.Phase, packet.Angle);
        }

        if (Globals.Entities.TryGetValue(packet.Id, out var entity) && entity is Player player)
        {
            player.IsBeaming = EnCours(packet.Phase);
        }
    }

    /// <summary>La phase du rayon de l'entité ; <see cref="BeamPhase.None"/> sans rayon.</summary>
    public static BeamPhase PhaseOf(Entity entity) => Rayons.TryGetValue(entity.Id, out var rayon) ? rayon.Phase : BeamPhase.None;

    /// <summary>L'entité charge ou tire un rayon.</summary>
    public static bool IsActive(Entity entity) => EnCours(PhaseOf(entity));

    /// <summary>
    /// Le point d'où part le rayon : devant le corps, à mi-largeur du milieu dans la direction visée ; rien
    /// quand l'entité n'a pas de rayon.
    /// </summary>
    public static (float, float)? OrigineDuTir(Entity entity)
    {
        if (!Rayons.TryGetValue(entity.Id, out var rayon) || !EnCours(rayon.Phase))
        {
            return null;
        }

        var corps = entity.WorldPos;
        var x = corps.X + corps.Width / 2f;
        var y = corps.Y + corps.Height * 0.55f;
        var portee = corps.Width / 2f;

        return (x + MathF.Cos(rayon.Angle) * portee, y + MathF.Sin(rayon.Angle) * portee);
    }

    private static bool EnCours(BeamPhase phase) => phase is BeamPhase.Charging or BeamPhase.Firing or BeamPhase.FlyingUp;
}
