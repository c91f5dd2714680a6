namespace Intersect.Collections;

/// <summary>A field's value before and after a packet was sanitized.</summary>
public class SanitizedValue<T>
{
    public SanitizedValue(T before, T after)
    {
        Before = before;
        After = after;
    }

    public T Before { get; }

    public T After { get; }
}
