/*
 * Runs a three-reel slot machine window. The spin button checks the typed bet against
 * Globals.CasinoMinBet and CasinoMaxBet, starts the reel animation and sends the bet through
 * PacketSender.SendCasinoBet. Each call to Update recolors the reels that are still spinning. Once
 * ShowResult has stored the outcome, Update lands the reels one at a time, moving the state from
 * Spinning through Stopping1 and Stopping2 to Done. ShowFinalResult then re-enables the button and
 * shows the winnings and balance. A negative first reel value marks a failed bet, which turns all
 * reels gray at once.
 */
using System;
using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.Gwen;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Control.EventArguments;
using Intersect.Client.General;
using Intersect.Client.Networking;
using Intersect.Framework.Core;
using Intersect.Framework.Core.GameObjects.Items;
using Intersect.Models;

namespace Intersect.Client.Interface.Game.Casino;

/// <summary>
///     Slot machine client UI: 3 reels with a spin animation.
/// </summary>
public class CasinoWindow : Window
{
    // ---------------------------------------------------------------
    // UI elements
    // ---------------------------------------------------------------
    private readonly Panel[] _reelIcons = new Panel[3];
    /// <summary>
    /// Frames are dark backing squares, and icons sit inset on top of them; only the icons change
    /// color to show a symbol.
    /// </summary>
    private readonly Panel[] _reelFrames = new Panel[3];

    /// <summary>
    /// Null when GameContentManager.Current is null.
    /// </summary>
    private readonly IFont? _defaultFont;
    private readonly Label _resultLabel;
    private readonly Label _balanceLabel;
    private readonly TextBoxNumeric _betInput;
    private readonly Button _spinButton;

    // ---------------------------------------------------------------
    // Animation state
    // ---------------------------------------------------------------
    private enum SpinState
    {
        /// <summary>
        /// A new spin can start from Idle or Done, and Update returns early in both states.
        /// </summary>
        Idle,
        Spinning,    // all 3 reels random
        Stopping1,   // reel 1 stopped
        Stopping2,   // reel 2 stopped
        Stopping3,   // reel 3 stopped
        Done,
    }

    /// <summary>
    /// The index is the symbol id from 0 to 4, in the same order as the payout labels;
    /// SetReelSymbol clamps ids to this range.
    /// </summary>
    private static readonly Color[] SymbolColors =
    {
        new(255, 220, 40, 40),   // Cherry - red
        new(255, 240, 220, 40),  // Lemon - yellow
        new(255, 50, 200, 50),   // Apple - green
        new(255, 140, 50, 180),  // Grape - purple
        new(255, 240, 150, 30),  // Melon - orange
    };

    /// <summary>
    /// Drives only the spinning visuals; the landed symbols come from _finalReels.
    /// </summary>
    private readonly System.Random _rng = new();
    private SpinState _state = SpinState.Idle;
    /// <summary>
    /// ShowResult resets this, so the reel stop delays count from when the result arrives, not from
    /// the click.
    /// </summary>
    private long _spinStartMs;
    private long _lastCycleMs;
    /// <summary>
    /// Null until ShowResult runs; it is read only after _resultReady is set.
    /// </summary>
    private int[] _finalReels;
    private int _finalWinnings;
    private long _finalBalance;
    /// <summary>
    /// Cleared on each click, so a result from an earlier spin is never applied to a new one.
    /// </summary>
    private bool _resultReady;
    private bool _isBetFailure;

    private const long SpinCycleMs = 70;      // ms between random symbol changes
    /// <summary>
    /// If ShowResult runs 300 ms after the click, reel 1 lands 1100 ms after the click, reel 2 at
    /// 1700 ms and reel 3 at 2300 ms.
    /// </summary>
    private const long Reel1StopDelay = 800;   // ms before reel 1 stops
    private const long Reel2StopDelay = 1400;  // ms before reel 2 stops
    private const long Reel3StopDelay = 2000;  // ms before reel 3 stops

    // ---------------------------------------------------------------
    // Constructor
    // ---------------------------------------------------------------

