using System.Globalization;

namespace Intersect.Client.Framework.Gwen.Control;

/// <summary>A text box that takes digits only, read as a number.</summary>
public class TextBoxNumeric : TextBox
{
    public TextBoxNumeric(Base? parent, string? name = null) : base(parent, name)
    {
        SetText("0", false);
    }

    /// <summary>The number typed; 0 while the box is empty.</summary>
    public double Value =>
        double.TryParse(Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0;

    public void SetValue(double value, bool doEvents = true) =>
        SetText(value.ToString(CultureInfo.InvariantCulture), doEvents);

    protected override bool IsTextAllowed(string text, int position) =>
        text.All(char.IsAsciiDigit) && base.IsTextAllowed(text, position);
}
