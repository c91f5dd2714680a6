using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;
using Intersect.Config;
using Intersect.Network.Packets.Server;

namespace Intersect.Client.Entities;

/// <summary>
/// Le rayon de ki de chaque entité tel que le serveur le dit (<see cref="EntityBeamPacket"/>) : sa phase, où
/// il vise, jusqu'où et à quel niveau ; d'où il part, et le rayon tiré que le client dessine.
/// </summary>
public static class KiBeam
{
    private sealed record Rayon(BeamPhase Phase, float Angle, int Level, float ReachTiles);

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
            Rayons[packet.Id] = new Rayon(packet.Phase, packet.Angle, packet.Level, packet.ReachTiles);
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

    /// <summary>
    /// Les rayons tirés, avec le pixel des effets du ki : de l'origine du tir dans l'angle visé, aussi loin que le
    /// serveur le dit, plus larges à chaque niveau ; un cœur blanc dans un halo bleu.
    /// </summary>
    public static void Draw(IGameTexture pixel)
    {
        foreach (var (id, rayon) in Rayons)
        {
            if (rayon.Phase != BeamPhase.Firing || !Globals.Entities.TryGetValue(id, out var entity) || OrigineDuTir(entity) is not (var x, var y))
            {
                continue;
            }

            var longueur = rayon.ReachTiles * Options.Instance.Map.TileWidth;
            var (cx, cy) = (x + MathF.Cos(rayon.Angle) * longueur / 2, y + MathF.Sin(rayon.Angle) * longueur / 2);
            foreach (var (largeur, couleur) in new[] { (10f + 6f * rayon.Level, new Color(200, 90, 170, 255)), (4f + 3f * rayon.Level, Color.White) })
            {
                Core.Graphics.DrawGameTexture(
                    pixel, new FloatRect(0, 0, 1, 1), new FloatRect(cx - longueur / 2, cy - largeur / 2, longueur, largeur), couleur, null,
                    GameBlendModes.Add, null, rayon.Angle * 180f / MathF.PI
                );
            }
        }
    }

    private static bool EnCours(BeamPhase phase) => phase is BeamPhase.Charging or BeamPhase.Firing or BeamPhase.FlyingUp;
}
