using Intersect.Client.Core.Controls;
using Intersect.Client.Entities.Events;
using Intersect.Client.Framework.Input;
using Intersect.Client.General;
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

    private Event? EvenementSurvole() =>
        MapInstance?.LocalEntities.Values.OfType<Event>().FirstOrDefault(evenement => !evenement.IsHidden && evenement.IsHovered);

    private static Event? EvenementEn(MapInstance carte, int x, int y) =>
        carte.LocalEntities.Values.OfType<Event>().FirstOrDefault(evenement => !evenement.IsHidden && evenement.X == x && evenement.Y == y);

    /// <summary>
    /// Un nouvel appui sur la touche d'action, libre : un clic active l'événement sous le pointeur, la touche
    /// celui que le joueur regarde. Vrai quand l'appui lui revient (il ne frappe pas).
    /// </summary>
    private bool ActiverLEvenement()
    {
        var appui = Controls.IsGameControlPressed(Control.AttackInteract);
        var neuf = appui && !_actionTenue;
        _actionTenue = appui;
        var clic = Globals.InputManager is { } entrees && entrees.IsMouseButtonDown(MouseButton.Left) &&
                   !Core.Input.IsTakenByInterface(MouseButton.Left);
        if (!neuf || IsBusy || (clic ? EvenementSurvole() : EvenementDevant()) is not { } evenement)
        {
            return false;
        }

        PacketSender.SendActivateEvent(evenement.Id);

        return true;
    }
}
