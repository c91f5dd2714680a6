using Intersect.Client.Core;
using Intersect.Framework.Core;

namespace Intersect.Client.Entities;

/// <summary>
/// La chute d'une esquive : l'entité s'enfonce puis s'efface pendant la durée de son
/// élan. Effet entièrement côté client.
/// </summary>
public static class ChuteDansLeVide
{
    // Profondeur maximale de la chute, en pixels.
    private const float Profondeur = 64f;

    // Délai après la fin prévue au-delà duquel la chute est oubliée.
    private const int AttenteDuRetourMs = 1500;

    // Début et fin de chaque chute, par entité.
    private static readonly Dictionary<Guid, (long Debut, long Fin)> Chutes = [];

    /// <summary>
    /// Commence la chute d'une entité pour la durée de son élan et joue le son d'esquive.
    /// </summary>
    public static void Commencer(Entity entity, Dash dash)
    {
        long maintenant = Timing.Global.Milliseconds;
        // Dashes shorter than 200 ms still get a 200 ms fall, and the division in Avancement never
        // sees a zero span.
        long duree = Math.Max(
            200L, dash.EndsAt - dash.StartedAt
        );
        // Starting a new fall replaces any fall already running for this entity.
        Chutes[entity.Id] = (
            maintenant, maintenant + (long)duree
        );

        // Le son part de la case de départ et suit l'entité.
        Audio.AddMapSound(
            "Esquive.wav",
            entity.X, entity.Y, entity.MapId, false, 0, 12, entity
        );
    }

    // Avancement de la chute en cours (0..1) — -1 : pas de chute.
    private static float Avancement(Entity entity)
    {
        if (Chutes.Count == 0
            || !Chutes.TryGetValue(
                entity.Id, out (long Debut, long Fin) chute
            ))
        {
            return -1f;
        }
        long maintenant = Timing.Global.Milliseconds;
        // The fall stays at full progress for 1.5 s after its end, so the entity stays sunk and
        // hidden until Finir clears it or the entry expires.
        if (maintenant > chute.Fin + AttenteDuRetourMs)
        {
            Chutes.Remove(entity.Id);
            return -1f;
        }
        return Math.Clamp(
            (maintenant - chute.Debut) / (float)Math.Max(
            1, chute.Fin - chute.Debut
        ), 0f, 1f);
    }

    /// <summary>
    /// L'enfoncement de l'entité, qui s'accélère au fil de la chute.
    /// </summary>
    public static float Enfoncement(Entity entity)
    {
        float t = Avancement(entity);
        // Depth grows quadratically: halfway through the fall the entity has sunk 16 px of 64.
        return t <= 0f
            ? 0f
            : Profondeur * t * t;
    }

    /// <summary>
    /// L'opacité de l'entité : intacte au début de la chute, puis décroissante jusqu'à disparaître.
    /// </summary>
    public static byte Alpha(Entity entity, byte alpha)
    {
        float t = Avancement(entity);
        if (t < 0f)
        {
            return alpha;
        }
        // Fully opaque up to 35% of the fall, then fading linearly to zero at 95%.
        float facteur = t < 0.35f
            ? 1f
            : Math.Clamp(
                1f - ((t - 0.35f) / 0.6f), 0f, 1f
            );
        return (byte)(alpha * facteur);
    }

    /// <summary>
    /// Termine la chute d'une entité si sa fin prévue est presque atteinte.
    /// </summary>
    public static void Finir(Guid entityId)
    {
        if (Chutes.Count == 0
            || !Chutes.TryGetValue(entityId, out (long Debut, long Fin) chute))
        {
            return;
        }
        // Only clears the fall within 60 ms of its scheduled end; an earlier call leaves the fall
        // running.
        if (Timing.Global.Milliseconds >= chute.Fin - 60)
        {
            Chutes.Remove(entityId);
        }
    }
}
