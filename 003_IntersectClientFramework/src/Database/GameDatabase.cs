using System.Globalization;

namespace Intersect.Client.Framework.Database;

/// <summary>
/// The player's settings and preferences, kept on this computer: named values the windows save and read back,
/// and the settings below, loaded and saved together.
/// </summary>
public abstract class GameDatabase
{
    public bool ShowBlood { get; set; } = true;

    public bool CameraEffects { get; set; } = true;

    public bool PresenceDiscord { get; set; } = true;

    public bool ModePerformances { get; set; }

    /// <summary>True once the advice to turn on <see cref="ModePerformances"/> has been shown.</summary>
    public bool ConseilDePerformancesDonne { get; set; }

    public bool FullScreen { get; set; }

    /// <summary>The music's volume, from 0 to 100.</summary>
    public int MusicVolume { get; set; } = 25;

    /// <summary>The sounds' volume, from 0 to 100.</summary>
    public int SoundVolume { get; set; } = 25;

    public abstract bool HasPreference(string key);

    /// <summary>The saved value, or an empty string when none is saved.</summary>
    public abstract string LoadPreference(string key);

    public abstract void SavePreference<T>(string key, T value);

    /// <summary>Reads the settings; those never saved keep their defaults.</summary>
    public virtual void LoadPreferences()
    {
        ShowBlood = Lire(nameof(ShowBlood), ShowBlood);
        CameraEffects = Lire(nameof(CameraEffects), CameraEffects);
        PresenceDiscord = Lire(nameof(PresenceDiscord), PresenceDiscord);
        ModePerformances = Lire(nameof(ModePerformances), ModePerformances);
        ConseilDePerformancesDonne = Lire(nameof(ConseilDePerformancesDonne), ConseilDePerformancesDonne);
        FullScreen = Lire(nameof(FullScreen), FullScreen);
        MusicVolume = Lire(nameof(MusicVolume), MusicVolume);
        SoundVolume = Lire(nameof(SoundVolume), SoundVolume);
    }

    public virtual void SavePreferences()
    {
        SavePreference(nameof(ShowBlood), ShowBlood);
        SavePreference(nameof(CameraEffects), CameraEffects);
        SavePreference(nameof(PresenceDiscord), PresenceDiscord);
        SavePreference(nameof(ModePerformances), ModePerformances);
        SavePreference(nameof(ConseilDePerformancesDonne), ConseilDePerformancesDonne);
        SavePreference(nameof(FullScreen), FullScreen);
        SavePreference(nameof(MusicVolume), MusicVolume);
        SavePreference(nameof(SoundVolume), SoundVolume);
    }

    /// <summary>A saved setting, or its default when it is absent or unreadable.</summary>
    protected T Lire<T>(string key, T defaut) where T : IParsable<T>
    {
        return HasPreference(key) && T.TryParse(LoadPreference(key), CultureInfo.InvariantCulture, out var valeur) ? valeur : defaut;
    }
}
