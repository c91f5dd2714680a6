using MessagePack;
using Intersect.Framework.Core.GameObjects.Dungeons;
using Intersect.Framework.Core.GameObjects.NPCs;
using Intersect.Network;

namespace Intersect.Network.Packets.Server;

/// <summary>Séquence que va suivre le boss d'une salle de donjon. Annoncée puis répétée chaque cycle,
/// pour préparer les joueurs et faire apparaître le titre du boss.</summary>
[MessagePackObject]
public class DungeonTelegraphPacket : IntersectPacket
{
    public DungeonTelegraphPacket()
    {
    }

    /// <summary>Salle du donjon.</summary>
    [Key(0)]
    public Guid MapId { get; set; }

    /// <summary>Boss concerné.</summary>
    [Key(1)]
    public Guid BossId { get; set; }

    /// <summary>La technique que le boss annonce.</summary>
    [Key(2)]
    public BossAbilityKind Kind { get; set; }

    /// <summary>Temps avant le coup, en ms.</summary>
    [Key(3)]
    public int DurationMs { get; set; }

    /// <summary>Tuiles visées par la forme.</summary>
    [Key(4)]
    public DungeonTelegraphShape[] Shapes { get; set; } = System.Array.Empty<DungeonTelegraphShape>();

    /// <summary>Joueur suivi par une forme « cercle » (volta).</summary>
    [Key(5)]
    public Guid TargetId { get; set; }

    /// <summary>Vrai si le boss immobilise sa cible pendant la séquence (volta).</summary>
    [Key(6)]
    public bool Locked { get; set; }
}

/// <summary>État des donjons pour le joueur.</summary>
[MessagePackObject]
public class DungeonStatusesPacket : IntersectPacket
{
    public DungeonStatusesPacket()
    {
    }

    /// <summary>
    /// The array is stored as given, so passing null would override the empty default.
    /// </summary>
    public DungeonStatusesPacket(DungeonStatusInfo[] statuses)
    {
        Statuses = statuses;
    }

    [Key(0)]
    public DungeonStatusInfo[] Statuses { get; set; } = System.Array.Empty<DungeonStatusInfo>();
}

/// <summary>Chronométrage renvoyé au client quand il a fini une partie de donjon : son temps, son meilleur, et s'il a battu un record.</summary>
[MessagePackObject]
public class DungeonCompletePacket : IntersectPacket
{
    /// <summary>
    /// Keys are not in declaration order: Items is key 11, placed after key 16, and every key must
    /// stay unique.
    /// </summary>
    public DungeonCompletePacket()
    {
    }

    /// <summary>Donjon concerné.</summary>
    [Key(0)]
    public Guid DungeonId { get; set; }

    /// <summary>Temps de cette partie.</summary>
    [Key(1)]
    public int Seconds { get; set; }

    /// <summary>Record actuel du donjon, après cette partie.</summary>
    [Key(2)]
    public int BestSeconds { get; set; }

    /// <summary>Le joueur vient de battre le record.</summary>
    [Key(3)]
    public bool NewRecord { get; set; }

    /// <summary>Vies restantes au moment de la sortie.</summary>
    [Key(4)]
    public int BeansLeft { get; set; }

    /// <summary>Vies au départ de la partie.</summary>
    [Key(5)]
    public int BeansMax { get; set; }

    /// <summary>Monstres vaincus.</summary>
    [Key(6)]
    public int Kills { get; set; }

    /// <summary>Le joueur vient d'ouvrir le coffre.</summary>
    [Key(7)]
    public bool ChestOpened { get; set; }

    /// <summary>Secondes restant avant le prochain coffre, si le joueur a cliqué trop tôt.</summary>
    [Key(8)]
    public long ChestReadyInSeconds { get; set; }

    /// <summary>Zénis obtenus à la fin de cette partie.</summary>
    [Key(9)]
    public long Zeni { get; set; }

    /// <summary>Expérience obtenue à la fin de cette partie.</summary>
    [Key(10)]
    public long Experience { get; set; }

    /// <summary>Surtitre gagné à la fin de cette partie, ou Empty.</summary>
    [Key(12)]
    public Guid TitleId { get; set; }

