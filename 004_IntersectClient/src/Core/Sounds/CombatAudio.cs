/*
 * Plays combat sounds at an entity's map position, audible within 12 tiles, with a small random
 * pitch shift. Pain sounds play only for living players hit hard enough, and a shared table of
 * last play times, keyed by entity id, throttles them per player.
 */
using Intersect.Client.Entities;
using Intersect.Framework.Core;

namespace Intersect.Client.Core.Sounds;

public static class CombatAudio
{
    private const int HearingTiles = 12;

    private const float PainHealthShare = 0.12f;

    // Without this, every hit a fast attacker lands plays on top of the last
    // as one noise.
    private const long PainCooldownMs = 2500;

    private static readonly Random Noise = new();

    private static readonly Dictionary<Guid, long> LastPain = [];

    public static void Play(string filename, Entity entity, float spread = 0.08f)
    {
        var sound = Audio.AddMapSound(filename, entity.X, entity.Y, entity.MapId, false, 0, HearingTiles, entity);

        if (sound != null && spread > 0)
        {
            // The pitch offset is uniform in [-spread, spread]; for example, NextDouble 0.75 with
            // spread 0.08 gives 0.04.
            sound.Pitch = (float)(Noise.NextDouble() * 2 - 1) * spread;
        }
    }

    public static void Swing(Entity attacker) => Play("miss.wav", attacker, 0.15f);

    public static void Pain(Entity target, long damage)
    {
        if (target is not Player || target.IsDying)
        {
            return;
        }

        var maxHealth = target.MaxVital[(int)global::Intersect.Enums.Vital.Health];

        // With 1000 max health, a hit under 120 damage stays silent.
        if (maxHealth <= 0 || damage < maxHealth * PainHealthShare)
        {
            return;
        }

        var now = Timing.Global.Milliseconds;

        if (LastPain.TryGetValue(target.Id, out var played) && now - played < PainCooldownMs)
        {
            return;
        }

        // Once the table passes 64 entries it is emptied, so every player's cooldown restarts.
        if (LastPain.Count > 64)
        {
            LastPain.Clear();
        }

        LastPain[target.Id] = now;

        Play("pain.wav", target, 0.1f);
    }
}
