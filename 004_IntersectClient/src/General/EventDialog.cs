namespace Intersect.Client.General;

/// <summary>A dialogue an event opened, waiting for the player's answer.</summary>
public sealed class EventDialog
{
    public Guid EventId { get; set; }

    public string Prompt { get; set; } = string.Empty;

    public string Face { get; set; } = string.Empty;

    /// <summary>The answers offered; empty strings are unused slots.</summary>
    public string[] Options { get; set; } = [];
}
