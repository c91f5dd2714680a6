using Intersect.Client.Framework.Content;
using Intersect.Client.General;
using Intersect.Client.Interface.Game.Techniques;
using Intersect.Client.Localization;
using Intersect.Framework.Core.GameObjects.Items;

namespace Intersect.Client.Interface.Game.DescriptionWindows;

/// <summary>
/// The description of an item that follows the cursor over a slot: its icon, name and kind, its text,
/// and what it gives, its rolled bonuses included.
/// </summary>
public partial class ItemDescriptionWindow : DescriptionWindowBase
{
    public ItemDescriptionWindow(Framework.Gwen.Control.Base parent) : base(parent, nameof(ItemDescriptionWindow))
    {
        IsHidden = true;
    }

    /// <summary>Shows the description of <paramref name="item"/>, <paramref name="quantity"/> of it, with its own rolls.</summary>
    public void Show(ItemDescriptor item, int quantity, ItemProperties? properties, string title)
    {
        ClearComponents();

        var header = AddHeader("DescriptionWindowHeader");
        header.SetIcon(Globals.ContentManager?.GetTexture(TextureType.Item, item.Icon), item.Color);
        header.SetTitle(quantity > 1 ? $"{item.Name} x{quantity}" : item.Name);
        header.SetSubtitle(string.IsNullOrEmpty(title)
            ? Strings.ItemDescription.ItemTypes.TryGetValue((int)item.ItemType, out var kind) ? kind.ToString() : string.Empty
            : title);

        if (!string.IsNullOrWhiteSpace(item.Description))
        {
            AddDivider("DescriptionWindowDivider");
            AddDescription("DescriptionWindowDescription").AddText(item.Description);
        }

        var rows = new List<(string Key, string Value)>();
        for (var stat = 0; stat < (item.StatsGiven?.Length ?? 0); stat++)
        {
            var amount = item.StatsGiven![stat] + (properties?.StatModifiers is { } rolls && stat < rolls.Length ? rolls[stat] : 0);
            if (amount != 0 && Strings.ItemDescription.Stats.TryGetValue(stat, out var name))
            {
                rows.Add((name, (amount > 0 ? "+" : string.Empty) + amount));
            }
        }

        if (rows.Count > 0)
        {
            AddDivider("DescriptionWindowDivider");
            var container = AddRowContainer("DescriptionWindowRowContainer");
            foreach (var (key, value) in rows)
            {
                container.AddKeyValueRow(key, value, TechniqueArt.Green);
            }
        }

        FinalizeWindow();
    }
}
