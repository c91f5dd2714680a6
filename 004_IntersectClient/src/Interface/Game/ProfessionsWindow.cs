/*
 * Shows a fixed-size window with the player's nine professions: a sidebar split into gathering and
 * crafting tabs, a header card, bonus rows and a list for the selected profession. Update polls a
 * key built from the player's profession version, the selection and the sizes of the resource, NPC
 * and recipe lookups. When the key differs from _shown, Rebuild removes every control listed in
 * _built and builds everything again. Click handlers only change _selected and clear _shown, so
 * the next Update does the rebuild. Vertical positions are written in window coordinates and
 * shifted through Y by the title bar height recorded in Layout.
 */
namespace Intersect.Client.Interface.Game;

using System.Globalization;

using Intersect.Client.Entities;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Control.EventArguments;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;
using Intersect.Client.Interface.Shared;
using Intersect.Client.Localization;
using Intersect.Framework.Core.GameObjects.Crafting;
using Intersect.Framework.Core.GameObjects.Items;
using Intersect.Framework.Core.GameObjects.NPCs;
using Intersect.Framework.Core.GameObjects.Resources;

using Gwen = Intersect.Client.Framework.Gwen;

public partial class ProfessionsWindow : WindowControl
{
    private const int WindowWidth = 760;
    private const int WindowHeight = 600;
    private const int SidebarX = 16;
    private const int ContentX = 216;
    /// <summary>
    /// 760 - 216 - 16 = 528, the width of the header card, the bonus heading and the empty-list
    /// labels.
    /// </summary>
    private const int ContentWidth = WindowWidth - ContentX - SidebarX;
    private const int RowX = 24;
    private const int RowWidth = 168;
    private const int TabsTop = 80;
    private const int RowTop = 118;
    private const int RowHeight = 62;
    private const int RowStep = 70;
    /// <summary>
    /// Rows shown in the resource list; BuildRecipes uses the same limit.
    /// </summary>
    private const int ResourceRows = 4;
    private const int GameRows = 3;
    /// <summary>
    /// Profession indices run from 0 to ProfessionCount - 1. The gathering sidebar lists 0 to 4,
    /// which includes Hunter, and the crafting sidebar lists 5 to 8.
    /// </summary>
    private const int Hunter = 4;
    private const int FirstCrafting = 5;
    private const int ProfessionCount = 9;
    private static readonly Intersect.Color Gold = new(255, 245, 190, 90);
    private static readonly Intersect.Color White = new(255, 242, 242, 242);
    private static readonly Intersect.Color Entry = new(255, 196, 204, 220);
    private static readonly Intersect.Color Muted = new(255, 176, 186, 206);
    private static readonly Intersect.Color Dim = new(255, 150, 160, 182);
    private static readonly Intersect.Color Green = new(255, 142, 214, 124);
    private static readonly Intersect.Color Night = new(255, 11, 14, 23);
    private static readonly Intersect.Color OrangeLight = new(255, 255, 172, 82);

    private readonly Canvas _gameCanvas;
    private readonly IFont _font;
    private readonly IFont _strongFont;
    private readonly IFont _posterFont;
    private readonly Label _title;
    private readonly Button _close;
    private int _selected;
    /// <summary>
    /// Controls to remove at the next Rebuild. Children of a listed control, such as the header
    /// card's labels or a slot's icon, are not listed and go away with their parent.
    /// </summary>
    private readonly List<Base> _built = [];
    /// <summary>
    /// The last rebuild key. Setting it to an empty string forces a rebuild, because a real key
    /// always contains colons and so can never be empty.
    /// </summary>
    private string _shown = string.Empty;

    /// <summary>
    /// Stays -1 only until the Layout call in the constructor records the real height. Every Y call
    /// subtracts this value.
    /// </summary>
    private int _laidOutTitleBarHeight = -1;

    public ProfessionsWindow(Canvas gameCanvas) : base(gameCanvas, string.Empty, false, nameof(ProfessionsWindow))
    {
        _gameCanvas = gameCanvas;
        _font = Globals.ContentManager.GetFont("chakrapetch");
        _strongFont = Globals.ContentManager.GetFont("rajdhanibold");
        _posterFont = Globals.ContentManager.GetFont("refuel");

        DisableResizing();
        SetSize(WindowWidth, WindowHeight);
        // Centers the window on the canvas once, at construction.
        SetPosition((_gameCanvas.Width - WindowWidth) / 2, (_gameCanvas.Height - WindowHeight) / 2);

        var background = Globals.ContentManager.GetTexture(TextureType.Gui, "galvoria_window_marche.png");
        SetImage(background, "galvoria_window_marche.png", ControlState.Active);
        SetImage(background, "galvoria_window_marche.png", ControlState.Inactive);
        // The built-in close control is turned off and replaced by the textured _close button,
        // whose handler calls Close.
        IsClosable = false;

        if (Titlebar is Titlebar title)
        {
            title.Label.IsHidden = true;
        }

        _title = MakeLabel(this, "Title", 20, White, _posterFont);
        _title.Text = Strings.Professions.Title.ToString().ToUpperInvariant();
        WindowTitle.Apply(_title);

        _close = new Button(this, "Close", true);

        _close.SetStateTexture(ComponentState.Normal, "galvoria_close.png");
        _close.SetStateTexture(ComponentState.Hovered, "galvoria_close_hover.png");
        _close.SetStateTexture(ComponentState.Clicked, "galvoria_close_clicked.png");
        _close.Clicked += (_, _) => Close();

        // Layout must run before any builder so Y has a measured title bar height. The window then
        // starts hidden until Toggle shows it.
        Layout();
        Hide();
    }

