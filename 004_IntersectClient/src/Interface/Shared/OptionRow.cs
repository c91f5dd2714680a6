using Intersect.Client.Framework.Input;

using Base = Intersect.Client.Framework.Gwen.Control.Base;

namespace Intersect.Client.Interface.Shared;

/// <summary>
/// One setting: a label and an optional help line under it, with the control at the far right
/// of the row. A row applies the moment its value changes and waits for no button; the rows
/// whose change costs more carry a marker beside their label.
/// </summary>
internal sealed class OptionRow
{
    /// <summary>
    /// A section heading, a pair's header, or a setting drawn as a toggle, segments, slider,
    /// combo, key chips or a pair of switches.
    /// </summary>
    public OptionRowKind Kind { get; init; }

    /// <summary>The help line under the label; for a pair header, the second switch's name.</summary>
    public string? Help { get; init; }

    /// <summary>Whether the row carries the marker that its change is costly.</summary>
    public bool AppliesOnConfirm { get; init; }

    /// <summary>
    /// Why the row cannot be used, or null when it can.
    /// </summary>
    public Func<string?>? Unavailable { get; init; }

    /// <summary>
    /// Toggle and first pair switch; when absent the switch reads as off.
    /// </summary>
    public Func<bool>? Get { get; init; }
    public Action<bool>? Set { get; init; }

    /// <summary>A pair's second switch.</summary>
    public Func<bool>? GetSecond { get; init; }

    public Action<bool>? SetSecond { get; init; }

    /// <summary>
    /// Zero-based index into Choices; when absent no segment is drawn as chosen.
    /// </summary>
    public Func<int>? GetChoice { get; init; }
    public Action<int>? SetChoice { get; init; }

    /// <summary>
    /// The control a keys row binds; its chips read the primary on the left and the secondary
    /// on the right.
    /// </summary>
    public Control KeyControl { get; init; }

    /// <summary>The colour of the point drawn at the row's left, if it carries one.</summary>
    public Color? Dot { get; init; }

    /// <summary>
    /// Only segments rows read it; an empty array draws just a six-pixel plate with nothing to
    /// pick.
    /// </summary>
    public string[] Choices { get; init; } = [];

    /// <summary>The row's height.</summary>
    public int Height { get; init; } = 36;

    /// <summary>
    /// The control placed at the row's right edge.
    /// </summary>
    public Base? Widget { get; init; }
    /// <summary>
    /// Pixel width given to Widget by PlaceWidgets.
    /// </summary>
    public int WidgetWidth { get; init; }

    /// <summary>What the slider's value reads as, at the right of the row.</summary>
    public Func<string?>? Value { get; init; }

    /// <summary>Where the values that exist sit along the slider's own minimum-to-maximum span.</summary>
    public Func<double[]?>? Notches { get; init; }

    public string Label { get; init; } = string.Empty;

    /// <summary>Set by <see cref="OptionsSheet.SetRows"/>.</summary>
    internal int Top { get; set; }

    /// <summary>Set by <see cref="OptionsSheet.SetRows"/>.</summary>
    internal bool RuleBelow { get; set; }
}