    /// <summary>La première victoire du joueur sur ce donjon.</summary>
    [Key(13)]
    public bool FirstClear { get; set; }

    /// <summary>Secondes avant l'éjection de la grotte.</summary>
    [Key(14)]
    public int ExitInSeconds { get; set; }

    /// <summary>Difficulté de la partie.</summary>
    [Key(15)]
    public DungeonDifficulty Difficulty { get; set; }

    /// <summary>Taille de l'équipe au départ.</summary>
    [Key(16)]
    public int Players { get; set; }

    /// <summary>Objets remis dans le sac à la fin de la partie.</summary>
    [Key(11)]
    public DungeonLootInfo[] Items { get; set; } = System.Array.Empty<DungeonLootInfo>();

    /// <summary>Succès obtenus pendant cette partie.</summary>
    [Key(17)]
    public DungeonAchievementInfo[] Unlocked { get; set; } = System.Array.Empty<DungeonAchievementInfo>();

    /// <summary>Avancées des défis du donjon, pour le bloc bas droite et le carnet.</summary>
    [Key(18)]
    public DungeonAchievementInfo[] Progress { get; set; } = System.Array.Empty<DungeonAchievementInfo>();

    /// <summary>Expérience gagnée sur les monstres de la partie.</summary>
    [Key(19)]
    public long KillExperience { get; set; }

    /// <summary>Part de l'expérience accordée, en pour cent.</summary>
    [Key(20)]
    public int ExperiencePercent { get; set; } = 100;
}

/// <summary>Réponse envoyée au joueur pour annoncer le résultat de sa clé.</summary>
[MessagePackObject]
public class DungeonResultPacket : IntersectPacket
{
    /// <summary>
    /// The result is kept in the log with the dungeon name, and Amount's meaning depends on Result.
    /// </summary>
    public DungeonResultPacket() { }

    /// <summary>
    /// With the defaults, a result with no name or amount becomes an empty string and zero.
    /// </summary>
    public DungeonResultPacket(DungeonResult result, string name = "", long amount = 0)
    {
        Result = result;
        Name = name;
        Amount = amount;
    }

    [Key(0)]
    public DungeonResult Result { get; set; }

    /// <summary>Nom du donjon, pour le journal.</summary>
    [Key(1)]
    public string Name { get; set; } = string.Empty;

    /// <summary>Félicitation, points d'expérience ou pièces obtenus, selon le résultat.</summary>
    [Key(2)]
    public long Amount { get; set; }
}

/// <summary>Partie en cours sur un donjon, envoyée à l'entrée et à chaque victoire sur une étape.</summary>
[MessagePackObject]
public class DungeonRunPacket : IntersectPacket
{
    /// <summary>
    /// RoomIndex defaults to -1, which is outside the indices of Cleared, so no room is current
    /// before one is set.
    /// </summary>
    public DungeonRunPacket()
    {
    }

    [Key(0)]
    public Guid RunId { get; set; }

    /// <summary>Donjon concerné.</summary>
    [Key(1)]
    public Guid DungeonId { get; set; }

    /// <summary>Index de la salle en cours.</summary>
    [Key(2)]
    public int RoomIndex { get; set; } = -1;

    /// <summary>Une entrée par salle, vrai si on l'a battue.</summary>
    [Key(3)]
    public bool[] Cleared { get; set; } = System.Array.Empty<bool>();

    /// <summary>Vies restantes.</summary>
    [Key(4)]
    public int BeansLeft { get; set; }

    /// <summary>Vies au départ.</summary>
    [Key(5)]
    public int BeansMax { get; set; }

    /// <summary>Temps écoulé depuis le départ.</summary>
    [Key(6)]
    public long ElapsedMs { get; set; }

    /// <summary>Salles encore à franchir.</summary>
    [Key(7)]
    public int Remaining { get; set; }

    /// <summary>Nombre de joueurs dans la partie.</summary>
    [Key(8)]
    public int Players { get; set; }

    /// <summary>Partie terminée, ce paquet sert au recap de fin.</summary>
    [Key(9)]
    public bool Finished { get; set; }

    /// <summary>Difficulté de la partie.</summary>
    [Key(10)]
    public DungeonDifficulty Difficulty { get; set; }
}
