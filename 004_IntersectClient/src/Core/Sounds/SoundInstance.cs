using Intersect.Client.Framework.Audio;
using Intersect.Client.MonoGame.Audio;

namespace Intersect.Client.Core.Sounds;

/// <summary>
/// A sound playing: its own volume from 0 to 100, and what the mix takes off it (distance, silence,
/// fades) from 0 to 1.
/// </summary>
public sealed class SoundInstance(GameAudioInstance instance) : IDisposable
{
    private int _volume = 100;

    private float _gain = 1f;

    public int Volume
    {
        get => _volume;
        set
        {
            _volume = Math.Clamp(value, 0, 100);
            instance.Volume = _volume / 100f * _gain;
        }
    }

    public float Gain
    {
        get => _gain;
        set
        {
            _gain = Math.Clamp(value, 0f, 1f);
            instance.Volume = _volume / 100f * _gain;
        }
    }

    public float Pitch
    {
        get => (instance as MonoSoundInstance)?.Pitch ?? 0f;
        set
        {
            if (instance is MonoSoundInstance mono)
            {
                mono.Pitch = value;
            }
        }
    }

    public bool IsLooping
    {
        get => instance.IsLooping;
        set => instance.IsLooping = value;
    }

    public bool IsPlaying => instance.State == GameAudioInstance.AudioInstanceState.Playing;

    public void Play() => instance.Play();

    public void Stop() => instance.Stop();

    public void Dispose() => instance.Dispose();

    /// <summary>A playback of the source, or null when it can't play.</summary>
    public static SoundInstance? Of(GameAudioSource? source) =>
        source?.CreateInstance() is { } created ? new SoundInstance(created) : null;
}
