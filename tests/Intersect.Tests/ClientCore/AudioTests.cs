/*
 * Points the client at an empty resources folder and a logger that records lines. It then asks for
 * one missing sound as a game sound and as a map sound, and expects null from both with a single
 * logged line between them. The finally block puts back every static setting the test replaced.
 */
using Intersect.Client.Core;
using Intersect.Client.General;
using Intersect.Client.MonoGame.File_Management;
using Intersect.Configuration;
using Intersect.Core;
using Microsoft.Extensions.Logging;
using Xunit;

namespace Intersect.Tests.ClientCore;

[Collection(ClientCoreCollection.Name)]
public class AudioTests
{
    [Fact]
    public void AMissingSoundIsReportedOnceAndPlaysNothing()
    {
        var folder = Directory.CreateTempSubdirectory();
        var resources = ClientConfiguration.ResourcesDirectory;
        var context = ApplicationContext.Context.Value;
        var logger = new Recorder();

        try
        {
            ClientConfiguration.ResourcesDirectory = folder.FullName;
            ApplicationContext.Context.Value = new Context(logger);
            Globals.ContentManager = new MonoContentManager(null);

            Assert.Null(Audio.AddGameSound("hcore_absent.wav", false));
            Assert.Null(Audio.AddMapSound("hcore_absent.wav", 3, 4, Guid.NewGuid(), false, 0, 10));

            // Single counts across both calls, so the second request for the same file is not
            // logged again.
            Assert.Single(logger.Lines, line => line.Contains("hcore_absent.wav"));
        }
        finally
        {
            ClientConfiguration.ResourcesDirectory = resources;
            ApplicationContext.Context.Value = context;
            Globals.ContentManager = null;
            folder.Delete(true);
        }
    }

    /// <summary>
    /// Minimal application context whose only job is to hand Audio the recording logger.
    /// </summary>
    private sealed record Context(ILogger Logger) : IApplicationContext;

    private sealed class Recorder : ILogger
    {
        public List<string> Lines { get; } = [];

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        /// <summary>
        /// Stores each message already formatted, so the test can match on its text.
        /// </summary>
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) =>
            Lines.Add(formatter(state, exception));
    }
}
