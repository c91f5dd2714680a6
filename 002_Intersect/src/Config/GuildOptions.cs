/*
 * Sets guild defaults: the gold and level needed to found one, and four ranks in order, of which
 * only Master may promote or demote.
 */
namespace Intersect.Config;

public class GuildOptions
{
    public long CreationCost { get; set; } = 10000;

    public int CreationLevel { get; set; } = 10;

    public GuildRank[] Ranks { get; set; } =
    [
        new() { Title = "Master", Permissions = new() { Invite = true, Kick = true, Promote = true, Demote = true } },
        new() { Title = "Officer", Permissions = new() { Invite = true, Kick = true } },
        new() { Title = "Member" },
        new() { Title = "Recruit" },
    ];
}
