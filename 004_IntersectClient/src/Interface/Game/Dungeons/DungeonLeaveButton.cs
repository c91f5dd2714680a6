/*
 * Another control positions the button through Place, which records whether the run is finished
 * and resets the bounds only when the rectangle changes. Render draws a hollow frame scaled from
 * the parent's size, labelled with the first word of the exit or leave text. A left click plays a
 * sound. For a finished run it then sends the leave packet directly. Otherwise it opens a danger
 * confirmation card headed with the current dungeon's name, and confirming that card sends the
 * same packet. The button starts hidden and ignores the keyboard.
 */
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.General;
using Intersect.Client.Interface.Game.DescriptionWindows;
using Intersect.Client.Interface.Game.Housing;
using Intersect.Client.Interface.Game.Techniques;
using static Intersect.Client.Interface.Game.Techniques.CharteScreen;
using Intersect.Client.Interface.Shared;
using Intersect.Client.Localization;
using Intersect.Client.Core;
using Intersect.Client.Framework.Input;
using Intersect.Client.Networking;

namespace Intersect.Client.Interface.Game.Dungeons;

// The exit button shown during a dungeon run: red while the run is still going, gold once it is finished.
// Leaving an unfinished run asks for confirmation first.
internal sealed class DungeonLeaveButton : Base
{
    private bool _finished;

    public DungeonLeaveButton(Canvas canvas) : base(canvas, nameof(DungeonLeaveButton))
    {
        MouseInputEnabled = true;
        KeyboardInputEnabled = false;
        IsHidden = true;
    }

    protected override bool ShouldClip => false;

    public void Place(Rectangle rect, bool finished)
    {
        _finished = finished;
        // Checking each field first skips SetBounds when the rectangle has not changed.
        if (rect.X != X || rect.Y != Y || rect.Width != Width || rect.Height != Height)
        {
            SetBounds(rect.X, rect.Y, rect.Width, rect.Height);
        }
    }

    protected override void Render(Intersect.Client.Framework.Gwen.Skin.Base skin)
    {
        base.Render(skin);

        // Nothing is drawn while hidden or before a parent exists, because the design scale is
        // taken from the parent's size.
        if (IsHidden || Parent is not { } parent)
        {
            return;
        }

        var d = Design.For(parent.Width, parent.Height);
        var box = new Rectangle(0, 0, Width, Height);
        var label = _finished ? Strings.Dungeons.EndExit : Strings.Dungeons.LeaveHint;

        HouseArt.Hollow(skin.Renderer, d, box, WrapLabel(label), IsHovered, 1f,
            _finished ? TechniqueArt.Gold : TechniqueArt.Red);
    }

    // Only the first word of the label is shown on the button.
    private static string WrapLabel(string label)
    {
        var at = label.IndexOf(' ');

        // With no space, or a space at index 0, the label is returned whole. Otherwise only the
        // first word is kept, e.g. "Leave dungeon" becomes "Leave".
        return at > 0 ? label[..at] : label;
    }

    protected override void OnMouseClicked(MouseButton mouseButton, Point mousePosition, bool userAction = true)
    {
        base.OnMouseClicked(mouseButton, mousePosition, userAction);

        // Only the left button acts; the base handler has already run for every button.
        if (mouseButton != MouseButton.Left)
        {
            return;
        }

        Audio.AddGameSound("menu_click.wav", false);

        // A finished run skips the confirmation.
        if (_finished)
        {
            PacketSender.SendDungeonLeave();

            return;
        }

        ConfirmCardWindow.Open(
            new ConfirmCardRequest
            {
                Title = Strings.Dungeons.LeaveTitle,
                Heading = Intersect.Client.Dungeons.Dungeon.Current?.Name ?? string.Empty,
                Prompt = Strings.Dungeons.LeavePrompt,
                Detail = Strings.Dungeons.LeaveDetail,
                ConfirmLabel = Strings.Dungeons.LeaveConfirm,
                CancelLabel = Strings.Dungeons.LeaveCancel,
                Danger = true,
                ShowMe = true,
            },
            PacketSender.SendDungeonLeave
        );
    }
}
