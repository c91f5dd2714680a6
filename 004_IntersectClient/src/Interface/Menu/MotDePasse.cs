using Intersect.Client.Framework.Gwen.Control;
using Intersect.Configuration;

namespace Intersect.Client.Interface.Menu;

/// <summary>
/// Password rules shared by the menu forms.
/// </summary>
internal static class MotDePasse
{
    /// <summary>
    /// Minimum number of characters in a password.
    /// </summary>
    public const int Minimum = 8;

    /// <summary>
    /// Whether the password is shorter than <see cref="Minimum"/>; a missing password counts as empty.
    /// </summary>
    public static bool TropCourt(string motDePasse) => (motDePasse?.Length ?? 0) < Minimum;
}
