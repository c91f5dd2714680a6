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

    BlocksHitWithMechanics = 38,

    Bonus = 39,

    ChargeReset = 40,

    ChargedStrike = 41,

    Charging = 42,

    Clash = 43,

    Counter = 44,

    CoupDecisif = 45,

    Cutdown = 46,

    DebutDuClash = 47,

    DebutDuContact = 48,

    DecorHit = 49,

    Deflection = 50,

    Deviation = 51,

    DodgesHitWithMechanics = 52,

    EclairMaitre = 53,

    FinDuClash = 54,

    FinDuContact = 55,

    HitWithMechanics = 56,

    HitWithMechanicsNoFriendlyFire = 57,

    Inert = 58,

    Knockdown = 59,

    Lift = 60,

    MaitreAveuglement = 61,

    MaitreChargeStoppee = 62,

    MaitreFormationKienzan = 63,

    MaitreFormationMakanko = 64,

    MaitreKienzanLance = 65,

    MaitreMakankoTire = 66,

    Markof = 67,

    Memory = 68,

    NouveauCercle = 69,

    PhantomOpens = 70,

    Pommeau = 71,

    Poussee = 72,

    Protection = 73,

    ReactsAgainstHitWithMechanics = 74,

    Recovery = 75,

    Resisted = 76,

    Skewer = 77,

    Strength = 78,

    Taunt = 79,
}
