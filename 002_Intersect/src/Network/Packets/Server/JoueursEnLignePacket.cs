/*
 * Carries a single int, Nombre, under key 0; the one-argument constructor sets it.
 */
using MessagePack;

namespace Intersect.Network.Packets.Server;

[MessagePackObject]
public class JoueursEnLignePacket : IntersectPacket
{
    public JoueursEnLignePacket()
    {
    }

    public JoueursEnLignePacket(int nombre)
    {
        Nombre = nombre;
    }

    [Key(0)]
    public int Nombre { get; set; }
}
