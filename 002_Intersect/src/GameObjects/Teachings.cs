/*
 * Holds the four masters' teaching trees as one static node table, plus the rules that score and
 * check a player's id-to-rank allocation. Find resolves ids through a dictionary built once from
 * All. Spent and SpentIn turn ranks into points by node cost, and Value turns a rank into its
 * effect. Validate combines these with the tier table and the point caps.
 */
namespace Intersect.GameObjects;


/// Les maîtres se présentent au niveau 20 ; dès le niveau 40 un maître secondaire peut enseigner,
/// mais seulement ses deux premiers paliers et 15 points au plus (70 points = 55 + 15).
public static class Teachings
{
    /// <summary>
    /// First level that yields a point: PointsAt(10) is 1, and each further level adds one.
    /// </summary>
    public const int FirstLevel = 10;
    /// <summary>
    /// Upper clamp in PointsAt, reached at level 79.
    /// </summary>
    public const int MaxPoints = 70;
    public const int SecondaryLevel = 40;
    public const int SecondaryMaxPoints = 15;
    /// <summary>
    /// Highest tier index a secondary master may teach, so tiers 0 and 1, the same bound Value
    /// hard-codes as Tier &lt;= 1.
    /// </summary>
    public const int SecondaryMaxTier = 1;
    public const int MainMaxPoints = 55;

    /// Ouverture des paliers en points DÉJÀ dépensés dans le maître, aux paliers inférieurs.
    /// Une seule source de vérité : l'arbre et le serveur lisent la même table.
    public static readonly int[] TierRequirement = [0, 5, 15, 25, 35, 45];


    /// <summary>
    /// Eleven nodes per master, 44 in all; ids must stay unique because ById is built from them.
    /// </summary>
    public static readonly TeachingNode[] All =
    [
        new("provocation", TeachingMaster.Piccolo, 0, 5, 1, 1, true),
        new("peau", TeachingMaster.Piccolo, 0, 5, 1, 1, true),
        new("garde", TeachingMaster.Piccolo, 1, 5, 1, 2, true),
        new("interposition", TeachingMaster.Piccolo, 1, 5, 1, 2, true),
        new("riposte", TeachingMaster.Piccolo, 2, 5, 1, 3, true),
        new("ancrage", TeachingMaster.Piccolo, 2, 5, 1, 6, true),
        new("regeneration", TeachingMaster.Piccolo, 3, 5, 1, 0.2, true),
        new("cape", TeachingMaster.Piccolo, 3, 5, 1, 2, true),
        new("rempart", TeachingMaster.Piccolo, 4, 5, 1, 1, true),
        new("volonte", TeachingMaster.Piccolo, 4, 5, 1, 30, true),
        new("mur-namek", TeachingMaster.Piccolo, 5, 1, 5, 1, true),

        new("poings", TeachingMaster.Tortue, 0, 5, 1, 1, true),
        new("enchainement", TeachingMaster.Tortue, 0, 5, 1, 3, true),
        new("plexus", TeachingMaster.Tortue, 1, 5, 1, 4, true),
        new("assaut", TeachingMaster.Tortue, 1, 5, 1, 4, true),
        new("grace", TeachingMaster.Tortue, 2, 5, 1, 10, true),
        new("oeil", TeachingMaster.Tortue, 2, 5, 1, 1, true),
        new("brise", TeachingMaster.Tortue, 3, 5, 1, 2, true),
        new("duel", TeachingMaster.Tortue, 3, 5, 1, 2, true),
        new("second", TeachingMaster.Tortue, 4, 5, 1, 0.5, true),
        new("rythme", TeachingMaster.Tortue, 4, 5, 1, 40, true),
        new("style-tortue", TeachingMaster.Tortue, 5, 1, 5, 1, true),

        new("affute", TeachingMaster.Tenshinhan, 0, 5, 1, 1, true),
        new("concentration", TeachingMaster.Tenshinhan, 0, 5, 1, 4, true),
        new("economie", TeachingMaster.Tenshinhan, 1, 5, 1, 2, true),
        new("portee", TeachingMaster.Tenshinhan, 1, 5, 1, 0.5, true),
        new("percant", TeachingMaster.Tenshinhan, 2, 5, 1, 2, true),
        new("eclat", TeachingMaster.Tenshinhan, 2, 5, 1, 6, true),
        new("rafale", TeachingMaster.Tenshinhan, 3, 5, 1, 3, true),
        new("distance", TeachingMaster.Tenshinhan, 3, 5, 1, 2, true),
        new("calme", TeachingMaster.Tenshinhan, 4, 5, 1, 1, true),
        new("fuite", TeachingMaster.Tenshinhan, 4, 5, 1, 3, true),
        new("tri-faisceau", TeachingMaster.Tenshinhan, 5, 1, 5, 1, true),

        new("partage", TeachingMaster.Krillin, 0, 5, 1, 3, true),
        new("pas", TeachingMaster.Krillin, 0, 5, 1, 1, true),
        new("repos", TeachingMaster.Krillin, 1, 5, 1, 4, true),
        new("deviation", TeachingMaster.Krillin, 1, 5, 1, 2, true),
        new("encouragement", TeachingMaster.Krillin, 2, 5, 1, 1, true),
        new("reflexes", TeachingMaster.Krillin, 2, 5, 1, 0.5, true),
        new("reserve", TeachingMaster.Krillin, 3, 5, 1, 2, true),
        new("relais", TeachingMaster.Krillin, 3, 5, 1, 20, true),
        new("taiyoken", TeachingMaster.Krillin, 4, 5, 1, 3, true),
        new("veille", TeachingMaster.Krillin, 4, 5, 1, 6, true),
        new("haricot-magique", TeachingMaster.Krillin, 5, 1, 5, 1, true),
    ];

