using Newtonsoft.Json;

namespace Intersect.Configuration;

/// <summary>The client's settings, read from config.json in the resources folder.</summary>
public sealed class ClientConfiguration
{
    public const string FileName = "config.json";

    /// <summary>The folder of the client's settings and art, relative to the working directory.</summary>
    public static string ResourcesDirectory { get; set; } = "resources";

    public static ClientConfiguration Instance { get; private set; } = new();

    public string Host { get; set; } = "127.0.0.1";

    public ushort Port { get; set; } = 5400;

    public int MusicFadeTimer { get; set; } = 1500;

    public bool EnableContextMenus { get; set; } = true;

    public List<string> MenuBackground { get; set; } = [];

    /// <summary>Reads the settings file; an absent file leaves the defaults.</summary>
    public static ClientConfiguration Load()
    {
        var path = Path.Combine(ResourcesDirectory, FileName);
        Instance = File.Exists(path)
            ? JsonConvert.DeserializeObject<ClientConfiguration>(File.ReadAllText(path)) ?? new ClientConfiguration()
            : new ClientConfiguration();

        return Instance;
    }
}
