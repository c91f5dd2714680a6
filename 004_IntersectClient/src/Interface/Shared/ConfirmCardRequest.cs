using Intersect.Client.Framework.Graphics;

namespace Intersect.Client.Interface.Shared;

/// <summary>
/// A styled modal confirmation: heading, prompt, optional detail and a
/// confirm / cancel footer.
/// </summary>
public sealed class ConfirmCardRequest
{
    public required string Title { get; init; }

    public required string Heading { get; init; }

    public required string Prompt { get; init; }

    /// <summary>
    /// May be left null; Detail, Chip, CancelLabel and PlayerName are the text parts that are not
    /// required.
    /// </summary>
    public string Detail { get; init; }

    /// <summary>Optional chip shown with the card (e.g. item value).</summary>
    public string Chip { get; init; }

    /// <summary>True gives the chip its danger style.</summary>
    public bool ChipDanger { get; init; }

    public required string ConfirmLabel { get; init; }

    /// <summary>
    /// Applies to the confirm action, apart from ChipDanger, which applies only to the chip.
    /// </summary>
    public bool Danger { get; init; }

    public string CancelLabel { get; init; }

    /// <summary>
    /// The player's own name, shown with the heading.
    /// </summary>
    public string PlayerName { get; init; }

    /// <summary>
    /// Gives the card a button that opens the player's character page.
    /// </summary>
    public bool ShowMe { get; init; }

    /// <summary>
    /// Png rendered as the card's icon.
    /// </summary>
    public string Icon { get; init; } = "galvoria_carte_icone_alerte.png";

    /// <summary>
    /// Caller-provided emblem shown in the card.
    /// </summary>
    public IGameTexture Emblem { get; init; }

    /// <summary>
    /// Centers the content of the card.
    /// </summary>
    public bool Centered { get; init; }

    /// <summary>
    /// Shows the card as a transient notice.
    /// </summary>
    public bool Notice { get; init; }
}
