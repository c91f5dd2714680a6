using Intersect.Client.Core.Sounds;
using Intersect.Client.Framework.Audio;
using Intersect.Client.Framework.Entities;
using Intersect.Client.General;
using Intersect.Framework.Core;

namespace Intersect.Client.Core;

/// <summary>
/// The game's sound: one music at a time with its fades, the interface's sounds, the sounds placed
/// in the world, and the weather's loops; all advanced once a frame.
/// </summary>
public static class Audio
{
    private static readonly List<Sound> Sounds = [];

    private static SoundInstance? _music;

    private static string _musicName = string.Empty;

    private static SoundInstance? _fadingOut;

    private static long _fadeOutFrom;

    private static int _fadeOutMs;

    private static long _fadeInFrom;

    private static int _fadeInMs;

    /// <summary>
    /// What is left of the world's sounds, 1 in full down to 0: a silenced world mutes every
    /// sound placed in it but those that ignore the silence.
    /// </summary>
    public static float Silence { get; set; } = 1f;

    /// <summary>The player's sound volume, 0 to 1.</summary>
    public static float SoundVolume => (Globals.Database?.SoundVolume ?? 100) / 100f;

    /// <summary>The player's music volume, 0 to 1.</summary>
    public static float MusicVolume => (Globals.Database?.MusicVolume ?? 100) / 100f;

    /// <summary>The sounds playing now, the weather's loops among them.</summary>
    public static IReadOnlyList<Sound> Playing => Sounds;

    /// <summary>
    /// Starts a music from the music folder, fading the current one out; the same music already
    /// playing goes on. An empty name only fades the current one out.
    /// </summary>
    public static void PlayMusic(string filename, int fadeout = 0, int fadein = 0, bool loop = false)
    {
        var name = Path.GetFileNameWithoutExtension(filename ?? string.Empty);

        if (_music != null && string.Equals(name, _musicName, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        StopMusic(fadeout);

        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        var source = Globals.ContentManager?.GetMusic(name);

        if (source == null)
        {
            SonsAbsents.Signaler(filename);

            return;
        }

        _music = SoundInstance.Of(source);

        if (_music == null)
        {
            return;
        }

        _musicName = name;
        _music.IsLooping = loop;
        _fadeInFrom = Timing.Global.Milliseconds;
        _fadeInMs = fadein;
        _music.Gain = fadein > 0 ? 0f : MusicVolume;
        _music.Play();
    }

    public static void StopMusic(int fadeout = 0)
    {
        StopFadingOut();

        if (_music == null)
        {
            return;
        }

        if (fadeout > 0)
        {
            _fadingOut = _music;
            _fadeOutFrom = Timing.Global.Milliseconds;
            _fadeOutMs = fadeout;
        }
        else
        {
            _music.Stop();
            _music.Dispose();
        }

        _music = null;
        _musicName = string.Empty;
    }

    /// <summary>A sound of the interface, heard the same everywhere.</summary>
    public static Sound? AddGameSound(string filename, bool loop)
    {
        var sound = new Sound(filename, loop, 0);

        return Keep(sound);
    }

    /// <summary>A sound on a tile of a map, or following <paramref name="source"/>, heard up to <paramref name="distance"/> tiles away.</summary>
    public static MapSound? AddMapSound(
        string filename,
        int x,
        int y,
        Guid mapId,
        bool loop,
        int loopInterval,
        int distance,
        IEntity? source = null
    )
    {
        var sound = new MapSound(filename, x, y, mapId, loop, loopInterval, distance, source);

        return Keep(sound);
    }

    /// <summary>
    /// Takes a weather loop into the mix, which then advances it each frame; false when it did not
    /// load, so that the weather drops it and tries again later.
    /// </summary>
    public static bool AjouterSonMeteo(Sound son)
    {
        if (son is not { Loaded: true })
        {
            return false;
        }

        if (!Sounds.Contains(son))
        {
            Sounds.Add(son);
        }

        return true;
    }

    /// <summary>Once a frame: the music's fades, then every sound; those that are over leave the mix.</summary>
    public static void Update()
    {
        var now = Timing.Global.Milliseconds;

        if (_music != null)
        {
            _music.Gain = MusicVolume * (_fadeInMs > 0 ? Math.Clamp((now - _fadeInFrom) / (float)_fadeInMs, 0f, 1f) : 1f);
        }

        if (_fadingOut != null)
        {
            var left = 1f - (now - _fadeOutFrom) / (float)Math.Max(1, _fadeOutMs);

            if (left <= 0f)
            {
                StopFadingOut();
            }
            else
            {
                _fadingOut.Gain = MusicVolume * left;
            }
        }

        for (var i = Sounds.Count - 1; i >= 0; i--)
        {
            if (!Sounds[i].Update())
            {
                Sounds.RemoveAt(i);
            }
        }
    }

    /// <summary>Stops every sound and the music: leaving the game.</summary>
    public static void StopAllSounds()
    {
        foreach (var sound in Sounds)
        {
            sound.Stop();
        }

        Sounds.Clear();
        StopMusic();
    }

    private static T? Keep<T>(T sound) where T : Sound
    {
        if (!sound.Loaded)
        {
            return null;
        }

        Sounds.Add(sound);

        return sound;
    }

    private static void StopFadingOut()
    {
        _fadingOut?.Stop();
        _fadingOut?.Dispose();
        _fadingOut = null;
    }
}
