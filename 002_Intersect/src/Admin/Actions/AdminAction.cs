namespace Intersect.Admin.Actions;

/// <summary>
/// An action an admin asks the server to carry out; each kind is a subclass that says which
/// <see cref="Intersect.Enums.AdminAction"/> it is.
/// </summary>
public abstract class AdminAction
{
    public abstract Intersect.Enums.AdminAction Action { get; }
}
