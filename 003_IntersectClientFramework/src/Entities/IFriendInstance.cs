namespace Intersect.Client.Framework.Entities;

/// <summary>A friend on the player's list, as the server last described them.</summary>
public interface IFriendInstance
{
    string Name { get; }

    bool Online { get; }

    /// <summary>The map the friend is on, empty when unknown.</summary>
    string Map { get; }

    int Level { get; }

    /// <summary>Minutes since the friend was last seen, or below zero when unknown.</summary>
    int LastSeenMinutes { get; }

    string Face { get; }

    string Sprite { get; }
}
