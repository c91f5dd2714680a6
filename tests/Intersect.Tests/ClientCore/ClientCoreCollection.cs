using Xunit;

namespace Intersect.Tests.ClientCore;

/// <summary>The client core's state is static: its tests run one after another.</summary>
[CollectionDefinition(Name)]
public sealed class ClientCoreCollection
{
    public const string Name = "ClientCore";
}
