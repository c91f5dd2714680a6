namespace Intersect.Client.Framework.Content;

/// <summary>The families of textures, each read from its own folder of the resources.</summary>
public enum TextureType
{
    Tileset,
    Item,
    Entity,
    Spell,
    Animation,
    Face,
    Image,
    Paperdoll,
    Gui,
    Misc,

    /// <summary>A texture named by its path under the resources folder rather than by a family.</summary>
    RawImage,
}
