/*
 * Client request to evolve the spell in one slot. It overrides Sanitize so that an incoming Slot
 * value is run through a Sanitizer.
 */
using MessagePack;

using Intersect.Collections;

namespace Intersect.Network.Packets.Client
{

    [MessagePackObject]
    public class EvolveSpellPacket : IntersectPacket
    {
        //Parameterless Constructor for MessagePack
        public EvolveSpellPacket()
        {
        }

        public EvolveSpellPacket(int slot)
        {
            Slot = slot;
        }

        [Key(0)]
        public int Slot { get; set; }

        /// <summary>
        /// Reassigns Slot to the result of sanitizer.Maximum, called with the field name, the
        /// received value and 0. It then returns that sanitizer's Sanitized dictionary.
        /// </summary>
        public override Dictionary<string, SanitizedValue<object>> Sanitize()
        {
            var sanitizer = new Sanitizer();
            Slot = sanitizer.Maximum(nameof(Slot), Slot, 0);
            return sanitizer.Sanitized;
        }
    }
}
