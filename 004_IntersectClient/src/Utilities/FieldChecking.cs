using System.Text.RegularExpressions;

namespace Intersect.Utilities;

/// <summary>The rules a name or an address typed in a form must follow.</summary>
public static class FieldChecking
{
    private static readonly Regex Email = new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.CultureInvariant);

    /// <summary>Whether <paramref name="name"/> is whole and matches <paramref name="pattern"/>; a blank name never is.</summary>
    public static bool IsValidUsername(string? name, string pattern) =>
        !string.IsNullOrWhiteSpace(name) && (string.IsNullOrEmpty(pattern) || Regex.IsMatch(name, pattern, RegexOptions.CultureInvariant));

    /// <summary>Whether <paramref name="email"/> reads as an address: a name, an at sign, a domain with a dot.</summary>
    public static bool IsValidEmail(string? email) => !string.IsNullOrWhiteSpace(email) && Email.IsMatch(email);
}
