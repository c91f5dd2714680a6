using System.Globalization;
using System.Text.RegularExpressions;

namespace Intersect.Localization;

/// <summary>
/// An interface text, which may hold numbered holes ({00}, {01}...) filled by
/// <see cref="ToString(object[])"/>.
/// </summary>
public class LocalizedString
{
    private readonly string _value;

    public LocalizedString(string value)
    {
        _value = value ?? string.Empty;
    }

    /// <summary>How many different holes the text holds.</summary>
    public int ArgumentCount =>
        Trous().Matches(_value.Replace("{{", string.Empty).Replace("}}", string.Empty))
            .Select(trou => int.Parse(trou.Groups[1].Value, CultureInfo.InvariantCulture))
            .Distinct()
            .Count();

    /// <summary>No text stays no text: a null string, which the windows tell from an empty one.</summary>
    public static implicit operator string(LocalizedString? str) => str?._value;

    public static explicit operator LocalizedString(string str) => new(str);

    public override string ToString() => _value;

    /// <summary>The text with its holes filled by the arguments, in order.</summary>
    public string ToString(params object?[] args) =>
        args == null || args.Length == 0 ? _value : string.Format(CultureInfo.CurrentCulture, _value, args);

    private static readonly Regex TrouRegex = new(@"\{(\d+)(?:,[^{}:]*)?(?::[^{}]*)?\}", RegexOptions.Compiled);

    private static Regex Trous() => TrouRegex;
}
