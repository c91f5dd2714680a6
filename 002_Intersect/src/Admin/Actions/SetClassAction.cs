/*
 * Carries a set-class admin request pairing a name with a class id, both serialized by MessagePack
 * at fixed integer keys.
 */
using MessagePack;

namespace Intersect.Admin.Actions;


[MessagePackObject]
public class SetClassAction : AdminAction
{

    public SetClassAction()
    {
    }

    public SetClassAction(string name, Guid classId) : this()
    {
        Name = name;
        ClassId = classId;
    }

    [Key(1)] public override Intersect.Enums.AdminAction Action { get; } = Intersect.Enums.AdminAction.SetClass;

    [Key(2)] public string Name { get; set; }

    [Key(3)] public Guid ClassId { get; set; }

}