    /// <summary>
    /// ToDictionary throws on a duplicate id, which would fail the type's static initialization.
    /// </summary>
    static readonly Dictionary<string, TeachingNode> ById = All.ToDictionary(node => node.Id);

    /// <summary>
    /// Null is checked first because Dictionary.TryGetValue throws on a null key; unknown ids give
    /// null.
    /// </summary>
    public static TeachingNode Find(string id) => id != null && ById.TryGetValue(id, out var node) ? node : null;

    /// <summary>
    /// Level minus 9, clamped to 0..70: level 5 gives 0, level 40 gives 31, level 90 gives 70.
    /// </summary>
    public static int PointsAt(int level) => Math.Clamp(level - FirstLevel + 1, 0, MaxPoints);

    /// <summary>
    /// Rounds positive values up, subtracting 1e-9 so a value a hair above an integer is not pushed
    /// to the next one: 0.5 gives 1, 2.0000000001 gives 2, and zero or negative gives 0.
    /// </summary>
    public static int RangeBonus(double value) => value > 0 ? (int)Math.Ceiling(value - 1e-9) : 0;

    public static int Rank(IReadOnlyDictionary<string, int> ranks, string id) =>
        ranks != null && ranks.TryGetValue(id, out var rank) ? rank : 0;

    /// <summary>
    /// Total points across all masters as rank times cost; ids missing from the table add nothing,
    /// and a null map counts as 0.
    /// </summary>
    public static int Spent(IReadOnlyDictionary<string, int> ranks) =>
        ranks is null ? 0 : ranks.Sum(pair => Find(pair.Key) is { } node ? pair.Value * node.Cost : 0);

    /// <summary>
    /// Counts only nodes of this master whose tier is strictly below belowTier; the default
    /// int.MaxValue takes every tier.
    /// </summary>
    public static int SpentIn(
        IReadOnlyDictionary<string, int> ranks,
        TeachingMaster master,
        int belowTier = int.MaxValue)
    {
        if (ranks is null)
        {
            return 0;
        }

        return ranks.Sum(pair => Find(pair.Key) is { } node && node.Master == master && node.Tier < belowTier
            ? pair.Value * node.Cost
            : 0);
    }

    /// Valeur d'un enseignement : rang × valeur par rang, si son maître est le principal, ou le
    /// secondaire jusqu'au deuxième palier.
    public static double Value(TeachingMaster main, TeachingMaster secondary, IReadOnlyDictionary<string, int> ranks, string id)
    {
        var node = Find(id);
        if (node is null)
        {
            return 0;
        }

        // A node with no master, or a secondary-master node past tier 1, is worth 0 whatever its
        // rank; otherwise rank 3 at 0.5 per rank gives 1.5.
        var reachable = node.Master != default && (node.Master == main ||
                        (node.Master == secondary && node.Tier <= 1));

        return reachable ? Rank(ranks, id) * node.PerRank : 0;
    }

    /// La MÊME table qui ouvre les cases sert à refuser les paliers fermés.
    public static string Validate(TeachingMaster main, TeachingMaster secondary, IReadOnlyDictionary<string, int> ranks, int level)
    {
        // Checks run in order, and the first failing one returns its message; null means the
        // allocation is valid. Without a main master, only an empty choice passes.
        if (main == default)
        {
            if (secondary != default || ranks.Values.Any(rank => rank > 0))
            {
                return "Choisis d'abord ton maître principal.";
            }
        }
        else if (level < 20)
        {
            // A main master can only be held from level 20, even though points accrue from level
            // 10.
            return "Les maîtres ne se présentent qu'au niveau 20.";
        }

        // A secondary master needs level 40 and must differ from the main one.
        if (secondary != default && (level < SecondaryLevel || secondary == main))
        {
            return $"Le maître secondaire se choisit au niveau {SecondaryLevel}, parmi les autres maîtres.";
        }

        foreach (var (id, rank) in ranks)
        {
            // Zero ranks are skipped, so leftover entries for closed paths do not fail.
            if (rank == 0)
            {
                continue;
            }

            var node = Find(id);
            // Unknown ids, negative ranks and ranks above the node's maximum are rejected before
            // any master check.
            if (node is null || rank < 0 || rank > node.MaxRank)
            {
                return "Enseignement inconnu ou rang invalide.";
            }

            if (node.Master != main && node.Master != secondary)
            {
                return "Cette voie est fermée.";
            }

            if (node.Master == secondary && node.Tier > SecondaryMaxTier)
            {
                return "Le maître secondaire s'arrête au deuxième palier.";
            }

            // Tier gate: points already spent in this node's master at lower tiers must reach
            // TierRequirement[tier]. A tier-2 node needs 15 points in tiers 0 and 1, while tier 0
            // needs nothing.
            if (SpentIn(ranks, node.Master, node.Tier) < TierRequirement[node.Tier])
            {
                return "Un palier n'est pas encore ouvert.";
            }
        }

        // The secondary cap is checked on the whole allocation, only after every node has passed.
        if (secondary != default && SpentIn(ranks, secondary) > SecondaryMaxPoints)
        {
            return $"Le maître secondaire est limité à {SecondaryMaxPoints} points.";
        }

        // Budget check comes last: at level 30 PointsAt gives 21, so spending 22 returns the
        // message.
        return Spent(ranks) > PointsAt(level) ? "Pas assez de points." : null;
    }
}
