/*
 * Keeps a double between the minimum and maximum and moves a knob along a horizontal track to show
 * it. Every change goes through SetValue, which holds the value in the range, snaps it to a notch
 * and raises ValueChanged. Layout then places the knob from the value. A drag moves the knob
 * first, and the SliderBar keeps it between 0 and Travel. Its Dragged event reads the knob's X
 * back as a value, and the Invalidate that follows lets Layout pull the knob onto that value's
 * place. A left click on the track sets the value straight from the pointer.
 */
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.Gwen.Control.EventArguments;
using Intersect.Client.Framework.Gwen.ControlInternal;
using Intersect.Client.Framework.Input;

namespace Intersect.Client.Framework.Gwen.Control;

/// <summary>
/// A horizontal slider: a knob dragged along a track, or sent where the track is clicked, gives a
/// value between <see cref="Minimum"/> and <see cref="Maximum"/>, on notches when it snaps to them.
/// </summary>
public class Slider : Base
{
    /// <summary>
    /// The knob; its X, from 0 to Travel, is the one link between a drag and the value.
    /// </summary>
    private readonly SliderBar _bar;

    private double _minimum;

    private double _maximum = 1;

    private double _value;

    /// <summary>
    /// Loaded once, from BackgroundImageName, when the name is set, so Render does no lookup.
    /// </summary>
    private IGameTexture? _background;

    private string? _backgroundImageName;

    public Slider(Base? parent, string? name = null) : base(parent, name)
    {
        // The knob is made 10 by 20 to match this 20-unit height, so it spans the track from top
        // to bottom.
        SetSize(100, 20);
        _bar = new SliderBar(this);
        _bar.Dragged += (_, _) => OnBarMoved();
        DraggerSize = new Point(10, 20);
    }

    public event GwenEventHandler<ValueChangedEventArgs<double>>? ValueChanged;

    public double Minimum
    {
        get => _minimum;
        set => SetRange(value, _maximum);
    }

    public double Maximum
    {
        get => _maximum;
        set => SetRange(_minimum, value);
    }

    public double Value
    {
        get => _value;
        set => SetValue(value);
    }

    /// <summary>How many steps the track is cut in, for the marks and the snapping; 0 for none.</summary>
    public int NotchCount { get; set; } = 5;

    public bool SnapToNotches { get; set; } = true;

    public Point DraggerSize
    {
        get => new(_bar.Width, _bar.Height);
        set
        {
            _bar.SetSize(value.X, value.Y);
            Invalidate();
        }
    }

    /// <summary>The name of the track's texture in the interface textures.</summary>
    public string? BackgroundImageName
    {
        get => _backgroundImageName;
        set
        {
            _backgroundImageName = value;
            // An empty name clears the texture; a missing content manager also leaves it null.
            _background = string.IsNullOrEmpty(value)
                ? null
                : GameContentManager.Current?.GetTexture(TextureType.Gui, value);
        }
    }

    public void SetDraggerImage(IGameTexture? texture, ComponentState state) => _bar.SetStateTexture(state, texture);

    public void SetRange(double minimum, double maximum)
    {
        _minimum = minimum;
        _maximum = maximum;
        // The current value is run again through the clamp and snap of the new range, so this may
        // raise ValueChanged.
        SetValue(_value);
        Invalidate();
    }

    /// <summary>Sets the value, held in the range and snapped, and raises <see cref="ValueChanged"/> when it changed.</summary>
    public void SetValue(double value, bool forceUpdate = false)
    {
        // Minimum may be set above Maximum; ordering the bounds first keeps Math.Clamp from
        // throwing on a reversed range.
        var low = Math.Min(_minimum, _maximum);
        var high = Math.Max(_minimum, _maximum);
        value = Snap(Math.Clamp(value, low, high));
        // Exact comparison; forceUpdate raises the event even when the value stayed the same.
        if (value.Equals(_value) && !forceUpdate)
        {
            return;
        }

        var old = _value;
        _value = value;
        Invalidate();
        ValueChanged?.Invoke(this, new ValueChangedEventArgs<double>(value, old));
    }

