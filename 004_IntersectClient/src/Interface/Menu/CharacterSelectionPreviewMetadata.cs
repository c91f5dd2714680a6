using Intersect.Network.Packets.Server;

namespace Intersect.Client.Interface.Menu;

/// <summary>
/// One character of the account as the selection screen shows it; an empty <see cref="Id"/> is a
/// free slot that offers creation.
/// </summary>
public sealed class CharacterSelectionPreviewMetadata
{
    public Guid Id { get; init; }

    public string Name { get; init; } = string.Empty;

    public string Sprite { get; init; } = string.Empty;

    public string Face { get; init; } = string.Empty;

    public string Class { get; init; } = string.Empty;

    public int Level { get; init; }

    /// <summary>What the character wears, in equipment slot order; null where nothing is worn.</summary>
    public EquipmentFragment?[] Equipment { get; init; } = [];

    /// <summary>A free slot of the account.</summary>
    public static CharacterSelectionPreviewMetadata FreeSlot { get; } = new();

    /// <summary>The character the server listed.</summary>
    public static CharacterSelectionPreviewMetadata From(CharacterPacket character) => new()
    {
        Id = character.Id,
        Name = character.Name ?? string.Empty,
        Sprite = character.Sprite ?? string.Empty,
        Face = character.Face ?? string.Empty,
        Class = character.ClassName ?? string.Empty,
        Level = character.Level,
        Equipment = (character.Equipment ?? [])
            .Select(paperdoll => string.IsNullOrWhiteSpace(paperdoll) ? null : new EquipmentFragment(paperdoll, Color.White))
            .ToArray(),
    };
}

/// <summary>One worn item's paperdoll, with the colour it is drawn in.</summary>
public sealed record EquipmentFragment(string Name, Color RenderColor);
