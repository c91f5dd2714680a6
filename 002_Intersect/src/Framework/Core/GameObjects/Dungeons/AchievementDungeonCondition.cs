using System;

namespace Intersect.Framework.Core.GameObjects.Dungeons;

    /// <summary>
    /// The dungeon-specific condition of an achievement.
    /// </summary>
    public sealed class AchievementDungeonCondition
    {
        /// <summary>The dungeon the condition applies to.</summary>
        public Guid DungeonId { get; set; }

        /// <summary>The NPC the condition refers to.</summary>
        public Guid NpcId { get; set; }

        /// <summary>The room the condition refers to.</summary>
        public int RoomIndex { get; set; }

        /// <summary>The lowest difficulty at which the condition counts.</summary>
        public DungeonDifficulty MinDifficulty { get; set; }

        /// <summary>
        /// Feat defaults to NpcUntouched, one of the custom feats.
        /// </summary>
        public DungeonFeat Feat { get; set; } = DungeonFeat.NpcUntouched;

        /// <summary>The display name of NpcId as it was when the achievement was authored.</summary>
        public string NpcName { get; set; } = string.Empty;

        /// <summary>The sprite of NpcId as it was when the achievement was authored.</summary>
        public string NpcSprite { get; set; } = string.Empty;

        /// <summary>
        /// Seconds only matters for timed feats; it defaults to one minute.
        /// </summary>
        public int Seconds { get; set; } = 60;
    }
