using Xunit;

namespace Intersect.Tests.Framework;

/// <summary>Tests of static state (the application context, the vault, the content manager) run alone.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class FrameworkCollection
{
    public const string Name = "Framework";
}
