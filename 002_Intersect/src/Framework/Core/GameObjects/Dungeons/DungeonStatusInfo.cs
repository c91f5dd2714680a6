using MessagePack;

namespace Intersect.Framework.Core.GameObjects.Dungeons;

/// <summary>L'état d'un donjon pour un joueur, affiché à son entrée.</summary>
[MessagePackObject]
public sealed class DungeonStatusInfo
{
    /// <summary>
    /// Key numbers fix the MessagePack layout and do not follow declaration order. Changing a
    /// number breaks clients and servers that still use the old one.
    /// </summary>
    [Key(0)]
    public System.Guid DungeonId { get; set; }

    /// <summary>
    /// This is a countdown in seconds, not a timestamp.
    /// </summary>
    [Key(1)]
    public long ChestReadyInSeconds { get; set; }

    /// <summary>Meilleur temps, niveau par niveau ; 0 tant qu'il n'a pas été joué.</summary>
    [Key(5)]
    public int[] BestByDifficulty { get; set; } = new int[DungeonRules.DifficultyCount];

    /// <summary>Le meilleur temps, tous niveaux confondus.</summary>
    [Key(2)]
    public int BestSeconds { get; set; }

    /// <summary>Meilleur temps d'un niveau.</summary>
    public int BestFor(DungeonDifficulty difficulty) => BestByDifficulty.ElementAtOrDefault((int)difficulty);

    /// <summary>
    /// This counts full runs across all tiers.
    /// </summary>
    [Key(3)]
    public int Completions { get; set; }

    /// <summary>Niveaux de difficulté finis au moins une fois (bits Easy, Normal, Hard).</summary>
    [Key(4)]
    public byte ClearedMask { get; set; }

    /// <summary>
    /// The collections default to empty arrays so readers never receive null from a freshly built
    /// object.
    /// </summary>
    [Key(6)]
    public DungeonAchievementInfo[] Achievements { get; set; } = Array.Empty<DungeonAchievementInfo>();

    /// <summary>Les capacités des monstres, salle par salle.</summary>
    [Key(7)]
    public byte[][] RoomAbilities { get; set; } = Array.Empty<byte[]>();

    /// <summary>Le nom de l'image des monstres, salle par salle.</summary>
    [Key(8)]
    public string[] RoomSprites { get; set; } = Array.Empty<string>();

    /// <summary>Le boss de chaque salle.</summary>
    [Key(9)]
    public string[] RoomBosses { get; set; } = Array.Empty<string>();
}
