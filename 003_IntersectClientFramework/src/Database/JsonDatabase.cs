using System.Globalization;
using Intersect.Configuration;
using Newtonsoft.Json;

namespace Intersect.Client.Framework.Database;

/// <summary>The preferences kept in a JSON file of names and values, written at each change.</summary>
public sealed class JsonDatabase(string? path = null) : GameDatabase
{
    public const string FileName = "preferences.json";

    private readonly string _chemin = path ?? Path.Combine(ClientConfiguration.ResourcesDirectory, FileName);

    private Dictionary<string, string>? _valeurs;

    public override bool HasPreference(string key) => Valeurs.ContainsKey(key);

    public override string LoadPreference(string key) => Valeurs.TryGetValue(key, out var valeur) ? valeur : string.Empty;

    public override void SavePreference<T>(string key, T value)
    {
        Valeurs[key] = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;

        var dossier = Path.GetDirectoryName(Path.GetFullPath(_chemin));
        if (!string.IsNullOrEmpty(dossier))
        {
            Directory.CreateDirectory(dossier);
        }

        File.WriteAllText(_chemin, JsonConvert.SerializeObject(Valeurs, Formatting.Indented));
    }

    /// <summary>Read from the file at first use; an absent file holds no preference.</summary>
    private Dictionary<string, string> Valeurs =>
        _valeurs ??= File.Exists(_chemin)
            ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(_chemin)) ?? []
            : [];
}
