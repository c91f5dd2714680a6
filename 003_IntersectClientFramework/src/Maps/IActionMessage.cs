namespace Intersect.Client.Framework.Maps;

/// <summary>A short text the server shows over the map (damage, a word...).</summary>
public interface IActionMessage
{
}
