using Intersect.Framework.Core.Entities;

namespace Intersect.Network.Packets.Server;

/// <summary>The marks a heavy strike leaves on the dash it starts.</summary>
public static class FeaturesDuCoupLourd
{
    /// <summary>The body is thrown up by a heavy strike and stays massive under the next hits.</summary>
    public const FormeDeLancer Up = FormeDeLancer.Lourd;
}
