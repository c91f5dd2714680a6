using MessagePack;
using Intersect.Network;
using Intersect.Enums;

namespace Intersect.Network.Packets.Server;

/// <summary>
/// Reprise d'un message de chat déjà affiché : le serveur renvoie le texte corrigé.
/// Le client remplace le texte de la bulle.
/// </summary>
[MessagePackObject]
public class ChatReprisePacket : IntersectPacket
{
    /// <summary>
    /// Texte and Etat keep their defaults until set.
    /// </summary>
    public ChatReprisePacket()
    {
    }

    /// <summary>
    /// A null text becomes an empty string, so the client always gets a string.
    /// </summary>
    public ChatReprisePacket(long messageId, string texte, EtatDeTraduction etat = EtatDeTraduction.Traduit)
    {
        MessageId = messageId;
        Texte = texte ?? string.Empty;
        Etat = etat;
    }

    /// <summary>Identifiant du message repris.</summary>
    [Key(0)]
    public long MessageId { get; set; }

    /// <summary>Les lignes corrigées, ou le texte intact s'il n'y avait rien à corriger ou que la reprise n'a pas abouti.</summary>
    [Key(1)]
    public string Texte { get; set; } = string.Empty;

    /// <summary>Ce que le serveur a fait de ces lignes, pour que le client affiche le glyphe qui l'annonce.</summary>
    [Key(2)]
    public EtatDeTraduction Etat { get; set; } = EtatDeTraduction.Traduit;
}