    public bool IsOpen => !IsHidden;

    public void Toggle()
    {
        if (IsOpen)
        {
            Close();

            return;
        }

        // Re-measuring and clearing _shown on every open makes the first Update after Show rebuild
        // from current data.
        Layout();
        _shown = string.Empty;
        Show();
        BringToFront();
    }

    public void Update()
    {
        // Nothing is built while the window is hidden or before a local player exists.
        if (IsHidden || Globals.Me is not { } me)
        {
            return;
        }

        // If the title bar height changed since the last Layout, every Y-shifted position is
        // stale, so the window is laid out again and a rebuild is forced.
        if (TitleBarBounds.Height != _laidOutTitleBarHeight)
        {
            Layout();
            _shown = string.Empty;
        }

        // Example: version 12, selection 5 and lookup counts 40, 80 and 30 give "12:5:40:80:30". A
        // change in any part, such as a newly loaded recipe, triggers a rebuild.
        var key = $"{me.ProfessionsVersion}:{_selected}:{ResourceDescriptor.Lookup.Count}:{NPCDescriptor.Lookup.Count}:{CraftingRecipeDescriptor.Lookup.Count}";

        if (key != _shown)
        {
            _shown = key;
            Rebuild(me);
        }
    }

    private void Rebuild(Player me)
    {
        // Old controls are removed before building so names like "Tab0" do not appear twice under
        // the window.
        foreach (var control in _built)
        {
            control.Parent?.RemoveChild(control, true);
        }

        _built.Clear();

        BuildSidebar(me);
        BuildHeader(me);
        BuildBonuses(me);

        // The selection picks one content list: recipes for a crafting profession, game species
        // for Hunter, and resource nodes for every other gathering profession.
        if (Professions.IsCrafting(_selected))
        {
            BuildRecipes(me);

            return;
        }

        if (_selected == Hunter)
        {
            BuildGame(me);

            return;
        }

        BuildResources(me);
    }

