using Intersect.Client.Framework.Audio;
using Intersect.Client.General;
using Intersect.Framework.Core;

namespace Intersect.Client.Core.Sounds;

/// <summary>
/// A sound of the sounds folder, playing once or in a loop (with a pause between two plays when
/// <c>loopInterval</c> is above zero). A sound the machine lacks is reported once and stays
/// unloaded.
/// </summary>
public class Sound
{
    protected readonly string mFilename;

    protected readonly bool mLoop;

    protected readonly int mLoopInterval;

    protected SoundInstance? mSound;

    private long _replayAt = -1;

    public Sound(string filename, bool loop, int loopInterval)
    {
        mFilename = filename ?? string.Empty;
        mLoop = loop;
        mLoopInterval = loopInterval;

        if (string.IsNullOrWhiteSpace(mFilename))
        {
            return;
        }

        var source = Globals.ContentManager?.GetSound(Path.GetFileNameWithoutExtension(mFilename));

        if (source == null)
        {
            SonsAbsents.Signaler(mFilename);

            return;
        }

        mSound = SoundInstance.Of(source);

        if (mSound == null)
        {
            return;
        }

        mSound.IsLooping = mLoop && mLoopInterval <= 0;
        mSound.Gain = Audio.SoundVolume;
        Loaded = true;
        mSound.Play();
    }

    public bool Loaded { get; protected set; }

    /// <summary>The sound's pitch, -1 (an octave down) to 1 (an octave up).</summary>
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

    /// <summary>Advances the sound by one frame; false once it is over.</summary>
    public virtual bool Update()
    {
        if (!Loaded || mSound == null)
        {
            return false;
        }

        mSound.Gain = Mix();

        if (mSound.IsPlaying || mSound.IsLooping)
        {
            return true;
        }

        if (!mLoop)
        {
            Stop();

            return false;
        }

        // Une boucle espacée rejoue après sa pause.
        var now = Timing.Global.Milliseconds;

        if (_replayAt < 0)
        {
            _replayAt = now + mLoopInterval;
        }
        else if (now >= _replayAt)
        {
            _replayAt = -1;
            mSound.Play();
        }

        return true;
    }

    /// <summary>What the mix leaves of the sound this frame, 0 to 1.</summary>
    protected virtual float Mix() => Audio.SoundVolume;

    public virtual void Stop()
    {
        mSound?.Stop();
        mSound?.Dispose();
        mSound = null;
        Loaded = false;
    }
}
