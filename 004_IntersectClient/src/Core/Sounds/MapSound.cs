using Intersect.Client.Entities;
using Intersect.Client.Framework.Entities;
using Intersect.Client.General;
using Intersect.Client.Maps;

namespace Intersect.Client.Core.Sounds;

/// <summary>
/// A sound placed on a map tile (or following an entity): it fades with the distance to the
/// player, beyond which it is not heard, and bows to <see cref="Audio.Silence"/> unless told not to.
/// </summary>
public class MapSound : Sound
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

    public void UpdatePosition(int x, int y, Guid mapId)
    {
        _x = x;
        _y = y;
        _mapId = mapId;
    }

    protected override float Mix() =>
        Audio.SoundVolume * Fade * (IgnoresSilence ? 1f : Audio.Silence) * Heard();

    /// <summary>How loud a sound <paramref name="tilesAway"/> tiles away is: 1 on it, 0 from <paramref name="distance"/> tiles.</summary>
    public static float Falloff(float tilesAway, int distance) =>
        distance <= 0 ? 1f : Math.Clamp(1f - tilesAway / distance, 0f, 1f);

    /// <summary>
    /// The share of the sound the player hears: from the entity it follows, else from its tile; a
    /// sound on a map that is not loaded, or with no player yet, is not heard.
    /// </summary>
    private float Heard()
    {
        if (Source is Entity { IsDisposed: false } entity)
        {
            UpdatePosition(entity.X, entity.Y, entity.MapId);
        }

        if (_distance <= 0)
        {
            return 1f;
        }

        if (Globals.Me is not { } me || !MapInstance.TryGet(_mapId, out var map))
        {
            return 0f;
        }

        var tileWidth = Options.Instance.Map.TileWidth;
        var tileHeight = Options.Instance.Map.TileHeight;

        // Une position de -1 s'entend partout sur sa carte.
        if (_x < 0 || _y < 0)
        {
            return me.MapId == _mapId ? 1f : 0f;
        }

        var center = me.Center;
        var dx = (map.X + (_x + 0.5f) * tileWidth - center.X) / tileWidth;
        var dy = (map.Y + (_y + 0.5f) * tileHeight - center.Y) / tileHeight;

        return Falloff(MathF.Sqrt(dx * dx + dy * dy), _distance);
    }
}
