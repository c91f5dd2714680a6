/*
 * Carries a give-spell admin request with a name, a spell id and a Remove flag, serialized by
 * MessagePack as keyed fields.
 */
using MessagePack;

namespace Intersect.Admin.Actions;


[MessagePackObject]
public class GiveSpellAction : AdminAction
{

    public GiveSpellAction()
    {
    }

    public GiveSpellAction(string name, Guid spellId, bool remove) : this()
    {
        Name = name;
        SpellId = spellId;
        Remove = remove;
    }

    /// <summary>
    /// Get-only, so the action kind stays GiveSpell for every instance.
    /// </summary>
    [Key(1)] public override Intersect.Enums.AdminAction Action { get; } = Intersect.Enums.AdminAction.GiveSpell;

    [Key(2)] public string Name { get; set; }

    [Key(3)] public Guid SpellId { get; set; }

    [Key(4)] public bool Remove { get; set; }
}
