/*
 * Carries a set-zeni admin request: a name, an amount and an Absolute flag, serialized by
 * MessagePack at keys 1 to 4.
 */
using MessagePack;

namespace Intersect.Admin.Actions;


[MessagePackObject]
public class SetZeniAction : AdminAction
{
    public SetZeniAction()
    {
    }

    /// <summary>
    /// Amount is a long here, unlike the int amounts of the karma and level requests.
    /// </summary>
    public SetZeniAction(string name, long amount, bool absolute) : this()
    {
        Name = name;
        Amount = amount;
        Absolute = absolute;
    }

    [Key(1)] public override Intersect.Enums.AdminAction Action { get; } = Intersect.Enums.AdminAction.SetZeni;

    [Key(2)] public string Name { get; set; }

    [Key(3)] public long Amount { get; set; }

    [Key(4)] public bool Absolute { get; set; }
}
