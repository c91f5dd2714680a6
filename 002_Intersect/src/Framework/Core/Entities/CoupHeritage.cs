namespace Intersect.Framework.Core.Entities;

public enum CoupHeritage : byte
{
    /// <summary>
    /// Values 1 to 7 are what EstUnCoupJoue accepts; the value must fit in four bits for the packed
    /// byte.
    /// </summary>
    Aucun = 0,

    Direct = 1,

    Crochet = 2,

    CoupDEpaule = 3,

    Montant = 4,

    CoupDePied = 5,

    FaucheHoraire = 6,

    FaucheAntihoraire = 7,

    // The names the client's combat code reads, for the values above (same numbers).
    Attente = Aucun,
    DirectHautCorps = Direct,
    Taille = Direct,
    CrochetHautCote = Crochet,
    Revers = Crochet,
    Vol = CoupDEpaule,
    Fente = CoupDEpaule,
    Souffle = CoupDEpaule,
    Parade = CoupDEpaule,
    Avant = CoupDEpaule,
    Contre = Montant,
    Soulevee = Montant,
    Fort = CoupDePied,
    Pied = CoupDePied,
    PiedbdArmes = CoupDePied,
    PiedEnLAir = CoupDePied,
    Lourd = CoupDePied,
    CoupSaute = CoupDePied,
    Retourne = CoupDePied,
    Fauche = FaucheHoraire,
    FaucheAuSol = FaucheHoraire,
    FaucheEnPlusieurs = FaucheAntihoraire,
    Ruee = FaucheAntihoraire,
}
