using Intersect.Client.Framework.Gwen;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Input;
using Intersect.Client.Framework.Gwen.Skin;
using Base = Intersect.Client.Framework.Gwen.Control.Base;
using Intersect.Framework.Core;

namespace Intersect.Client.Interface.Game;

/// <summary>
/// The popup that opens above an action-bar slot. It draws its own plate and a notch pointing at the slot,
/// refreshes its rows while it stays open, and flips below the slot when there is no room above.
/// Its content is <see cref="Content"/>, a single <see cref="DropdownPanel"/> that draws the whole popup at once.
/// </summary>
public abstract class AnchoredMenu : Framework.Gwen.Control.Menu
{
    private const int Gap = 20;
    private const int GapBelow = 6;
    private const long RefreshMs = 500;

    private Base? _anchor;
    private Base? _lastAnchor;
    private long _closedOnAnchorAt;
    private long _nextRefresh;

    private bool _above = true;

    protected AnchoredMenu(Canvas? gameCanvas, string name, string title, int minimumWidth) : base(gameCanvas, name)
    {
        IsHidden = true;
        IconMarginDisabled = true;
        Padding = Padding.Zero;
        Overflow = OverflowBehavior.TransparentChildren;
        ClearChildren(false);
        Content = new DropdownPanel(this, "Content")
        {
            Title = title.ToUpperInvariant(),
            HeaderHeight = 30,
            RowHeight = 42,
            MinimumWidth = minimumWidth,
        };
    }

    protected DropdownPanel Content { get; }

    /// <summary>The rows shown for the open anchor's slot — built when the popup opens and refreshed while it stays open.</summary>
    protected abstract IEnumerable<DropdownRow>? BuildRows();

    /// <summary>
    /// Opens the popup for the given slot, or closes it if it is already shown.
    /// </summary>
    public void ToggleHidden(Base target)
    {
        if (target == null)
        {
            return;
        }

        if (!IsHidden)
        {
            Close();
            _closedOnAnchorAt = 0;
            return;
        }

        // A click on the slot that has just closed this popup must not reopen it straight away.
        if (ReferenceEquals(target, _lastAnchor) && Timing.Global.Milliseconds - _closedOnAnchorAt < 1500)
        {
            _closedOnAnchorAt = 0;
            return;
        }

        _anchor = target;
        Refresh();
        Open(Pos.None);
        // The popup is moved to the origin first so that Anchor always sees a position that
        // differs and reapplies the placement.
        SetPosition(0, 0);
        Anchor();
    }

    public override void Close()
    {
        if (!IsHidden && _anchor != null && ReferenceEquals(InputHandler.HoveredControl, _anchor))
        {
            // The close is stamped only when the pointer is over the slot, which is when the
            // slot's own click may come next and call ToggleHidden.
            _closedOnAnchorAt = Timing.Global.Milliseconds;
        }

        _lastAnchor = _anchor;
        _anchor = null;
        base.Close();
    }

    public override void Think()
    {
        base.Think();

        if (!IsHidden && Timing.Global.Milliseconds >= _nextRefresh)
        {
            Refresh();
        }
    }

    /// <summary>
    /// The popup is placed by <see cref="Anchor"/> relative to the slot that opened it, so the base positioning is skipped.
    /// </summary>
    protected override void OnPositioningBeforeOpen()
    {
    }

    protected override void Render(Framework.Gwen.Skin.Base skin)
    {
    }

    protected override void RenderUnder(Framework.Gwen.Skin.Base skin)
    {
        DropdownPanel.DrawPlate(skin.Renderer, Width, Height);
    }

    protected override void RenderOver(Framework.Gwen.Skin.Base skin)
    {
        base.RenderOver(skin);

        // No notch is drawn when the popup sits below the slot, since the notch is drawn at the
        // bottom edge.
        if (_anchor is not { } anchor || !_above)
        {
            return;
        }

        var notchX = anchor.ToCanvas(new Point(anchor.Width / 2, 0)).X - X;
        // The notch stays at least 16 from either edge, and the Max keeps the range valid when the
        // popup is narrower than 32.
        DropdownPanel.DrawNotch(skin.Renderer, int.Clamp(notchX, 16, int.Max(16, Width - 16)), Height);
    }

    protected override void Layout(Framework.Gwen.Skin.Base skin)
    {
        base.Layout(skin);
        // Each layout places the popup again, so it follows the slot when the popup's size or the
        // slot moves.
        Anchor();
    }

    private void Refresh()
    {
        _nextRefresh = Timing.Global.Milliseconds + RefreshMs;
        Content.SetRows(BuildRows());

        var size = Content.Fit();
        // The size is set only when it changes, so the refresh every 500 ms does not force a
        // layout with each tick.
        if (Width != size.X || Height != size.Y)
        {
            SetSize(size.X, size.Y);
        }
    }

    /// <summary>
    /// Places the popup above the slot, lifted by <see cref="Gap"/> and kept inside the canvas horizontally,
    /// flipping below with <see cref="GapBelow"/> only when there is no room above.
    /// </summary>
    private void Anchor()
    {
        if (_anchor is not { } anchor || IsHidden)
        {
            return;
        }

        var anchorOrigin = anchor.ToCanvas(new Point(0, 0));
        var x = anchorOrigin.X + (anchor.Width / 2) - (Width / 2);
        var y = anchorOrigin.Y - Height - Gap;
        _above = true;

        if (Canvas is { } canvas)
        {
            // The Max keeps the upper bound at least 4, so a popup wider than the canvas pins to x
            // = 4 and does not throw.
            x = int.Clamp(
                x,
                4,
                int.Max(4, ((Base)canvas).Width - Width - 4)
            );
        }

        // The flip only checks the top of the canvas, so a popup below the slot can still run past
        // the bottom edge.
        if (y < 0)
        {
            y = anchorOrigin.Y + anchor.Height + GapBelow;
            _above = false;
        }

        if (X != x || Y != y)
        {
            SetPosition(x, y);
        }
    }
}
