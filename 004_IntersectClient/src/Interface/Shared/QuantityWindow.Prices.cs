/*
 * Updates the total and, for the wallet currency, the balance after the trade. It caches a
 * "quantity:owned" key in _shownPrices, so the labels are rewritten only when either value
 * changes. RefreshState resets that key to force a rewrite, and Think calls this every frame.
 */
using Intersect.Client.Framework.Gwen;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Control.EventArguments;
using Intersect.Client.Interface.Game;
using Intersect.Framework.Core.GameObjects.Items;

namespace Intersect.Client.Interface.Shared;

public sealed partial class QuantityWindow : WindowControl
{
    /// <summary>
    /// Re-reads the wallet and the total against the quantity, and refreshes the figures when either has changed.
    /// </summary>
    private void RefreshPrices()
    {
        var pricing = _pricing;
        if (pricing == null || _totalAmount == null)
        {
            return;
        }

        var owned = Owned(pricing.Currency);
        var key = $"{_quantity}:{owned}";
        if (key == _shownPrices)
        {
            return;
        }

        _shownPrices = key;
        var total = (long)pricing.UnitPrice * Math.Max(0, _quantity);
        _totalAmount.Text = MarketWindow.FormatAmount(total);

        if (_balanceAmount == null)
        {
            return;
        }

        // Earning adds the total to the amount owned, and spending subtracts it. With 100 owned
        // and a 150 purchase, left is −50: it is shown as 0, in Alert.
        var left = pricing.Earning ? owned + total : owned - total;
        _balanceAmount.Text = MarketWindow.FormatAmount(Math.Max(0, left));

        var shortfall = left < 0;
        _balanceAmount.SetTextColor(shortfall ? Alert : Muted);
        _totalAmount.SetTextColor(shortfall ? Alert : Gold);
    }
}