    public CasinoWindow(Canvas gameCanvas) : base(gameCanvas, "Machine a Sous", false, "CasinoWindow")
    {
        DisableResizing();
        // While this window is registered there, it blocks other input.
        Interface.InputBlockingComponents.Add(this);

        Alignment = [Alignments.Center];
        SetSize(400, 340);
        MinimumSize = new Intersect.Point(400, 340);
        IsResizable = false;
        IsClosable = true;

        _defaultFont = GameContentManager.Current?.GetFont(TitleLabel.FontName);
        TitleLabel.FontSize = 14;
        TitleLabel.TextColorOverride = Color.White;

        // Reels layout - 3 reels centered
        var iconSize = 80;
        var iconMargin = 20;
        var reelY = 35;
        // 80*3 + 20*2 = 280, so startX = (380 - 280) / 2 = 50, which puts the reels at x = 50, 150
        // and 250.
        var totalReelWidth = (iconSize * 3) + (iconMargin * 2);
        var startX = (380 - totalReelWidth) / 2;

        for (var i = 0; i < 3; i++)
        {
            var slotX = startX + (i * (iconSize + iconMargin));

            // Reel frame
            _reelFrames[i] = new Panel(this)
            {
                ShouldDrawBackground = true,
                BackgroundColor = new Color(255, 30, 30, 40),
                MouseInputEnabled = false,
            };
            _reelFrames[i].SetBounds(slotX, reelY, iconSize, iconSize);

            // Symbol panel
            _reelIcons[i] = new Panel(this)
            {
                ShouldDrawBackground = true,
                BackgroundColor = new Color(255, 80, 80, 80),
                MouseInputEnabled = false,
            };
            // The icon is inset 10 px on each side, giving a 60x60 square inside an 80x80 frame so
            // a 10 px dark border stays visible.
            _reelIcons[i].SetBounds(slotX + 10, reelY + 10, iconSize - 20, iconSize - 20);
        }

        // Result label
        _resultLabel = new Label(this)
        {
            Text = "Placez votre mise et tirez le levier!",
            Font = _defaultFont,
            FontSize = 12,
            AutoSizeToContents = true,
            TextColorOverride = Color.White,
        };
        _resultLabel.SetPosition(55, 125);

        // Balance label
        _balanceLabel = new Label(this)
        {
            Text = "Solde: ---",
            Font = _defaultFont,
            FontSize = 11,
            AutoSizeToContents = true,
            TextColorOverride = new Color(255, 200, 200, 200),
        };
        _balanceLabel.SetPosition(55, 148);

        // Bet input
        var betLabel = new Label(this)
        {
            Text = $"Mise ({Globals.CasinoMinBet}-{Globals.CasinoMaxBet}):",
            Font = _defaultFont,
            FontSize = 11,
            AutoSizeToContents = true,
            TextColorOverride = Color.White,
        };
        betLabel.SetPosition(20, 178);

        // Starts at the minimum bet, so a first click with untouched input passes validation.
        _betInput = new TextBoxNumeric(this)
        {
            Text = Globals.CasinoMinBet.ToString(),
            Font = _defaultFont,
        };
        _betInput.SetBounds(220, 172, 150, 26);

        // Spin button
        _spinButton = new Button(this)
        {
            Text = "Tirer le Levier!",
            Font = _defaultFont,
        };
        _spinButton.SetBounds(50, 210, 300, 40);
        _spinButton.Clicked += OnSpinClicked;

        // Info: payouts
        var infoY = 258;
        var infoX = 15;
        // The i-th label is paired with SymbolColors[i], so this order must match the color table.
        var payouts = new[] { "Cerise x3", "Citron x5", "Pomme x10", "Raisin x25", "Melon x50" };

        for (var i = 0; i < 5; i++)
        {
            var colorBox = new Panel(this)
            {
                ShouldDrawBackground = true,
                BackgroundColor = SymbolColors[i],
                MouseInputEnabled = false,
            };
            colorBox.SetBounds(infoX, infoY, 10, 10);

            var payoutLabel = new Label(this)
            {
                Text = payouts[i],
                Font = _defaultFont,
                FontSize = 8,
                AutoSizeToContents = true,
                TextColorOverride = new Color(255, 180, 180, 180),
            };
            payoutLabel.SetPosition(infoX + 13, infoY - 2);

            // Each step moves 75 px, placing the five entries at x = 15, 90, 165, 240 and 315.
            infoX += 75;
        }
    }

    protected override void EnsureInitialized()
    {
        // No-op: all controls are set up in the constructor.
    }

    // ---------------------------------------------------------------
    // Symbol display
    // ---------------------------------------------------------------

    private void SetReelSymbol(int reelIndex, int symbolIndex)
    {
        // Values sent from outside are clamped, for example -1 becomes 0 and 7 becomes 4, so the
        // array lookup cannot go out of range.
        var safeIndex = Math.Clamp(symbolIndex, 0, 4);
        _reelIcons[reelIndex].BackgroundColor = SymbolColors[safeIndex];
    }

    private void SetReelRandom(int reelIndex)
    {
        // Next(5) returns 0 to 4.
        SetReelSymbol(reelIndex, _rng.Next(5));
    }

    private void SetReelNeutral(int reelIndex)
    {
        // This is the same gray the icons get in the constructor.
        _reelIcons[reelIndex].BackgroundColor = new Color(255, 80, 80, 80);
    }

    // ---------------------------------------------------------------
    // Per-frame update
    // ---------------------------------------------------------------

