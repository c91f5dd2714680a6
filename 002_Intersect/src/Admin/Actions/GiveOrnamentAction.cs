/*
 * Carries a give-ornament admin request holding a name, an ornament id and a Remove flag, each
 * serialized by MessagePack at its numbered key.
 */
using MessagePack;

namespace Intersect.Admin.Actions;

[MessagePackObject]
public class GiveOrnamentAction : AdminAction
{

    public GiveOrnamentAction()
    {
    }

    /// <summary>
    /// Chains to the empty constructor, then sets the three values.
    /// </summary>
    public GiveOrnamentAction(string name, Guid ornamentId, bool remove) : this()
    {
        Name = name;
        OrnamentId = ornamentId;
        Remove = remove;
    }

    [Key(1)] public override Intersect.Enums.AdminAction Action { get; } = Intersect.Enums.AdminAction.GiveOrnament;

    [Key(2)] public string Name { get; set; }

    [Key(3)] public Guid OrnamentId { get; set; }

    [Key(4)] public bool Remove { get; set; }
}
