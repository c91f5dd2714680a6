/*
 * Client chat message that names a prepared phrase by id, optionally with a PhraseNom, on a byte
 * channel.
 */
using MessagePack;

namespace Intersect.Network.Packets.Client;

[MessagePackObject]
public class ChatPhrasePacket : IntersectPacket
{
    //Parameterless Constructor for MessagePack
    public ChatPhrasePacket()
    {
    }

    public ChatPhrasePacket(byte channel, string phraseId, string phraseNom = "")
    {
        Channel = channel;
        // Null arguments become empty strings, and phraseNom is empty when omitted, so this
        // constructor never leaves either string null.
        PhraseId = phraseId ?? string.Empty;
        PhraseNom = phraseNom ?? string.Empty;
    }

    [Key(0)]
    public byte Channel { get; set; }

    [Key(1)]
    public string PhraseId { get; set; } = string.Empty;

    [Key(2)]
    public string PhraseNom { get; set; } = string.Empty;
}
