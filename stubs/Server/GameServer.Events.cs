using Intersect.Enums;
using Intersect.Network.Packets.Client;
using Intersect.Network.Packets.Server;

namespace Intersect.Server;

/// <summary>
/// What a map event of the data says when the player acts on it: a prompt, up to four answers, and a
/// reply to each; the player may be held in place until the last line is read.
/// </summary>
public sealed class EventDialogue
{
    public string Prompt { get; set; } = string.Empty;

    public string Face { get; set; } = string.Empty;

    public string[] Options { get; set; } = [];

    /// <summary>What the event answers to each option, in their order; an empty reply ends the dialogue.</summary>
    public string[] Replies { get; set; } = [];

    public bool Hold { get; set; }
}

/// <summary>
/// The map events: acting on one opens its dialogue; answering it gives the reply to the option
/// chosen; reading the reply ends it, and releases the player it held.
/// </summary>
public sealed partial class GameServer
{
    /// <summary>The dialogue each player is in: the event, its map, and whether the reply is shown.</summary>
    private readonly Dictionary<Session, (Placement Event, Guid MapId, bool Reply)> _dialogues = [];

    private void RegisterEventHandlers()
    {
        On<ActivateEventPacket>(OnActivateEvent);
        On<EventResponsePacket>(OnEventResponse);
    }

    /// <summary>An event of the player's map, on its tile or the one beside it, that has something to say.</summary>
    private void OnActivateEvent(Session session, ActivateEventPacket packet)
    {
        var character = session.Character!;
        var evenement = MapOf(character.MapId)?.Entities.FirstOrDefault(placement => placement.Id == packet.EventId && placement.Type == EntityType.Event);
        if (evenement?.Dialogue is not { } dialogue || Math.Abs(evenement.X - character.X) > 1 || Math.Abs(evenement.Y - character.Y) > 1)
        {
            return;
        }

        _dialogues[session] = (evenement, character.MapId, false);
        if (dialogue.Hold)
        {
            Send(session, new EventHoldPacket(evenement.Id, character.MapId, false));
        }

        Send(session, new EventDialogPacket(evenement.Id, dialogue.Prompt, dialogue.Face, dialogue.Options));
    }

    private void OnEventResponse(Session session, EventResponsePacket packet)
    {
        if (!_dialogues.TryGetValue(session, out var open) || open.Event.Id != packet.EventId || open.Event.Dialogue is not { } dialogue)
        {
            return;
        }

        var reply = !open.Reply && packet.Response >= 1 && packet.Response <= dialogue.Replies.Length ? dialogue.Replies[packet.Response - 1] : string.Empty;
        if (!string.IsNullOrEmpty(reply))
        {
            _dialogues[session] = open with { Reply = true };
            Send(session, new EventDialogPacket(open.Event.Id, reply, dialogue.Face, []));
            return;
        }

        _dialogues.Remove(session);
        if (dialogue.Hold)
        {
            Send(session, new EventHoldPacket(open.Event.Id, open.MapId, true));
        }
    }
}
