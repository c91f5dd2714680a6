using Intersect.Core;
using Intersect.Network;

using Microsoft.Extensions.Logging;

namespace Intersect.Client.Networking;

/// <summary>
/// Takes each packet the server sends, on the game loop, to the handling registered for its type.
/// The handlings live in the partial files by what they set.
/// </summary>
public static partial class PacketHandler
{
    private static readonly Dictionary<Type, Action<IntersectPacket>> Handlers = [];

    static PacketHandler()
    {
        RegisterGameData();
        RegisterGlobals();
        RegisterWorld();
        RegisterMaps();
        RegisterCombat();
        RegisterLife();
        RegisterInterface();
        RegisterKi();
        RegisterSocial();
        RegisterCharacter();
        RegisterWorldUi();
        RegisterEvents();
    }

    /// <summary>The combat's packets (PacketHandler.Combat.cs), once its files are in the build.</summary>
    static partial void RegisterCombat();

    /// <summary>The world's life's packets: harvesting, crafting, professions, dungeons, houses (PacketHandler.Life.cs).</summary>
    static partial void RegisterLife();

    /// <summary>The interface's packets (PacketHandler.Interface.cs), once its files are in the build.</summary>
    static partial void RegisterInterface();

    /// <summary>The packets of the player's own windows and HUD (PacketHandler.Character.cs).</summary>
    static partial void RegisterCharacter();

    /// <summary>Ce que le serveur dit du ki, du vol, de l'esquive et du sprint (PacketHandler.Ki.cs).</summary>
    static partial void RegisterKi();

    /// <summary>The chat, the rankings, the trade and the social windows (PacketHandler.Social.cs).</summary>
    static partial void RegisterSocial();

    /// <summary>The world's windows: shops, the law, detention, the world boss (PacketHandler.Monde.cs).</summary>
    static partial void RegisterWorldUi();

    /// <summary>The map events' dialogues and holds (PacketHandler.Events.cs).</summary>
    static partial void RegisterEvents();

    private static void On<T>(Action<T> handler) where T : IntersectPacket => Handlers[typeof(T)] = packet => handler((T)packet);

    public static void HandlePacket(IntersectPacket packet)
    {
        if (Handlers.TryGetValue(packet.GetType(), out var handler))
        {
            handler(packet);
            return;
        }

        ApplicationContext.Context.Value?.Logger.LogDebug("no handling yet for {Packet}", packet.GetType().Name);
    }
}
