using Intersect.Enums;
using Intersect.Network.Packets.Client;
using Intersect.Network.Packets.Server;

namespace Intersect.Server;

/// <summary>
/// The game's windows: what opens each (a command typed in the chat, a tile or an NPC of the data),
/// and the answer to each request made from them.
/// </summary>
public sealed partial class GameServer
{
    private readonly Dictionary<string, (string Help, Action<Session, string> Run)> _commands = new(StringComparer.OrdinalIgnoreCase);

    private void Command(string name, string help, Action<Session, string> run) => _commands[name] = (help, run);

    private void RegisterWindowHandlers()
    {
        Command("aide", "la liste des commandes", (session, _) =>
        {
            foreach (var (name, (help, _)) in _commands.OrderBy(pair => pair.Key))
            {
                Tell(session, help.StartsWith('/') ? help : $"/{name} : {help}");
            }
        });
    }

    /// <summary>
    /// Runs a command: a line typed after /, or what a tile or an entity of the data opens.
    /// </summary>
    public void RunCommand(Session session, string line)
    {
        var parts = line.Trim().Split(' ', 2);
        if (!_commands.TryGetValue(parts[0], out var command))
        {
            Tell(session, $"Commande inconnue : /{parts[0]} (/aide les donne toutes).", ChatMessageType.StatusChannels);
            return;
        }

        command.Run(session, parts.Length > 1 ? parts[1].Trim() : string.Empty);
    }
}