    private void BuildSidebar(Player me)
    {
        var crafting = Professions.IsCrafting(_selected);

        for (var category = 0; category < 2; category++)
        {
            // Parses as (category == 1) == crafting, so a tab is drawn active when it matches the
            // group the selection belongs to.
            var active = category == 1 == crafting;
            var tab = Keep(new Button(this, $"Tab{category}", false)
            {
                Font = _font,
                FontSize = 11,
                TextAlign = Gwen.Pos.Center,
            });

            tab.Text = (string) (category == 0 ? Strings.Professions.TabGathering : Strings.Professions.TabCrafting);
            tab.SetStateTexture(ComponentState.Normal, active ? "galvoria_btn_84x28_clicked.png" : "galvoria_btn_84x28.png");
            tab.SetStateTexture(ComponentState.Hovered, active ? "galvoria_btn_84x28_clicked.png" : "galvoria_btn_84x28_hover.png");
            tab.SetStateTexture(ComponentState.Clicked, "galvoria_btn_84x28_clicked.png");
            tab.SetTextColor(active ? Night : White, ComponentState.Normal);
            tab.SetTextColor(active ? Night : OrangeLight, ComponentState.Hovered);
            tab.SetTextColor(Night, ComponentState.Clicked);
            tab.SetSize(84, 28);
            tab.SetPosition(RowX + category * 84, Y(TabsTop));

            var toCrafting = category == 1;

            tab.Clicked += (_, _) =>
            {
                // Clicking the tab of the group already shown does nothing. Switching groups
                // selects that group's first profession: 5 for crafting, 0 for gathering.
                if (toCrafting != Professions.IsCrafting(_selected))
                {
                    _selected = toCrafting ? FirstCrafting : 0;
                    _shown = string.Empty;
                }
            };
        }

        var first = crafting ? FirstCrafting : 0;
        var last = crafting ? ProfessionCount : FirstCrafting;

        for (var index = first; index < last; index++)
        {
            // Example: crafting profession 7 gives y = 118 + (7 - 5) * 70 = 258, with slot, name,
            // level and bar offset from there.
            var y = RowTop + (index - first) * RowStep;
            var selected = index == _selected;

            if (selected)
            {
                // The highlight is 4 px wider than the row and starts 2 px to the left, so it
                // frames the selected row.
                var veil = Keep(new ImagePanel(this, $"Veil{index}")
                {
                    Texture = Globals.ContentManager.GetTexture(TextureType.Gui, "hdv_ligne_survol.png"),
                    TextureNinePatchMargin = new Gwen.Margin(6),
                    MouseInputEnabled = false,
                });

                veil.SetSize(RowWidth + 4, RowHeight);
                veil.SetPosition(RowX - 2, Y(y));
            }

            Slot(this, $"Slot{index}", 28, Y(y + 10), Professions.Icon(index), selected, false);

            var name = Keep(MakeLabel(this, $"Name{index}", 11, selected ? White : Entry, _font));
            name.Text = Professions.Name(index);
            name.SetSize(RowWidth - 56, 20);
            name.SetPosition(RowX + 56, Y(y + 6));

            var level = Keep(MakeLabel(this, $"Level{index}", 12, Professions.Tint(index), _strongFont));
            level.Text = Strings.Professions.Level.ToString(me.ProfessionLevel(index));
            level.SetSize(RowWidth - 56, 20);
            level.SetPosition(RowX + 56, Y(y + 25));

            Bar(this, $"Bar{index}", RowX + 56, Y(y + 47), RowWidth - 64, 8, Ratio(me, index));

            if (index < last - 1)
            {
                Rule(this, $"Rule{index}", RowX, Y(y + RowHeight + 3), RowWidth);
            }

            // A transparent button covering the whole row takes the click. The labels and images
            // under it have mouse input turned off.
            var pick = Keep(new Button(this, $"Pick{index}", true)
            {
                ShouldDrawBackground = false,
            });

            pick.SetSize(RowWidth, RowHeight);
            pick.SetPosition(RowX, Y(y));

            // The loop variable of a for loop is shared across iterations, so the lambda captures
            // this per-iteration copy. Otherwise every row would select ProfessionCount.
            var choice = index;

            pick.Clicked += (_, _) =>
            {
                _selected = choice;
                _shown = string.Empty;
            };
        }

        // Passes ProfessionLevel as a method group to sum the levels of all nine professions,
        // gathering and crafting alike, whatever tab is shown. The maximum shown below is 9 times
        // ProfessionMaximumLevel.
        var total = Enumerable.Range(0, ProfessionCount).Sum(me.ProfessionLevel);

        Rule(this, "TotalRule", RowX, Y(520), RowWidth);

        var totalLabel = Keep(MakeLabel(this, "TotalLabel", 10, Muted, _font));
        totalLabel.Text = Strings.Professions.TotalLevel;
        totalLabel.SetSize(110, 20);
        totalLabel.SetPosition(32, Y(534));

        var totalValue = Keep(MakeLabel(this, "TotalValue", 20, Gold, _strongFont));
        totalValue.Text = total.ToString();
        totalValue.TextAlign = Gwen.Pos.Right | Gwen.Pos.CenterV;
        totalValue.SetSize(RowStep, 30);
        totalValue.SetPosition(114, Y(526));

        var totalMaximum = Keep(MakeLabel(this, "TotalMax", 10, Dim, _font));
        totalMaximum.Text = Strings.Professions.OutOf.ToString(ProfessionCount * me.ProfessionMaximumLevel);
        totalMaximum.TextAlign = Gwen.Pos.Right | Gwen.Pos.CenterV;
        totalMaximum.SetSize(100, 18);
        totalMaximum.SetPosition(84, Y(556));
    }

