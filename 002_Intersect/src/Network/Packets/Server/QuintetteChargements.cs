using MessagePack;
using Intersect.Enums;
using Intersect.Framework.Core.Entities;
using Intersect.Network;

namespace Intersect.Network.Packets.Server;

/// <summary>Les joueurs libres autour du client (fantômes légers, sans monstres : ils posent sur eux leurs propres mobs).</summary>
[MessagePackObject]
public class EntitesLibresPacket : IntersectPacket
{
    /// <summary>
    /// Temps is sent with the positions so the client can order successive snapshots.
    /// </summary>
    public EntitesLibresPacket() { }

    [Key(0)]
    public long Temps { get; set; }

    [Key(1)]
    public EntiteLibre[] Entites { get; set; } = System.Array.Empty<EntiteLibre>();
}

/// <summary>Les cartes libres proches d'un joueur libre, et celles de leurs monstres.</summary>
[MessagePackObject]
public class CartesLibresPacket : IntersectPacket
{
    public CartesLibresPacket() { }

    /// <summary>
    /// The arrays are stored as given, so passing null would override the empty defaults.
    /// </summary>
    public CartesLibresPacket(Guid[] cartes, Guid[] cartesMonstres)
    {
        Cartes = cartes;
        CartesMonstres = cartesMonstres;
    }

    [Key(0)]
    public Guid[] Cartes { get; set; } = System.Array.Empty<Guid>();

    /// <summary>Les cartes de ces monstres, pour que le client les range et balaie celles qui ne sont plus visibles.</summary>
    [Key(1)]
    public Guid[] CartesMonstres { get; set; } = System.Array.Empty<Guid>();
}

/// <summary>La position d'un joueur libre, appliquée aux tuiles qu'il parcourt (sa carte et ses monstres suivent ensemble).</summary>
[MessagePackObject]
public class CorrectionLibrePacket : IntersectPacket
{
    public CorrectionLibrePacket() { }

    /// <summary>
    /// Epoque is a byte, so it wraps after 255; any comparison must allow for that.
    /// </summary>
    [Key(0)]
    public byte Epoque { get; set; }

    [Key(1)]
    public Guid MapId { get; set; }

    [Key(2)]
    public float X { get; set; }

    [Key(3)]
    public float Y { get; set; }

    [Key(4)]
    public Direction Direction { get; set; }
}
