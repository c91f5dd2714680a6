namespace Intersect.Enums;

/// <summary>What a map is for fighting: players may strike each other, or not (a safe zone).</summary>
public enum MapZone
{
    Normal,

    Safe,
}