    private void BuildHeader(Player me)
    {
        // The card is the only control of this header listed in _built. Its children use
        // card-relative coordinates, so they skip Y and are removed along with the card.
        var card = Keep(MakeCard(this, "HeaderCard"));
        card.SetSize(ContentWidth, 124);
        card.SetPosition(ContentX, Y(TabsTop - 8));

        // keep is false because this slot belongs to the card, which is removed as a whole.
        Slot(card, "HeaderSlot", 18, 18, Professions.Icon(_selected), false, false, false);

        var name = MakeLabel(card, "HeaderName", 14, White, _strongFont);
        name.Text = Professions.Name(_selected).ToUpperInvariant();
        name.SetSize(300, 26);
        name.SetPosition(74, 14);

        var sub = MakeLabel(card, "HeaderSubtitle", 10, Muted, _font);
        sub.Text = Professions.Subtitle(_selected);
        sub.SetSize(300, 20);
        sub.SetPosition(74, 42);

        var levelCaption = MakeLabel(card, "LevelCaption", 9, Muted, _font);
        levelCaption.Text = Strings.Professions.LevelCaps;
        levelCaption.TextAlign = Gwen.Pos.Right | Gwen.Pos.CenterV;
        levelCaption.SetSize(100, 18);
        levelCaption.SetPosition(410, 10);

        var level = me.ProfessionLevel(_selected);
        var levelValue = MakeLabel(card, "LevelValue", 28, Gold, _posterFont);
        levelValue.Text = level.ToString();
        levelValue.TextAlign = Gwen.Pos.Right | Gwen.Pos.CenterV;
        levelValue.SetSize(100, 44);
        levelValue.SetPosition(410, RowX);

        var experience = me.ProfessionExperience[_selected];
        var next = me.ProfessionNextLevel[_selected];

        var hint = MakeLabel(card, "ExperienceHint", 10, Entry, _font);
        // A positive next means another level can still be earned. Example: 1200 of 5000 shows "3
        // 800" left to reach level + 1. At zero or below, the maximum-level text is shown and the
        // experience value label is left out.
        hint.Text = next > 0
            ? Strings.Professions.ExperienceLeft.ToString(Number(next - experience), level + 1)
            : (string) Strings.Professions.MaximumLevel;

        hint.SetSize(320, 20);
        hint.SetPosition(18, 74);

        if (next > 0)
        {
            var value = MakeLabel(card, "ExperienceValue", 13, White, _strongFont);
            value.Text = Strings.Professions.ExperienceValue.ToString(Number(experience), Number(next));
            value.TextAlign = Gwen.Pos.Right | Gwen.Pos.CenterV;
            value.SetSize(200, 22);
            value.SetPosition(310, 72);
        }

        // The bar spans the card's inner width, 18 px in from each side of 528.
        Bar(card, "ExperienceBar", 18, 100, 492, 10, Ratio(me, _selected), false);
    }

    private void BuildBonuses(Player me)
    {
        var heading = Keep(MakeLabel(this, "BonusHeading", 14, White, _strongFont));
        heading.Text = Strings.Professions.WhatYourLevelGives;
        heading.SetSize(ContentWidth, 26);
        heading.SetPosition(ContentX, Y(206));

        var level = me.ProfessionLevel(_selected);

        // Each row is a (label, value) pair. Crafting shows the precise chance and unlocked/total
        // recipes. Gathering shows level times the per-level first bonus and level times the
        // per-level rarity bonus.
        var rows = Professions.IsCrafting(_selected)
            ? new[]
            {
                (Professions.SpeedLabel(_selected), Professions.Percent(me.PreciseChance(_selected)) + " %"),
                ((string) Strings.Professions.RecipesUnlocked, Strings.Professions.Ratio.ToString(RecipesOf(_selected).Count(recipe => Math.Max(1, recipe.ProfessionLevel) <= level), RecipesOf(_selected).Count)),
            }
            : new[]
            {
                (Professions.SpeedLabel(_selected), Strings.Professions.Bonus.ToString(Professions.Percent(level * me.ProfessionFirstBonusPerLevel(_selected)))),
                ((string) Strings.Professions.RareChance, Strings.Professions.Bonus.ToString(Professions.Percent(level * me.ProfessionRarityPerLevel))),
            };

        for (var index = 0; index < rows.Length; index++)
        {
            // The rows sit at 240 and 270, each with a rule just under it.
            var y = 240 + index * 30;

            var key = Keep(MakeLabel(this, $"BonusKey{index}", 11, Entry, _font));
            key.Text = rows[index].Item1;
            key.SetSize(360, 26);
            key.SetPosition(ContentX + 16, Y(y));

            var value = Keep(MakeLabel(this, $"BonusValue{index}", 13, White, _strongFont));
            value.Text = rows[index].Item2;
            value.TextAlign = Gwen.Pos.Right | Gwen.Pos.CenterV;
            value.SetSize(120, 26);
            value.SetPosition(608, Y(y));

            Rule(this, $"BonusRule{index}", ContentX + 16, Y(y + 29), ContentWidth - 32);
        }
    }

