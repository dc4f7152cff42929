namespace CalsaZa.Dispatcher;

/// <summary>Сообщение клиента, оставшееся у помощника после неудачной отправки.</summary>
public sealed record PendingMessage(
    Guid ClientMessageId,
    Guid ConversationId,
    string Text,
    IReadOnlyList<string>? Attachments,
    DateTimeOffset QueuedAt,
    int Attempts = 0);