    public void Update()
    {
        if (_state == SpinState.Idle || _state == SpinState.Done)
        {
            return;
        }

        var now = Timing.Global.Milliseconds;
        var elapsed = now - _spinStartMs;

        // Rapidly change random symbols in spinning reels
        if (now - _lastCycleMs >= SpinCycleMs)
        {
            _lastCycleMs = now;

            if (_state == SpinState.Spinning)
            {
                SetReelRandom(0);
                SetReelRandom(1);
                SetReelRandom(2);
            }
            else if (_state == SpinState.Stopping1)
            {
                SetReelRandom(1);
                SetReelRandom(2);
            }
            else if (_state == SpinState.Stopping2)
            {
                SetReelRandom(2);
            }
        }

        // If the result arrived, let the remaining reels stop at their target times
        if (_resultReady)
        {
            // This is checked before any reel lands, so a failed bet ends the spin at once.
            if (_isBetFailure)
            {
                // Insufficient currency, stop all reels immediately
                SetReelNeutral(0);
                SetReelNeutral(1);
                SetReelNeutral(2);
                _state = SpinState.Done;
                _spinButton.IsDisabled = false;
                _resultLabel.Text = "Pas assez de monnaie!";
                _resultLabel.TextColorOverride = Color.Red;
                var currencyName = ItemDescriptor.Get(Globals.CasinoCurrencyItemId)?.Name ?? "Monnaie";
                _balanceLabel.Text = $"Solde: {_finalBalance} {currencyName}";
                return;
            }

            // These are separate ifs, not else-ifs, so a late call (elapsed 2100 ms, say) can land
            // all three reels and reach Done in the same call.
            if (_state == SpinState.Spinning && elapsed >= Reel1StopDelay)
            {
                SetReelSymbol(0, _finalReels[0]);
                _state = SpinState.Stopping1;
            }

            if (_state == SpinState.Stopping1 && elapsed >= Reel2StopDelay)
            {
                SetReelSymbol(1, _finalReels[1]);
                _state = SpinState.Stopping2;
            }

            if (_state == SpinState.Stopping2 && elapsed >= Reel3StopDelay)
            {
                SetReelSymbol(2, _finalReels[2]);
                _state = SpinState.Done;
                ShowFinalResult();
            }
        }
    }

    // ---------------------------------------------------------------
    // Events
    // ---------------------------------------------------------------

    private void OnSpinClicked(Base sender, MouseButtonState arguments)
    {
        // Clicks are ignored while the animation runs, on top of the button being disabled.
        if (_state != SpinState.Idle && _state != SpinState.Done)
        {
            return;
        }

        // TryParse fails on empty text, non-digits or a value beyond int range.
        if (!int.TryParse(_betInput.Text, out var bet))
        {
            _resultLabel.Text = "Mise invalide!";
            _resultLabel.TextColorOverride = Color.Red;

            return;
        }

        if (bet < Globals.CasinoMinBet || bet > Globals.CasinoMaxBet)
        {
            _resultLabel.Text = $"Mise entre {Globals.CasinoMinBet} et {Globals.CasinoMaxBet}!";
            _resultLabel.TextColorOverride = Color.Red;

            return;
        }

        // Start animation
        _state = SpinState.Spinning;
        // Both flags and both timestamps are reset before the bet is sent, so the cycling starts
        // on the next 70 ms boundary.
        _resultReady = false;
        _isBetFailure = false;
        _spinStartMs = Timing.Global.Milliseconds;
        _lastCycleMs = _spinStartMs;
        _spinButton.IsDisabled = true;
        _resultLabel.Text = "Les rouleaux tournent...";
        _resultLabel.TextColorOverride = Color.White;

        PacketSender.SendCasinoBet(bet);
    }

    public void ShowResult(int[] reels, int winnings, long newBalance)
    {
        // A null array becomes three zeros, so the reels land on symbol 0 instead of throwing;
        // null is not treated as a bet failure.
        _finalReels = reels ?? new int[3];
        _finalWinnings = winnings;
        _finalBalance = newBalance;
        // For example, {-1, 0, 0} is a failure and {0, 2, 4} lands normally; an empty array counts
        // as a normal result, and later indexing of _finalReels[0] to [2] expects at least three
        // entries.
        _isBetFailure = reels != null && reels.Length >= 1 && reels[0] < 0; // negative = bet failure
        _resultReady = true;

        // Reset animation timer for the remaining reels
        _spinStartMs = Timing.Global.Milliseconds;
    }

    private void ShowFinalResult()
    {
        // The button is re-enabled only here or on bet failure, which keeps one bet in flight at a
        // time.
        _spinButton.IsDisabled = false;

        // Zero or negative winnings show the loss message.
        if (_finalWinnings > 0)
        {
            _resultLabel.Text = $"GAGNE! +{_finalWinnings}!";
            _resultLabel.TextColorOverride = new Color(255, 50, 255, 50);
        }
        else
        {
            _resultLabel.Text = "Perdu... Retentez votre chance!";
            _resultLabel.TextColorOverride = new Color(255, 255, 80, 80);
        }

        // Falls back to "Monnaie" when no item descriptor is found for the currency id.
        var currencyName = ItemDescriptor.Get(Globals.CasinoCurrencyItemId)?.Name ?? "Monnaie";
        _balanceLabel.Text = $"Solde: {_finalBalance} {currencyName}";
    }

    public override void Hide()
    {
        // Animation state is not reset here.
        base.Hide();
    }
}
