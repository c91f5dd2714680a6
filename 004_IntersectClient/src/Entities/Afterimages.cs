/*
 * Keeps each entity's last composed sprite frame and turns it into short-lived additive echoes.
 * Echoes form a trail while the entity is dashing, or when Heritage.Elan.Remanent allows it, and a
 * dissolve plus three drifting ghosts when it vanishes. Remember must run after each sprite is
 * composed so Frames holds the copy that Vanish replays. Draw then expires and renders Echoes.
 * Both collections are static and shared by all entities.
 */
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Framework.Core;
using Intersect.Network.Packets.Server;

namespace Intersect.Client.Entities;

/// <summary>
/// Le sillage : l’image du sprite laissée dans l’air, pendant une glissade et à la
/// disparition. Le fondu se dessine seul, en additif — le sprite ne se retouche pas.
/// </summary>
public static class Afterimages
{
    private const long DashEveryMs = 45;
    private const long DashLifeMs = 220;
    private const long VanishLifeMs = 450;

    /// <summary>
    /// Keyed by entity id. A missing entry reads as default, so a null Texture counts as moved and
    /// a NextEcho of 0 lets the first echo fire at once.
    /// </summary>
    private static readonly Dictionary<Guid, (IGameTexture? Texture, FloatRect Source, FloatRect Destination, long NextEcho)>
        Frames = new();

    private static readonly List<(
        IGameTexture Texture,
        FloatRect Source,
        FloatRect Destination,
        long Birth,
        long Life,
        float Alpha,
        bool Clear
    )> Echoes = new();

    /// <summary>
    /// Mémoriser l’image du sprite telle qu’elle vient d’être composée — la disparition
    /// rejoue cette copie au lieu de recalculer le sprite.
    /// </summary>
    public static void Remember(
        Entity entity,
        IGameTexture? texture,
        FloatRect source,
        FloatRect destination
    )
    {
        var now = Timing.Global.Milliseconds;

        Frames.TryGetValue(entity.Id, out var previous);
        var nextEcho = previous.NextEcho;
        // Echoes spawn only when the destination changed, so an entity dashing in place leaves no
        // trail.
        var moved = previous.Texture == null ||
                    previous.Destination.X != destination.X ||
                    previous.Destination.Y != destination.Y;

        if (entity.Dashing is { } dash)
        {
            // A Rafale dash echoes every 40 ms instead of 45. Its echoes live 200 ms at alpha 0.5
            // and are drawn clear.
            if (moved && now - nextEcho >= (dash.Nature == NatureDeGlissade.Rafale ? 40 : DashEveryMs))
            {
                if (!Heritage.Actif || !Heritage.Fantomes.SansEcho(entity))
                {
                    Add(texture, source, destination, now, dash.Nature == NatureDeGlissade.Rafale ? DashLifeMs - 20 : DashLifeMs,
                        dash.Nature == NatureDeGlissade.Rafale ? 0.5f : 0.55f, dash.Nature == NatureDeGlissade.Rafale);
                    // The timer advances only when an echo was actually added, so a suppressed
                    // echo leaves the next one free to fire.
                    nextEcho = now;
                }
            }
        }
        else if (Heritage.Actif && entity.Dashing == null && moved && now - nextEcho >= DashEveryMs &&
                 Heritage.Elan.Remanent(entity))
        {
            Add(texture, source, destination, now, DashLifeMs, 0.55f, false);
            nextEcho = now;
        }

        // Past 256 entries, a new id drops the whole map rather than evicting one entry. Ids
        // already present keep updating without a reset.
        if (Frames.Count > 256 && !Frames.ContainsKey(entity.Id))
        {
            Frames.Clear();
        }

        Frames[entity.Id] = (texture, source, destination, nextEcho);

        if (Heritage.Actif)
        {
            Heritage.Fantomes.Noter(entity, texture, source, destination);
        }
    }

    /// <summary>La silhouette se dissout sur place, puis trois fantômes l’emportent : la disparition a l’air d’aller quelque part.</summary>
    public static void Vanish(Entity entity, float shiftX, float shiftY)
    {
        if (!Frames.TryGetValue(entity.Id, out var frame) || frame.Texture == null)
        {
            return;
        }

        var now = Timing.Global.Milliseconds;
        Add(frame.Texture, frame.Source, frame.Destination, now, VanishLifeMs, 0.8f, false);

        for (var i = 1; i <= 3; ++i)
        {
            // Ghosts sit at 1/4, 2/4 and 3/4 of the shift. For example, i=1 lives 210 ms at alpha
            // 0.4, and i=3 lives 310 ms at alpha 0.2.
            var progress = i / 4f;
            var dest = new FloatRect(
                frame.Destination.X + shiftX * progress, frame.Destination.Y + shiftY * progress,
                frame.Destination.Width, frame.Destination.Height
            );
            Add(frame.Texture, frame.Source, dest, now, 160 + 50 * i, 0.5f - 0.1f * i, false);
        }
    }

    public static void Draw()
    {
        if (Echoes.Count == 0)
        {
            return;
        }

        var now = Timing.Global.Milliseconds;
        // Iterating backwards keeps RemoveAt from skipping the entry that slides into the freed
        // index.
        for (var i = Echoes.Count - 1; i >= 0; --i)
        {
            if (now - Echoes[i].Birth >= Echoes[i].Life)
            {
                Echoes.RemoveAt(i);
            }
        }

        foreach (var (texture, source, destination, birth, life, alpha, clear) in Echoes)
        {
            // Le fondu tombe en carré : plein à la naissance, nul à la fin de la vie.
            var age = 1f - (float)(now - birth) / life;
            // Example: at alpha 0.55 and half its life, age is 0.5, so 255 × 0.55 × 0.25 gives 35.
            var lumière = (int)(255 * alpha * age * age);

            if (lumière <= 0)
            {
                continue;
            }

            if (clear)
            {
                Core.Graphics.DrawGameTexture(texture, source, destination, new Color(lumière, 255, 255, 255),
                    blendMode: GameBlendModes.Add);
            }
            else
            {
                // A non-clear echo gets a tinted additive pass, then a normal-blend pass at a
                // third of the alpha.
                Core.Graphics.DrawGameTexture(texture, source, destination, new Color(lumière, 140, 200, 255),
                    blendMode: GameBlendModes.Add);
                Core.Graphics.DrawGameTexture(texture, source, destination, new Color(lumière / 3, 120, 190, 255));
            }
        }
    }

    private static void Add(
        IGameTexture? texture,
        FloatRect source,
        FloatRect destination,
        long now,
        long life,
        float alpha,
        bool clear = false
    )
    {
        Echoes.Add((texture!, source, destination, now, life, alpha, clear));
        // The list is capped at 96 echoes, and the oldest is dropped first.
        if (Echoes.Count > 96)
        {
            Echoes.RemoveAt(0);
        }
    }
}
