/*
 * Builds the localized display texts for the teaching tree: one entry per master with name, role,
 * mission and colour, and one entry per tree node with name, icon and an effect formatter. Both
 * tables are filled once, when the class is first used, from the localized string tables. Callers
 * look masters up by enum and nodes by string id. EffectAt multiplies a rank by the node's
 * per-rank value and passes the result to the node's formatter, which fills in the localized
 * effect template.
 */
using Intersect.Client.Localization;
using Intersect.GameObjects;
using Strings = Intersect.Client.Localization.Strings;

namespace Intersect.Client.Interface.Game.Enseignements;

/// <summary>
///     Les textes de l'arbre des enseignements : les maîtres et leurs missions, et les nœuds
///     qui le composent. Les chiffres n'y figurent pas, eux, et viennent des définitions.
/// </summary>
public static class TeachingTexts
{
    public sealed record MasterText(
        TeachingMaster Master,
        string Name,
        string Role,
        string Mission,
        Color Color
    );

    /// <summary>
    /// Each master's colour is written as alpha, red, green, blue. Each entry reads its texts at
    /// static initialization, so the strings reflect the localization loaded at that moment.
    /// </summary>
    public static readonly MasterText[] Masters =
    [
        Master(TeachingMaster.Kami, new Color(255, 111, 227, 161)),
        Master(TeachingMaster.Roshi, new Color(255, 255, 138, 61)),
        Master(TeachingMaster.Tsuru, new Color(255, 111, 211, 255)),
        Master(TeachingMaster.Dende, new Color(255, 185, 166, 255)),
    ];

    /// <summary>
    /// Any master other than Kami, Roshi or Tsuru falls into the last branch, so Dende and any
    /// other value share the "krillin" key.
    /// </summary>
    private static string Key(TeachingMaster master) => master switch { TeachingMaster.Kami => "piccolo", TeachingMaster.Roshi => "tortue", TeachingMaster.Tsuru => "tenshinhan", _ => "krillin" };

    private static MasterText Master(TeachingMaster master, Color color) => new(
        master,
        (string)Strings.Teachings.MasterNames[Key(master)],
        (string)Strings.Teachings.MasterRoles[Key(master)],
        (string)Strings.Teachings.MasterMissions[Key(master)],
        color
    );

    /// <summary>
    /// First throws InvalidOperationException when no entry matches, for example for a master value
    /// that has no entry in Masters.
    /// </summary>
    public static MasterText Of(TeachingMaster master) =>
        Masters.First(text => text.Master == master);

    /// <summary>
    /// Rounds to one decimal, and "0.#" drops a zero decimal. With fr-FR the decimal separator is a
    /// comma: 12.34 gives "12,3 %" and 5.0 gives "5 %".
    /// </summary>
    private static string P(double value) =>
        Math.Round(value, 1).ToString("0.#", System.Globalization.CultureInfo.GetCultureInfo("fr-FR"))
        + " %";
    private static string N(double value) =>
        Math.Round(value, 1).ToString("0.#", System.Globalization.CultureInfo.GetCultureInfo("fr-FR"));

    public sealed record NodeText(string Name, string Icon, Func<double, string>? Effect);

    /// <summary>
    /// Without a formatter, the effect template is used with no argument. With one, the per-rank
    /// total is formatted first and then inserted into the template.
    /// </summary>
    private static NodeText Node(string id, string icone, Func<double, string>? chiffre = null) =>
        new((string)Strings.Teachings.NodeNames[id], icone, value => chiffre is null ? Strings.Teachings.NodeEffects[id].ToString() : Strings.Teachings.NodeEffects[id].ToString(chiffre(value)));

    /// <summary>
    /// The indexer throws KeyNotFoundException for an id missing from Nodes, and EffectAt behaves
    /// the same way.
    /// </summary>
    public static NodeText Of(string id) => Nodes[id];

    /// <summary>L'effet d'un nœud au rang donné.</summary>
    public static string EffectAt(TeachingNode node, int rank) =>
        Nodes[node.Id].Effect?.Invoke(rank * node.PerRank) ?? string.Empty;

    /// <summary>
    /// Keys must match the ids used in the localized NodeNames and NodeEffects tables. Some
    /// formatters transform the total first: provocation at a total of 1.5 shows "3,5" (2 + 1.5),
    /// and volonte at 40 shows "260" (300 − 40).
    /// </summary>
    private static readonly Dictionary<string, NodeText> Nodes = new()
    {
        ["provocation"] = Node("provocation", "rempart", value => N(2 + value)),
        ["peau"] = Node("peau", "bouclier", P),
        ["garde"] = Node("garde", "carapace", P),
        ["interposition"] = Node("interposition", "groupe", P),
        ["riposte"] = Node("riposte", "combo", P),
        ["ancrage"] = Node("ancrage", "planete", P),
        ["regeneration"] = Node("regeneration", "coeur", P),
        ["cape"] = Node("cape", "souffle", P),
        ["rempart"] = Node("rempart", "groupe", P),
        ["volonte"] = Node("volonte", "poingleve", v => N(300 - v)),
        ["mur-namek"] = Node("mur-namek", "rempart"),
        ["poings"] = Node("poings", "poing", P),
        ["enchainement"] = Node("enchainement", "combo", P),
        ["plexus"] = Node("plexus", "impact", P),
        ["assaut"] = Node("assaut", "fleche", P),
        ["grace"] = Node("grace", "fleche", P),
        ["oeil"] = Node("oeil", "oeil", P),
        ["brise"] = Node("brise", "brise", P),
        ["duel"] = Node("duel", "cible", P),
        ["second"] = Node("second", "souffle", P),
        ["rythme"] = Node("rythme", "chrono", N),
        ["style-tortue"] = Node("style-tortue", "onde"),
        ["affute"] = Node("affute", "ki", P),
        ["concentration"] = Node("concentration", "cible", P),
        ["economie"] = Node("economie", "goutte", P),
        ["portee"] = Node("portee", "fleche", v => Teachings.RangeBonus(v).ToString(System.Globalization.CultureInfo.InvariantCulture)),
        ["percant"] = Node("percant", "perce", P),
        ["eclat"] = Node("eclat", "impact", P),
        ["rafale"] = Node("rafale", "double", P),
        ["distance"] = Node("distance", "aile", P),
        ["calme"] = Node("calme", "lotus", P),
        ["fuite"] = Node("fuite", "flamme", P),
        ["tri-faisceau"] = Node("tri-faisceau", "perce"),
        ["partage"] = Node("partage", "ki", P),
        ["pas"] = Node("pas", "plume", P),
        ["repos"] = Node("repos", "goutte", P),
        ["deviation"] = Node("deviation", "bouclier", P),
        ["encouragement"] = Node("encouragement", "etoile", P),
        ["reflexes"] = Node("reflexes", "oeil", P),
        ["reserve"] = Node("reserve", "haricot", P),
        ["relais"] = Node("relais", "souffle", P),
        ["taiyoken"] = Node("taiyoken", "etoile", P),
        ["veille"] = Node("veille", "lotus", P),
        ["haricot-magique"] = Node("haricot-magique", "haricot"),
    };
}
