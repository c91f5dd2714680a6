/*
 * Shows a crafting window for the active crafting table. It groups the table's recipes by
 * profession, lists the selected group's recipes, and details one recipe with its ingredients,
 * market value and craft button. DoPrelayout builds a signature from profession data, inventory,
 * selection, filter, craft progress and price updates, and tears down and rebuilds every tracked
 * control only when that signature changes. Click handlers only change fields such as _group,
 * _recipe or _craftableOnly, and the next layout pass turns those changes into a rebuild.
 * MarketPrices supplies medians through a static event, so Detach must run to unsubscribe before
 * the window is dropped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Intersect.Client.Core;
using Intersect.Client.Entities;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.Gwen;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Control.EventArguments;
using Intersect.Client.General;
using Intersect.Client.Interface.Game.DescriptionWindows;
using Intersect.Client.Interface.Shared;
using Intersect.Client.Localization;
using Intersect.Client.Networking;
using Intersect.Framework.Core;
using Intersect.Framework.Core.GameObjects.Crafting;
using Intersect.Framework.Core.GameObjects.Items;
using Intersect.Framework.Core.Market;
using Intersect.Network.Packets.Server;
using Microsoft.Extensions.Logging;
using Color = Intersect.Color;

namespace Intersect.Client.Interface.Game.Crafting;

public sealed class WorkshopWindow : WindowControl
{
    /// <summary>
    /// The constructor centres the window with these sizes, so a 1280×720 canvas puts it at (260,
    /// 60).
    /// </summary>
    private const int WindowWidth = 760;
    private const int WindowHeight = 600;
    private static readonly Color Gold = new(255, 245, 190, 90);
    private static readonly Color White = new(255, 242, 242, 242);
    private static readonly Color Entry = new(255, 196, 204, 220);
    private static readonly Color Muted = new(255, 176, 186, 206);
    private static readonly Color Dim = new(255, 150, 160, 182);
    private static readonly Color Green = new(255, 142, 214, 124);
    private static readonly Color Red = new(255, 255, 123, 107);
    private static readonly Color Orange = new(255, 255, 172, 82);
    private static readonly Color Night = new(255, 11, 14, 23);

    /// <summary>
    /// Sidebar row i starts at RowTop + i * RowStep in window coordinates, so row 2 starts at 224.
    /// Each row is 62 tall, which leaves 8 pixels between rows for the divider drawn at y + 65.
    /// </summary>
    private const int RowX = 24;
    private const int RowWidth = 168;
    private const int RowTop = 84;
    private const int RowHeight = 62;
    private const int RowStep = 70;
    /// <summary>
    /// ListWidth also sets the width of the craft button and its progress fill. VisibleRecipes *
    /// RecipeRow gives the 336-pixel height of the recipe scroll area.
    /// </summary>
    private const int ListX = 216;
    private const int ListY = 234;
    private const int ListWidth = 244;
    private const int RecipeRow = 56;
    private const int VisibleRecipes = 6;
    private const int DetailX = 472;
    private const int CtaX = 486;
    private const int CtaY = 546;

    private readonly Canvas _gameCanvas;
    private readonly bool _journal;
    private readonly IFont _font;
    private readonly IFont _mediumFont;
    private readonly IFont _strongFont;
    private readonly IFont _ctaFont;
    private readonly IFont _posterFont;
    /// <summary>
    /// Controls parented directly to the window are kept here, and each rebuild removes them.
    /// Children of the scroll control or of a card go away with their parent and are not listed.
    /// </summary>
    private readonly List<Base> _built = [];
    private readonly Label _title;
    private readonly Button _close;
    private readonly ScrollControl _recipeScroll;
    /// <summary>
    /// One entry per sidebar group: a profession id, or -1 for recipes outside any profession, with
    /// that group's recipes already sorted.
    /// </summary>
    private readonly List<(int profession, List<CraftingRecipeDescriptor> recipes)> _groups = [];
    /// <summary>
    /// Index into _groups. The Group property falls back to an empty group when this index is out
    /// of range.
    /// </summary>
    private int _group;
    /// <summary>
    /// Id of the recipe shown in the detail card, or Guid.Empty when no group has recipes.
    /// </summary>
    private Guid _recipe;
    private bool _craftableOnly;
    private bool _tooltipShown;
    private int _quantity = 1;
    /// <summary>
    /// Time of the last craft request. The starting value is far enough in the past that nothing
    /// counts as pending when the window opens.
    /// </summary>
    private long _requestedAt = -10000;
    /// <summary>
    /// Bumped on every price packet so that the rebuild signature changes after new medians arrive.
    /// </summary>
    private int _pricesVersion;
    /// <summary>
    /// The last signature that was built. Clearing it forces the next layout pass to rebuild.
    /// </summary>
    private string _shown = string.Empty;
    /// <summary>
    /// Title bar height that Y() subtracts. It starts at -1 so that any real height differs from
    /// it.
    /// </summary>
    private int _laidOutTitleBarHeight = -1;
    /// <summary>
    /// Upper bound for SetQuantity, recalculated by each BuildDetail call.
    /// </summary>
    private int _maxQuantity = 1;
    /// <summary>
    /// These four references point at controls from the latest rebuild. Rebuild nulls them first,
    /// so DoPrelayout and SetQuantity never update a removed control.
    /// </summary>
    private ImagePanel? _ctaFill;
    private Label? _ctaLabel;
    private Label? _quantityLabel;
    private Button? _craftButton;
    /// <summary>
    /// Group and filter key of the list that was last built. Rebuild keeps the scroll offset only
    /// while this key stays the same.
    /// </summary>
    private string _listeAffichee = string.Empty;

    public WorkshopWindow(Canvas gameCanvas, bool journal) : base(gameCanvas, string.Empty, false, "WorkshopWindow")
    {
        _gameCanvas = gameCanvas;
        _journal = journal;
        // The medium and call-to-action fonts fall back to other fonts when GetFont returns null.
        // The base, strong and poster fonts have no fallback.
        _font = Globals.ContentManager.GetFont("chakrapetch");
        _mediumFont = Globals.ContentManager.GetFont("chakrapetchmedium") ?? _font;
        _strongFont = Globals.ContentManager.GetFont("rajdhanibold");
        _ctaFont = Globals.ContentManager.GetFont("sairanom") ?? _strongFont;
        _posterFont = Globals.ContentManager.GetFont("refuel");

        DisableResizing();
        SetSize(WindowWidth, WindowHeight);
        // Integer division centres the window, so an odd leftover pixel goes to the right and
        // bottom edges.
        SetPosition((_gameCanvas.Width - WindowWidth) / 2, (_gameCanvas.Height - WindowHeight) / 2);

        var frame = Globals.ContentManager.GetTexture(TextureType.Gui, "galvoria_window_marche.png");
        SetImage(frame, "galvoria_window_marche.png", ControlState.Active);
        SetImage(frame, "galvoria_window_marche.png", ControlState.Inactive);
        // The built-in close and title are turned off because the window draws its own title label
        // and close button below.
        IsClosable = false;
        if (Titlebar is Titlebar sheet)
        {
            sheet.Label.IsHidden = true;
        }

        _title = MakeLabel(this, "Title", 20, White, _posterFont);
        _title.Text = Strings.Workshop.Title.ToString().ToUpperInvariant();
        WindowTitle.Apply(_title);
        _close = new Button(this, "Close", true);
        _close.SetStateTexture(ComponentState.Normal, "galvoria_close.png");
        _close.SetStateTexture(ComponentState.Hovered, "galvoria_close_hover.png");
        _close.SetStateTexture(ComponentState.Clicked, "galvoria_close_clicked.png");
        _close.Clicked += (_, _) => Close();

        _recipeScroll = new ScrollControl(this, "RecipeScroll");
        StyleScroll(_recipeScroll);
        _recipeScroll.IsHidden = true;

        // Groups must exist before RequestPrices runs, because the price request is built from the
        // grouped recipes' item ids.
        BuildGroups();
        MarketPrices.Received += OnPrices;
        RequestPrices();
        // Layout records the title bar height before the first content build, because every Y()
        // position depends on it.
        Layout();

        Show();
        BringToFront();
    }

    public bool IsCrafting => false;

    /// <summary>
    /// Removes the handler from the static MarketPrices.Received event, so the event no longer
    /// holds this window or rebuilds it. Then it hides any item tooltip this window opened and
    /// schedules the control for deletion.
    /// </summary>
    public void Detach()
    {
        MarketPrices.Received -= OnPrices;
        Interface.GameUi?.ItemDescriptionWindow?.Hide();
        DelayedDelete();
    }

    /// <summary>
    /// Only changes the version number. The actual rebuild waits for the next DoPrelayout pass,
    /// when the signature no longer matches.
    /// </summary>
    private void OnPrices(MarketPricesResultPacket _)
    {
        _pricesVersion++;
    }

    /// <summary>
    /// Runs before each layout. It does nothing while the window is hidden or no local player
    /// exists. Otherwise it rebuilds the content when the signature changes and updates the craft
    /// progress fill every pass without rebuilding.
    /// </summary>
    protected override void DoPrelayout(Framework.Gwen.Skin.Base skin)
    {
        base.DoPrelayout(skin);
        if (IsHidden || Globals.Me is not { } me)
        {
            return;
        }

        // A different title bar height moves every Y() coordinate, so the title is placed again
        // and the content is forced to rebuild.
        if (TitleBarBounds.Height != _laidOutTitleBarHeight)
        {
            Layout();
            _shown = string.Empty;
        }

        // The returned flag is treated as "a craft is running". ratio drives the progress fill,
        // and index and count give the batch position shown in the label.
        var crafting = Artisanat.Progression(me.Id, out var ratio, out var index, out var count);
        // The pending window lasts 1.5 s after a craft request while no craft is reported. Its "w"
        // marker in the signature makes the state change, both when it starts and when it lapses,
        // trigger a rebuild.
        var hot = !crafting && Timing.Global.Milliseconds - _requestedAt < 1500;
        // Changes in quantity are not part of the signature. SetQuantity updates those controls in
        // place instead.
        var signature = $"{me.ProfessionsVersion}:{InventorySignature(me)}:{_group}:{_recipe}:{_craftableOnly}:{(crafting ? $"{index}/{count}" : hot ? "w" : "-")}:{_pricesVersion}";
        if (signature != _shown)
        {
            _shown = signature;
            Rebuild(me, crafting, index, count);
        }

        if (_ctaFill != null)
        {
            // The fill grows with the craft ratio. For example, a ratio of 0.25 gives round(244 ×
            // 0.25) = 61 pixels. Size and texture rect use at least 1 pixel, and a zero width
            // hides the fill instead.
            var width = crafting ? (int)Math.Round(ListWidth * ratio) : 0;
            _ctaFill.IsHidden = width <= 0;
            _ctaFill.SetSize(Math.Max(1, width), 34);
            _ctaFill.SetTextureRect(0, 0, Math.Max(1, width), 34);
            // Above half progress the fill covers most of the label, so the text turns dark.
            _ctaLabel?.SetTextColor(ratio > 0.5f ? Night : White, ComponentState.Normal);
        }
    }

    /// <summary>
    /// Resolves the table's craft ids to recipes and skips ids that do not resolve. It groups the
    /// recipes by profession, sorts them, and selects the first group and its first recipe.
    /// </summary>
    private void BuildGroups()
    {
        _groups.Clear();
        var crafts = Globals.ActiveCraftingTable?.Crafts;
        if (crafts == null)
        {
            return;
        }

        var all = crafts
            .Select(CraftingRecipeDescriptor.Get)
            .Where(recipe => recipe != null)
            .Cast<CraftingRecipeDescriptor>()
            .ToList();
        // Recipes outside any profession share key -1. Groups are ordered by profession id, and -1
        // sorts with key 99.
        foreach (var metier in all.Select(recipe => MetiersArtisanat.EstArtisanat(recipe.Profession) ? recipe.Profession : -1).Distinct().OrderBy(p => p < 0 ? 99 : p))
        {
            // Inside a group, recipes sort by required level, with anything below 1 counted as 1,
            // then by name.
            _groups.Add((metier, all.Where(recipe => (MetiersArtisanat.EstArtisanat(recipe.Profession) ? recipe.Profession : -1) == metier).OrderBy(recipe => Math.Max(1, recipe.ProfessionLevel)).ThenBy(recipe => recipe.Name).ToList()));
        }

        // Only four rows fit in the sidebar: past that, the recipes outside any profession fold into the first group.
        if (_groups.Count > 4)
        {
            // Only the -1 group is merged. If there are still more than four groups afterwards,
            // BuildSidebar draws only the first four.
            var last = _groups.FindIndex(group => group.profession < 0);
            if (last >= 0)
            {
                var extra = _groups[last].recipes;
                _groups.RemoveAt(last);
                _groups[0].recipes.AddRange(extra);
            }
        }

        _group = 0;
        // With no groups, FirstOrDefault returns a default tuple whose list is null. The
        // null-conditional chain then leaves the selection at Guid.Empty.
        _recipe = _groups.FirstOrDefault().recipes?.FirstOrDefault()?.Id ?? Guid.Empty;
    }

    /// <summary>
    /// Gives the selected group, or (-1, empty list) when _group does not point at one. Callers can
    /// then count and enumerate without range checks.
    /// </summary>
    private (int profession, List<CraftingRecipeDescriptor> recipes) Group =>
        _group >= 0 && _group < _groups.Count ? _groups[_group] : (-1, []);

    private void RequestPrices()
    {
        // Requests one price for each distinct item involved, covering every ingredient and every
        // result across all groups. No request is sent when the table yields no recipes.
        var ids = _groups.SelectMany(group => group.recipes).SelectMany(recipe => recipe.Ingredients.Select(ingredient => ingredient.ItemId).Append(recipe.ItemId)).Distinct().ToArray();
        if (ids.Length > 0)
        {
            MarketPrices.Request(ids);
        }
    }

    /// <summary>
    /// Folds each occupied slot's item hash and quantity into a running long value. One slot with
    /// hash h and quantity 5 gives 17 × 31 + 7h + 5. Any change in item or count then changes the
    /// string, and arithmetic wraps silently in the default unchecked context.
    /// </summary>
    private static string InventorySignature(Player me)
    {
        var hash = 17L;
        foreach (var slot in me.Inventory)
        {
            if (slot != null && slot.ItemId != Guid.Empty)
            {
                hash = hash * 31 + slot.ItemId.GetHashCode() * 7 + slot.Quantity;
            }
        }

        return hash.ToString();
    }

    private static int Owned(Player me, Guid itemId) => me.GetQuantityOfItemInInventory(itemId);

    /// <summary>
    /// Only profession recipes can be locked. A recipe is locked when its required level, counted
    /// as at least 1, is above the player's level in that profession.
    /// </summary>
    private static bool Locked(Player me, CraftingRecipeDescriptor recipe) =>
        MetiersArtisanat.EstArtisanat(recipe.Profession) && Math.Max(1, recipe.ProfessionLevel) > me.ProfessionLevel(recipe.Profession);

    /// <summary>
    /// Counts whole batches from the scarcest ingredient. Needing 3 of an item held 10 times and 2
    /// of one held 3 times gives min(10/3, 3/2) = min(3, 1) = 1. A recipe with no ingredients
    /// reports 999.
    /// </summary>
    private static int Craftable(Player me, CraftingRecipeDescriptor recipe) =>
        recipe.Ingredients.Count == 0 ? 999 : recipe.Ingredients.Min(ingredient => Owned(me, ingredient.ItemId) / Math.Max(1, ingredient.Quantity));

    /// <summary>
    /// Counts ingredient lines that are short, not the number of missing units.
    /// </summary>
    private static int Missing(Player me, CraftingRecipeDescriptor recipe) =>
        recipe.Ingredients.Count(ingredient => Owned(me, ingredient.ItemId) < ingredient.Quantity);

    /// <summary>
    /// Uses the recipe's own experience value when it is positive. Otherwise it takes the craft
    /// time in seconds times the player's per-second rate, rounded and at least 1. For example,
    /// 4500 ms at a rate of 2 gives 9.
    /// </summary>
    private static long Experience(Player me, CraftingRecipeDescriptor recipe) =>
        recipe.ProfessionExperience > 0 ? recipe.ProfessionExperience : Math.Max(1, (long)Math.Round(recipe.Time / 1000.0 * me.ProfessionCraftExperiencePerSecond));

    /// <summary>
    /// Falls back to the Entry colour when the item is null, has no rarity entry, or that entry is
    /// null.
    /// </summary>
    private static Color RarityColor(ItemDescriptor? item) =>
        item != null && CustomColors.Items.Rarities.TryGetValue(item.Rarity, out var color) && color != null ? color : Entry;

    /// <summary>
    /// Groups digits with fr-FR rules and then replaces either no-break space that the culture data
    /// may use with an ordinary space, so 1234567 becomes "1 234 567".
    /// </summary>
    private static string Number(long value) =>
        value.ToString("N0", CultureInfo.GetCultureInfo("fr-FR")).Replace('\u202F', ' ').Replace('\u00A0', ' ');

    /// <summary>
    /// Converts milliseconds to seconds before passing them to the formatter.
    /// </summary>
    private static string Seconds(int milliseconds) => Professions.Percent(milliseconds / 1000.0);

    /// <summary>
    /// Clears the previous content and builds the sidebar, header, recipe list and detail card
    /// again. The scroll offset is restored between the list and the detail card.
    /// </summary>
    private void Rebuild(Player me, bool crafting, int index, int count)
    {
        // The hovered control may be among those about to be destroyed, so an open item tooltip is
        // hidden first.
        if (_tooltipShown)
        {
            Interface.GameUi?.ItemDescriptionWindow?.Hide();
            _tooltipShown = false;
        }

        foreach (var control in _built)
        {
            control.Parent?.RemoveChild(control, true);
        }

        // The old offset survives only when the same group and filter are shown again and the list
        // was already scrolling. Any other change starts at the top.
        var filtered = $"{_group}:{_craftableOnly}";
        var scroll = (filtered == _listeAffichee && !_recipeScroll.IsHidden) ? _recipeScroll.VerticalScrollBar.ScrollAmount : 0f;
        _listeAffichee = filtered;
        _built.Clear();
        _recipeScroll.DeleteAll();
        _recipeScroll.IsHidden = true;
        // Only BuildDetail sets these again, so a detail card without a craftable recipe leaves
        // them null.
        _ctaFill = null;
        _ctaLabel = null;
        _quantityLabel = null;
        _craftButton = null;
        BuildSidebar(me);
        BuildHeader(me);
        BuildRecipes(me, crafting);
        if (scroll > 0 && !_recipeScroll.IsHidden)
        {
            // The bars only exist once their content is measured; set the value once they do.
            _recipeScroll.UpdateScrollBars();
            _recipeScroll.VerticalScrollBar.SetScrollAmount(scroll, true);
            _recipeScroll.UpdateScrollBars();
        }

        BuildDetail(me, crafting, index, count);
    }

    /// <summary>
    /// Draws up to four group rows with icon, name and, for professions, level and experience bar.
    /// Below them it shows the selected group's ingredients held in the bag and a footer naming the
    /// workshop.
    /// </summary>
    private void BuildSidebar(Player me)
    {
        for (var i = 0; i < Math.Min(4, _groups.Count); i++)
        {
            var (metier, recipes) = _groups[i];
            var y = RowTop + i * RowStep;
            var selected = i == _group;

            if (selected)
            {
                Veil($"GroupVeil{i}", 22, y, 172, RowHeight);
            }

            // A group outside any profession shows its first recipe's result icon, or a fixed icon
            // when no result item resolves.
            var icon = !MetiersArtisanat.EstArtisanat(metier)
                ? ItemDescriptor.Get(recipes.FirstOrDefault()?.ItemId ?? Guid.Empty)?.Icon ?? "gants_combat.png"
                : Professions.Icon(metier);
            Slot(this, $"GroupSlot{i}", RowX + 4, Y(y + 10), icon, selected, false, size: 42);
            var could = Keep(MakeLabel(this, $"GroupName{i}", 11, selected ? White : Entry, _font));
            could.Text = !MetiersArtisanat.EstArtisanat(metier)
                ? Globals.ActiveCraftingTable?.Name ?? string.Empty
                : Professions.Name(metier);
            could.SetSize(112, 20);
            could.SetPosition(80, Y(y + 6));
            if (MetiersArtisanat.EstArtisanat(metier))
            {
                var level = Keep(MakeLabel(this, $"GroupLevel{i}", 12, Professions.Tint(metier), _strongFont));
                level.Text = Strings.Professions.Level.ToString(me.ProfessionLevel(metier));
                level.SetSize(112, 20);
                level.SetPosition(80, Y(y + 25));
                Bar(this, $"GroupBar{i}", 80, Y(y + 47), 104, 8, Ratio(me, metier));
            }

            // Dividers go only between rows, never after the last visible one.
            if (i < Math.Min(4, _groups.Count) - 1)
            {
                Rule($"GroupRule{i}", RowX, Y(y + RowHeight + 3), RowWidth);
            }

            // The loop index is copied so that each click handler keeps its own row. Clicking the
            // selected row does nothing. Any other row selects its first recipe and resets the
            // quantity, and the changed _group makes the next layout pass rebuild.
            var pick = i;
            Hit($"GroupHit{i}", RowX, Y(y), RowWidth, RowHeight, () =>
            {
                if (_group == pick)
                {
                    return;
                }

                _group = pick;
                _recipe = _groups[pick].recipes.FirstOrDefault()?.Id ?? Guid.Empty;
                _quantity = 1;
            });
        }

        Rule("BagRule", RowX, Y(364), RowWidth);
        var inBag = Keep(MakeLabel(this, "BagLabel", 10, Muted, _font));
        inBag.Text = Strings.Workshop.InYourBag;
        inBag.SetSize(RowWidth, 18);
        inBag.SetPosition(28, Y(370));
        // Shows up to 12 distinct ingredients from the selected group's recipes, in a grid four
        // wide. For example, i = 5 sits in column 1, row 1, at x = 66 and y = 434.
        var materials = Group.recipes.SelectMany(recipe => recipe.Ingredients.Select(ingredient => ingredient.ItemId)).Distinct().Take(12).ToList();
        for (var i = 0; i < materials.Count; i++)
        {
            var item = ItemDescriptor.Get(materials[i]);
            if (item == null)
            {
                continue;
            }

            var x = RowX + (i % 4) * 42;
            var y = 392 + (i / 4) * 42;
            var owned = Owned(me, item.Id);
            var slot = Slot(this, $"Material{i}", x, Y(y), item.Icon, false, false, size: 40);
            // Slot adds its icon as the frame's first image child, so this finds the icon and
            // fades it for materials that are not held.
            if (owned <= 0)
            {
                var faded = slot.Children.OfType<ImagePanel>().FirstOrDefault();
                if (faded != null)
                {
                    faded.RenderColor = new Color(90, 255, 255, 255);
                }
            }

            Tooltip(slot, item);
            var count = Keep(MakeLabel(this, $"MaterialCount{i}", 10, owned > 0 ? White : Dim, _strongFont));
            count.Text = owned.ToString();
            count.TextAlign = Pos.Bottom | Pos.Right;
            count.SetSize(36, 20);
            count.SetPosition(x, Y(y + 20));
        }

        Rule("WorkshopRule", RowX, Y(528), RowWidth);
        var near = Keep(MakeLabel(this, "WorkshopCaption", 10, Muted, _font));
        near.Text = Strings.Workshop.WorkshopCaps;
        near.SetSize(80, 18);
        near.SetPosition(28, Y(534));
        // In journal mode the reach indicator is left empty and dimmed.
        var here = Keep(MakeLabel(this, "WorkshopReach", 10, _journal ? Dim : Green, _mediumFont));
        here.Text = _journal ? string.Empty : $"• {Strings.Workshop.InReach}";
        here.TextAlign = Pos.Right | Pos.CenterV;
        here.SetSize(90, 18);
        here.SetPosition(100, Y(534));
        var name = Keep(MakeLabel(this, "WorkshopName", 13, White, _strongFont));
        name.Text = Globals.ActiveCraftingTable?.Name ?? string.Empty;
        name.SetSize(RowWidth, RowX);
        name.SetPosition(28, Y(552));
    }

    /// <summary>
    /// Fills the header card with the group's icon, name and known/total recipe count. Profession
    /// groups also get the level, the remaining experience and a full-width experience bar.
    /// </summary>
    private void BuildHeader(Player me)
    {
        var (metier, recipes) = Group;
        // Only the card is tracked. Its child labels, slot and bar are created with keep false and
        // are removed together with the card.
        var card = Keep(MakeCard(this, "HeaderCard"));
        card.SetSize(528, 112);
        card.SetPosition(ListX, Y(72));
        var isProfession = MetiersArtisanat.EstArtisanat(metier);
        Slot(card, "HeaderSlot", 18, 16, isProfession ? Professions.Icon(metier) : "gants_combat.png", false, false, keep: false);
        var name = MakeLabel(card, "HeaderName", 18, White, _strongFont);
        name.Text = (isProfession ? Professions.Name(metier) : Globals.ActiveCraftingTable?.Name ?? string.Empty).ToUpperInvariant();
        name.SetSize(320, 32);
        name.SetPosition(74, 8);
        var level = isProfession ? me.ProfessionLevel(metier) : 0;
        // Known recipes are those not locked at the player's current level, so a level-3 player
        // with recipes at levels 1, 3 and 5 knows 2 of 3.
        var knows = recipes.Count(recipe => !Locked(me, recipe));
        var sub = MakeLabel(card, "HeaderSubtitle", 10, Muted, _mediumFont);
        sub.Text = Strings.Workshop.RecipesOf.ToString(isProfession ? Professions.Subtitle(metier) : Strings.Workshop.Title.ToString(), knows, recipes.Count);
        sub.SetSize(360, 22);
        sub.SetPosition(74, 40);
        if (!isProfession)
        {
            return;
        }

        var lvlKey = MakeLabel(card, "LevelCaption", 9, Muted, _font);
        lvlKey.Text = Strings.Professions.LevelCaps;
        lvlKey.TextAlign = Pos.Right | Pos.CenterV;
        lvlKey.SetSize(100, 18);
        lvlKey.SetPosition(410, 8);
        var lvlVal = MakeLabel(card, "LevelValue", 32, Gold, _strongFont);
        lvlVal.Text = level.ToString();
        lvlVal.TextAlign = Pos.Right | Pos.CenterV;
        lvlVal.SetSize(100, 60);
        lvlVal.SetPosition(410, 14);
        var experience = me.ProfessionExperience[metier];
        var next = me.ProfessionNextLevel[metier];
        var expHint = MakeLabel(card, "ExperienceHint", 10, Entry, _mediumFont);
        // With 1200 of 2000 experience this shows 800 left to level + 1. A next-level value of 0
        // or less is read as maximum level, and the value label is skipped.
        expHint.Text = next > 0 ? Strings.Professions.ExperienceLeft.ToString(Number(next - experience), level + 1) : Strings.Professions.MaximumLevel.ToString();
        expHint.SetSize(320, 20);
        expHint.SetPosition(18, 68);
        if (next > 0)
        {
            var expVal = MakeLabel(card, "ExperienceValue", 12, White, _strongFont);
            expVal.Text = Strings.Professions.ExperienceValue.ToString(Number(experience), Number(next));
            expVal.TextAlign = Pos.Right | Pos.CenterV;
            expVal.SetSize(200, 22);
            expVal.SetPosition(310, 66);
        }

        Bar(card, "ExperienceBar", 18, 94, 492, 8, Ratio(me, metier), false);
    }

    /// <summary>
    /// Draws the All and Craftable filter tabs, the recipe count, and one row per recipe that
    /// passes the filter. Past six rows it moves them into the scroll control.
    /// </summary>
    private void BuildRecipes(Player me, bool crafting)
    {
        for (var i = 0; i < 2; i++)
        {
            var only = i == 1;
            // The button width equals RowTop (84), which matches the 84x28 textures the tabs use.
            // The active tab's textures are then swapped for the clicked style.
            var tab = Keep(MakeButton(this, $"Filter{i}", RowTop, 28, "galvoria_btn"));
            tab.FontSize = 10;
            tab.Text = (i == 0 ? Strings.Workshop.All : Strings.Workshop.Craftable).ToString();
            var active = only == _craftableOnly;
            tab.SetStateTexture(ComponentState.Normal, active ? "galvoria_btn_84x28_clicked.png" : "galvoria_btn_84x28.png");
            tab.SetStateTexture(ComponentState.Hovered, active ? "galvoria_btn_84x28_clicked.png" : "galvoria_btn_84x28_hover.png");
            tab.SetTextColor(active ? Night : Entry, ComponentState.Normal);
            tab.SetTextColor(active ? Night : Orange, ComponentState.Hovered);
            tab.SetPosition(ListX + i * 88, Y(196));
            // Only the flag changes here. The filter is part of the signature, so the list
            // rebuilds on the next layout pass.
            tab.Clicked += (_, _) => _craftableOnly = only;
        }

        // The Craftable filter keeps recipes that are unlocked and have at least one full batch in
        // the bag.
        var recipes = Group.recipes.Where(recipe => !_craftableOnly || (!Locked(me, recipe) && Craftable(me, recipe) > 0)).ToList();
        var count = Keep(MakeLabel(this, "RecipeCount", 10, Dim, _mediumFont));
        count.Text = recipes.Count == 1 ? Strings.Workshop.RecipeCountOne.ToString() : Strings.Workshop.RecipeCount.ToString(recipes.Count);
        count.TextAlign = Pos.Right | Pos.CenterV;
        count.SetSize(80, 28);
        count.SetPosition(380, Y(196));
        if (recipes.Count == 0)
        {
            var empty = Keep(MakeLabel(this, "RecipesEmpty", 10, Dim, _mediumFont));
            // Tells apart a group with no recipes at all from a filter that hid every recipe.
            empty.Text = (Group.recipes.Count == 0 ? Strings.Workshop.NoRecipes : Strings.Workshop.NothingCraftable).ToString();
            empty.SetSize(ListWidth, RowX);
            empty.SetPosition(222, Y(246));
            return;
        }

        // More workshop recipes than fit below the header: those rows scroll inside the list rather than pushing it past the window.
        Base parent = this;
        var top = Y(ListY);
        var left = ListX;
        // Inside the scroll control, positions become local: rows start at 0 and the left edge is
        // 2 instead of ListX.
        if (recipes.Count > VisibleRecipes)
        {
            _recipeScroll.IsHidden = false;
            _recipeScroll.SetSize(260, VisibleRecipes * RecipeRow);
            _recipeScroll.SetPosition(ListX - 2, Y(ListY));
            parent = _recipeScroll;
            top = 0;
            left = 2;
        }

        // Unlike the signature's flag, this one also counts a running craft, so the selected row
        // shows the crafting state in both cases.
        var hot = crafting || Timing.Global.Milliseconds - _requestedAt < 1500;
        for (var i = 0; i < recipes.Count; i++)
        {
            var recipe = recipes[i];
            var item = ItemDescriptor.Get(recipe.ItemId);
            var y = top + i * RecipeRow;
            var selected = recipe.Id == _recipe;
            var locked = Locked(me, recipe);
            var craftable = Craftable(me, recipe);

            if (selected)
            {
                var frame = new ImagePanel(parent, $"RecipeVeil{i}")
                {
                    Texture = Globals.ContentManager.GetTexture(TextureType.Gui, "hdv_ligne_survol.png"),
                    TextureNinePatchMargin = new Margin(6),
                    MouseInputEnabled = false,
                };
                frame.SetSize(248, 54);
                frame.SetPosition(left - 2, y);
                KeepIfTop(parent, frame);
            }

            // Slots inside the scroll control are not tracked, because DeleteAll on the scroll
            // control removes them.
            var icon = Slot(parent, $"RecipeSlot{i}", left + 4, y + 6, item?.Icon ?? string.Empty, false, locked, parent == this, 42);
            Tooltip(icon, item);
            var recipeName = MakeLabel(parent, $"RecipeName{i}", 11, locked ? Dim : selected ? White : Entry, _font);
            recipeName.Text = item?.Name ?? recipe.Name;
            recipeName.SetSize(184, 22);
            recipeName.SetPosition(left + RecipeRow, y + 6);
            KeepIfTop(parent, recipeName);
            var state = MakeLabel(parent, $"RecipeState{i}", 10, Dim, _mediumFont);
            // Row state takes the first matching case: crafting on the selected row, then locked
            // with its required level, then the number of craftable batches, then the count of
            // short ingredients.
            if (hot && selected)
            {
                state.Text = Strings.Workshop.StateCrafting.ToString();
                state.SetTextColor(Orange, ComponentState.Normal);
            }
            else if (locked)
            {
                state.Text = Strings.Workshop.StateLevel.ToString(Math.Max(1, recipe.ProfessionLevel));
            }
            else if (craftable > 0)
            {
                state.Text = Strings.Workshop.StateCraftable.ToString(craftable);
                state.SetTextColor(Green, ComponentState.Normal);
            }
            else
            {
                var missing = Missing(me, recipe);
                state.Text = missing == 1 ? Strings.Workshop.StateMissingOne.ToString() : Strings.Workshop.StateMissing.ToString(missing);
                state.SetTextColor(Red, ComponentState.Normal);
            }

            state.SetSize(184, 20);
            state.SetPosition(left + RecipeRow, y + 28);
            KeepIfTop(parent, state);
            if (i < recipes.Count - 1)
            {
                var rule = new ImagePanel(parent, $"RecipeRule{i}")
                {
                    Texture = Globals.ContentManager.GetTexture(TextureType.Gui, "hdv_filet.png"),
                    MouseInputEnabled = false,
                };
                rule.SetSize(232, 1);
                rule.SetPosition(left + 6, y + RecipeRow - 1);
                KeepIfTop(parent, rule);
            }

            // Transparent button over the row's text, on top of its labels.
            var row = new Button(parent, $"RecipeHit{i}", true) { ShouldDrawBackground = false };
            // The hit area starts at left + 50, past the 42-pixel icon slot at left + 4, so the
            // icon keeps its own tooltip hover.
            row.SetSize(194, RecipeRow - 2);
            row.SetPosition(left + 50, y);
            var id = recipe.Id;
            // Only a different recipe resets the quantity to 1. The new _recipe in the signature
            // triggers the rebuild.
            row.Clicked += (_, _) =>
            {
                if (_recipe != id)
                {
                    _recipe = id;
                    _quantity = 1;
                }
            };
            KeepIfTop(parent, row);
        }
    }

    /// <summary>
    /// Fills the detail card for the selected recipe: product, stat ranges or effects, ingredients,
    /// cost and market value, the quantity picker and the craft button. The button's state depends
    /// on journal mode, running or pending crafts, lock and ingredients.
    /// </summary>
    private void BuildDetail(Player me, bool crafting, int index, int count)
    {
        var sheet = Keep(MakeCard(this, "DetailCard"));
        sheet.SetSize(272, 388);
        sheet.SetPosition(DetailX, Y(196));
        var recipe = CraftingRecipeDescriptor.Get(_recipe);
        var item = recipe != null ? ItemDescriptor.Get(recipe.ItemId) : null;
        // An unknown recipe or result item leaves only the empty card. Without a craft button,
        // _craftButton and _quantityLabel stay null.
        if (recipe == null || item == null)
        {
            return;
        }

        var locked = Locked(me, recipe);
        var craftable = Craftable(me, recipe);
        var slot = Slot(this, "ProductSlot", 488, Y(208), item.Icon, true, false, size: 42);
        Tooltip(slot, item);
        var name = Keep(MakeLabel(this, "ProductName", 14, RarityColor(item), _strongFont));
        name.Text = item.Name;
        name.SetSize(200, 26);
        name.SetPosition(540, Y(202));
        var type = Keep(MakeLabel(this, "ProductType", 10, Muted, _mediumFont));
        Strings.ItemDescription.ItemTypes.TryGetValue((int)item.ItemType, out var label);
        // The equipment slot name is used only when its index falls inside the configured slot
        // list.
        var slotName = item.ItemType == ItemType.Equipment && item.EquipmentSlot >= 0 && item.EquipmentSlot < Options.Instance.Equipment.Slots.Count
            ? Options.Instance.Equipment.Slots[item.EquipmentSlot]
            : null;
        // Empty parts are dropped, so an item with only a type label shows no separator.
        type.Text = string.Join(" · ", new[] { label?.ToString(), slotName }.Where(part => !string.IsNullOrWhiteSpace(part)));
        type.SetSize(200, 20);
        type.SetPosition(540, Y(224));
        var timing = Keep(MakeLabel(this, "ProductTiming", 10, MetiersArtisanat.EstArtisanat(recipe.Profession) ? Professions.Tint(recipe.Profession) : Muted, _mediumFont));
        timing.Text = MetiersArtisanat.EstArtisanat(recipe.Profession) ? Strings.Workshop.TimeAndExperience.ToString(Seconds(recipe.Time), Experience(me, recipe)) : Strings.Workshop.TimeOnly.ToString(Seconds(recipe.Time));
        timing.SetSize(200, 20);
        timing.SetPosition(540, Y(241));

        // The stat ranges the result can roll, then its effects: three lines at most.
        var lines = 0;
        foreach (var (stat, low, high) in JetDObjet.Fourchettes(item))
        {
            if (lines >= 3)
            {
                break;
            }

            var flat = (int)stat;
            // Each range is shown relative to the item's base stat. A base of 10 with low -2 and
            // high 3 reads 8 to 13. Stats past the end of StatsGiven use a base of 0.
            var basis = flat < item.StatsGiven.Length ? item.StatsGiven[flat] : 0;
            var y = 262 + lines * 18;
            var key = Keep(MakeLabel(this, $"RangeKey{lines}", 10, Entry, _mediumFont));
            key.Text = Strings.ItemDescription.Stats.TryGetValue(flat, out var statName) && statName != null ? statName.ToString() : stat.ToString();
            key.SetSize(150, 20);
            key.SetPosition(488, Y(y));
            var span = Keep(MakeLabel(this, $"RangeValue{lines}", 12, White, _strongFont));
            span.Text = Strings.Workshop.Range.ToString(basis + low, basis + high);
            span.TextAlign = Pos.Right | Pos.CenterV;
            span.SetSize(100, 20);
            span.SetPosition(628, Y(y));
            lines++;
        }

        // Effects fill whatever remains of the three shared lines after the stat ranges.
        foreach (var effect in Effects(item))
        {
            if (lines >= 3)
            {
                break;
            }

            var effectLabel = Keep(MakeLabel(this, $"Effect{lines}", 10, Entry, _mediumFont));
            effectLabel.Text = Fit(effect, _mediumFont, 10, 240);
            effectLabel.SetSize(240, 20);
            effectLabel.SetPosition(488, Y(262 + lines * 18));
            lines++;
        }

        Rule("DetailRule1", 488, Y(320), 240);
        var needed = Keep(MakeLabel(this, "IngredientsLabel", 10, Muted, _font));
        needed.Text = Strings.Workshop.Ingredients;
        needed.SetSize(120, 18);
        needed.SetPosition(488, Y(326));
        var owned = Keep(MakeLabel(this, "OwnedLabel", 10, Dim, _font));
        owned.Text = Strings.Workshop.BagAndNeeded;
        owned.TextAlign = Pos.Right | Pos.CenterV;
        owned.SetSize(120, 18);
        owned.SetPosition(608, Y(326));
        // Only the first three ingredients get rows. Cost and craftable counts still use every
        // ingredient.
        for (var i = 0; i < Math.Min(3, recipe.Ingredients.Count); i++)
        {
            var ingredient = recipe.Ingredients[i];
            var material = ItemDescriptor.Get(ingredient.ItemId);
            var y = 344 + i * 32;
            var have = Owned(me, ingredient.ItemId);
            var picture = Keep(new ImagePanel(this, $"IngredientIcon{i}")
            {
                Texture = Globals.ContentManager.GetTexture(TextureType.Item, material?.Icon ?? string.Empty),
            });
            picture.SetSize(32, 32);
            picture.SetPosition(488, Y(y));
            Tooltip(picture, material);
            var materialName = Keep(MakeLabel(this, $"IngredientName{i}", 10, Entry, _mediumFont));
            materialName.Text = Fit(material?.Name ?? "?", _mediumFont, 10, 150);
            materialName.SetSize(150, 32);
            materialName.SetPosition(526, Y(y));
            var ratio = Keep(MakeLabel(this, $"IngredientRatio{i}", 12, have >= ingredient.Quantity ? Green : Red, _strongFont));
            ratio.Text = Strings.Workshop.OwnedOfNeeded.ToString(have, ingredient.Quantity);
            ratio.TextAlign = Pos.Right | Pos.CenterV;
            ratio.SetSize(RowStep, 32);
            ratio.SetPosition(658, Y(y));
        }

        Rule("DetailRule2", 488, Y(444), 240);
        // Each ingredient's unit price times its quantity is added up. Items with no market median
        // and no base price count as 0.
        var cost = recipe.Ingredients.Sum(ingredient => PriceOf(ingredient.ItemId) * ingredient.Quantity);
        var price = PriceOf(recipe.ItemId);
        var rolls = JetDObjet.ADesJets(item);
        MoneyRow("Cost", 450, Strings.Workshop.IngredientsCost, cost, White, 488, 728);
        MoneyRow("Price", 468, Strings.Workshop.MarketPrice, price, Gold, 488, 728);
        if (rolls && MarketPrices.TryGet(recipe.ItemId, out var info) && info.PerfectRollMedian > 0)
        {
            var perfect = Keep(MakeLabel(this, "PerfectRoll", 10, Dim, _mediumFont));
            perfect.Text = Strings.Workshop.PerfectRoll.ToString(Number(info.PerfectRollMedian));
            perfect.TextAlign = Pos.Right | Pos.CenterV;
            perfect.SetSize(110, 18);
            perfect.SetPosition(542, Y(468));
        }

        // Profit is computed only when the product has a price. With 300 cost and a 250 price it
        // is -50, shown in red as "–50". With no price the row shows a dimmed dash.
        var profit = price > 0 ? price - cost : 0;
        MoneyRow("Profit", CtaX, rolls ? Strings.Workshop.AverageProfit : Strings.Workshop.Profit, profit, price <= 0 ? Dim : profit >= 0 ? Green : Red, 488, 728, price > 0, noValue: price <= 0);
        var canCraft = !locked && craftable > 0 && !crafting && !_journal;
        // Clamped to at least 1 even when nothing is craftable, because Math.Clamp throws when its
        // minimum exceeds its maximum.
        _maxQuantity = Math.Max(1, Math.Min(999, craftable));
        _quantity = Math.Clamp(_quantity, 1, _maxQuantity);
        var minus = Keep(MakeButton(this, "QuantityMinus", 28, 28, "galvoria_btn"));
        minus.FontSize = 13;
        minus.Text = "–";
        minus.SetPosition(488, Y(510));
        minus.IsDisabled = !canCraft;
        minus.Clicked += (_, _) => SetQuantity(_quantity - 1);
        var value = Keep(MakeLabel(this, "QuantityValue", 14, canCraft ? White : Dim, _strongFont));
        // While crafting, the middle value shows the batch count instead of the chosen quantity.
        value.Text = (crafting ? count : _quantity).ToString();
        value.TextAlign = Pos.Center;
        value.SetSize(48, 28);
        value.SetPosition(518, Y(510));
        // The label is tracked for live updates only when crafting is allowed. Otherwise
        // SetQuantity changes the field without touching any control.
        _quantityLabel = canCraft ? value : null;
        var plus = Keep(MakeButton(this, "QuantityPlus", 28, 28, "galvoria_btn"));
        plus.FontSize = 13;
        plus.Text = "+";
        plus.SetPosition(568, Y(510));
        plus.IsDisabled = !canCraft;
        plus.Clicked += (_, _) => SetQuantity(_quantity + 1);
        var cap = Keep(MakeButton(this, "QuantityMax", RowTop, 28, "galvoria_btn"));
        cap.FontSize = 10;
        cap.SetTextColor(Entry, ComponentState.Normal);
        // The Max caption shows the real craftable count, which can be 0, while _maxQuantity never
        // goes below 1.
        cap.Text = Strings.Workshop.Max.ToString(Math.Max(0, Math.Min(999, craftable)));
        cap.SetPosition(644, Y(510));
        cap.IsDisabled = !canCraft;
        cap.Clicked += (_, _) => SetQuantity(_maxQuantity);

        var craft = Keep(MakeButton(this, "Craft", ListWidth, 34, "galvoria_cta"));
        craft.Font = _ctaFont;
        craft.FontSize = 11;
        craft.SetPosition(CtaX, Y(CtaY));
        craft.SetTextColor(Night, ComponentState.Normal);
        craft.SetTextColor(Night, ComponentState.Hovered);
        craft.SetTextColor(Night, ComponentState.Clicked);
        craft.SetTextColor(Dim, ComponentState.Disabled);
        // Pending uses the same 1.5 s window as the signature. When it lapses without a craft
        // being reported, the next rebuild restores the normal button.
        var pending = !crafting && Timing.Global.Milliseconds - _requestedAt < 1500;
        if (_journal)
        {
            craft.Text = Strings.Workshop.Journal.ToString();
            craft.IsDisabled = true;
        }
        else if (crafting || pending)
        {
            // The button keeps a greyed texture with no text, and the fill and progress label are
            // drawn over it. Its click handler sends Guid.Empty with quantity 0, but only while a
            // craft is reported in progress and at least 600 ms after the last request. It then
            // resets _requestedAt so nothing counts as pending.
            craft.Text = string.Empty;
            craft.SetStateTexture(ComponentState.Normal, "galvoria_cta_244x34_disabled.png");
            craft.SetStateTexture(ComponentState.Hovered, "galvoria_cta_244x34_disabled.png");
            craft.Clicked += (_, _) =>
            {
                if (!Artisanat.Progression(me.Id, out _, out _, out _) || Timing.Global.Milliseconds - _requestedAt < 600)
                {
                    return;
                }

                PacketSender.SendCraftItem(Guid.Empty, 0);
                _requestedAt = -10000;
            };
            _ctaFill = Keep(new ImagePanel(this, "CraftFill")
            {
                Texture = Globals.ContentManager.GetTexture(TextureType.Gui, "galvoria_cta_244x34.png"),
                MouseInputEnabled = false,
            });
            _ctaFill.SetPosition(CtaX, Y(CtaY));
            _ctaFill.SetSize(1, 34);
            _ctaFill.IsHidden = true;
            _ctaLabel = Keep(MakeLabel(this, "CraftProgress", 11, White, _ctaFont));
            // Shows the 1-based batch number capped at the count, and counts below 1 are treated
            // as 1. Index 2 of 5 reads 3/5, and index 0 of 0 reads 1/1.
            _ctaLabel.Text = Strings.Workshop.CraftingProgress.ToString(Math.Min(index + 1, Math.Max(1, count)), Math.Max(1, count));
            _ctaLabel.TextAlign = Pos.Center;
            _ctaLabel.SetSize(ListWidth, 34);
            _ctaLabel.SetPosition(CtaX, Y(CtaY));
        }
        else if (locked)
        {
            craft.Text = Strings.Workshop.LevelRequired.ToString(Math.Max(1, recipe.ProfessionLevel));
            craft.IsDisabled = true;
        }
        else if (craftable <= 0)
        {
            craft.Text = Strings.Workshop.MissingIngredients.ToString();
            craft.IsDisabled = true;
        }
        else
        {
            // Only this branch sets _craftButton, so SetQuantity relabels the button only while
            // crafting is possible. The click sends the recipe and quantity, and stamping
            // _requestedAt switches the window into its pending state on the next pass.
            _craftButton = craft;
            craft.Text = CraftText();
            var id = recipe.Id;
            craft.Clicked += (_, _) =>
            {
                PacketSender.SendCraftItem(id, _quantity);
                _requestedAt = Timing.Global.Milliseconds;
            };
        }
    }

    /// <summary>
    /// Clamps to 1.._maxQuantity and updates the quantity label and button text in place, because
    /// quantity is not part of the rebuild signature.
    /// </summary>
    private void SetQuantity(int value)
    {
        _quantity = Math.Clamp(value, 1, _maxQuantity);
        if (_quantityLabel != null)
        {
            _quantityLabel.Text = _quantity.ToString();
        }

        if (_craftButton != null)
        {
            _craftButton.Text = CraftText();
        }
    }

    /// <summary>
    /// A quantity of 1 or less uses the singular caption. Anything higher includes the number.
    /// </summary>
    private string CraftText() => _quantity <= 1 ? Strings.Workshop.Craft.ToString() : Strings.Workshop.CraftMany.ToString(_quantity);

    /// <summary>
    /// Returns the text unchanged when it already fits, or when there is no renderer, font or text
    /// to measure. Otherwise it drops one character at a time from the end, trims trailing spaces
    /// and appends an ellipsis until the result fits. It falls back to the bare ellipsis.
    /// </summary>
    private static string Fit(string text, IFont? font, int size, int width)
    {
        var renderer = Intersect.Client.Core.Graphics.Renderer;
        if (renderer == null || font == null || string.IsNullOrEmpty(text) || renderer.MeasureText(text, font, size, 1f).X <= width)
        {
            return text;
        }

        for (var i = text.Length - 1; i > 0; i--)
        {
            var candidate = text[..i].TrimEnd() + "…";
            if (renderer.MeasureText(candidate, font, size, 1f).X <= width)
            {
                return candidate;
            }
        }

        return "…";
    }

    /// <summary>
    /// Lazily yields a health or ki line for consumables with a positive value, a slot count for
    /// bags, and up to two sentences from the description. The caller stops after its line limit.
    /// </summary>
    private static IEnumerable<string> Effects(ItemDescriptor item)
    {
        if (item.ItemType == ItemType.Consumable && item.Consumable is { Value: > 0 } consumable)
        {
            if (consumable.Type == ConsumableType.Health)
            {
                yield return Strings.Workshop.Heals.ToString(consumable.Value);
            }
            else if (consumable.Type == ConsumableType.Mana)
            {
                yield return Strings.Workshop.RestoresKi.ToString(consumable.Value);
            }
        }

        if (item.ItemType == ItemType.Bag && item.SlotCount > 0)
        {
            yield return Strings.Workshop.Bag.ToString(item.SlotCount);
        }

        if (!string.IsNullOrWhiteSpace(item.Description))
        {
            // Splitting on newlines and full stops removes the stops themselves, and empty or
            // blank pieces are dropped.
            foreach (var sentence in item.Description.Split(['\n', '.'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Take(2))
            {
                yield return sentence;
            }
        }
    }

    /// <summary>
    /// Prefers a positive market median. Otherwise it uses the item's own price, and 0 when the
    /// item is unknown.
    /// </summary>
    private static long PriceOf(Guid itemId)
    {
        return MarketPrices.TryGet(itemId, out var info) && info.Median > 0 ? info.Median : ItemDescriptor.Get(itemId)?.Price ?? 0;
    }

    /// <summary>
    /// Draws a caption, a right-aligned amount and a currency icon at window row y. signed adds a +
    /// or – before the absolute value, and noValue shows a dash instead of the amount.
    /// </summary>
    private void MoneyRow(string name, int y, string label, long value, Color color, int left, int right, bool signed = false, bool noValue = false)
    {
        var key = Keep(MakeLabel(this, $"{name}Key", 10, signed ? White : Muted, signed ? _font : _mediumFont));
        key.Text = label;
        key.SetSize(140, 18);
        key.SetPosition(left, Y(y));
        var amount = Keep(MakeLabel(this, $"{name}Value", 12, color, _strongFont));
        amount.Text = noValue ? "—" : signed ? (value >= 0 ? "+" : "–") + Number(Math.Abs(value)) : Number(value);
        amount.TextAlign = Pos.Right | Pos.CenterV;
        amount.SetSize(RowStep, 18);
        amount.SetPosition(right - 90, Y(y));
        // The icon comes from the first currency item found in the lookup. Without any currency
        // item the panel is left without a texture.
        var coin = ItemDescriptor.Lookup.Values.OfType<ItemDescriptor>().FirstOrDefault(entry => entry.ItemType == ItemType.Currency)?.Icon;
        var coinIcon = Keep(new ImagePanel(this, $"{name}Coin")
        {
            Texture = string.IsNullOrEmpty(coin) ? null : Globals.ContentManager.GetTexture(TextureType.Item, coin),
            MouseInputEnabled = false,
        });
        coinIcon.SetSize(16, 16);
        coinIcon.SetPosition(right - 16, Y(y + 1));
    }

    /// <summary>
    /// Gives the filled fraction of the current level, clamped to 0..1. For example, 1200 of 2000
    /// gives 0.6. A next-level value of 0 or less returns a full bar.
    /// </summary>
    private static double Ratio(Player me, int profession)
    {
        var next = me.ProfessionNextLevel[profession];
        return next > 0 ? Math.Clamp((double)me.ProfessionExperience[profession] / next, 0.0, 1.0) : 1.0;
    }

    /// <summary>
    /// Converts window coordinates, which count the title bar, into child coordinates. With a
    /// 30-pixel title bar, Y(84) is 54.
    /// </summary>
    private int Y(int windowY) => windowY - _laidOutTitleBarHeight;

    /// <summary>
    /// Must run before any content is built, because it sets the title bar height that every Y()
    /// call relies on.
    /// </summary>
    private void Layout()
    {
        _laidOutTitleBarHeight = TitleBarBounds.Height;
        _title.SetSize(400, 38);
        _title.SetPosition(26, Y(10));
        _close.SetSize(RowX, RowX);
        _close.SetPosition(720, Y(16));
    }

    // Controls placed directly on the window are tracked so the next rebuild can remove them.

    private T Keep<T>(T control) where T : Base
    {
        _built.Add(control);
        return control;
    }

    /// <summary>
    /// Rows built inside the scroll control are not tracked, because clearing the scroll control
    /// already removes them.
    /// </summary>
    private void KeepIfTop(Base parent, Base control)
    {
        if (ReferenceEquals(parent, this))
        {
            _built.Add(control);
        }
    }

    /// <summary>
    /// Takes y in window coordinates and converts it itself. Rule and Hit expect y already
    /// converted.
    /// </summary>
    private void Veil(string name, int x, int y, int width, int height)
    {
        var veil = Keep(new ImagePanel(this, name)
        {
            Texture = Globals.ContentManager.GetTexture(TextureType.Gui, "hdv_ligne_survol.png"),
            TextureNinePatchMargin = new Margin(6),
            MouseInputEnabled = false,
        });
        veil.SetSize(width, height);
        veil.SetPosition(x, Y(y));
    }

    private void Hit(string name, int x, int y, int width, int height, Action action)
    {
        var hit = Keep(new Button(this, name, true) { ShouldDrawBackground = false });
        hit.SetSize(width, height);
        hit.SetPosition(x, y);
        hit.Clicked += (_, _) => action();
    }

    /// <summary>
    /// A null item leaves the control without hover handling. Otherwise hovering shows the shared
    /// item description window, and _tooltipShown lets Rebuild and Detach hide it.
    /// </summary>
    private void Tooltip(Base control, ItemDescriptor? item)
    {
        if (item == null)
        {
            return;
        }

        control.MouseInputEnabled = true;
        control.HoverEnter += (_, _) =>
        {
            Interface.GameUi?.ItemDescriptionWindow?.Show(item, 1, null, string.Empty);
            _tooltipShown = true;
        };
        control.HoverLeave += (_, _) =>
        {
            Interface.GameUi?.ItemDescriptionWindow?.Hide();
            _tooltipShown = false;
        };
    }

    // A slot frame with its item inside, optionally greyed with its padlock. keep=false leaves disposal to the parent.
    private ImagePanel Slot(Base parent, string name, int x, int y, string icon, bool selected, bool locked, bool keep = true, int size = 42)
    {
        var frame = new ImagePanel(parent, name)
        {
            Texture = Globals.ContentManager.GetTexture(TextureType.Gui, selected ? "galvoria_slot_selected.png" : "galvoria_slot.png"),
            TextureNinePatchMargin = new Margin(6),
            MouseInputEnabled = false,
        };
        frame.SetSize(size, size);
        frame.SetPosition(x, y);
        if (keep)
        {
            _built.Add(frame);
        }

        var picture = new ImagePanel(frame, "Icon")
        {
            Texture = Globals.ContentManager.GetTexture(TextureType.Item, icon),
            MouseInputEnabled = false,
        };
        picture.SetSize(32, 32);
        // The 32-pixel icon is centred in the frame, so size 42 gives an offset of 5 and size 40
        // an offset of 4.
        picture.SetPosition((size - 32) / 2, (size - 32) / 2);
        if (locked)
        {
            picture.RenderColor = new Color(90, 255, 255, 255);
            var padlock = new ImagePanel(frame, "Locked")
            {
                Texture = Globals.ContentManager.GetTexture(TextureType.Gui, "galvoria_slot_locked.png"),
                MouseInputEnabled = false,
            };
            padlock.SetSize(size, size);
            padlock.SetPosition(0, 0);
        }

        return frame;
    }

    /// <summary>
    /// Draws a track and, for a positive ratio, a fill scaled to it. With keep false the caller's
    /// parent removes the bar.
    /// </summary>
    private void Bar(Base parent, string name, int x, int y, int width, int height, double ratio, bool keep = true)
    {
        var track = new ImagePanel(parent, $"{name}Track")
        {
            Texture = Globals.ContentManager.GetTexture(TextureType.Gui, "galvoria_bar_track.png"),
            TextureNinePatchMargin = new Margin(4),
            MouseInputEnabled = false,
        };
        track.SetSize(width, height);
        track.SetPosition(x, y);
        if (keep)
        {
            _built.Add(track);
        }

        if (ratio <= 0)
        {
            return;
        }

        var fill = new ImagePanel(track, $"{name}Fill")
        {
            Texture = Globals.ContentManager.GetTexture(TextureType.Gui, "galvoria_bar_fill_exp.png"),
            TextureNinePatchMargin = new Margin(4),
            MouseInputEnabled = false,
        };
        // A positive ratio always shows at least 10 pixels. For example, width 104 at ratio 0.05
        // rounds to 5, which is widened to 10.
        fill.SetSize(Math.Max(10, (int)Math.Round(width * ratio)), height);
        fill.SetPosition(0, 0);
    }

    private void Rule(string name, int x, int y, int width)
    {
        var rule = Keep(new ImagePanel(this, name)
        {
            Texture = Globals.ContentManager.GetTexture(TextureType.Gui, "hdv_filet.png"),
            MouseInputEnabled = false,
        });
        rule.SetSize(width, 1);
        rule.SetPosition(x, y);
    }

    private Button MakeButton(Base parent, string name, int width, int height, string family)
    {
        var button = new Button(parent, name, false)
        {
            Font = _font,
            FontSize = 11,
            TextAlign = Pos.Center,
        };
        // Texture names are built from the family and the size, so a 28×28 galvoria_btn uses
        // "galvoria_btn_28x28.png" with _hover, _clicked and _disabled variants.
        var texture = $"{family}_{width}x{height}";
        button.SetStateTexture(ComponentState.Normal, $"{texture}.png");
        button.SetStateTexture(ComponentState.Hovered, $"{texture}_hover.png");
        button.SetStateTexture(ComponentState.Clicked, $"{texture}_clicked.png");
        button.SetStateTexture(ComponentState.Disabled, $"{texture}_disabled.png");
        button.SetTextColor(White, ComponentState.Normal);
        button.SetTextColor(Orange, ComponentState.Hovered);
        button.SetTextColor(Night, ComponentState.Clicked);
        button.SetTextColor(Dim, ComponentState.Disabled);
        button.SetSize(width, height);
        return button;
    }

    /// <summary>
    /// Labels are fixed-size, left-aligned, vertically centred and ignore the mouse, so callers set
    /// their size and the hit areas under them keep receiving clicks.
    /// </summary>
    private static Label MakeLabel(Base parent, string name, int size, Color color, IFont? font)
    {
        var label = new Label(parent, name, false)
        {
            Font = font,
            FontSize = size,
            AutoSizeToContents = false,
            MouseInputEnabled = false,
            TextAlign = Pos.Left | Pos.CenterV,
        };
        label.SetTextColor(color, ComponentState.Normal);
        return label;
    }

    /// <summary>
    /// Cards ignore the mouse and use an 8-pixel nine-patch margin, so they can be sized freely
    /// behind content.
    /// </summary>
    private static ImagePanel MakeCard(Base parent, string name) => new(parent, name)
    {
        Texture = Globals.ContentManager.GetTexture(TextureType.Gui, "galvoria_card.png"),
        TextureNinePatchMargin = new Margin(8),
        MouseInputEnabled = false,
    };

    /// <summary>
    /// Enables vertical scrolling only and gives the vertical bar its background and its normal,
    /// hover and pressed images.
    /// </summary>
    private static void StyleScroll(ScrollControl scroll)
    {
        scroll.EnableScroll(false, true);
        scroll.VerticalScrollBar.SetBackgroundTemplate(null, "galvoria_scroll_bg.png");
        var bar = Globals.ContentManager.GetTexture(TextureType.Gui, "galvoria_scroll_bar.png");
        var hover = Globals.ContentManager.GetTexture(TextureType.Gui, "galvoria_scroll_bar_hover.png");
        scroll.VerticalScrollBar.SetScrollBarImage(bar, "galvoria_scroll_bar.png", ComponentState.Normal);
        scroll.VerticalScrollBar.SetScrollBarImage(hover, "galvoria_scroll_bar_hover.png", ComponentState.Hovered);
        scroll.VerticalScrollBar.SetScrollBarImage(hover, "galvoria_scroll_bar_hover.png", ComponentState.Clicked);
    }
}
