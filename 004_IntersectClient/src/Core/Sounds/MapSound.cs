using Intersect.Client.Framework.Entities;

namespace Intersect.Client.Core.Sounds;

/// <summary>
/// A sound placed on a map tile (or following an entity): it fades with the distance to the
/// player, beyond which it is not heard, and bows to <see cref="Audio.Silence"/> unless told not to.
/// </summary>
public partial class MapSound : Sound
{
    private readonly int _distance;

    private int _x;

    private int _y;

    private Guid _mapId;

    public MapSound(string filename, int x, int y, Guid mapId, bool loop, int loopInterval, int distance, IEntity? source)
        : base(filename, loop, loopInterval)
    {
        _x = x;
        _y = y;
        _mapId = mapId;
        _distance = distance;
        Source = source;
        Update();
    }

    /// <summary>The entity the sound follows, if any.</summary>
    public IEntity? Source { get; }

    /// <summary>The sound's own share of its volume, 0 to 1, for fades.</summary>
    public float Fade { get; set; } = 1f;

    /// <summary>Still heard while the world is silenced.</summary>
    public bool IgnoresSilence { get; set; }

    public float Pitch
    {
        get => mSound?.Pitch ?? 0f;
        set
        {
            if (mSound != null)
            {
                mSound.Pitch = value;
            }
        }
    }

    public void UpdatePosition(int x, int y, Guid mapId)
    {
        _x = x;
        _y = y;
        _mapId = mapId;
    }

    protected override float Mix() =>
        Audio.SoundVolume * Fade * (IgnoresSilence ? 1f : Audio.Silence) * Heard(_x, _y, _mapId, _distance);

    /// <summary>
    /// How loud a tile sounds to the player, 1 on it down to 0 at <paramref name="distance"/>
    /// tiles; a position of -1 is heard everywhere on its map.
    /// </summary>
    public static float Falloff(float tilesAway, int distance) =>
        distance <= 0 ? 1f : Math.Clamp(1f - tilesAway / distance, 0f, 1f);

    private static float Heard(int x, int y, Guid mapId, int distance)
    {
        var heard = 1f;
        DistanceToPlayer(x, y, mapId, distance, ref heard);

        return heard;
    }

    /// <summary>Set by the world: the sound's share once the player's distance is known.</summary>
    static partial void DistanceToPlayer(int x, int y, Guid mapId, int distance, ref float heard);
}
