namespace Intersect.Framework.Core.GameObjects.Dungeons;

public static class DungeonRules
{
    public const int MaxPlayers = 4;

    public const int EntranceRange = 2;

    public const int GroupRange = 8;

    public const int ChestResetHour = 6;

    public const int ExitDelaySeconds = 120;

    public const int DifficultyCount = 3;

    /// <summary>Masque « tous les niveaux de difficulté ».</summary>
    public const byte AllDifficulties = 0b0000_0111;

    /// <summary>PV des monstres selon la taille du groupe, en pourcentage.</summary>
    public static int HealthPercent(DungeonDescriptor dungeon, int players)
    {
        // Solo runs use the dungeon's own percentage, clamped to 10–1000, so a zero or negative
        // setting still leaves monsters at 10%.
        if (players <= 1)
        {
            return System.Math.Clamp(dungeon.SoloHealthPercent, 10, 1000);
        }

        // Two players give exactly 100%, and each player beyond two adds the per-player step. For
        // example, 4 players at 25 give 100 + 2 × 25 = 150%. The result is clamped to 10–1000.
        return System.Math.Clamp(100 + ((players - 2) * dungeon.HealthPercentPerExtraPlayer), 10, 1000);
    }

    /// <summary>PV d'un monstre : le total du groupe, le niveau de difficulté par-dessus.</summary>
    public static int HealthPercent(DungeonDescriptor dungeon, int players, DungeonDifficulty difficulty)
    {
        // The tier percentage scales the group percentage. For example, 150% × 140 / 100 = 210%.
        // The tier value is clamped to 10–1000 first, and the product is clamped to 5–2000.
        // Integer division drops the remainder.
        return System.Math.Clamp(HealthPercent(dungeon, players) * System.Math.Clamp(dungeon.Settings(difficulty).HealthPercent, 10, 1000) / 100, 5, 2000);
    }

    /// <summary>
    /// Out-of-range values are clamped onto a real tier, so anything above Hard maps to Hard's bit
    /// (4) and never to an unused bit.
    /// </summary>
    public static byte Bit(DungeonDifficulty difficulty) => (byte)(1 << System.Math.Clamp((int)difficulty, 0, DifficultyCount - 1));

    /// <summary>Tous les niveaux jusqu'à celui-ci compris.</summary>
    public static byte MaskUpTo(DungeonDifficulty difficulty) => (byte)((1 << System.Math.Clamp((int)difficulty, 0, DifficultyCount - 1) + 1) - 1);

    /// <summary>Facile est toujours ouvert ; chaque niveau ne s'ouvre qu'une fois le précédent terminé.</summary>
    public static bool IsUnlocked(int clearedMask, DungeonDifficulty difficulty) => difficulty == DungeonDifficulty.Easy || ((int)difficulty <= DifficultyCount - 1 && (clearedMask & Bit((DungeonDifficulty)((byte)difficulty - 1U))) != 0);

    /// <summary>Les trois niveaux d'un donjon — niveaux, clefs et gains, tous calés sur
    /// la base du donjon (niveaux, zéni, XP de coffre).</summary>
    public static System.Collections.Generic.List<DungeonDifficultySettings> DefaultDifficulties(DungeonDescriptor dungeon)
    {
        // Des piles rondes : arrondies au multiple de 50 le plus proche.
        static long Round50(double value) => (long)System.Math.Round(value / 50.0) * 50;

        // Beans are clamped to 0–9. The harder tiers use Max(1, beans − 1), so they grant at least
        // 1 bean even when the dungeon's base is 0.
        var beans = System.Math.Clamp(dungeon.Beans, 0, 9);
        return
        [
            new DungeonDifficultySettings
            {
                // Easy keeps the base level range, Normal adds 2 and Hard adds 4. Normal sets no
                // percentages, so it takes the settings type's defaults.
                LevelMin = dungeon.LevelMin,
                LevelMax = dungeon.LevelMax,
                HealthPercent = 70,
                DamagePercent = 70,
                ExperiencePercent = 80,
                Beans = beans,
                ChestZeni = Round50(dungeon.ChestZeni * 0.55),
                ChestExperience = Round50(dungeon.ChestExperience * 0.55),
                EnragedAbilities = DungeonEnragedAbilities.Never,
            },
            new DungeonDifficultySettings
            {
                LevelMin = dungeon.LevelMin + 2,
                LevelMax = dungeon.LevelMax + 2,
                Beans = System.Math.Max(1, beans - 1),
                ChestZeni = dungeon.ChestZeni,
                ChestExperience = dungeon.ChestExperience,
            },
            // Le plus dur : les monstres s'enragent dès le début et leurs coups s'annoncent,
            // pour plus de XP et des coffres mieux garnis.
            new DungeonDifficultySettings
            {
                LevelMin = dungeon.LevelMin + 4,
                LevelMax = dungeon.LevelMax + 4,
                HealthPercent = 140,
                DamagePercent = 130,
                ExperiencePercent = 130,
                Beans = System.Math.Max(1, beans - 1),
                ChestZeni = Round50(dungeon.ChestZeni * 1.65),
                ChestExperience = Round50(dungeon.ChestExperience * 1.65),
                EnragedAbilities = DungeonEnragedAbilities.FromStart,
                TelegraphPercent = 70,
            },
        ];
    }

    /// <summary>Prochaine remise à zéro des coffres d'une entrée, depuis l'instant où elle a été ouverte.</summary>
    public static System.DateTime NextChestReset(System.DateTime openedLocal)
    {
        // The date part keeps the original DateTime's Kind. Opening at 05:00 resets at 06:00 the
        // same day. Opening at 06:00 or later resets at 06:00 the next day.
        var sixAm = openedLocal.Date.AddHours(ChestResetHour);

        return openedLocal < sixAm ? sixAm : sixAm.AddDays(1);
    }
}
