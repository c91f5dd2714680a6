/*
 * Carries a set-level admin request: a name, an int amount and an Absolute flag, serialized by
 * MessagePack at keys 1 to 4.
 */
using MessagePack;

namespace Intersect.Admin.Actions;


[MessagePackObject]
public class SetLevelAction : AdminAction
{
    public SetLevelAction()
    {
    }

    public SetLevelAction(string name, int amount, bool absolute) : this()
    {
        Name = name;
        Amount = amount;
        Absolute = absolute;
    }

    /// <summary>
    /// Get-only with an initializer, so every instance reports SetLevel.
    /// </summary>
    [Key(1)] public override Intersect.Enums.AdminAction Action { get; } = Intersect.Enums.AdminAction.SetLevel;

    [Key(2)] public string Name { get; set; }

    [Key(3)] public int Amount { get; set; }

    [Key(4)] public bool Absolute { get; set; }
}
