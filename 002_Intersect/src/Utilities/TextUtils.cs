namespace Intersect.Utilities;

public static class TextUtils
{
    /// <summary>The word a text field holds when it is meant to be empty.</summary>
    public const string None = "None";

    /// <summary>True for an empty text, blanks, or the word <see cref="None"/> in any case.</summary>
    public static bool IsNone(string? text) =>
        string.IsNullOrWhiteSpace(text) || string.Equals(text.Trim(), None, StringComparison.OrdinalIgnoreCase);
}
