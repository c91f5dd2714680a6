using System.Security.Cryptography;
using System.Text;
using Intersect.Framework;

namespace Intersect.Network;

/// <summary>
/// Le cache sur le disque des objets reçus du serveur (les cartes) : un fichier par objet, dans le dossier
/// « cache » du client, pour qu'une connexion suivante les relise au lieu de les redemander.
/// </summary>
public static class ObjectDataDiskCache<T>
{
    /// <summary>Le dossier des copies de ce genre d'objet.</summary>
    public static string Directory { get; set; } = Path.Combine(AppContext.BaseDirectory, "cache", typeof(T).Name);

    private static string PathOf(Guid id) => Path.Combine(Directory, $"{id}.bin");

    /// <summary>Relit la copie d'un objet ; faux sans copie lisible.</summary>
    public static bool TryLoad(Guid id, out ObjectCacheData<T> data)
    {
        data = null!;
        try
        {
            var path = PathOf(id);
            if (!File.Exists(path))
            {
                return false;
            }

            using var reader = new BinaryReader(File.OpenRead(path), Encoding.UTF8);
            var version = reader.ReadBoolean() ? reader.ReadInt32() : (int?)null;
            var bytes = reader.ReadBytes(reader.ReadInt32());
            data = new ObjectCacheData<T> { Id = new Id<T>(id), Data = bytes, Checksum = ChecksumOf(bytes), Version = version };

            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or EndOfStreamException)
        {
            return false;
        }
    }

    /// <summary>Garde la copie d'un objet ; faux quand elle n'a pu s'écrire.</summary>
    public static bool TrySave(ObjectCacheData<T> data)
    {
        try
        {
            System.IO.Directory.CreateDirectory(Directory);
            using var writer = new BinaryWriter(File.Create(PathOf(data.Id.Guid)), Encoding.UTF8);
            writer.Write(data.Version.HasValue);
            if (data.Version.HasValue)
            {
                writer.Write(data.Version.Value);
            }

            writer.Write(data.Data.Length);
            writer.Write(data.Data);

            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>L'empreinte SHA-256 des octets, en hexadécimal.</summary>
    public static string ChecksumOf(byte[] data) => Convert.ToHexString(SHA256.HashData(data));
}