    private void BuildResources(Player me)
    {
        var heading = Keep(MakeLabel(this, "ResourcesHeading", 14, White, _strongFont));
        heading.Text = Strings.Professions.Resources;
        heading.SetSize(300, 26);
        heading.SetPosition(ContentX, Y(308));

        var level = me.ProfessionLevel(_selected);

        // Gets the nodes that Professions.Of assigns to the selected profession, sorted by
        // required level (0 counts as 1) and then by name, so every unlocked entry comes before
        // every locked one.
        var resources = ResourceDescriptor.Lookup.Values
            .OfType<ResourceDescriptor>()
            .Where(resource => Professions.Of(resource) == _selected)
            .OrderBy(resource => Math.Max(1, resource.ProfessionLevel))
            .ThenBy(resource => resource.Name)
            .ToList();

        var unlocked = resources.Count(resource => Math.Max(1, resource.ProfessionLevel) <= level);

        var count = Keep(MakeLabel(this, "ResourcesCount", 10, Muted, _font));
        count.Text = Strings.Professions.UnlockedCount.ToString(unlocked, resources.Count);
        count.TextAlign = Gwen.Pos.Right | Gwen.Pos.CenterV;
        count.SetSize(200, 24);
        // With x = 528 and width 200, the right edge is 728, the same right edge as the value
        // labels at 608 + 120.
        count.SetPosition(ContentWidth, Y(310));

        if (resources.Count == 0)
        {
            var empty = Keep(MakeLabel(this, "ResourcesEmpty", 11, Dim, _font));
            empty.Text = Strings.Professions.NoResource;
            empty.SetSize(ContentWidth, 26);
            empty.SetPosition(232, Y(346));

            return;
        }

        // With more than 4 entries, the list shows the last unlocked ones followed by the first
        // locked ones. Example: 10 entries with 7 unlocked keeps max(4 - 3, 2) = 2 unlocked plus 3
        // locked, then trims to 2 + 2. With 9 unlocked it shows 3 + 1. With none unlocked it shows
        // the first 4 locked.
        var shown = resources.Count <= ResourceRows
            ? resources
            : resources.Take(unlocked).TakeLast(Math.Max(ResourceRows - (resources.Count - unlocked), 2)).Concat(resources.Skip(unlocked)).Take(ResourceRows).ToList();

        for (var index = 0; index < shown.Count; index++)
        {
            var resource = shown[index];
            var needed = Math.Max(1, resource.ProfessionLevel);
            var ok = needed <= level;
            var y = 342 + index * 58;

            // Unknown item ids become null and are dropped. Distinct keeps an item that appears in
            // several drop entries only once.
            var items = resource.Drops
                .Select(drop => ItemDescriptor.TryGet(drop.ItemId, out var found) ? found : null)
                .Where(item => item != null)
                .Distinct()
                .ToList();

            // The icon is that of the first known drop, or the profession's icon when there is
            // none. Locked rows get the faded icon and lock overlay.
            Slot(this, $"ResourceSlot{index}", 232, Y(y + 6), items.FirstOrDefault()?.Icon ?? Professions.Icon(_selected), false, !ok);

            var name = Keep(MakeLabel(this, $"ResourceName{index}", 11, ok ? Entry : Dim, _font));
            name.Text = resource.Name;
            name.SetSize(300, 22);
            name.SetPosition(286, Y(y + 6));

            var detail = Keep(MakeLabel(this, $"ResourceDetail{index}", 10, ok ? Muted : Dim, _font));
            detail.Text = string.Join(" · ", items.Select(item => item!.Name));
            detail.SetSize(300, 20);
            detail.SetPosition(286, Y(y + 27));

            var state = Keep(MakeLabel(this, $"ResourceState{index}", 13, ok ? Green : White, _strongFont));
            state.Text = ok ? (string) Strings.Professions.Unlocked : Strings.Professions.Level.ToString(needed);
            state.TextAlign = Gwen.Pos.Right | Gwen.Pos.CenterV;
            state.SetSize(160, 22);
            // An unlocked row has one centered status label. A locked row moves the required level
            // up and adds the "levels left" line under it.
            state.SetPosition(568, Y(ok ? y + 16 : y + 6));

            if (!ok)
            {
                var missing = Keep(MakeLabel(this, $"ResourceLeft{index}", 10, Dim, _font));
                missing.Text = Strings.Professions.LevelsLeft.ToString(needed - level);
                missing.TextAlign = Gwen.Pos.Right | Gwen.Pos.CenterV;
                missing.SetSize(160, 18);
                missing.SetPosition(568, Y(y + 28));
            }

            // Rules go only between rows, not after the last.
            if (index < shown.Count - 1)
            {
                Rule(this, $"ResourceRule{index}", 232, Y(y + 54), 496);
            }
        }
    }

    /// <summary>
    /// Recipes whose Profession equals the given index, sorted the same way as resources. This
    /// keeps the unlocked count and the windowing in BuildRecipes consistent.
    /// </summary>
    private static List<CraftingRecipeDescriptor> RecipesOf(int profession) =>
        CraftingRecipeDescriptor.Lookup.Values
            .OfType<CraftingRecipeDescriptor>()
            .Where(recipe => recipe.Profession == profession)
            .OrderBy(recipe => Math.Max(1, recipe.ProfessionLevel))
            .ThenBy(recipe => recipe.Name)
            .ToList();

