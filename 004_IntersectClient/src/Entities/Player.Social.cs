using Intersect.Client.Framework.Entities;
using Intersect.Config;
using Intersect.Network.Packets.Server;

namespace Intersect.Client.Entities;

/// <summary>
/// Les autres du joueur : son groupe, ses amis, son clan, tels que le serveur les dit.
/// </summary>
public partial class Player
{
    public List<IPartyMember> Party { get; set; } = [];

    public List<IFriendInstance> Friends { get; set; } = [];

    #region Le clan

    /// <summary>Le nom du clan, vide hors clan.</summary>
    public string Guild { get; set; } = string.Empty;

    public bool IsInGuild => !string.IsNullOrWhiteSpace(Guild);

    /// <summary>Le grade dans le clan : 0 pour le chef.</summary>
    public int Rank { get; set; }

    /// <summary>Le grade dans le clan, et ce qu'il permet.</summary>
    public GuildRank? GuildRank =>
        IsInGuild && Rank >= 0 && Rank < Options.Instance.Guild.Ranks.Length ? Options.Instance.Guild.Ranks[Rank] : null;

    public string GuildTag { get; set; } = string.Empty;

    public int GuildEmblem { get; set; }

    public int GuildColor { get; set; }

    public string GuildMotd { get; set; } = string.Empty;

    public int GuildLevel { get; set; }

    public long GuildExperience { get; set; }

    public long GuildExperienceToNext { get; set; }

    public long GuildWeekExperience { get; set; }

    public GuildMember[] GuildMembers { get; set; } = [];

    public GuildObjective[] GuildObjectives { get; set; } = [];

    /// <summary>La fin des objectifs de la semaine (<see cref="Framework.Core.Timing.Global"/>, Milliseconds).</summary>
    public long GuildObjectivesEndAt { get; set; }

    public GuildApplication[] GuildApplications { get; set; } = [];

    public GuildActivityEntry[] GuildActivity { get; set; } = [];

    /// <summary>La page de l'annuaire des clans reçue en dernier.</summary>
    public GuildDirectoryEntry[] GuildDirectory { get; set; } = [];

    public int GuildDirectoryPage { get; set; }

    public int GuildDirectoryTotal { get; set; }

    /// <summary>Le clan où le joueur a posé sa candidature.</summary>
    public string GuildAppliedTo { get; set; } = string.Empty;

    /// <summary>La fiche du clan demandée en dernier.</summary>
    public GuildProfile? GuildProfile { get; set; }

    #endregion
}
