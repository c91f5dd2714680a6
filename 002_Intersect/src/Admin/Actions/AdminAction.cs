using MessagePack;

namespace Intersect.Admin.Actions;

/// <summary>
/// An action an admin asks the server to carry out; each kind is a subclass that says which
/// <see cref="Intersect.Enums.AdminAction"/> it is.
/// </summary>
public abstract class AdminAction
{
    /// <summary>Key 1, as every action declares it; the serializer reads the key here too.</summary>
    [Key(1)]
    public abstract Intersect.Enums.AdminAction Action { get; }
}
