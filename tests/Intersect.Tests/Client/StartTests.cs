/*
 * Checks how the client reads a trial delay from its command line: Delay runs
 * Program.ApplyTrialDelay for a host and its arguments, then reads the delay this left in
 * HeritageDelaiDEssai.Ms.
 */
using Intersect.Client;
using Intersect.Network;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Intersect.Tests.Client;

[Collection(nameof(HeritageDelaiDEssai))]
public class StartTests
{
    private static int Delay(string host, params string[] args)
    {
        Program.ApplyTrialDelay(args, host, NullLogger.Instance);

        return HeritageDelaiDEssai.Ms;
    }

    [Fact]
    public void TrialDelayIsKeptRefusedOrClampedFromTheCommandLine()
    {
        Assert.Equal(120, Delay("127.0.0.1", "--delai-essai", "120"));
        // A 3 ms request is refused outright rather than raised, and a host that is not a loopback
        // name gets zero whatever was asked.
        Assert.Equal(0, Delay("127.0.0.1", "--delai-essai", "3"));
        Assert.Equal(HeritageDelaiDEssai.PlafondMs, Delay("localhost", "--delai-essai", "500"));
        Assert.Equal(0, Delay("serveur.distant", "--delai-essai", "120"));
    }
}
