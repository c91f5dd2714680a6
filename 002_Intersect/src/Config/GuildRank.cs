namespace Intersect.Config;

/// <summary>A guild rank: its title and what its holders may do to lower ranks.</summary>
public class GuildRank
{
    public string Title { get; set; } = string.Empty;

    public GuildPermissions Permissions { get; set; } = new();
}
