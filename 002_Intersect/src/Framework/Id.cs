using MessagePack;

namespace Intersect.Framework;

/// <summary>
/// The id of an object of type <typeparamref name="T"/>: a <see cref="System.Guid"/> that says what it names.
/// </summary>
[MessagePackObject]
public readonly struct Id<T> : IEquatable<Id<T>>
{
    [SerializationConstructor]
    public Id(Guid guid)
    {
        Guid = guid;
    }

    [Key(0)]
    public Guid Guid { get; }

    public bool Equals(Id<T> other) => Guid == other.Guid;

    public override bool Equals(object? obj) => obj is Id<T> other && Equals(other);

    public override int GetHashCode() => Guid.GetHashCode();

    public override string ToString() => Guid.ToString();
}
