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
}
