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

    // Son reads it for no strike under way, which the strikes end on as Aucun.
    Attente = Aucun,
    // Heritage.Image's direct, the strike 1 that Suite gives the first hit.
    DirectHautCorps = Direct,
    // LesCoupsAElan lists the five strikes whose tables have a lunge (ElanPx); the sweeps have none.
    Taille = Direct,
    // Heritage.Image's hook (CrochetFrappe), the strike 2 that Suite gives the middle hits.
    CrochetHautCote = Crochet,
    // LesCoupsAElan: the hook, one of the five strikes with a lunge.
    Revers = Crochet,
    // Heritage.Image draws the seven strikes the byte carries (EstUnCoupJoue, 1 to 7) under its own names.
    Vol = CoupDEpaule,
    // LesCoupsAElan: the shoulder; its lingering reads the shoulder table's ElanMs.
    Fente = CoupDEpaule,
    // HeritageCoups draws it with the shoulder's dust (JetDeLEpaule, BouffeesDeLEpaule).
    Souffle = CoupDEpaule,
    // Choix.Demande gives it for a key toward the target; Suite keeps only the directional CoupDEpaule, Montant and sweeps.
    Parade = CoupDEpaule,
    Avant = 8,
    // Choix.Demande gives it for the opposite key; HeritageCible reads its reach, which only the Montant table has.
    Contre = Montant,
    Soulevee = 9,
    // Son plays the strong kick for it and notes it as the kick (NoterLePied).
    Fort = CoupDePied,
    // Chiffres sizes its number with ChiffrePiedPt, beside the sweeps' ChiffreFauchePt.
    Pied = CoupDePied,
    // ImpactsPredits keeps it as the kick (CoupsDePied).
    PiedbdArmes = CoupDePied,
    // HeritageCoups draws it as the kick ("pied") and PiedCritique tests it.
    PiedEnLAir = CoupDePied,
    // LesCoupsAElan: the kick; its critical is silenced by the kick's grave sound (Son.PiedGrave).
    Lourd = CoupDePied,
    // Heritage.Image: the kick of its seven strikes.
    CoupSaute = CoupDePied,
    // CombatFeedback weighs it as the final strike, which Suite makes the kick.
    Retourne = CoupDePied,
    // Heritage.Image: a sweep, posed on the feet sheet that PoseDuCoupHeritage gives the sweeps.
    Fauche = FaucheHoraire,
    // HeritageCoups draws the two sweeps alike, with the sweep table's reach.
    FaucheAuSol = FaucheHoraire,
    // HeritageCoups: the other sweep.
    FaucheEnPlusieurs = FaucheAntihoraire,
    // Heritage.Image: the other sweep, posed on the feet sheet.
    Ruee = FaucheAntihoraire,
}
