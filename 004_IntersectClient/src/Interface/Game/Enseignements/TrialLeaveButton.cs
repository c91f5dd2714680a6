/*
 * A clickable red hollow button that TrialHud places beside the trial panel. A left click plays a
 * sound and opens a danger-styled confirmation card, and only confirming sends the trial-leave
 * packet.
 */
namespace Intersect.Client.Interface.Game.Enseignements;

using Intersect.Client.Core;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Input;
using Intersect.Client.Interface.Game.Housing;
using Intersect.Client.Interface.Game.Techniques;
using Intersect.Client.Interface.Shared;
using Intersect.Client.Localization;
using Intersect.Client.Networking;
using Skin = Intersect.Client.Framework.Gwen.Skin.Base;

/// <summary>
/// The trial's leave control: a red hollow button, because this one ends the attempt.
/// Drawn only while a trial is running; asks before sending.
/// </summary>
internal sealed class TrialLeaveButton : Base
{

    public TrialLeaveButton(Canvas canvas) : base(canvas, nameof(TrialLeaveButton))
    {
        // Unlike the HUD that owns it, this control takes mouse input so it can be clicked.
        MouseInputEnabled = true;
        KeyboardInputEnabled = false;
        IsHidden = true;
    }

    protected override bool ShouldClip => false;

    /// <summary>
    /// TrialHud calls this on every render frame, so bounds are reset only when the rectangle
    /// actually differs.
    /// </summary>
    public void Place(Framework.GenericClasses.Rectangle rect)
    {
        if (rect.X != X || rect.Y != Y || rect.Width != Width || rect.Height != Height)
        {
            SetBounds(rect.X, rect.Y, rect.Width, rect.Height);
        }
    }

    protected override void Render(Skin skin)
    {
        base.Render(skin);
        // The parent is needed to compute the same design scale as the HUD. Without one, nothing
        // is drawn.
        if (IsHidden || Parent is not { } parent)
        {
            return;
        }

        var d = CharteScreen.Design.For(parent.Width, parent.Height);
        // Drawn in the button's own coordinates, filling its bounds. The hover state changes its
        // look.
        HouseArt.Hollow(
            skin.Renderer, d, new Framework.GenericClasses.Rectangle(0, 0, Width, Height),
            Strings.TrialHud.Leave.ToString(), IsHovered, 1f, TechniqueArt.Red
        );
    }

    protected override void OnMouseClicked(MouseButton mouseButton, Point mousePosition, bool userAction = true)
    {
        base.OnMouseClicked(mouseButton, mousePosition, userAction);
        // Only the left button leads on. Other buttons still reach the base handler first.
        if (mouseButton != MouseButton.Left)
        {
            return;
        }

        Audio.AddGameSound("menu_click.wav", false);
        // If the trial has already been cleared when clicked, the heading falls back to an empty
        // string.
        ConfirmCardWindow.Open(
            new ConfirmCardRequest
            {
                Title = Strings.TrialHud.Leave.ToString(),
                Heading = MasterTrial.Current?.Name ?? string.Empty,
                Prompt = Strings.TrialHud.LeavePrompt.ToString(),
                Detail = Strings.TrialHud.LeaveDetail.ToString(),
                ConfirmLabel = Strings.TrialHud.Leave.ToString(),
                CancelLabel = Strings.TrialHud.Continue.ToString(),
                Danger = true,
                ShowMe = true,
            },
            PacketSender.SendTeachingTrialLeave
        );
    }

}
