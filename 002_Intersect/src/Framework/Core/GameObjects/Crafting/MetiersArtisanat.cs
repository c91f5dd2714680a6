namespace Intersect.Framework.Core.GameObjects.Crafting;

/// <summary>Les métiers d'atelier du joueur — les tables de crafting y sont classées.</summary>
public static class MetiersArtisanat
{
    public const int Forgeron = 5;
    public const int Cuisinier = 6;
    public const int Apothicaire = 7;
    public const int Ingenieur = 8;

    /// <summary>Premier indice réservé aux métiers d'atelier.</summary>
    public const int Premier = 5;

    /// <summary>Les quatre métiers d'atelier, indices consécutifs depuis <see cref="Premier"/>.</summary>
    public const int Nombre = 4;

    /// <summary>Indice après le dernier métier d'atelier.</summary>
    public const int NombreDeMetiers = 9;

    /// <summary>
    /// Accepts indices 5 to 8 inclusive. Any other profession is not a workshop trade.
    /// </summary>
    public static bool EstArtisanat(int metier) => metier >= Premier && metier < Premier + Nombre;

    /// <summary>Métier auquel un atelier est rattaché : celui de la majorité de ses recettes,
    /// -1 pour un atelier sans recette d'atelier.</summary>
    public static int MetierDeLAtelier(Intersect.Framework.Core.GameObjects.Crafting.CraftingTableDescriptor atelier)
    {
        if (atelier == null)
        {
            return -1;
        }

        // Slot 0 counts Forgeron, and each slot is the profession index minus Premier.
        var compte = new int[Nombre];

        foreach (var recette in atelier.Crafts)
        {
            // Recipe ids that don't resolve are skipped silently, as are recipes of non-workshop
            // trades.
            if (Intersect.Framework.Core.GameObjects.Crafting.CraftingRecipeDescriptor.TryGet(recette, out var descripteur) && EstArtisanat(descripteur.Profession))
            {
                compte[descripteur.Profession - Premier]++;
            }
        }

        var meilleur = -1;

        for (var indice = 0; indice < Nombre; indice++)
        {
            // The strict comparison keeps the lowest profession index on a tie. For example, 2
            // Forgeron and 2 Cuisinier give Forgeron.
            if (compte[indice] > 0 && (meilleur < 0 || compte[indice] > compte[meilleur]))
            {
                meilleur = indice;
            }
        }

        return meilleur < 0 ? -1 : Premier + meilleur;
    }
}
