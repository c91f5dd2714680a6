/*
 * Riposte gates. Actif needs heritage on, its states on, and a riposte setting with positive
 * CoupsAvant and TenaceMs. Touche counts a hit only when health dropped, and Lance holds only for
 * CoupDePied while this player's projection has not ended.
 */
namespace Intersect.Framework.Core.Entities;

public static class HeritageRiposte
{
    public static bool Actif =>
        HeritageRegles.Actif &&
        Intersect.Options.Instance.Combat.Heritage is { Etats.Actifs: true } heritage &&
        heritage.Riposte is { Actif: true, CoupsAvant: > 0, TenaceMs: > 0 };

    public static int DureeDArmement(int armeMs, int plancherMs) =>
        Math.Max(Math.Max(0, plancherMs), armeMs);

    public static bool Touche(long pvAvant, long pvApres) => pvApres < pvAvant;

    public static bool Lance(
        CoupHeritage coup,
        bool projeteeParCeJoueur,
        long projectionFin,
        long maintenant) =>
        coup == CoupHeritage.CoupDePied && projeteeParCeJoueur && projectionFin >= maintenant;
}
