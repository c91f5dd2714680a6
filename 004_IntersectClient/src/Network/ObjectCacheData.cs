using Intersect.Framework;

namespace Intersect.Network;

/// <summary>Une copie d'un objet reçu du serveur, telle que le cache la garde : ses octets, sa version.</summary>
public sealed class ObjectCacheData<T>
{
    public Id<T> Id { get; set; }

    public byte[] Data { get; set; } = [];

    /// <summary>L'empreinte des octets (SHA-256), qui dit au serveur quelle copie le client détient.</summary>
    public string Checksum { get; set; } = string.Empty;

    public int? Version { get; set; }
}
