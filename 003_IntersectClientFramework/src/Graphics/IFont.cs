using Intersect.Client.Framework.Content;

namespace Intersect.Client.Framework.Graphics;

/// <summary>A typeface loaded from the resources, drawn and measured by the renderer at a size.</summary>
public interface IFont : IAsset
{
    /// <summary>The sizes the font is drawn at, in ascending order.</summary>
    IReadOnlyList<int> SupportedSizes { get; }
}
