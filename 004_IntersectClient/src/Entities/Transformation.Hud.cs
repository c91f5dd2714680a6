namespace Intersect.Client.Entities;

/// <summary>
/// The one question the HUD's colours ask of the forms, while Transformation.cs waits out of the
/// build: whether a sprite is an Ultra form. It repeats Transformation.IsUltra; this file goes when
/// Transformation.cs enters the build.
/// </summary>
public static partial class Transformation
{
    internal static bool IsUltraForm(string? form) =>
        form != null &&
        (Path.GetFileNameWithoutExtension(form).EndsWith("_ui", StringComparison.OrdinalIgnoreCase) ||
         form.Contains("ultra", StringComparison.OrdinalIgnoreCase));
}
