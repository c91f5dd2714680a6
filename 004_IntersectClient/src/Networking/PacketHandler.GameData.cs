using Galvoria.Paquets;

using Intersect.Client.Framework.File_Management;
using Intersect.Client.Localization;
using Intersect.Core;
using Intersect.Enums;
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
    /// The kind of record each descriptor class is, for the translation of the kinds it translates.
    /// </summary>
    private static readonly Dictionary<string, GameObjectType> RecordKinds = new()
    {
        ["AnimationDescriptor"] = GameObjectType.Animation,
        ["ClassDescriptor"] = GameObjectType.Class,
        ["ItemDescriptor"] = GameObjectType.Item,
        ["NPCDescriptor"] = GameObjectType.Npc,
        ["ProjectileDescriptor"] = GameObjectType.Projectile,
        ["QuestDescriptor"] = GameObjectType.Quest,
        ["ResourceDescriptor"] = GameObjectType.Resource,
        ["SpellDescriptor"] = GameObjectType.Spell,
        ["CraftingTableDescriptor"] = GameObjectType.CraftTables,
        ["CraftingRecipeDescriptor"] = GameObjectType.Crafts,
        ["MapDescriptor"] = GameObjectType.Map,
        ["EventDescriptor"] = GameObjectType.Event,
        ["TilesetDescriptor"] = GameObjectType.Tileset,
    };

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
    /// Each descriptor read from its JSON, its texts put in the player's language (a record of a
    /// known kind as that kind says, any other as an object), into the lookup of its class, where
    /// the game's code finds it by id.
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
                if (RecordKinds.TryGetValue(type.Name, out var kind))
                {
                    Traduction.Fiche(kind, descriptor);
                }
                else
                {
                    Traduction.Objet(descriptor);
                }

                set.Invoke(lookup, [descriptor.Id, descriptor]);
            }
        }
    }
}
