using FontStashSharp;
using Intersect.Client.Framework.Graphics;

namespace Intersect.Client.MonoGame.Graphics;

/// <summary>A TTF font, rasterised at each size the text asks for.</summary>
public sealed class MonoFont : IFont
{
    private readonly FontSystem _system;

    private readonly Dictionary<int, DynamicSpriteFont> _sizes = [];

    public MonoFont(string name, byte[] ttf)
    {
        Name = name;
        _system = new FontSystem(new FontSystemSettings { PremultiplyAlpha = false });
        _system.AddFont(ttf);
    }

    public string Name { get; }

    /// <summary>Every size renders: the glyphs are made on demand.</summary>
    public IReadOnlyList<int> SupportedSizes { get; } = Enumerable.Range(6, 67).ToArray();

    public static MonoFont? Of(IFont? font) => font as MonoFont;

    public DynamicSpriteFont At(int size)
    {
        size = Math.Clamp(size, 1, 256);

        if (!_sizes.TryGetValue(size, out var sprite))
        {
            _sizes[size] = sprite = _system.GetFont(size);
        }

        return sprite;
    }

    public override string ToString() => Name;
}
