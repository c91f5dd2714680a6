/*
 * Uploads an image to the graphics card the first time it is needed. The first read of Width,
 * Height or Texture calls Load. Load opens the stream delegate if one was given, otherwise the
 * path through Coffre, and decodes it. If there is no source or the decode fails, it uses a
 * transparent 1×1 texture instead. Width and Height at -1 mean "not loaded", and Dispose resets
 * them so that the next read loads again.
 */
using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.Graphics;
using Intersect.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Xna.Framework.Graphics;
using XnaColor = Microsoft.Xna.Framework.Color;

namespace Intersect.Client.MonoGame.Graphics;

/// <summary>
/// A texture on the graphics card: read from its PNG on first use, or made from pixels. A PNG
/// that does not decode becomes a blank placeholder of one pixel, so that the frame goes on.
/// </summary>
public class MonoTexture : IGameTexture
{
    private readonly MonoRenderer _renderer;

    private readonly string? _path;

    private readonly Func<Stream>? _source;

    private Texture2D? _texture;

    /// <summary>
    /// A value of -1 makes the Width and Height getters call Load; Dispose sets it back to -1.
    /// </summary>
    private int _width = -1;

    private int _height = -1;

    public MonoTexture(MonoRenderer renderer, string name, string? path, Func<Stream>? source = null)
    {
        _renderer = renderer;
        Name = name;
        _path = path;
        _source = source;
    }

    public MonoTexture(MonoRenderer renderer, string name, Texture2D texture, Func<Stream>? source = null)
    {
        _renderer = renderer;
        Name = name;
        _source = source;
        _texture = texture;
        // The sizes are taken now, so no Load runs until Dispose clears them.
        _width = texture.Width;
        _height = texture.Height;
    }

    public string Name { get; }

    public int Width
    {
        get
        {
            if (_width < 0)
            {
                Load();
            }

            return _width;
        }
    }

    public int Height
    {
        get
        {
            if (_height < 0)
            {
                Load();
            }

            return _height;
        }
    }

    public AtlasReference? AtlasReference => null;

    public Texture2D? Texture
    {
        get
        {
            if (_texture == null)
            {
                Load();
            }

            return _texture;
        }
    }

    public object? GetTexture() => Texture;

    /// <summary>The PNG the texture was read from, or null for a texture made in memory.</summary>
    public Stream? OuvrirSource()
    {
        // The stream delegate wins over the path; with neither, or with a path Coffre lacks, the
        // result is null and Load falls back to the blank texture.
        if (_source != null)
        {
            return _source();
        }

        return _path != null && Coffre.Existe(_path) ? Coffre.Ouvrir(_path) : null;
    }

    public bool TryGetPixels(out Color[] pixels)
    {
        pixels = [];

        if (Texture is not { } texture)
        {
            return false;
        }

        // One colour per pixel; for example, a 32×16 texture gives 512 entries.
        var data = new XnaColor[texture.Width * texture.Height];
        texture.GetData(data);
        pixels = new Color[data.Length];

        for (var i = 0; i < data.Length; i++)
        {
            // The colour is rebuilt with its channels passed in the order A, R, G, B.
            pixels[i] = new Color(data[i].A, data[i].R, data[i].G, data[i].B);
        }

        return true;
    }

    /// <summary>Replaces the pixels (RGBA, row after row) of a texture of the same size.</summary>
    public bool Replace(byte[] rgba)
    {
        // Reading Texture loads it if needed. The length must match exactly: a 32×16 texture needs
        // 2048 bytes, and anything else returns false with no change.
        if (Texture is not { } texture || rgba.Length != texture.Width * texture.Height * 4)
        {
            return false;
        }

        texture.SetData(rgba);
        _renderer.CountUpload();

        return true;
    }

    public void Dispose()
    {
        _texture?.Dispose();
        _texture = null;
        _width = _height = -1;
    }

    public override string ToString() => Name;

    private void Load()
    {
        try
        {
            using var stream = OuvrirSource();
            _texture = stream == null ? null : Texture2D.FromStream(_renderer.GraphicsDevice, stream);
        }
        catch (Exception exception)
        {
            ApplicationContext.Context.Value?.Logger.LogWarning(exception, "Image illisible : {Image}", _path ?? Name);
            _texture = null;
        }

        // A missing source and a failed decode both end here, so Texture is never null after Load.
        _texture ??= Blank(_renderer.GraphicsDevice);
        _renderer.CountUpload();
        _renderer.CountTexture();
        _width = _texture.Width;
        _height = _texture.Height;
    }

    internal static Texture2D Blank(GraphicsDevice device)
    {
        var blank = new Texture2D(device, 1, 1);
        blank.SetData([XnaColor.Transparent]);

        return blank;
    }
}
