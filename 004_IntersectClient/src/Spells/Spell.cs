namespace Intersect.Client.Spells;

/// <summary>Une technique apprise, dans une case du livre : son rang et son expérience.</summary>
public sealed class Spell
{
    public Guid Id { get; set; }

    public int Rank { get; set; }

    public int Experience { get; set; }
}
