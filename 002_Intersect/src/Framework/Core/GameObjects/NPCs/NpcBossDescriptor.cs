using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Intersect.Framework.Core.GameObjects.NPCs
{
    // Section boss d'un PNJ. Désactivée par défaut : les PNJ classiques restent intacts.
    public sealed class NpcBossDescriptor
    {
        /// <summary>
        /// False by default, so a plain NPC ignores the rest of this section.
        /// </summary>
        public bool Enabled { get; set; }

        // En deçà de ce pourcentage de vie le boss s'emporte : ses capacités marquées
        // ne sont tirées qu'à partir de là.
        public int EnrageHealthPercent { get; set; } = 50;

        /// <summary>
        /// Shown without a unit beyond its name; zero by default.
        /// </summary>
        public int GapMs { get; set; }

        public BossVisual Visual { get; set; }

        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<BossAbility> Abilities { get; set; } = new();
    }
}
