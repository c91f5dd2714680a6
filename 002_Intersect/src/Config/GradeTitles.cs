/*
 * Maps a grade number to a title id taken from one of two fixed six-entry lists, Police or
 * RubanRouge.
 */
namespace Intersect.Config;

public static class GradeTitles
{
    public static readonly Guid[] Police =
    [
        Guid.Parse("5E1C7A20-8B3D-4F61-9C2E-7D4A1B6E3F01"),
        Guid.Parse("5E1C7A20-8B3D-4F61-9C2E-7D4A1B6E3F02"),
        Guid.Parse("5E1C7A20-8B3D-4F61-9C2E-7D4A1B6E3F03"),
        Guid.Parse("5E1C7A20-8B3D-4F61-9C2E-7D4A1B6E3F04"),
        Guid.Parse("5E1C7A20-8B3D-4F61-9C2E-7D4A1B6E3F05"),
        Guid.Parse("5E1C7A20-8B3D-4F61-9C2E-7D4A1B6E3F06"),
    ];

    public static readonly Guid[] RubanRouge =
    [
        Guid.Parse("5E1C7A20-8B3D-4F61-9C2E-7D4A1B6E3F11"),
        Guid.Parse("5E1C7A20-8B3D-4F61-9C2E-7D4A1B6E3F12"),
        Guid.Parse("5E1C7A20-8B3D-4F61-9C2E-7D4A1B6E3F13"),
        Guid.Parse("5E1C7A20-8B3D-4F61-9C2E-7D4A1B6E3F14"),
        Guid.Parse("5E1C7A20-8B3D-4F61-9C2E-7D4A1B6E3F15"),
        Guid.Parse("5E1C7A20-8B3D-4F61-9C2E-7D4A1B6E3F16"),
    ];

    /// <summary>
    /// Grades are zero-based: grade 0 gives the first id and 5 the last, while negative grades or
    /// grades of 6 and above give Guid.Empty.
    /// </summary>
    public static Guid PoliceTitle(int grade) => grade >= 0 && grade < Police.Length ? Police[grade] : Guid.Empty;

    /// <summary>
    /// Uses the same bounds as PoliceTitle.
    /// </summary>
    public static Guid RibbonTitle(int grade) => grade >= 0 && grade < RubanRouge.Length ? RubanRouge[grade] : Guid.Empty;
}
