// STAND-IN: this is not the game server, which is not part of this project. It is a small console
// program that lets the client be played on this machine: LiteNetLib on 127.0.0.1 at the port of
// the client's settings (004_IntersectClient/resources/config.json), the packet codec of
// Intersect.Network and the packet classes of Intersect.Core. Accounts and characters live in
// memory while it runs; the game data comes from GameData.json beside it. It answers each request
// with the packet the client expects, computed from the request and that data, and sends the
// server-initiated packets when the client asks in its own way (the request that opens a window,
// walking onto a tile or NPC the data names, or a command typed in the chat). It plays no game rules
// beyond what an answer needs, and it never sends a resource key.

using Intersect.Core;

using Microsoft.Extensions.Logging;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Intersect.Server;

public static class Program
{
    public const string ClientSettings = "../../004_IntersectClient/resources/config.json";

    public const string DataFile = "GameData.json";

    public static int Main(string[] args)
    {
        using var loggerFactory = LoggerFactory.Create(builder => builder.AddSimpleConsole(options => options.SingleLine = true));
        var logger = loggerFactory.CreateLogger("Intersect.Server");
        ApplicationContext.Context.Value = new ServerContext(logger);

        var settings = args.Length > 0 ? args[0] : ClientSettings;
        var port = File.Exists(settings) ? JObject.Parse(File.ReadAllText(settings)).Value<int?>("Port") ?? 5400 : 5400;
        var data = GameData.Load(args.Length > 1 ? args[1] : DataFile);

        // The stand-in answers the password resets, its console standing for the mail. The settings
        // the data names (the equipment slots the client knows...) replace the defaults.
        Options.Instance.SmtpValid = true;
        if (data.Raw("Options") is { } options)
        {
            JsonConvert.PopulateObject(options.ToString(), Options.Instance, new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
        }

        using var server = new GameServer("127.0.0.1", port, data, logger);
        if (!server.Start())
        {
            logger.LogError("port {Port} on 127.0.0.1 could not be bound", port);
            return 1;
        }

        logger.LogInformation("stand-in server listening on 127.0.0.1:{Port}; Ctrl+C stops it", port);
        var running = true;
        Console.CancelKeyPress += (_, eventArgs) =>
        {
            eventArgs.Cancel = true;
            running = false;
        };

        while (running)
        {
            server.Update();
            Thread.Sleep(10);
        }

        return 0;
    }

    private sealed record ServerContext(ILogger Logger) : IApplicationContext;
}
