using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.Gwen.Control;
using Base = Intersect.Client.Framework.Gwen.Control.Base;

namespace Intersect.Client.Interface.Shared;

/// <summary>
/// The Galvoria skin's choice lists, with their text on chakrapetch and the skin's colours for
/// each state. Every combo is given the same size.
/// </summary>
public static class GalvoriaDropdowns
{
    public static void Apply(Base root)
    {
        // Without the font nothing is styled, not even colours, so combos keep their defaults.
        var font = GameContentManager.Current?.GetFont("chakrapetch");
        if (font is null)
        {
            return;
        }

        const int FontSize = 11;
        // Walks the whole tree under root including root itself, so nested combos are styled as
        // well.
        var combos = Descendants(root).OfType<ComboBox>();
        foreach (var combo in combos)
        {
            combo.Font = font;
            combo.FontSize = FontSize;
            combo.SetTextColor(Entry, ComponentState.Normal);
            combo.SetTextColor(OrangeLight, ComponentState.Hovered);
            // The open list keeps the normal colour rather than the hover orange.
            combo.SetTextColor(Entry, ComponentState.Active);
            combo.SetTextColor(Dim, ComponentState.Disabled);
        }
    }

    // #C4CCDC for the selected value, #FFAC52 on hover, and the disabled grey #96A0B6.
    private static readonly Color Entry = new(255, 196, 204, 220);
    private static readonly Color OrangeLight = new(255, 255, 172, 82);
    private static readonly Color Dim = new(255, 150, 160, 182);

    /// <summary>
    /// Depth first with an explicit stack, so deep trees do not recurse; children come out in
    /// reverse order.
    /// </summary>
    private static IEnumerable<Base> Descendants(Base root)
    {
        var pending = new Stack<Base>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            var control = pending.Pop();
            yield return control;
            foreach (var child in control.Children)
            {
                pending.Push(child);
            }
        }
    }
}
