/*
 * Checks that JsonDatabase writes preferences and settings to its file and reads them back into a
 * second instance, and how it treats a file it can't read. Each test gets its own temporary
 * directory, which Dispose deletes with everything in it.
 */
using Intersect.Client.Framework.Database;
using Xunit;

namespace Intersect.Tests.Framework;

public sealed class PreferencesTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a fresh temporary subdirectory
    /// and its own file.
    /// </summary>
    private readonly string _file = Path.Combine(Directory.CreateTempSubdirectory("h003-prefs").FullName, JsonDatabase.FileName);

    public void Dispose() => Directory.Delete(Path.GetDirectoryName(_file)!, true);

    [Fact]
    public void PreferencesAndSettingsComeBackFromTheFile()
    {
        var database = new JsonDatabase(_file);
        database.SavePreference<string>("Langue", "de");
        database.ModePerformances = true;
        database.ShowBlood = false;
        database.MusicVolume = 60;
        database.SavePreferences();

        // A second instance on the same path proves the values come from the file and not from the
        // first object.
        var relue = new JsonDatabase(_file);
        relue.LoadPreferences();

        Assert.Equal("de", relue.LoadPreference("Langue"));
        Assert.True(relue.ModePerformances);
        Assert.False(relue.ShowBlood);
        Assert.Equal(60, relue.MusicVolume);
        // CameraEffects was never set, so this reads its default, which is true.
        Assert.True(relue.CameraEffects);
        Assert.False(relue.HasPreference("Absente"));
        // An absent key reads as an empty string.
        Assert.Equal(string.Empty, relue.LoadPreference("Absente"));
    }

    [Fact]
    public void AnUnreadableFileThrowsAndAnUnreadableSettingKeepsItsDefault()
    {
        File.WriteAllText(_file, "{ pas du json");
        // Broken JSON makes the read throw, and any exception type is accepted.
        Assert.ThrowsAny<Exception>(() => new JsonDatabase(_file).LoadPreference("Langue"));

        // The JSON is valid but has text where a number belongs, so the setting keeps its default
        // of 25.
        File.WriteAllText(_file, "{ \"SoundVolume\": \"fort\" }");
        var database = new JsonDatabase(_file);
        database.LoadPreferences();
        Assert.Equal(25, database.SoundVolume);
    }
}
