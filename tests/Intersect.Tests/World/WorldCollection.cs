using Xunit;

namespace Intersect.Tests.World;

/// <summary>The world's tests share the loaded maps, the map grid and the entities: one at a time.</summary>
[CollectionDefinition(Name)]
public sealed class WorldCollection
{
    public const string Name = "World";
}
