using MessagePack;
using Intersect.Network;

namespace Intersect.Network.Packets.Server;

/// <summary>
/// Un impact du combat : attaquant, cible et stade du combo. Envoyé aux joueurs qui
/// voient la scène.
/// </summary>
[MessagePackObject]
public class CombatImpactPacket : IntersectPacket
{
    public CombatImpactPacket()
    {
    }

    /// <summary>
    /// Ecrase is not a parameter, so it stays false unless set afterwards.
    /// </summary>
    public CombatImpactPacket(Guid attackerId, Guid targetId, byte comboStep, byte comboHits, bool critical)
    {
        AttackerId = attackerId;
        TargetId = targetId;
        ComboStep = comboStep;
        ComboHits = comboHits;
        Critical = critical;
    }

    /// <summary>Entité qui frappe.</summary>
    [Key(0)]
    public Guid AttackerId { get; set; }

    /// <summary>Entité frappée.</summary>
    [Key(1)]
    public Guid TargetId { get; set; }

    /// <summary>Stade du coup dans le combo (1..<see cref="ComboHits"/>). 0 si le combat n'a pas de combo.</summary>
    [Key(2)]
    public byte ComboStep { get; set; }

    /// <summary>Longueur totale du combo. 0 si le combat n'a pas de combo.</summary>
    [Key(3)]
    public byte ComboHits { get; set; }

    /// <summary>Frappe critique (le client l'annonce à l'écran).</summary>
    [Key(4)]
    public bool Critical { get; set; }

    /// <summary>Vrai si le flash doit être un écrasement (le monstre touché s'écrase au sol).</summary>
    [Key(5)]
    public bool Ecrase { get; set; }

    /// <summary>Le dernier coup du combo.</summary>
    [IgnoreMember]
    public bool IsFinisher => ComboStep > 0 && ComboStep >= ComboHits;
}
