/*
 * Defines a fixed catalogue of chat phrases, each with a short identifier, a family and the kind
 * of slot it leaves to fill in. Trouver looks a phrase up by identifier, returning null for an
 * empty or unknown id. The enums are stored as bytes.
 */
namespace Intersect.Enums;

/// <summary>
/// Values follow declaration order from 0. Inserting or reordering members changes the numbers any
/// stored or transmitted byte refers to.
/// </summary>
public enum FamilleDePhrase : byte
{
    Salutation,
    Politesse,
    Compliment,
    Provocation,
}

public enum TrouDePhrase : byte
{
    Aucun,
    Nom,
    Voeux,
    Qualite,
}

public sealed record PhraseDeTchat(string Id, FamilleDePhrase Famille, TrouDePhrase Trou);

public static class PhrasesDeTchat
{
    public const int NomMax = 64;

    /// <summary>La phrase du catalogue pour cet identifiant, ou <c>null</c> pour un id inconnu ou vide.</summary>
    public static PhraseDeTchat? Trouver(string? id)
    {
        if (string.IsNullOrEmpty(id))
        {
            return null;
        }

        // This is a linear, case-sensitive scan that returns the first match, so "G1" is not
        // found. The ids in Toutes are unique, so no duplicate can shadow another.
        foreach (var phrase in Toutes)
        {
            if (string.Equals(phrase.Id, id, StringComparison.Ordinal))
            {
                return phrase;
            }
        }

        return null;
    }

    /// <summary>
    /// Only g1, a2, c1 and c2 carry a slot (Nom, Voeux or Qualite). All other entries use Aucun.
    /// </summary>
    public static readonly IReadOnlyList<PhraseDeTchat> Toutes = new[]
    {
        new PhraseDeTchat("g1", FamilleDePhrase.Salutation, TrouDePhrase.Nom),
        new PhraseDeTchat("g2", FamilleDePhrase.Salutation, TrouDePhrase.Aucun),
        new PhraseDeTchat("g3", FamilleDePhrase.Salutation, TrouDePhrase.Aucun),
        new PhraseDeTchat("g4", FamilleDePhrase.Salutation, TrouDePhrase.Aucun),
        new PhraseDeTchat("a1", FamilleDePhrase.Politesse, TrouDePhrase.Aucun),
        new PhraseDeTchat("a2", FamilleDePhrase.Politesse, TrouDePhrase.Voeux),
        new PhraseDeTchat("a3", FamilleDePhrase.Politesse, TrouDePhrase.Aucun),
        new PhraseDeTchat("c1", FamilleDePhrase.Compliment, TrouDePhrase.Qualite),
        new PhraseDeTchat("c2", FamilleDePhrase.Compliment, TrouDePhrase.Qualite),
        new PhraseDeTchat("c3", FamilleDePhrase.Compliment, TrouDePhrase.Aucun),
        new PhraseDeTchat("p1", FamilleDePhrase.Provocation, TrouDePhrase.Aucun),
        new PhraseDeTchat("p2", FamilleDePhrase.Provocation, TrouDePhrase.Aucun),
        new PhraseDeTchat("p3", FamilleDePhrase.Provocation, TrouDePhrase.Aucun),
        new PhraseDeTchat("p4", FamilleDePhrase.Provocation, TrouDePhrase.Aucun),
    };
}
