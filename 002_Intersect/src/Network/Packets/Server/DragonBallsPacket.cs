using MessagePack;
using Intersect.Network;

namespace Intersect.Network.Packets.Server;

/// <summary>Les Boules de Dragon du joueur : possédées ou non. Envoyé à la connexion puis à chaque changement.</summary>
[MessagePackObject]
public class DragonBallsPacket : IntersectPacket
{
    public DragonBallsPacket()
    {
    }

    /// <summary>
    /// The array is stored as given, and its length sets how many balls the client can show.
    /// </summary>
    public DragonBallsPacket(bool[] owned)
    {
        Owned = owned;
    }

    /// <summary>Une entrée par Boule (1 à 7 étoiles).</summary>
    [Key(0)]
    public bool[] Owned { get; set; } = System.Array.Empty<bool>();
}
