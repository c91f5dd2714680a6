using Intersect.Config;

using Newtonsoft.Json;

namespace Intersect;

/// <summary>
/// The game's settings, as the server sends them when the client connects. Until then
/// <see cref="Instance"/> holds the defaults and <see cref="IsLoaded"/> is false.
/// </summary>
public class Options
{
    public static Options Instance { get; private set; } = new();

    /// <summary>True once the server's settings have been applied.</summary>
    public static bool IsLoaded { get; private set; }

    /// <summary>Applies the settings the server sent, as JSON.</summary>
    public static void LoadFromServer(string json)
    {
        Instance = JsonConvert.DeserializeObject<Options>(json, new JsonSerializerSettings
        {
            ObjectCreationHandling = ObjectCreationHandling.Replace,
        }) ?? new Options();
        IsLoaded = true;
    }

    /// <summary>The settings as JSON, the form the server sends.</summary>
    public static string ToJson(Options options) => JsonConvert.SerializeObject(options);

    public bool BlockClientRegistrations { get; set; }

    public bool SmtpValid { get; set; }

    public MapOptions Map { get; set; } = new();

    public PlayerOptions Player { get; set; } = new();

    public CombatOptions Combat { get; set; } = new();

    public EquipmentOptions Equipment { get; set; } = new();

    public ItemOptions Items { get; set; } = new();

    public PartyOptions Party { get; set; } = new();

    public GuildOptions Guild { get; set; } = new();

    public MarketOptions Market { get; set; } = new();

    public SpriteOptions Sprites { get; set; } = new();

    public BeamOptions Beam { get; set; } = new();

    public CasseOptions Casse { get; set; } = new();

    public FlightOptions Flight { get; set; } = new();

    public KarmaOptions Karma { get; set; } = new();

    public MaitresOptions Maitres { get; set; } = new();

    public RechercheOptions Recherche { get; set; } = new();

    public TransformationOptions Transformation { get; set; } = new();
}
