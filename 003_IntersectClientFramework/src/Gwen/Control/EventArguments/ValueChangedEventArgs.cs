namespace Intersect.Client.Framework.Gwen.Control.EventArguments;

/// <summary>The new value of a control, as a <see cref="Slider"/> raises it.</summary>
public class ValueChangedEventArgs<TValue> : EventArgs
{
    public ValueChangedEventArgs(TValue value, TValue oldValue)
    {
        Value = value;
        OldValue = oldValue;
    }

    public TValue Value { get; }

    public TValue OldValue { get; }
}
