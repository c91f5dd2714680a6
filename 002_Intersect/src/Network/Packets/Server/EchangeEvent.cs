/*
 * Byte-backed event codes, all numbered implicitly from Sonne at 0 to
 * ReactsAgainstHitWithMechanics at 79, so each value is its position in the list.
 */
namespace Intersect.Network.Packets.Server;

public enum EchangeEvent : byte
{
    Sonne = 0,

    Resiste,

    /// <summary>
    /// ChargeDebut here is 2, while GesteDeCoup.ChargeDebut is 1, so a cast between the two enums
    /// does not match same-named members.
    /// </summary>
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

    Protection,
    Resisted,
    Charging,
    ChargedStrike,
    ChargeReset,
    Clash,
    Markof,
    Strength,
    Inert,
    Bonus,
    Recovery,
    Deflection,
    Pommeau,
    Taunt,
    Cutdown,
    Counter,
    Skewer,
    Knockdown,
    PhantomOpens,
    Lift,
    Memory,
    DecorHit,
    EclairMaitre,
    MaitreAveuglement,
    MaitreFormationKienzan,
    MaitreKienzanLance,
    MaitreFormationMakanko,
    MaitreMakankoTire,
    MaitreChargeStoppee,
    DebutDuClash,
    NouveauCercle,
    CoupDecisif,
    FinDuClash,
    DebutDuContact,
    Poussee,
    FinDuContact,
    Deviation,
    HitWithMechanics,
    HitWithMechanicsNoFriendlyFire,
    DodgesHitWithMechanics,
    BlocksHitWithMechanics,
    /// <summary>
    /// Adding or removing a member anywhere above renumbers every later one, whereas appending
    /// after this member, at 80, keeps existing values.
    /// </summary>
    ReactsAgainstHitWithMechanics,
}
