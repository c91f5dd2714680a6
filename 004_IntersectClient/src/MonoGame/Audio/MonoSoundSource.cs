/*
 * Sound files are loaded lazily and cached, and a failure yields null instead of an exception. The
 * first CreateInstance call reads the file, through SoundEffect.FromStream for WAV or NVorbis for
 * OGG (converted to 16-bit PCM), and later calls reuse the cached effect. A missing audio device
 * sets a static flag, so every source stops trying, while an unreadable file disables only its own
 * source. Each playback is wrapped in MonoSoundInstance, which clamps volume and pitch.
 */
using Intersect.Client.Framework.Audio;
using Intersect.Client.Framework.File_Management;
using Intersect.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Xna.Framework.Audio;
using NVorbis;

namespace Intersect.Client.MonoGame.Audio;

/// <summary>
/// A sound file of the resources (WAV, or OGG decoded through NVorbis), read on first play.
/// </summary>
public sealed class MonoSoundSource(string name, string path) : GameAudioSource(name)
{
    /// <summary>
    /// Static, so one missing audio device mutes every source, not just the one that hit it.
    /// </summary>
    private static bool _sansAudio;

    private readonly string _path = path;

    private SoundEffect? _effect;

    private bool _failed;

    /// <summary>A playback, or null when the sound can't play (no audio device, an unreadable file).</summary>
    public override GameAudioInstance? CreateInstance()
    {
        if (_sansAudio || _failed)
        {
            return null;
        }

        try
        {
            // Loads at most once; later playbacks share this effect.
            _effect ??= Load(_path);

            return new MonoSoundInstance(_effect.CreateInstance());
        }
        catch (NoAudioHardwareException exception)
        {
            _sansAudio = true;
            ApplicationContext.Context.Value?.Logger.LogWarning("Pas de sortie audio : le jeu reste muet ({Message})", exception.Message);
        }
        catch (Exception exception)
        {
            _failed = true;
            ApplicationContext.Context.Value?.Logger.LogWarning(exception, "Son illisible : {Son}", _path);
        }

        return null;
    }

    private static SoundEffect Load(string path)
    {
        using var stream = Coffre.Ouvrir(path);

        if (!path.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase))
        {
            return SoundEffect.FromStream(stream);
        }

        using var vorbis = new VorbisReader(stream, false);
        // Samples are interleaved, so the buffer holds TotalSamples frames times the channel
        // count.
        var samples = new float[vorbis.TotalSamples * vorbis.Channels];
        var read = vorbis.ReadSamples(samples, 0, samples.Length);
        // Two bytes per sample that was actually read, which may be fewer than the buffer holds.
        var pcm = new byte[read * 2];

        for (var i = 0; i < read; i++)
        {
            // The clamp keeps samples beyond ±1 inside short; for example, 0.5 × 32767 = 16383.5,
            // which truncates to 16383.
            var sample = (short)Math.Clamp(samples[i] * short.MaxValue, short.MinValue, short.MaxValue);
            // Low byte first: 16-bit little-endian PCM.
            pcm[i * 2] = (byte)sample;
            pcm[i * 2 + 1] = (byte)(sample >> 8);
        }

        return new SoundEffect(pcm, vorbis.SampleRate, vorbis.Channels == 1 ? AudioChannels.Mono : AudioChannels.Stereo);
    }
}

/// <summary>A playback of a MonoGame sound effect.</summary>
public sealed class MonoSoundInstance(SoundEffectInstance instance) : GameAudioInstance
{
    public override bool IsLooping
    {
        get => instance.IsLooped;
        set => instance.IsLooped = value;
    }

    public override float Volume
    {
        get => instance.Volume;
        set => instance.Volume = Math.Clamp(value, 0f, 1f);
    }

    /// <summary>The pitch, from an octave down (-1) to an octave up (1).</summary>
    public float Pitch
    {
        get => instance.Pitch;
        set => instance.Pitch = Math.Clamp(value, -1f, 1f);
    }

    /// <summary>
    /// Any state other than playing or paused reports as stopped.
    /// </summary>
    public override AudioInstanceState State => instance.State switch
    {
        SoundState.Playing => AudioInstanceState.Playing,
        SoundState.Paused => AudioInstanceState.Paused,
        _ => AudioInstanceState.Stopped,
    };

    public override void Play() => instance.Play();

    public override void Pause() => instance.Pause();

    public override void Stop() => instance.Stop();

    public override void Dispose() => instance.Dispose();
}
