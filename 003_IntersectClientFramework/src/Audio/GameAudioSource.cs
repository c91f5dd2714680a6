using Intersect.Client.Framework.Content;

namespace Intersect.Client.Framework.Audio;

/// <summary>A sound or a piece of music loaded from the resources, played through its instances.</summary>
public abstract class GameAudioSource(string name) : IAsset
{
    public string Name { get; } = name;

    /// <summary>A new playback of the source, stopped until played.</summary>
    public abstract GameAudioInstance CreateInstance();
}
