/*
 * Shows a small pop-up grid of the emotes the player owns and sends a play request when one is
 * clicked. The panel's size comes from fixed grid constants, and PositionAboveButton places it
 * over a given button. RefreshEmotes rebuilds the grid from Globals.OwnedEmotes, but only while
 * the _needsRefresh flag is set. This class's Show sets that flag and rebuilds before displaying,
 * so each opening reflects the current list.
 */
using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.Gwen;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Control.EventArguments;
using Intersect.Client.General;
using Intersect.Models;

namespace Intersect.Client.Interface.Game.Emote;

public class EmoteWindow : ImagePanel
{
    private const int IconSize = 36;
    private const int IconPadding = 4;
    private const int Columns = 5;
    /// <summary>
    /// Rows only size the window; RefreshEmotes keeps adding rows past this count and leaves the
    /// overflow to the scroll container.
    /// </summary>
    private const int MaxRows = 4;

    private readonly IFont? _defaultFont;
    private readonly ScrollControl _scrollContainer;
    private readonly Label _titleLabel;

    /// <summary>
    /// Gate for RefreshEmotes: true means the grid must be rebuilt on the next call. It is cleared
    /// as soon as a rebuild starts.
    /// </summary>
    private bool _needsRefresh = true;

    public EmoteWindow(Canvas gameCanvas) : base(gameCanvas, nameof(EmoteWindow))
    {
        // With 36 px icons and 4 px padding the window is 5*40+20 = 220 wide and 4*40+34 = 194
        // high; the extra height leaves room for the title.
        var panelWidth = Columns * (IconSize + IconPadding) + 20;
        var panelHeight = MaxRows * (IconSize + IconPadding) + 34;

        SetSize(panelWidth, panelHeight);
        IsHidden = true;
        ShouldCacheToTexture = true;

        // Set background texture
        TextureFilename = "inventory.png";

        _defaultFont = GameContentManager.Current?.GetFont("sourcesansproblack");

        // Title
        _titleLabel = new Label(this)
        {
            Text = "Emotes",
            Font = _defaultFont,
            FontSize = 10,
            TextColorOverride = Color.White,
            Alignment = [Alignments.Top, Alignments.CenterH],
            Y = 2,
        };

        // Scroll container
        _scrollContainer = new ScrollControl(this)
        {
            X = 4,
            Y = 24,
            Width = panelWidth - 8,
            Height = panelHeight - 28,
        };

        MouseInputEnabled = true;
    }

    public void ToggleVisibility()
    {
        if (IsHidden)
        {
            Show();
            // Set after Show has already rebuilt, so a later RefreshEmotes call rebuilds once
            // more.
            _needsRefresh = true;
        }
        else
        {
            Hide();
        }
    }

    public void PositionAboveButton(Base button)
    {
        if (button == null) return;

        // Position the window above the button
        var buttonPos = button.ToCanvas(new Point(0, 0));
        // Centers the window over the button with a 4 px gap. For example, a 40 px button at
        // canvas (500,700) gives x = 500-110+20 = 410 and y = 700-194-4 = 502.
        var x = buttonPos.X - Width / 2 + button.Width / 2;
        var y = buttonPos.Y - Height - 4;

        // Keep within screen bounds
        if (x < 0) x = 0;
        if (y < 0) y = 0;
        // Only the left, top and right edges are clamped to the screen.
        if (x + Width > Core.Graphics.Renderer.ScreenWidth)
            x = Core.Graphics.Renderer.ScreenWidth - Width;

        SetPosition(x, y);
    }

    public void RefreshEmotes()
    {
        if (!_needsRefresh) return;
        _needsRefresh = false;

        // Old icons and their click handlers are removed first, so repeated refreshes do not stack
        // duplicates.
        _scrollContainer.DeleteAllChildren();

        var ownedEmotes = Globals.OwnedEmotes;
        if (ownedEmotes == null || ownedEmotes.Length == 0)
        {
            var noEmotes = new Label(_scrollContainer)
            {
                Text = "Aucune emote",
                Font = _defaultFont,
                FontSize = 9,
                TextColorOverride = new Color(255, 180, 180, 180),
                Alignment = [Alignments.Center],
            };
            return;
        }

        var column = 0;
        var row = 0;

        foreach (var emoteId in ownedEmotes)
        {
            // Ids without a loaded descriptor are skipped without advancing column, so the grid
            // has no gaps.
            if (!DatabaseObject<Intersect.GameObjects.EmoteDescriptor>.TryGet(emoteId, out var descriptor)) continue;

            // The position comes from the running counters: the eighth shown emote (column 2, row
            // 1) lands at x = 2*40+4 = 84 and y = 1*40+4 = 44.
            var x = column * (IconSize + IconPadding) + IconPadding;
            var y = row * (IconSize + IconPadding) + IconPadding;

            // Create emote icon panel
            var iconPanel = new ImagePanel(_scrollContainer)
            {
                X = x,
                Y = y,
                Width = IconSize,
                Height = IconSize,
                TextureFilename = "inventoryitem.png",
            };

            // Set emote icon
            if (!string.IsNullOrEmpty(descriptor.Icon))
            {
                var emoteTexture = GameContentManager.Current?.GetTexture(Framework.Content.TextureType.Item, descriptor.Icon);
                // If the texture fails to load, the cell keeps only its slot background but stays
                // clickable.
                if (emoteTexture != null)
                {
                    var emoteIcon = new ImagePanel(iconPanel)
                    {
                        Alignment = [Alignments.Center],
                        Width = IconSize - 4,
                        Height = IconSize - 4,
                        Texture = emoteTexture,
                        MouseInputEnabled = false,
                    };
                }
            }

            iconPanel.SetToolTipText(descriptor.Name);

            // Capture in local variable for lambda closure
            var capturedId = emoteId;
            // Sends the captured id and closes the window straight after.
            iconPanel.Clicked += (sender, args) =>
            {
                Networking.PacketSender.SendPlayEmote(capturedId);
                Hide();
            };

            column++;
            if (column >= Columns)
            {
                column = 0;
                row++;
                // Allow unlimited rows - scroll container will handle overflow
            }
        }
    }

    /// <summary>
    /// This hides the base Show rather than overriding it, so the forced rebuild runs only when
    /// called through an EmoteWindow reference. The grid is built before the panel becomes visible,
    /// and the panel is then raised above its siblings.
    /// </summary>
    public new void Show()
    {
        _needsRefresh = true;
        RefreshEmotes();
        base.Show();
        BringToFront();
    }
}
