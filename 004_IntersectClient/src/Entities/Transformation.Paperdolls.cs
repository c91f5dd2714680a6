namespace Intersect.Client.Entities;

/// <summary>
/// What the paperdolls ask of the forms, while Transformation.cs waits out of the build: whether a
/// character keeps them, and the texture its body is drawn with. It repeats Transformation's own
/// KeepsPaperdolls and TextureNameFor; this file goes when Transformation.cs enters the build.
/// </summary>
public static partial class Transformation
{
    /// <summary>
    /// Whether the character keeps his paperdolls: only while the form shown is his own effigy.
    /// </summary>
    public static bool KeepsPaperdolls(Entity entity) => IsOwnForm(entity.Sprite, entity.TransformedSprite);

    /// <summary>
    /// The texture the body is drawn with: the form, except for Kaioken on his own effigy, which
    /// keeps his own sprite.
    /// </summary>
    public static string TextureNameFor(string sprite, string? transformed)
    {
        if (string.IsNullOrEmpty(transformed))
        {
            return sprite;
        }

        if (!IsKaioken(transformed) || !IsOwnForm(sprite, transformed))
        {
            return transformed;
        }

        return sprite;
    }

    /// <summary>
    /// Whether a form is his own effigy, matched by name: the form's file is named after his sprite
    /// followed by an underscore.
    /// </summary>
    private static bool IsOwnForm(string sprite, string? transformed)
    {
        if (string.IsNullOrEmpty(sprite) || string.IsNullOrEmpty(transformed))
        {
            return false;
        }

        var mortal = Path.GetFileNameWithoutExtension(sprite);
        var god = Path.GetFileNameWithoutExtension(transformed);

        return god.StartsWith($"{mortal}_", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsKaioken(string? form) => form?.Contains("kaioken", StringComparison.OrdinalIgnoreCase) == true;
}
