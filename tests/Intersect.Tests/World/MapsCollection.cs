using Xunit;

namespace Intersect.Tests.World;

/// <summary>
/// The map features' tests share the loaded maps, the breakables' states and the resources folder the
/// weather reads: one at a time, alone.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class MapsCollection
{
    public const string Name = "Maps";
}
