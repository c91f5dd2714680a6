/*
 * Byte-backed notice kinds numbered implicitly 0 through 3, with Remarque as the default.
 */
namespace Intersect.Network.Packets.Server;

public enum NpcNoticeGenre : byte
{
    Remarque = 0,
    Armement,
    Imparable,

    Annule,
}
