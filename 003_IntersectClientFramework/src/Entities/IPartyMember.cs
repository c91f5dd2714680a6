namespace Intersect.Client.Framework.Entities;

/// <summary>A member of the player's party, as the server last described them.</summary>
public interface IPartyMember
{
    Guid Id { get; }

    string Name { get; }

    int Level { get; }

    string Sprite { get; }

    /// <summary>The current vitals, indexed by vital.</summary>
    long[] Vital { get; }

    /// <summary>The maximum vitals, indexed by vital.</summary>
    long[] MaxVital { get; }
}
