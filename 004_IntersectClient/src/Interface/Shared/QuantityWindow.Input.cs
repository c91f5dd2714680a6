using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen;
using Intersect.Client.Framework.Gwen.Control.EventArguments;

namespace Intersect.Client.Interface.Shared;

public sealed partial class QuantityWindow : WindowControl
{
    /// <summary>Turns the field's text into a quantity, within reach.</summary>
    /// <remarks>
    /// Clamping belongs to <see cref="SetQuantity"/>; the field is rewritten only when what was typed
    /// is out of range. An empty field sets the quantity to zero, which disables the confirm button.
    /// </remarks>
    private void OnFieldEdited()
    {
        if (_syncing)
        {
            return;
        }

        var text = _field.Text ?? string.Empty;
        if (text.Length == 0)
        {
            // Zero is the only value outside 1 to the maximum that the quantity ever holds. It is
            // not clamped, so the field can stay empty while the confirm button is disabled.
            _quantity = 0;
            RefreshState();
            return;
        }

        // The field keeps its own text only when the typed value is already in range. Anything
        // else, including a value too large for long, is clamped and written back. For example,
        // typing 500 with a maximum of 120 shows 120.
        SetQuantity((int)Math.Min(int.MaxValue, long.TryParse(text, out var typed) ? typed : 0), text.Length > 0 && typed >= 1 && typed <= _maximum);
    }

    /// <summary>Displays the quantity on the field, the slider and the fill.</summary>
    /// <param name="quantity">Clamped between 1 and the maximum.</param>
    /// <param name="fromField">The field is left alone (it is the one holding the text being typed).</param>
    private void SetQuantity(int quantity, bool fromField = false, bool fromSlider = false)
    {
        // Every path through this method clamps, so only OnFieldEdited's empty case can leave the
        // quantity at 0.
        _quantity = Math.Clamp(quantity, 1, _maximum);

        // _syncing stops the field's TextChanged and the slider's ValueChanged from coming back
        // here while they are updated. The finally block resets it, even if a handler throws.
        _syncing = true;
        try
        {
            if (!fromField)
            {
                _field.Text = _quantity.ToString();
                _field.CursorPos = _field.TextLength;
                _field.CursorEnd = _field.TextLength;
            }

            if (!fromSlider)
            {
                _slider.SetValue(_quantity);
            }
        }
        finally
        {
            _syncing = false;
        }

        // While dragging, the fill follows the slider's position rather than the rounded quantity.
        _fillRatio = _maximum <= 1 ? 1 : fromSlider ? Math.Clamp((_slider.Value - 1) / (_maximum - 1), 0, 1) : (_quantity - 1D) / (_maximum - 1);

        RefreshState();
    }

    /// <summary>Re-reads every control after a change of quantity.</summary>
    private void RefreshState()
    {
        _minus.IsDisabled = _quantity <= 1;
        _plus.IsDisabled = _quantity >= _maximum;
        _max.IsDisabled = _quantity >= _maximum;

        _confirm.IsDisabled = _quantity < 1 || !CanAfford(_quantity);

        // The fill runs from one rail height at a ratio of 0 to the full content width at a ratio
        // of 1. For example, with the width of 392 and a ratio of 0.5, 10 + 186 = 196.
        var fillWidth = RailHeight + (int)Math.Round((ContentWidth - 2 * RailHeight) * _fillRatio);
        _fill.SetSize(Math.Max(RailHeight, fillWidth + 4), RailHeight);

        // The price cache is reset so that the redraw happens even when the quantity:owned key
        // matches.
        _shownPrices = "?";
        RefreshPrices();
    }
}