    private void BuildRecipes(Player me)
    {
        var heading = Keep(MakeLabel(this, "RecipesHeading", 14, White, _strongFont));
        heading.Text = Strings.Professions.Recipes;
        heading.SetSize(300, 26);
        heading.SetPosition(ContentX, Y(308));

        var level = me.ProfessionLevel(_selected);
        var recipes = RecipesOf(_selected);
        var unlocked = recipes.Count(recipe => Math.Max(1, recipe.ProfessionLevel) <= level);

        var count = Keep(MakeLabel(this, "RecipesCount", 10, Muted, _font));
        count.Text = Strings.Professions.UnlockedCount.ToString(unlocked, recipes.Count);
        count.TextAlign = Gwen.Pos.Right | Gwen.Pos.CenterV;
        count.SetSize(200, 24);
        count.SetPosition(ContentWidth, Y(310));

        if (recipes.Count == 0)
        {
            var empty = Keep(MakeLabel(this, "RecipesEmpty", 11, Dim, _font));
            empty.Text = Strings.Professions.NoRecipe;
            empty.SetSize(ContentWidth, 26);
            empty.SetPosition(232, Y(346));

            return;
        }

        // Same windowing as BuildResources, with the same 4-row limit and at least 2 unlocked
        // recipes kept when space allows.
        var shown = recipes.Count <= ResourceRows
            ? recipes
            : recipes.Take(unlocked).TakeLast(Math.Max(ResourceRows - (recipes.Count - unlocked), 2)).Concat(recipes.Skip(unlocked)).Take(ResourceRows).ToList();

        for (var index = 0; index < shown.Count; index++)
        {
            var recipe = shown[index];
            var needed = Math.Max(1, recipe.ProfessionLevel);
            var ok = needed <= level;
            var y = 342 + index * 58;
            // The crafted item may be absent, so the icon falls back to the profession's icon and
            // the name falls back to the recipe name.
            var crafted = ItemDescriptor.Get(recipe.ItemId);

            Slot(this, $"RecipeSlot{index}", 232, Y(y + 6), crafted?.Icon ?? Professions.Icon(_selected), false, !ok);

            var name = Keep(MakeLabel(this, $"RecipeName{index}", 11, ok ? Entry : Dim, _font));
            name.Text = crafted?.Name ?? recipe.Name;
            name.SetSize(300, 22);
            name.SetPosition(286, Y(y + 6));

            var detail = Keep(MakeLabel(this, $"RecipeDetail{index}", 10, ok ? Muted : Dim, _font));
            // Ingredients are listed as "quantity name", and ingredients whose item cannot be
            // found are skipped.
            detail.Text = string.Join(
                " · ",
                recipe.Ingredients
                    .Select(ingredient => new
                    {
                        Item = ItemDescriptor.Get(ingredient.ItemId),
                        ingredient.Quantity,
                    })
                    .Where(entry => entry.Item != null)
                    .Select(entry => $"{entry.Quantity} {entry.Item.Name}"));

            detail.SetSize(300, 20);
            detail.SetPosition(286, Y(y + 27));

            var state = Keep(MakeLabel(this, $"RecipeState{index}", 13, ok ? Green : White, _strongFont));
            state.Text = ok ? (string) Strings.Professions.Unlocked : Strings.Professions.Level.ToString(needed);
            state.TextAlign = Gwen.Pos.Right | Gwen.Pos.CenterV;
            state.SetSize(160, 22);
            state.SetPosition(568, Y(ok ? y + 16 : y + 6));

            if (!ok)
            {
                var missing = Keep(MakeLabel(this, $"RecipeLeft{index}", 10, Dim, _font));
                missing.Text = Strings.Professions.LevelsLeft.ToString(needed - level);
                missing.TextAlign = Gwen.Pos.Right | Gwen.Pos.CenterV;
                missing.SetSize(160, 18);
                missing.SetPosition(568, Y(y + 28));
            }

            if (index < shown.Count - 1)
            {
                Rule(this, $"RecipeRule{index}", 232, Y(y + 54), 496);
            }
        }
    }

