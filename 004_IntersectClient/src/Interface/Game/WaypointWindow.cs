/*
 * Offers the discovered waypoints as a list of travel buttons and sends a teleport request when
 * one is chosen. The constructor builds the rows once from parallel Globals arrays of ids, names,
 * cost item ids and cost amounts. It then sizes the window from the waypoint count. Closing or
 * hiding clears Globals.WaypointWindowOpen, and Dispose removes the input-blocking registration
 * made in the constructor.
 */
using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.Gwen;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Control.EventArguments;
using Intersect.Client.General;
using Intersect.Client.Networking;
using Intersect.Framework.Core.GameObjects.Items;
using Intersect.Models;

using Color = Intersect.Color;
using Point = Intersect.Point;

namespace Intersect.Client.Interface.Game;

public class WaypointWindow : Window
{
    private readonly IFont? _defaultFont;
    private readonly ScrollControl _listContainer;

    public WaypointWindow(Canvas gameCanvas)
        : base(gameCanvas, "Waypoint Travel", false, nameof(WaypointWindow))
    {
        _defaultFont = GameContentManager.Current?.GetFont(TitleLabel.FontName);

        DisableResizing();

        Interface.InputBlockingComponents.Add(this);

        Alignment = [Alignments.Center];
        MinimumSize = new Point(420, 200);
        IsResizable = false;
        IsClosable = true;
        InnerPanelPadding = new Padding(8);
        InnerPanel.DockChildSpacing = new Padding(4);

        TitleLabel.FontSize = 14;
        TitleLabel.TextColorOverride = Color.White;

        _listContainer = new ScrollControl(this, "WaypointList")
        {
            Dock = Pos.Fill,
            OverflowX = OverflowBehavior.Hidden,
            OverflowY = OverflowBehavior.Auto,
        };

        // Runs only here, so the rows reflect the Globals arrays at construction time; later
        // changes are not shown by this instance.
        PopulateList();

        var waypointCount = Globals.WaypointIds?.Length ?? 0;
        // Allows 44 px per row plus 60 for the frame, capped at 400 and floored at 120. Three
        // waypoints give 192, eight give 412 capped to 400, and none gives 60 raised to 120.
        var height = Math.Min(60 + waypointCount * 44, 400);
        SetSize(420, Math.Max(height, 120));

        // Clears the open flag on close; Hide also clears it, so either path resets it.
        Closed += (s, e) =>
        {
            Globals.WaypointWindowOpen = false;
        };
    }

    /// <summary>
    /// An empty override, so the base version is not called; every control is created in the
    /// constructor.
    /// </summary>
    protected override void EnsureInitialized()
    {
    }

    private void PopulateList()
    {
        var ids = Globals.WaypointIds;
        var names = Globals.WaypointNames;
        var costItemIds = Globals.WaypointCostItemIds;
        // Names, cost item ids and amounts are read at the same index as ids. Shorter arrays fall
        // back per entry instead of ending the list.
        var costAmounts = Globals.WaypointCostAmounts;

        // A null or empty id list shows one docked message and no rows.
        if (ids is null || ids.Length == 0)
        {
            _ = new Label(_listContainer, "EmptyLabel")
            {
                Text = "No waypoints discovered yet.",
                Dock = Pos.Top,
                Font = _defaultFont,
                FontSize = 12,
                Padding = new Padding(10, 10, 10, 10),
                TextColor = Color.White,
            };

            return;
        }

        for (var i = 0; i < ids.Length; ++i)
        {
            var waypointId = ids[i];
            // For example, with 3 ids and 2 names the third row reads "???". A missing cost entry
            // becomes Guid.Empty or 0, which hides that row's cost display.
            var displayName = i < names.Length ? names[i] : "???";
            var costItemId = i < costItemIds.Length ? costItemIds[i] : Guid.Empty;
            var costAmount = i < costAmounts.Length ? costAmounts[i] : 0;

            // Create row panel
            var row = new Panel(_listContainer, $"WaypointRow_{i}")
            {
                Dock = Pos.Top,
                BackgroundColor = Color.Transparent,
                MinimumSize = new Point(280, 36),
                Margin = new Margin(0, 2, 0, 2),
                MouseInputEnabled = true,
            };

            // Waypoint button (fills most of the row)
            var button = new Button(row, $"WaypointBtn_{i}")
            {
                Font = _defaultFont,
                FontSize = 12,
                Text = displayName,
                AutoSizeToContents = false,
                Dock = Pos.Fill,
                Padding = new Padding(8, 4, 8, 4),
            };

            // Cost display on the right side
            if (costItemId != Guid.Empty && costAmount > 0 && DatabaseObject<ItemDescriptor>.TryGet(costItemId, out var itemDescriptor))
            {
                // Built only when a cost item id is set, the amount is positive and the item
                // descriptor is found. It is docked right, so the button fills the rest of the
                // row.
                var costPanel = new Panel(row, $"CostPanel_{i}")
                {
                    Dock = Pos.Right,
                    BackgroundColor = Color.Transparent,
                    MinimumSize = new Point(90, 32),
                    Margin = new Margin(4, 0, 4, 0),
                };

                var texture = Globals.ContentManager?.GetTexture(Intersect.Client.Framework.Content.TextureType.Item, itemDescriptor.Icon);
                // If the icon texture cannot be loaded, only the amount label appears.
                if (texture is not null)
                {
                    var icon = new ImagePanel(costPanel, $"CostIcon_{i}")
                    {
                        Dock = Pos.Left,
                        Margin = new Margin(0, 2, 4, 2),
                    };
                    icon.SetSize(32, 32);
                    icon.Texture = texture;
                    // Tinted with the item descriptor's color.
                    icon.RenderColor = itemDescriptor.Color;
                }

                var amountLabel = new Label(costPanel, $"CostAmount_{i}")
                {
                    Dock = Pos.Left,
                    Font = _defaultFont,
                    FontSize = 12,
                    Text = $"x{costAmount}",
                    TextColor = Color.White,
                    AutoSizeToContents = true,
                    Alignment = [Alignments.CenterV],
                    Padding = new Padding(0, 6, 4, 0),
                };
            }

            // Click to travel
            button.Clicked += (sender, args) =>
            {
                // waypointId is declared inside the loop body, so each handler keeps its own row's
                // id. The window closes right after sending.
                PacketSender.SendWaypointTeleport(waypointId);
                Close();
            };
        }
    }

    public override void Hide()
    {
        // Clears the flag on every hide, not only on close.
        Globals.WaypointWindowOpen = false;
        base.Hide();
    }

    protected override void Dispose(bool disposing)
    {
        // Removes the registration added in the constructor before the base disposal runs.
        Interface.InputBlockingComponents.Remove(this);
        base.Dispose(disposing);
    }
}
