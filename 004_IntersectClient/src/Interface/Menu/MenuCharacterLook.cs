namespace Intersect.Client.Interface.Menu;

/// <summary>
/// What the character stage draws: the body sprite, then each worn paperdoll over it in order, in
/// its colour.
/// </summary>
internal sealed record MenuCharacterLook(string Sprite, IReadOnlyList<(string Paperdoll, Color Color)> Paperdolls);
