using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Control.EventArguments;
using Intersect.Client.Localization;

namespace Intersect.Client.Interface.Shared;

/// <summary>What an <see cref="InputBox"/> asks the player for.</summary>
public enum InputType
{
    /// <summary>A line of text, confirmed with OK or Enter.</summary>
    TextInput,
}

/// <summary>What the player confirmed in an <see cref="InputBox"/>.</summary>
public sealed class InputSubmissionEvent : EventArgs
{
    public InputSubmissionEvent(object value)
    {
        Value = value;
    }

    /// <summary>The value, of the kind the box asked for.</summary>
    public object Value { get; }

    /// <summary>The text typed in a <see cref="InputType.TextInput"/> box.</summary>
    public sealed record StringSubmissionValue(string? Value);
}

/// <summary>
/// A modal box over the interface: a title, a prompt and a text field, with OK and Cancel. OK (or
/// Enter) hands the text to the caller's handler; either button closes and deletes the box.
/// </summary>
public sealed class InputBox : WindowControl
{
    private const int BoxWidth = 380;
    private const int BoxHeight = 190;

    private readonly TextBox _field;

    private readonly GwenEventHandler<InputSubmissionEvent> _onSubmit;

    public InputBox(string title, string prompt, InputType inputType, GwenEventHandler<InputSubmissionEvent> onSubmit)
        : base(Interface.CurrentInterface?.Root, title, true, nameof(InputBox))
    {
        _onSubmit = onSubmit;
        DeleteOnClose = true;
        DisableResizing();
        if (Parent is { } parent)
        {
            SetBounds((parent.Width - BoxWidth) / 2, (parent.Height - BoxHeight) / 2, BoxWidth, BoxHeight);
        }

        var label = new Label(this, "Prompt") { Text = prompt, WrappingBehavior = WrappingBehavior.Wrap };
        label.SetBounds(12, 8, BoxWidth - 24, 56);
        _field = new TextBox(this, "Field");
        _field.SetBounds(12, 70, BoxWidth - 24, 28);
        _field.SubmitPressed += (_, _) => Submit();

        var okay = new Button(this, "Okay") { Text = Strings.InputBox.Okay };
        okay.SetBounds(BoxWidth - 220, 112, 100, 30);
        okay.Clicked += (_, _) => Submit();
        var cancel = new Button(this, "Cancel") { Text = Strings.InputBox.Cancel };
        cancel.SetBounds(BoxWidth - 112, 112, 100, 30);
        cancel.Clicked += (_, _) => Close();

        Interface.InputBlockingComponents.Add(this);
        _field.Focus();
    }

    /// <summary>The box handed the keyboard gives it to its field.</summary>
    protected override void OnKeyboardFocus() => _field.Focus();

    private void Submit()
    {
        _onSubmit(this, new InputSubmissionEvent(new InputSubmissionEvent.StringSubmissionValue(_field.Text)));
        Close();
    }

    public override void Close()
    {
        Interface.InputBlockingComponents.Remove(this);
        base.Close();
    }
}
