/*
 * Maps a class name to its passive and applies passive effects taken from the combat options. De
 * normalises the name with Cle before matching, so case, accents, outer spaces and runs of spaces,
 * hyphens or underscores do not matter. Agit requires both that the player holds that passive and
 * that passives are switched on.
 */
using Intersect.Config;

namespace Intersect.Framework.Core.Entities;

public static class PassifsDeClasse
{
    private static readonly PassifsOptions ParDefaut = new();

    /// <summary>
    /// Example: "  Trunks-du  Futur " normalises to "trunks du futur" and gives Epee. Unknown or
    /// blank names give Aucun.
    /// </summary>
    public static PassifDeClasse De(string nomDeClasse) => Cle(nomDeClasse) switch
    {
        "goku" => PassifDeClasse.CoeurPur,
        "vegeta" => PassifDeClasse.Orgueil,
        "gohan" or "gohan petit" or "petit gohan" or "gohan enfant" => PassifDeClasse.Colere,
        "gohan ado" or "gohan adolescent" => PassifDeClasse.Heritier,
        "trunks petit" or "petit trunks" or "trunks enfant" => PassifDeClasse.Insolent,
        "trunks futur" or "trunks du futur" => PassifDeClasse.Epee,
        "goten" => PassifDeClasse.Cadet,
        _ => PassifDeClasse.Aucun,
    };

    /// <summary>
    /// Falls back to a default PassifsOptions when the options, Combat or Passifs is null.
    /// </summary>
    public static Config.PassifsOptions Reglages => Intersect.Options.Instance?.Combat?.Passifs ?? ParDefaut;

    public static bool Agit(PassifDeClasse passifDuJoueur, PassifDeClasse passif) =>
        passif != PassifDeClasse.Aucun && passifDuJoueur == passif && Reglages.Actif;

    public static float AllongePx(PassifDeClasse passif) =>
        Agit(passif, PassifDeClasse.Epee) ? Math.Clamp(Reglages.EpeeAllongePx, 0, 32) : 0f;

    /// <summary>
    /// Insolent cuts the recharge by InsolentRechargePourcent, capped at 90. Example: 1000 ms at 30
    /// % gives 700.
    /// </summary>
    public static int RechargeDuDash(PassifDeClasse passif, int millisecondes)
    {
        if (!Agit(passif, PassifDeClasse.Insolent) || millisecondes <= 0)
        {
            return millisecondes;
        }

        var part = Math.Clamp(Reglages.InsolentRechargePourcent, 0, 90);
        return (int)Math.Round(millisecondes * (100 - part) / 100.0);
    }

    /// <summary>
    /// Decomposes the name with FormD and drops non-spacing marks to strip accents. A separator
    /// writes one space only before the next kept letter, so leading, trailing and repeated
    /// separators vanish.
    /// </summary>
    private static string Cle(string nom)
    {
        if (string.IsNullOrWhiteSpace(nom))
        {
            return string.Empty;
        }

        var sansAccents = nom.Trim().ToLowerInvariant().Normalize(System.Text.NormalizationForm.FormD);
        var tampon = new System.Text.StringBuilder(sansAccents.Length);
        var separateur = false;
        foreach (var car in sansAccents)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(car) ==
                System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            if (char.IsWhiteSpace(car) || car is '-' or '_')
            {
                separateur = tampon.Length > 0;
                continue;
            }

            if (separateur)
            {
                tampon.Append(' ');
                separateur = false;
            }

            tampon.Append(car);
        }

        return tampon.ToString();
    }
}