    private void BuildGame(Player me)
    {
        var heading = Keep(MakeLabel(this, "GameHeading", 14, White, _strongFont));
        heading.Text = Strings.Professions.Game;
        heading.SetSize(300, 26);
        heading.SetPosition(ContentX, Y(308));

        // Always reads the Hunter level, since this list is built only when Hunter is selected.
        var level = me.ProfessionLevel(Hunter);

        // Every NPC flagged IsGame counts, sorted by hunter level (0 counts as 1), then by NPC
        // level, then by name.
        var species = NPCDescriptor.Lookup.Values
            .OfType<NPCDescriptor>()
            .Where(npc => npc.IsGame)
            .OrderBy(npc => Math.Max(1, npc.HunterLevel))
            .ThenBy(npc => npc.Level)
            .ThenBy(npc => npc.Name)
            .ToList();

        var unlocked = species.Count(npc => Math.Max(1, npc.HunterLevel) <= level);

        var count = Keep(MakeLabel(this, "GameCount", 10, Muted, _font));
        count.Text = Strings.Professions.GameUnlockedCount.ToString(unlocked, species.Count);
        count.TextAlign = Gwen.Pos.Right | Gwen.Pos.CenterV;
        count.SetSize(200, 24);
        count.SetPosition(ContentWidth, Y(310));

        // Unlike the other lists, an empty result does not return here. The loop then draws
        // nothing and the note below still appears.
        if (species.Count == 0)
        {
            var empty = Keep(MakeLabel(this, "GameEmpty", 11, Dim, _font));
            empty.Text = Strings.Professions.NoGame;
            empty.SetSize(512, 26);
            empty.SetPosition(232, Y(346));
        }

        // Uses 3 rows and keeps at least 1 unlocked species. Example: 5 species with 1 unlocked
        // gives max(3 - 4, 1) = 1 unlocked plus 4 locked, trimmed to 1 + 2.
        var shown = species.Count <= GameRows
            ? species
            : species.Take(unlocked).TakeLast(Math.Max(GameRows - (species.Count - unlocked), 1)).Concat(species.Skip(unlocked)).Take(GameRows).ToList();

        for (var index = 0; index < shown.Count; index++)
        {
            var monster = shown[index];
            var needed = Math.Max(1, monster.HunterLevel);
            var ok = needed <= level;
            var y = 342 + index * 58;

            var items = monster.Drops
                .Where(drop => drop.Hunting)
                .ToList();

            // Drops flagged Hunting are preferred. If a species has none, all its drops are listed
            // instead.
            var entries = (items.Count > 0 ? items : monster.Drops)
                .Select(drop => ItemDescriptor.TryGet(drop.ItemId, out var found) ? found : null)
                .Where(item => item != null)
                .Distinct()
                .ToList();

            Slot(this, $"GameSlot{index}", 232, Y(y + 6), entries.FirstOrDefault()?.Icon ?? Professions.Icon(Hunter), false, !ok);

            var name = Keep(MakeLabel(this, $"GameName{index}", 11, ok ? Entry : Dim, _font));
            name.Text = monster.Name;
            name.SetSize(300, 22);
            name.SetPosition(286, Y(y + 6));

            var detail = Keep(MakeLabel(this, $"GameDetail{index}", 10, ok ? Muted : Dim, _font));
            detail.Text = string.Join(" · ", entries.Select(item => item!.Name));
            detail.SetSize(300, 20);
            detail.SetPosition(286, Y(y + 27));

            var state = Keep(MakeLabel(this, $"GameState{index}", 13, ok ? Green : White, _strongFont));
            state.Text = ok ? (string) Strings.Professions.GameUnlocked : Strings.Professions.Level.ToString(needed);
            state.TextAlign = Gwen.Pos.Right | Gwen.Pos.CenterV;
            state.SetSize(160, 22);
            state.SetPosition(568, Y(ok ? y + 16 : y + 6));

            if (!ok)
            {
                var missing = Keep(MakeLabel(this, $"GameLeft{index}", 10, Dim, _font));
                missing.Text = Strings.Professions.LevelsLeft.ToString(needed - level);
                missing.TextAlign = Gwen.Pos.Right | Gwen.Pos.CenterV;
                missing.SetSize(160, 18);
                missing.SetPosition(568, Y(y + 28));
            }

            // A rule follows every row, including the last, which separates the list from the
            // note.
            Rule(this, $"GameRule{index}", 232, Y(y + 54), 496);
        }

        var note = Keep(MakeLabel(this, "GameNote", 10, Dim, _font));
        note.Text = Strings.Professions.OtherMonsters;
        note.SetSize(512, 22);
        // Placed under the last row. Example: 3 rows give 342 + 174 + 8 = 524, and an empty list
        // is treated as one row, giving 408.
        note.SetPosition(232, Y(342 + Math.Max(1, shown.Count) * 58 + 8));
    }

    private static double Ratio(Player me, int profession)
    {
        var next = me.ProfessionNextLevel[profession];

        // Example: 1200 / 5000 gives 0.24. A next of zero or below, meaning the maximum level,
        // fills the bar completely, and the clamp keeps out-of-range experience within 0 to 1.
        return next > 0 ? Math.Clamp((double) me.ProfessionExperience[profession] / next, 0, 1) : 1;
    }

    /// <summary>
    /// Groups digits French style and turns the group separator into a plain space, whichever of
    /// the two non-breaking spaces the culture data uses. Example: 1234567 becomes "1 234 567".
    /// </summary>
    private static string Number(long value) => value.ToString("N0", CultureInfo.GetCultureInfo("fr-FR"))
        .Replace('\u202F', ' ')
        .Replace('\u00A0', ' ');

    /// <summary>
    /// Example: with a recorded title bar height of 30, Y(308) is 278. Only controls placed
    /// directly on the window use it; children of the header card do not.
    /// </summary>
    private int Y(int windowY) => windowY - _laidOutTitleBarHeight;

