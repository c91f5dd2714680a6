namespace Intersect.Framework.Core.GameObjects.Maps.Attributes;

/// <summary>A critter that lives on the tile: its sprite and how it moves.</summary>
public class MapCritterAttribute : MapAttribute
{
    public override MapAttributeType Type => MapAttributeType.Critter;

    public string Sprite { get; set; } = string.Empty;

    public byte Movement { get; set; }

    public int Speed { get; set; }

    public int Frequency { get; set; }

    public byte Layer { get; set; }

    public byte Direction { get; set; }

    public bool BlockPlayers { get; set; }

    public bool IgnoreNpcAvoids { get; set; }
}
