using Intersect.Models;

using Newtonsoft.Json;

namespace Intersect.Framework.Core.GameObjects.Animations;

/// <summary>
/// An animation played in the world: a layer drawn below the bodies and one drawn above them.
/// </summary>
public class AnimationDescriptor : DatabaseObject<AnimationDescriptor>, IFolderable
{
    [JsonConstructor]
    public AnimationDescriptor(Guid id) : base(id)
    {
    }

    public AnimationDescriptor()
    {
    }

    public AnimationLayer Lower { get; set; } = new();

    public AnimationLayer Upper { get; set; } = new();

    public string Folder { get; set; } = string.Empty;
}

/// <summary>
/// One layer of an animation: a sheet of <see cref="XFrames"/> by <see cref="YFrames"/> frames, of which the
/// first <see cref="FrameCount"/> play, <see cref="FrameSpeed"/> ms each, <see cref="LoopCount"/> more times.
/// </summary>
public class AnimationLayer
{
    public string Sprite { get; set; } = string.Empty;

    public int FrameCount { get; set; } = 1;

    public int XFrames { get; set; } = 1;

    public int YFrames { get; set; } = 1;

    public int FrameSpeed { get; set; } = 100;

    public int LoopCount { get; set; }
}
