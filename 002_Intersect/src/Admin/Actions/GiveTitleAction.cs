/*
 * Carries a give-title admin request with a name, a title id and a Remove flag, serialized by
 * MessagePack at keys 1 to 4.
 */
using MessagePack;

namespace Intersect.Admin.Actions;


[MessagePackObject]
public class GiveTitleAction : AdminAction
{

    public GiveTitleAction()
    {
    }

    public GiveTitleAction(string name, Guid titleId, bool remove) : this()
    {
        Name = name;
        TitleId = titleId;
        Remove = remove;
    }

    /// <summary>
    /// Renumbering a key moves that value to a different slot in the serialized data.
    /// </summary>
    [Key(1)] public override Intersect.Enums.AdminAction Action { get; } = Intersect.Enums.AdminAction.GiveTitle;

    [Key(2)] public string Name { get; set; }

    [Key(3)] public Guid TitleId { get; set; }

    [Key(4)] public bool Remove { get; set; }
}
