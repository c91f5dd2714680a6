using Galvoria.Paquets;

using Intersect.Client.Framework.File_Management;
using Intersect.Core;
using Intersect.Models;
using Intersect.Network;
using Intersect.Network.Packets.Server;

using Microsoft.Extensions.Logging;

using Newtonsoft.Json;

namespace Intersect.Client.Networking;

public static partial class PacketHandler
{
    /// <summary>
    /// The descriptor classes the server may send, by name: every game data record of Intersect.Core.
    /// </summary>
    private static readonly Dictionary<string, Type> DescriptorTypes = typeof(IntersectPacket).Assembly.GetTypes()
        .Where(type => !type.IsAbstract && type.BaseType is { IsGenericType: true } parent && parent.GetGenericTypeDefinition() == typeof(DatabaseObject<>))
        .GroupBy(type => type.Name)
        .ToDictionary(group => group.Key, group => group.First());

    /// <summary>
    /// The game's settings, the key of its resources' vault, and its data.
    /// </summary>
    private static void RegisterGameData()
    {
        On<ConfigPacket>(packet => Options.LoadFromServer(packet.Config));
        On<CleDesRessourcesPacket>(packet => Coffre.PoserLaCleDuJeu(packet.Cle));
        On<GameObjectPacket>(OnGameObjects);
    }

    /// <summary>
    /// Each descriptor read from its JSON into the lookup of its class, where the game's code
    /// finds it by id.
    /// </summary>
    private static void OnGameObjects(GameObjectPacket packet)
    {
        if (!DescriptorTypes.TryGetValue(packet.Type ?? string.Empty, out var type))
        {
            ApplicationContext.Context.Value?.Logger.LogWarning("game data of an unknown kind: {Kind}", packet.Type);
            return;
        }

        var lookup = type.BaseType!.GetProperty("Lookup")!.GetValue(null)!;
        var set = lookup.GetType().GetMethod("Set")!;
        foreach (var json in packet.Objects ?? [])
        {
            if (JsonConvert.DeserializeObject(json, type) is IDatabaseObject descriptor)
            {
                set.Invoke(lookup, [descriptor.Id, descriptor]);
            }
        }
    }
}
