namespace Intersect.Config;

public class GuildOptions
{
    public long CreationCost { get; set; } = 10000;

    public int CreationLevel { get; set; } = 10;

    public GuildRank[] Ranks { get; set; } =
    [
        new() { Title = "Master" },
        new() { Title = "Officer" },
        new() { Title = "Member" },
        new() { Title = "Recruit" },
    ];
}
