/*
 * Sets the application context's logger first, because code such as PacketHandler.HandlePacket
 * reads it through ApplicationContext.Context. It then loads the client configuration, applies the
 * optional trial delay for the configured host, calls CarteGraphique.DemanderLaCartePuissante and
 * runs the game until it exits.
 */
using Intersect.Client.Core;
using Intersect.Client.MonoGame;
using Intersect.Configuration;
using Intersect.Core;
using Intersect.Network;
using Microsoft.Extensions.Logging;

namespace Intersect.Client;

/// <summary>The program's start: settings, logger, the trial delay, then the game loop.</summary>
public static class Program
{
    public const string TrialDelayOption = "--delai-essai";

    [STAThread]
    public static void Main(string[] args)
    {
        using var loggerFactory = LoggerFactory.Create(builder => builder.AddSimpleConsole(options => options.SingleLine = true));
        var logger = loggerFactory.CreateLogger("Intersect.Client");
        ApplicationContext.Context.Value = new ClientContext(logger);

        var configuration = ClientConfiguration.Load();
        ApplyTrialDelay(args, configuration.Host, logger);

        CarteGraphique.DemanderLaCartePuissante();

        using var game = new IntersectGame();
        game.Run();
    }

    /// <summary>Hands the value of <c>--delai-essai N</c>, when given, to <see cref="HeritageDelaiDEssai"/>.</summary>
    public static void ApplyTrialDelay(string[] args, string host, ILogger logger)
    {
        var index = Array.IndexOf(args, TrialDelayOption);
        if (index < 0)
        {
            return;
        }

        // For example, args {"--delai-essai", "500"} give index 0 and hand 500 on. The option as
        // the last argument, or followed by "abc", only logs the warning and startup goes on.
        if (index + 1 >= args.Length || !int.TryParse(args[index + 1], out var milliseconds))
        {
            logger.LogWarning("{Option} attend un nombre de millisecondes", TrialDelayOption);

            return;
        }

        HeritageDelaiDEssai.Demander(milliseconds, host, logger);
    }

    private sealed record ClientContext(ILogger Logger) : IApplicationContext;
}
