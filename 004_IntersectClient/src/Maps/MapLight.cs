namespace Intersect.Client.Maps;

/// <summary>Une lumière posée sur une case de la carte : sa couleur, sa taille, sa force.</summary>
public sealed class MapLight
{
    public int TileX { get; set; }

    public int TileY { get; set; }

    /// <summary>Le décalage depuis le milieu de la case, en pixels.</summary>
    public int OffsetX { get; set; }

    public int OffsetY { get; set; }

    /// <summary>Le diamètre de la lumière, en pixels.</summary>
    public int Size { get; set; }

    /// <summary>La force de la lumière, de 0 à 255.</summary>
    public byte Intensity { get; set; } = 255;

    /// <summary>La part du rayon où la lumière garde toute sa force, en pour cent.</summary>
    public float Expand { get; set; }

    public Color Color { get; set; } = Color.White;
}
