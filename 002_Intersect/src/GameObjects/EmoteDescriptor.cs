using Intersect.Models;

using Newtonsoft.Json;

namespace Intersect.GameObjects;

/// <summary>
/// Template for an emote: an animation plus an icon shown above the character for a fixed time.
/// </summary>
public class EmoteDescriptor : DatabaseObject<EmoteDescriptor>, IFolderable
{
    [JsonConstructor]
    public EmoteDescriptor(Guid id) : base(id)
    {
        Name = "New Emote";
    }

    public EmoteDescriptor()
    {
        Name = "New Emote";
    }

    /// <summary>
    /// Animation to play when emote is activated.
    /// </summary>
    public Guid AnimationId { get; set; } = Guid.Empty;

    /// <summary>
    /// Icon to show above character head.
    /// </summary>
    public string Icon { get; set; } = string.Empty;

    /// <summary>
    /// Vertical offset for icon display (default above head). Negative values go higher.
    /// </summary>
    public int OffsetY { get; set; } = -20;
    /// <summary>
    /// Horizontal icon offset in pixels; 0 keeps the icon centered.
    /// </summary>
    public int OffsetX { get; set; } = 0;

    /// <summary>
    /// How long the icon is shown in milliseconds.
    /// </summary>
    public int DurationMs { get; set; } = 2000;
    public string Folder { get; set; } = string.Empty;
}
