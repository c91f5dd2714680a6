/*
 * Builds a description window for one stat, using the stat's enum value as the key into three
 * localized tables: a title, a subtitle, an optional prose description and optional key/value
 * rows. FinalizeWindow runs once, after every part has been added. An entry that is missing
 * becomes empty text, so a stat with no description and no details shows only the header.
 */
using System;
using System.Collections.Generic;
using Intersect.Client.Interface.Game.DescriptionWindows.Components;
using Intersect.Client.Localization;
using Intersect.Enums;
using Intersect.Localization;

namespace Intersect.Client.Interface.Game.DescriptionWindows;

public class StatDescriptionWindow : DescriptionWindowBase
{
    public StatDescriptionWindow(Stat stat) : base(Interface.GameUi.GameCanvas, "DescriptionWindow")
    {
        var index = (int)stat;

        var header = AddHeader("DescriptionWindowHeader", true);
        header.HideIcon();
        header.SetTitle(Text(Strings.ItemDescription.Stats, index));
        header.SetSubtitle(Text(Strings.Character.StatRoles, index));
        header.SetDescription(string.Empty);
        header.SizeToChildren(true, false, false);

        var description = Text(Strings.Character.StatDescriptions, index);
        if (description.Length > 0)
        {
            AddDivider("DescriptionWindowDivider", true);
            AddDescription("DescriptionWindowDescription", true)
                .AddText(description);
        }

        // The details string is split on '|' and trimmed, and blank pieces are dropped, so "Damage
        // = 5 | Crit" gives two rows.
        var rows = Text(Strings.Character.StatDetails, index)
            .Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (rows.Length != 0)
        {
            AddDivider("DescriptionWindowDivider", true);
            var container = AddRowContainer("DescriptionWindowRowContainer");
            foreach (var line in rows)
            {
                // Text before the first '=' is the key and the rest is the value, so "Damage = 5"
                // gives "Damage" and "5". A row with no '=' becomes a key with an empty value.
                var separator = line.IndexOf('=');
                if (separator < 0)
                {
                    container.AddKeyValueRow(line, string.Empty);
                }
                else
                {
                    container.AddKeyValueRow(
                        line[..separator].Trim(),
                        line[(separator + 1)..].Trim()
                    );
                }
            }

            container.SizeToChildren(true, true);
        }

        FinalizeWindow();
    }

    /// <summary>
    /// Uses TryGetValue, so an absent index yields an empty string instead of throwing.
    /// </summary>
    private static string Text(Dictionary<int, LocalizedString> strings, int index) =>
        strings.TryGetValue(index, out var text) ? text.ToString() : string.Empty;
}
