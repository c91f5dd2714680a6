/*
 * Checks that SonsAbsents.Signaler logs a missing sound once per name, ignoring case, and logs
 * nothing for a blank name. The test swaps the global ApplicationContext for a Journal that
 * records every message, then restores the earlier one. That shared state is why the class is in
 * the non-parallel framework collection.
 */
using Intersect.Client.Framework.Audio;
using Intersect.Core;
using Microsoft.Extensions.Logging;
using Xunit;

namespace Intersect.Tests.Framework;

[Collection(FrameworkCollection.Name)]
public sealed class SonsAbsentsTests
{
    [Fact]
    public void AMissingSoundIsReportedOnceWhateverItsCase()
    {
        // A new name on each run ensures no earlier call has already reported it.
        var nom = $"son-{Guid.NewGuid():N}.wav";
        var journal = new Journal();
        var precedent = ApplicationContext.Context.Value;
        ApplicationContext.Context.Value = journal;
        try
        {
            SonsAbsents.Signaler(nom);
            SonsAbsents.Signaler(nom.ToUpperInvariant());
            SonsAbsents.Signaler(" ");
        }
        finally
        {
            // Restored in finally, so a throwing call can't leave the global context pointing at
            // this journal.
            ApplicationContext.Context.Value = precedent;
        }

        Assert.Equal(1, journal.Messages.Count(message => message.Contains(nom, StringComparison.OrdinalIgnoreCase)));
        // Single: neither the upper-case repeat nor the blank name added a message.
        Assert.Single(journal.Messages);
    }

    /// <summary>A logger that keeps its messages, as the application's context.</summary>
    internal sealed class Journal : IApplicationContext, ILogger
    {
        public readonly List<string> Messages = [];

        public ILogger Logger => this;

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        /// <summary>
        /// IsEnabled is always true, so every call of any level lands here and adds its formatted
        /// text.
        /// </summary>
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) =>
            Messages.Add(formatter(state, exception));
    }
}
