using Intersect.Client.Core.Controls;
using Intersect.Client.Entities.Events;
using Intersect.Client.Framework.Input;
using Intersect.Client.Maps;
using Intersect.Client.Networking;

namespace Intersect.Client.Entities;

/// <summary>
/// La touche d'action sur un événement de la carte : celui que le joueur regarde, sinon celui de sa case. Le
/// serveur dit la suite (un dialogue, une retenue).
/// </summary>
public partial class Player
{
    private bool _actionTenue;

    /// <summary>L'événement de la case que le joueur regarde, sinon celui de sa propre case.</summary>
    public Event? EvenementDevant()
    {
        if (MapInstance is not { } carte)
        {
            return null;
        }

        var (dx, dy) = Delta(DirectionFacing);

        return EvenementEn(carte, X + dx, Y + dy) ?? EvenementEn(carte, X, Y);
    }

    private static Event? EvenementEn(MapInstance carte, int x, int y) =>
        carte.LocalEntities.Values.OfType<Event>().FirstOrDefault(evenement => !evenement.IsHidden && evenement.X == x && evenement.Y == y);

    /// <summary>
    /// Un nouvel appui sur la touche d'action, libre, devant un événement : il est activé. Vrai quand l'appui
    /// lui revient (il ne frappe pas).
    /// </summary>
    private bool ActiverLEvenement()
    {
        var appui = Controls.IsGameControlPressed(Control.AttackInteract);
        var neuf = appui && !_actionTenue;
        _actionTenue = appui;
        if (!neuf || IsBusy || EvenementDevant() is not { } evenement)
        {
            return false;
        }

        PacketSender.SendActivateEvent(evenement.Id);

        return true;
    }
}
