/*
 * Adapts the device API client to IMessageSource. Activation is read from the supplied predicate
 * on each access, the list asks for at most fifty conversations, and message reads pass the cursor
 * straight through.
 */
using CalsaZa.Dispatcher;

namespace CalsaZa.App;

/// <summary>Reads support conversations and their messages through the device API.</summary>
internal sealed class DeviceMessageSource(DeviceApiClient api, Func<bool> isActivated) : IMessageSource
{
    const int ConversationLimit = 50;

    public bool IsActivated => isActivated();

    public Task<IReadOnlyList<Conversation>> GetConversationsAsync(CancellationToken ct)
        => api.GetConversationsAsync(ConversationLimit, ct);

    public Task<IReadOnlyList<Message>> GetMessagesAsync(Guid conversationId, Guid? after, CancellationToken ct)
        => api.GetMessagesAsync(conversationId, after, ct);
}
