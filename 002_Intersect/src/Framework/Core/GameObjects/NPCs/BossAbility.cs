/*
 * Holds one boss ability as plain properties: its kind, whether it fires only once enraged, its
 * stun duration and spell, and its damage, timing, size, count and repeat values with nonzero
 * defaults.
 */
using System;

namespace Intersect.Framework.Core.GameObjects.NPCs
{
    // Une capacité d'un boss.
    public sealed class BossAbility
    {
        public BossAbilityKind Kind { get; set; }

        // Tirée seulement une fois le boss emporté.
        public bool EnragedOnly { get; set; }

        public int StunMs { get; set; }

        public Guid StunSpellId { get; set; }

        public int Damage { get; set; } = 50;

        public int CooldownMs { get; set; } = 8000;

        public int TelegraphMs { get; set; } = 1600;

        public int Size { get; set; } = 6;

        public int Count { get; set; } = 3;

        public int Repeat { get; set; } = 1;
    }
}
