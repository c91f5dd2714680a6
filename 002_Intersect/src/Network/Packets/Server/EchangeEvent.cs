namespace Intersect.Network.Packets.Server;

/// <summary>
/// Byte-backed and implicitly numbered: inserting or reordering members shifts every later value,
/// so only append new ones.
/// </summary>
public enum EchangeEvent : byte
{
    Sonne = 0,

    Resiste,

    ChargeDebut,

    ChargeLacher,

    ChargeAnnulee,

    Choc,

    Avantage,

    Moitie,

    Immunise,

    Surpris,

    Recuperation,

    Renvoi,

    Quille,

    Kiai,

    OndeDeChoc,

    Renverse,

    Riposte,

    RiposteContre,

    Explosion,

    CoupRefuse,

    Souleve,

    Etat,

    Arret,

    Eblouissement,

    Aveugle,

    KienzanForme,

    Kienzan,

    MakankoCharge,

    Makankosappo,

    AttaqueAnnulee,

    ClashDebut,

    ClashCercle,

    ClashCoup,

    ClashFin,

    ContactDebut,

    ContactPoussee,

    ContactFin,

    RayonDevie,

    // The names the client's combat code reads, for the values above (same numbers).
    Protection = Sonne,
    Resisted = Resiste,
    Charging = ChargeDebut,
    ChargedStrike = ChargeLacher,
    ChargeReset = ChargeAnnulee,
    Clash = Choc,
    Markof = Avantage,
    Strength = Moitie,
    Inert = Immunise,
    Bonus = Surpris,
    Recovery = Recuperation,
    Deflection = Renvoi,
    Pommeau = Quille,
    Taunt = OndeDeChoc,
    Cutdown = Renverse,
    Counter = Riposte,
    Skewer = RiposteContre,
    Knockdown = Explosion,
    PhantomOpens = CoupRefuse,
    Lift = Souleve,
    Memory = Etat,
    DecorHit = Arret,
    EclairMaitre = Eblouissement,
    MaitreAveuglement = Aveugle,
    MaitreFormationKienzan = KienzanForme,
    MaitreKienzanLance = Kienzan,
    MaitreFormationMakanko = MakankoCharge,
    MaitreMakankoTire = Makankosappo,
    MaitreChargeStoppee = AttaqueAnnulee,
    DebutDuClash = ClashDebut,
    NouveauCercle = ClashCercle,
    CoupDecisif = ClashCoup,
    FinDuClash = ClashFin,
    DebutDuContact = ContactDebut,
    Poussee = ContactPoussee,
    FinDuContact = ContactFin,
    Deviation = RayonDevie,
    HitWithMechanics = Moitie,
    HitWithMechanicsNoFriendlyFire = Surpris,
    DodgesHitWithMechanics = Immunise,
    BlocksHitWithMechanics = Resiste,
    ReactsAgainstHitWithMechanics = Renvoi,
}
