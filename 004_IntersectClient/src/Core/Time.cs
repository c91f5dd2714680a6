namespace Intersect.Client.Core;

/// <summary>
/// The world's clock: it runs <see cref="Vitesse"/> times faster than real time, from the real
/// clock that every player shares, so that all see the same hour and the same day.
/// </summary>
public static class Time
{
    /// <summary>World hours per real hour: a world day lasts two real hours.</summary>
    public static double Vitesse { get; set; } = 12;

    /// <summary>The world's date and hour now.</summary>
    public static DateTime TempsDuJeu => DuJeu(DateTime.UtcNow);

    /// <summary>The world's hour now, 0 to 24.</summary>
    public static float HeureDuJour => (float)TempsDuJeu.TimeOfDay.TotalHours;

    /// <summary>The world's date and hour at a real instant.</summary>
    public static DateTime DuJeu(DateTime utc) => DateTime.UnixEpoch.AddDays((utc - DateTime.UnixEpoch).TotalDays * Vitesse);
}
