/*
 * Turns a map id into a zone label and minute counts into short time strings; ZoneOf looks the id
 * up in the loaded world map, and both time helpers treat anything below one minute as one.
 */
using System;
using System.Collections.Concurrent;
using Intersect.Client.Core;
using Intersect.Client.Localization;
using Intersect.Framework;
using Intersect.Config;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Input;
using Intersect.Client.General;
using Intersect.Client.Maps;
using Intersect.Client.Networking;
using Intersect.Core;
using Intersect.Enums;
using Intersect.Network;
using Intersect.Network.Packets.Client;
using Intersect.Network.Packets.Server;

using Microsoft.Extensions.Logging;

namespace Intersect.Client.Interface.Game;

internal static class WantedPlaces
{
    public static string ZoneOf(Guid mapId)
    {
        if (mapId == Guid.Empty)
        {
            return string.Empty;
        }

        var carte = CarteMonde.Charger();
        if (carte == null || !carte.ParId.TryGetValue(mapId, out var cellule))
        {
            return string.Empty;
        }

        // Uses the name of the zone holding the cell, and the cell's own name when no zone is
        // found.
        return carte.ZoneDe(cellule)?.Nom ?? cellule.Nom;
    }

    public static string Elapsed(int minutes)
    {
        minutes = Math.Max(1, minutes);
        if (minutes < 60)
        {
            return $"{minutes} min";
        }

        // Truncates, so 2879 gives "47 h" and 2880 gives "2 j".
        return minutes < 2880 ? $"{minutes / 60} h" : $"{minutes / 1440} j";
    }

    public static string Duration(int minutes)
    {
        minutes = Math.Max(1, minutes);
        // Adding 30 rounds to the nearest hour: 89 gives "1 h" and 90 gives "2 h".
        return minutes < 60 ? $"{minutes} min" : $"{(minutes + 30) / 60} h";
    }
}
