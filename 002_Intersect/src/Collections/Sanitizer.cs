namespace Intersect.Collections;

/// <summary>
/// Brings a packet's fields back into their legal range and records each field it changed, under
/// the field's name.
/// </summary>
public class Sanitizer
{
    public Dictionary<string, SanitizedValue<object>> Sanitized { get; } = new();

    /// <summary>The value held between minimum and maximum.</summary>
    public T Clamp<T>(string name, T value, T minimum, T maximum) where T : IComparable<T>
    {
        var result = value.CompareTo(minimum) < 0 ? minimum : value.CompareTo(maximum) > 0 ? maximum : value;
        return Record(name, value, result);
    }

    /// <summary>The value, or the floor when the value is below it.</summary>
    public T Maximum<T>(string name, T value, T floor) where T : IComparable<T> =>
        Record(name, value, value.CompareTo(floor) < 0 ? floor : value);

    /// <summary>The expected value, recording the field when it held another one.</summary>
    public T Is<T>(string name, T value, T expected) => Record(name, value, expected);

    private T Record<T>(string name, T before, T after)
    {
        if (!EqualityComparer<T>.Default.Equals(before, after))
        {
            Sanitized[name] = new SanitizedValue<object>(before!, after!);
        }

        return after;
    }
}
