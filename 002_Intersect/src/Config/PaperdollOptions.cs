namespace Intersect.Config;

/// <summary>
/// The order equipment layers are drawn over the body, for each sprite direction (up, down,
/// left, right); later names are drawn over earlier ones.
/// </summary>
public class PaperdollOptions
{
    public List<string>[] Directions { get; set; } =
    [
        ["Player", "Armor", "Helmet", "Shield", "Weapon", "Boots"],
        ["Player", "Armor", "Helmet", "Shield", "Weapon", "Boots"],
        ["Player", "Armor", "Helmet", "Shield", "Weapon", "Boots"],
        ["Player", "Armor", "Helmet", "Shield", "Weapon", "Boots"],
    ];
}
