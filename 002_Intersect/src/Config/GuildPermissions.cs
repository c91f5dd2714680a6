namespace Intersect.Config;

/// <summary>What the members of a guild rank may do.</summary>
public class GuildPermissions
{
    public bool Invite { get; set; }

    public bool Kick { get; set; }

    public bool Promote { get; set; }

    public bool Demote { get; set; }
}
