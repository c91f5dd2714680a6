namespace Intersect.Config;

public class GuildRank
{
    public string Title { get; set; } = string.Empty;
}
