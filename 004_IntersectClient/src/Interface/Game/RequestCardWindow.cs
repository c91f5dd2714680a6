using Intersect.Client.Interface.Shared;
using Intersect.Client.Localization;
using Intersect.Client.Networking;

namespace Intersect.Client.Interface.Game;

/// <summary>
/// A request another player makes of this one, shown on the request form of the confirmation card
/// (its invitation frame, Enter to accept, Escape to refuse), and answered to the server once.
/// </summary>
public sealed class RequestCardWindow
{
    /// <summary>What is asked.</summary>
    public enum RequestKind
    {
        /// <summary>A visitor knocks at the door of the player's house.</summary>
        Knock,
    }

    private static RequestCardWindow? _open;

    private ConfirmCardWindow? _card;

    private RequestCardWindow(RequestKind kind, Guid requesterId, string requesterName)
    {
        Kind = kind;
        RequesterId = requesterId;
        RequesterName = requesterName;
    }

    public RequestKind Kind { get; }

    public Guid RequesterId { get; }

    public string RequesterName { get; }

    /// <summary>The request on screen, while its card is the one open.</summary>
    public static RequestCardWindow? Current =>
        _open is { _card: { } card } open && ReferenceEquals(ConfirmCardWindow.Current, card) ? open : null;

    /// <summary>Shows a request; a card already open is cancelled by it.</summary>
    public static void Open(RequestKind kind, Guid requesterId, string requesterName)
    {
        var request = new RequestCardWindow(kind, requesterId, requesterName);
        ConfirmCardWindow.Open(
            new ConfirmCardRequest
            {
                Title = Strings.RequestCard.KnockTitle,
                Heading = requesterName,
                Prompt = Strings.RequestCard.KnockPrompt,
                ConfirmLabel = Strings.RequestCard.KnockOpen,
                CancelLabel = Strings.RequestCard.KnockRefuse,
                PlayerName = requesterName,
            },
            () => request.Answer(true),
            () => request.Answer(false)
        );
        request._card = ConfirmCardWindow.Current;
        _open = request;
    }

    private void Answer(bool accepted)
    {
        if (ReferenceEquals(_open, this))
        {
            _open = null;
        }

        switch (Kind)
        {
            case RequestKind.Knock:
                PacketSender.SendHouseKnockAnswer(RequesterId, accepted);
                break;
        }
    }
}
