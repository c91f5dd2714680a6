using Intersect.Client.Framework.Entities;

namespace Intersect.Client.Entities;

/// <summary>Un ami du joueur, tel que le serveur le dit.</summary>
public sealed class FriendInstance : IFriendInstance
{
    public string Name { get; set; } = string.Empty;

    public string Sprite { get; set; } = string.Empty;

    public string Face { get; set; } = string.Empty;

    public int Level { get; set; }

    public bool Online { get; set; }

    /// <summary>Le nom de la carte où il se tient.</summary>
    public string Map { get; set; } = string.Empty;

    /// <summary>Depuis combien de minutes il n'a pas été vu, hors ligne.</summary>
    public int LastSeenMinutes { get; set; }
}
