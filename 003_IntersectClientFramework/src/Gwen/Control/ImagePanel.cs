using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.Gwen.Skin.Texturing;

namespace Intersect.Client.Framework.Gwen.Control;

/// <summary>
/// A texture stretched over the control, tinted by <see cref="RenderColor"/>: the whole texture, a
/// part of it, or a nine-patch that keeps its borders.
/// </summary>
public class ImagePanel : Base
{
    private IGameTexture? _texture;

    private string? _textureFilename;

    private Rectangle? _textureRect;

    public ImagePanel(Base? parent, string? name = null) : base(parent, name)
    {
    }

    public IGameTexture? Texture
    {
        get => _texture;
        set
        {
            _texture = value;
            _textureFilename = value?.Name;
        }
    }

    /// <summary>The name of the texture, loaded from the interface textures when set.</summary>
    public string? TextureFilename
    {
        get => _textureFilename;
        set
        {
            _texture = string.IsNullOrEmpty(value) ? null : GameContentManager.Current?.GetTexture(TextureType.Gui, value);
            _textureFilename = value;
        }
    }

    public Color RenderColor { get; set; } = Color.White;

    /// <summary>When set, the texture is drawn as a nine-patch with these borders.</summary>
    public Margin? TextureNinePatchMargin { get; set; }

    /// <summary>Draws only this part of the texture, in texels, and takes its size.</summary>
    public void SetTextureRect(int x, int y, int width, int height)
    {
        _textureRect = new Rectangle(x, y, width, height);
        SetSize(width, height);
    }

    protected override void Render(Skin.Base skin)
    {
        base.Render(skin);
        if (_texture is not { } texture || texture.Width <= 0 || texture.Height <= 0)
        {
            return;
        }

        var source = _textureRect ?? new Rectangle(0, 0, texture.Width, texture.Height);
        if (TextureNinePatchMargin is { } margin)
        {
            new Bordered(texture, source.X, source.Y, source.Width, source.Height, margin)
                .Draw(skin.Renderer, RenderBounds, RenderColor);
            return;
        }

        skin.Renderer.DrawTexturedRect(
            texture,
            RenderBounds,
            RenderColor,
            source.X / (float)texture.Width,
            source.Y / (float)texture.Height,
            (source.X + source.Width) / (float)texture.Width,
            (source.Y + source.Height) / (float)texture.Height
        );
    }
}
