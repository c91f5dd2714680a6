using Intersect.Enums;

namespace Intersect.Client.Interface.Game.Chat;

/// <summary>
/// One line of the chat: its text, colour, channel and, for a private message, who it concerns.
/// The lines are kept here, newest last, for the chat window to show.
/// </summary>
public sealed class ChatboxMsg
{
    /// <summary>How many lines are kept; the oldest go first.</summary>
    public const int MaximumMessages = 200;

    private static readonly List<ChatboxMsg> Messages = [];

    public ChatboxMsg(string message, Color color, ChatMessageType type = ChatMessageType.Local, string target = "", long messageId = 0)
    {
        Message = message ?? string.Empty;
        Color = color ?? Color.White;
        Type = type;
        Target = target ?? string.Empty;
        MessageId = messageId;
    }

    public string Message { get; private set; }

    /// <summary>The server's id for the line, 0 for a line it gave none.</summary>
    public long MessageId { get; }

    public Color Color { get; }

    public ChatMessageType Type { get; }

    public string Target { get; }

    /// <summary>Raised after a line is added, and after the chat is cleared.</summary>
    public static event Action? Changed;

    public static IReadOnlyList<ChatboxMsg> GetMessages() => Messages;

    public static void AddMessage(ChatboxMsg message)
    {
        Messages.Add(message);
        if (Messages.Count > MaximumMessages)
        {
            Messages.RemoveRange(0, Messages.Count - MaximumMessages);
        }

        Changed?.Invoke();
    }

    /// <summary>The server sent back a line's corrected text: the line with that id takes it.</summary>
    public static void Reprendre(long messageId, string texte)
    {
        if (messageId != 0 && Messages.FindLast(line => line.MessageId == messageId) is { } line)
        {
            line.Message = texte ?? string.Empty;
            Changed?.Invoke();
        }
    }

    public static void ClearMessages()
    {
        Messages.Clear();
        Changed?.Invoke();
    }
}
