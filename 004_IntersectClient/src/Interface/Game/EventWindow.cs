using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.Gwen;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Input;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.General;
using Intersect.Client.Networking;

namespace Intersect.Client.Interface.Game;

/// <summary>
/// The window of an event's dialogue (<see cref="General.Globals.EventDialogs"/>), the one on screen:
/// the first dialogue's face and prompt, and its answers as buttons. Keys 1 to 4 pick an answer,
/// Enter (or closing the window) goes on when there are none; the answer goes to the server and
/// the next dialogue, if any, takes its place.
/// </summary>
public sealed class EventWindow : WindowControl
{
    private const int WindowWidth = 460;

    private const int FaceSize = 64;

    private const int PromptHeight = 84;

    private const int OptionHeight = 28;

    private readonly ImagePanel _face;

    private readonly Label _prompt;

    private readonly Button[] _options = new Button[4];

    private EventDialog? _shown;

    public EventWindow(Base parent) : base(parent, string.Empty, false, nameof(EventWindow))
    {
        DisableResizing();
        InnerPanelPadding = new Padding(8, 8, 8, 8);
        _face = new ImagePanel(this, "EventFace") { Dock = Pos.Left, Margin = new Margin(0, 0, 8, 0) };
        _face.SetSize(FaceSize, FaceSize);
        _prompt = new Label(this, "EventPrompt") { Dock = Pos.Top, WrappingBehavior = WrappingBehavior.Wrapped, AutoSizeToContents = false };
        _prompt.SetSize(WindowWidth - 16, PromptHeight);
        for (var index = 0; index < _options.Length; index++)
        {
            var option = (byte)(index + 1);
            var button = new Button(this, $"EventOption{option}") { Dock = Pos.Top, Margin = new Margin(0, 4, 0, 0) };
            button.SetSize(WindowWidth - 16, OptionHeight);
            button.Clicked += (_, _) => Answer(option);
            _options[index] = button;
        }

        Hide();
        Current = this;
    }

    /// <summary>The event window while it exists.</summary>
    public static EventWindow? Current { get; private set; }

    /// <summary>Shows the first dialogue waiting, or hides the window when none waits.</summary>
    public void Refresh()
    {
        _shown = Globals.EventDialogs.FirstOrDefault();
        if (_shown is not { } dialogue)
        {
            Hide();
            return;
        }

        var face = string.IsNullOrWhiteSpace(dialogue.Face) ? null : Globals.ContentManager?.GetTexture(TextureType.Face, dialogue.Face);
        _face.Texture = face;
        _face.IsHidden = face == null;
        _prompt.SetText(dialogue.Prompt);
        var shownOptions = 0;
        for (var index = 0; index < _options.Length; index++)
        {
            var text = index < dialogue.Options.Length ? dialogue.Options[index] : null;
            _options[index].IsHidden = string.IsNullOrEmpty(text);
            _options[index].SetText(text);
            shownOptions += string.IsNullOrEmpty(text) ? 0 : 1;
        }

        IsClosable = !HasOptions;
        SetSize(WindowWidth, TitleBarBounds.Height + 16 + PromptHeight + shownOptions * (OptionHeight + 4));
        if (Parent is { } parent)
        {
            SetPosition((parent.Width - Width) / 2, parent.Height - Height - 120);
        }

        Show();
        BringToFront();
        Focus();
    }

    /// <summary>Each frame: the window keeps the keyboard while it waits for an answer.</summary>
    public void Update()
    {
        if (!IsHidden && _shown != null && InputHandler.KeyboardFocus == null)
        {
            Focus();
        }
    }

    private bool HasOptions => _shown?.Options.Any(option => !string.IsNullOrEmpty(option)) == true;

    /// <summary>Answers the dialogue shown: an option (1 to 4) it offers, or 0 when it offers none.</summary>
    public void Answer(byte option)
    {
        if (_shown is not { } dialogue ||
            (option == 0 ? HasOptions : option > dialogue.Options.Length || string.IsNullOrEmpty(dialogue.Options[option - 1])))
        {
            return;
        }

        PacketSender.SendEventResponse(dialogue.EventId, option);
        Globals.EventDialogs.Remove(dialogue);
        Blur();
        Hide();
        Refresh();
    }

    /// <summary>Closing goes on from a dialogue with no answers; one with answers waits for its answer.</summary>
    public override void Close()
    {
        if (_shown != null)
        {
            Answer(0);
            return;
        }

        base.Close();
    }

    /// <summary>The answer keys are the window's while a dialogue is shown, used or not.</summary>
    protected override bool OnKeyPressed(Keys key, bool down)
    {
        byte? option = key switch
        {
            Keys.D1 or Keys.NumPad1 => 1,
            Keys.D2 or Keys.NumPad2 => 2,
            Keys.D3 or Keys.NumPad3 => 3,
            Keys.D4 or Keys.NumPad4 => 4,
            Keys.Return => 0,
            _ => null,
        };
        if (option is not { } answer || _shown == null)
        {
            return base.OnKeyPressed(key, down);
        }

        if (down)
        {
            Answer(answer);
        }

        return true;
    }

    protected override void Dispose(bool disposing)
    {
        if (Current == this)
        {
            Current = null;
        }

        base.Dispose(disposing);
    }
}
