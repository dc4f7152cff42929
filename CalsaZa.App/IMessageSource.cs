/*
 * What the message watcher reads: whether the device is activated, the conversation list and the
 * messages of one conversation after a cursor. DeviceMessageSource implements it over the device
 * API.
 */
using CalsaZa.Dispatcher;

namespace CalsaZa.App;

/// <summary>Support conversations and their messages, as the watcher sees them.</summary>
public interface IMessageSource
{
    /// <summary>False while the computer is not connected to the support service.</summary>
    bool IsActivated { get; }

    /// <summary>The device's conversations.</summary>
    Task<IReadOnlyList<Conversation>> GetConversationsAsync(CancellationToken ct);

    /// <summary>Messages of a conversation newer than <paramref name="after"/>, or all when it is null.</summary>
    Task<IReadOnlyList<Message>> GetMessagesAsync(Guid conversationId, Guid? after, CancellationToken ct);
}