    private double Snap(double value)
    {
        if (!SnapToNotches || NotchCount <= 0 || _maximum.Equals(_minimum))
        {
            return value;
        }

        // With range 0 to 1 and 5 notches the step is 0.2, so 0.33 becomes 0 + round(1.65) × 0.2 =
        // 0.4.
        var step = (_maximum - _minimum) / NotchCount;
        return _minimum + Math.Round((value - _minimum) / step) * step;
    }

    /// <summary>
    /// The room the knob's left edge can move in; Width 100 and a 10-wide knob give 90.
    /// </summary>
    private int Travel => Math.Max(0, Width - _bar.Width);

    /// <summary>
    /// With Travel 90 and a range of 0 to 1, a knob at X 45 reads as 0.5; a zero Travel gives the
    /// minimum.
    /// </summary>
    private double ValueAt(int barX) =>
        Travel == 0 ? _minimum : _minimum + (_maximum - _minimum) * Math.Clamp(barX / (double)Travel, 0, 1);

    private void OnBarMoved()
    {
        if (!IsDisabled)
        {
            SetValue(ValueAt(_bar.X));
        }

        // The knob goes back to the value's place, a notch when it snaps.
        Invalidate();
    }

    protected override void Layout(Skin.Base skin)
    {
        base.Layout(skin);
        // Value 0.4 in 0 to 1 with Travel 90 puts the knob at X 36, centred vertically.
        var ratio = _maximum.Equals(_minimum) ? 0 : (_value - _minimum) / (_maximum - _minimum);
        _bar.SetPosition((int)Math.Round(Travel * Math.Clamp(ratio, 0, 1)), (Height - _bar.Height) / 2);
    }

    /// <summary>A click on the track sends the knob there.</summary>
    protected override void OnMouseDown(MouseButton mouseButton, Point mousePosition, bool userAction = true)
    {
        base.OnMouseDown(mouseButton, mousePosition, userAction);
        if (mouseButton != MouseButton.Left || IsDisabled)
        {
            return;
        }

        // Half the knob's width is taken off so that the knob's centre, not its left edge, lands
        // under the pointer.
        SetValue(ValueAt(CanvasPosToLocal(mousePosition).X - _bar.Width / 2));
    }

    protected override void Render(Skin.Base skin)
    {
        base.Render(skin);
        var renderer = skin.Renderer;
        if (_background != null)
        {
            renderer.DrawTexturedRect(_background, RenderBounds, Color.White);
            return;
        }

        // A name whose texture was not found draws nothing here, not the plain track.
        if (_backgroundImageName != null || !ShouldDrawBackground)
        {
            return;
        }

        renderer.DrawColor = skin.BorderColor;
        // The line starts half a knob in and runs Travel long, so it joins the knob's centre at
        // either end.
        renderer.DrawFilledRect(new Rectangle(_bar.Width / 2, Height / 2 - 1, Travel, 2));
        // NotchCount 5 draws 6 marks; with Travel 90 and a 10-wide knob they fall at 5, 23, 41,
        // 59, 77 and 95.
        for (var notch = 0; notch <= NotchCount && NotchCount > 0; notch++)
        {
            renderer.DrawFilledRect(new Rectangle(_bar.Width / 2 + Travel * notch / NotchCount, Height / 2 + 3, 1, 3));
        }
    }

    /// <summary>The knob of a slider, kept to its track.</summary>
    private sealed class SliderBar : Thumb
    {
        public SliderBar(Slider slider) : base(slider, "SliderBar")
        {
        }

        protected override ComponentState State => Parent?.IsDisabled == true ? ComponentState.Disabled : base.State;

        protected override void MoveTarget(Base target, int x, int y)
        {
            if (Parent is Slider { IsDisabled: false } slider)
            {
                // Only X moves, clamped to the track; while the slider is disabled a drag leaves
                // the knob where it is.
                target.SetPosition(Math.Clamp(x, 0, slider.Travel), target.Y);
            }
        }

        protected override Color BusyColor(Skin.Base skin) => skin.TextColor;
    }
}
