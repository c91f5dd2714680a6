using MessagePack;

namespace Intersect.Network.Packets.Client;

/// <summary>
/// Client, guild officer, accepts or refuses an applicant.
/// </summary>
[MessagePackObject]
public class GuildApplicationResponsePacket : IntersectPacket
{
    public GuildApplicationResponsePacket() { }

    public GuildApplicationResponsePacket(Guid applicantId, bool accept)
    {
        ApplicantId = applicantId;
        Accept = accept;
    }

    [Key(0)]
    public Guid ApplicantId { get; set; }

    [Key(1)]
    public bool Accept { get; set; }
}