    private void Layout()
    {
        // Recorded first, because the two positions below already go through Y.
        _laidOutTitleBarHeight = TitleBarBounds.Height;

        _title.SetSize(400, 38);
        _title.SetPosition(26, Y(10));

        _close.SetSize(24, 24);
        _close.SetPosition(WindowWidth - 40, Y(16));
    }

    /// <summary>
    /// Registers a control for removal at the next Rebuild and returns it unchanged, so
    /// construction and registration fit in one expression.
    /// </summary>
    private T Keep<T>(T control) where T : Base
    {
        _built.Add(control);

        return control;
    }

    private void Slot(Base parent, string name, int x, int y, string icon, bool selected, bool locked, bool keep = true)
    {
        // The selected texture is used only for sidebar rows. Mouse input is off so the clicks
        // reach the row's pick button.
        var slot = new ImagePanel(parent, name)
        {
            Texture = Globals.ContentManager.GetTexture(TextureType.Gui, selected ? "galvoria_slot_selected.png" : "galvoria_slot.png"),
            TextureNinePatchMargin = new Gwen.Margin(6),
            MouseInputEnabled = false,
        };

        slot.SetSize(42, 42);
        slot.SetPosition(x, y);

        if (keep)
        {
            _built.Add(slot);
        }

        var picture = new ImagePanel(slot, "Icon")
        {
            Texture = Globals.ContentManager.GetTexture(TextureType.Item, icon),
            MouseInputEnabled = false,
        };

        // A 32 px icon inset 5 px on each side fills the 42 px slot exactly.
        picture.SetSize(32, 32);
        picture.SetPosition(5, 5);

        if (locked)
        {
            // The icon is faded and then covered by the full-size lock image.
            picture.RenderColor = new Intersect.Color(90, 255, 255, 255);

            var lock_ = new ImagePanel(slot, "Locked")
            {
                Texture = Globals.ContentManager.GetTexture(TextureType.Gui, "galvoria_slot_locked.png"),
                MouseInputEnabled = false,
            };

            lock_.SetSize(42, 42);
            lock_.SetPosition(0, 0);
        }
    }

    private void Bar(Base parent, string name, int x, int y, int width, int height, double ratio, bool keep = true)
    {
        var track = new ImagePanel(parent, name + "Track")
        {
            Texture = Globals.ContentManager.GetTexture(TextureType.Gui, "galvoria_bar_track.png"),
            TextureNinePatchMargin = new Gwen.Margin(4),
            MouseInputEnabled = false,
        };

        track.SetSize(width, height);
        track.SetPosition(x, y);

        if (keep)
        {
            _built.Add(track);
        }

        // The empty track is always drawn. The fill is added only for a positive ratio.
        if (ratio <= 0)
        {
            return;
        }

        var fill = new ImagePanel(track, name + "Fill")
        {
            Texture = Globals.ContentManager.GetTexture(TextureType.Gui, "galvoria_bar_fill_exp.png"),
            TextureNinePatchMargin = new Gwen.Margin(4),
            MouseInputEnabled = false,
        };

        // The fill is at least 10 px, wider than the two 4 px nine-patch margins. Example: width
        // 104 at ratio 0.05 rounds to 5 and is raised to 10.
        fill.SetSize(Math.Max(10, (int) Math.Round(width * ratio)), height);
        fill.SetPosition(0, 0);
    }

    private void Rule(Base parent, string name, int x, int y, int width)
    {
        // Rules are always registered in _built, so callers pass only the window as parent.
        var rule = Keep(new ImagePanel(parent, name)
        {
            Texture = Globals.ContentManager.GetTexture(TextureType.Gui, "hdv_filet.png"),
            MouseInputEnabled = false,
        });

        rule.SetSize(width, 1);
        rule.SetPosition(x, y);
    }

    /// <summary>
    /// Not registered in _built by itself. Callers wrap window-level labels in Keep, while labels
    /// on the header card go away with the card.
    /// </summary>
    private static Label MakeLabel(Base parent, string name, int size, Intersect.Color color, IFont font)
    {
        var label = new Label(parent, name, false)
        {
            Font = font,
            FontSize = size,
            AutoSizeToContents = false,
            MouseInputEnabled = false,
            TextAlign = Gwen.Pos.Left | Gwen.Pos.CenterV,
        };

        label.SetTextColor(color, ComponentState.Normal);

        return label;
    }

    /// <summary>
    /// A nine-patch panel with 8 px margins, used only for the header. Mouse input is off so it
    /// does not take clicks.
    /// </summary>
    private static ImagePanel MakeCard(Base parent, string name) => new(parent, name)
    {
        Texture = Globals.ContentManager.GetTexture(TextureType.Gui, "galvoria_card.png"),
        TextureNinePatchMargin = new Gwen.Margin(8),
        MouseInputEnabled = false,
    };
}
