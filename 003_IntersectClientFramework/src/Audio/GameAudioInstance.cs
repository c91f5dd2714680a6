namespace Intersect.Client.Framework.Audio;

/// <summary>One playback of a sound or of music.</summary>
public abstract class GameAudioInstance : IDisposable
{
    public enum AudioInstanceState
    {
        Stopped,
        Playing,
        Paused,
    }

    /// <summary>True to start over at the end.</summary>
    public abstract bool IsLooping { get; set; }

    /// <summary>The volume, from 0 (silent) to 1 (full).</summary>
    public abstract float Volume { get; set; }

    public abstract AudioInstanceState State { get; }

    public abstract void Play();

    public abstract void Pause();

    public abstract void Stop();

    public abstract void Dispose();
}
