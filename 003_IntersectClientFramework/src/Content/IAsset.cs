namespace Intersect.Client.Framework.Content;

/// <summary>Something loaded by name from the client's resources.</summary>
public interface IAsset
{
    string Name { get; }
}
