using Microsoft.Extensions.Logging;

namespace Intersect.Core;

/// <summary>What the running program offers to the code it runs: its logger.</summary>
public interface IApplicationContext
{
    ILogger Logger { get; }
}

/// <summary>The running program's context, set once at start.</summary>
public static class ApplicationContext
{
    public static readonly ContextHolder Context = new();

    public sealed class ContextHolder
    {
        public IApplicationContext? Value { get; set; }
    }
}
