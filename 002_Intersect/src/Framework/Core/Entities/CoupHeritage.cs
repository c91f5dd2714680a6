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

    Attente = 8,

    Avant = 9,

    Contre = 10,

    CoupSaute = 11,

    CrochetHautCote = 12,

    DirectHautCorps = 13,

    Fauche = 14,

    FaucheAuSol = 15,

    FaucheEnPlusieurs = 16,

    Fente = 17,

    Fort = 18,

    Lourd = 19,

    Parade = 20,

    Pied = 21,

    PiedEnLAir = 22,

    PiedbdArmes = 23,

    Retourne = 24,

    Revers = 25,

    Ruee = 26,

    Souffle = 27,

    Soulevee = 28,

    Taille = 29,

    Vol = 30,
}
