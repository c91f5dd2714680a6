/*
 * Keeps each character's last place in memory and in a saved preference keyed by character id.
 * Track exits early unless the character or map has changed, and skips the write when the stored
 * value already matches. Get loads the preference on first lookup and caches the result, even when
 * it is empty.
 */
using System;
using System.Collections.Generic;
using Intersect.Client.Entities;
using Intersect.Client.General;
using Intersect.Client.Localization;

namespace Intersect.Client.Interface.Menu;

/// <summary>Remembers the last map each character was on.</summary>
internal static class MenuLastPlaces
{
    private static readonly Dictionary<Guid, string> Known = new();

    /// <summary>
    /// The last character/map pair seen, so repeated Track calls on the same map do nothing.
    /// </summary>
    private static Guid _characterId = Guid.Empty;

    private static Guid _mapId = Guid.Empty;

    private static string Key(Guid characterId) => $"DernierLieu_{characterId:N}";

    /// Keeps the current character's place up to date.
    public static void Track()
    {
        if (Globals.Me is not { } me || me.MapInstance is not { } map)
        {
            return;
        }

        if (me.Id == _characterId && map.Id == _mapId)
        {
            return;
        }

        _characterId = me.Id;
        _mapId = map.Id;
        // An unnamed map updates the pair but leaves the stored place unchanged.
        if (!string.IsNullOrWhiteSpace(map.Name))
        {
            var source = Traduction.NomSource(map.Id, map.Name);
            if (Known.TryGetValue(me.Id, out var previous) && previous == source)
            {
                return; // unchanged: skip the preference write
            }

            Known[me.Id] = source;
            Globals.Database?.SavePreference(Key(me.Id), source);
        }
    }

    public static string Get(Guid characterId)
    {
        if (characterId == Guid.Empty)
        {
            return string.Empty;
        }

        if (!Known.TryGetValue(characterId, out var source))
        {
            source = Globals.Database?.LoadPreference(Key(characterId)) ?? string.Empty;
            Known[characterId] = source;
        }

        // The stored value is passed through Traduction.Contenu on every read.
        return Traduction.Contenu(source);
    }
}
