using Newtonsoft.Json;

namespace Intersect.Framework.Core.Sprites;

/// <summary>One frame strip of a character sprite sheet. <see cref="Animation"/> is the
/// generic behavior key the engine plays; multiple bands may share it.</summary>
public sealed class SpriteSheetAnimation
{
    public string Name { get; set; } = string.Empty;

    public string Animation { get; set; } = string.Empty;

    public int X { get; set; }

    public int Y { get; set; }

    public int Frames { get; set; } = 1;

    public int? FrameWidth { get; set; }

    public int? FrameHeight { get; set; }

    public int OffsetX { get; set; }

    public int OffsetY { get; set; }

    /// <summary>Loop, Hold or Once.</summary>
    public string Playback { get; set; } = string.Empty;

    public int? FrameTime { get; set; }

    [JsonIgnore]
    public bool Holds =>
        Playback.Trim().ToLowerInvariant() is "hold" or "tenir" or "once" or "une-fois";

    [JsonIgnore]
    public bool Loops =>
        Playback.Trim().ToLowerInvariant() is "loop" or "boucle";
}
