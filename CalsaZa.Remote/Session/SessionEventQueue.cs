/*
 * Reports session events to the dispatcher one at a time, in the order they were added. A failed
 * report is retried after the retry delay; one the dispatcher refuses outright (a client error
 * other than too-many-requests) is dropped, so it cannot hold up the events behind it. FlushAsync
 * completes once everything added so far has gone out.
 */
using CalsaZa.Dispatcher;

namespace CalsaZa.Remote.Session;

/// <summary>Очередь событий сеанса для Диспетчера: по порядку, с повтором.</summary>
public sealed class SessionEventQueue(IRemoteAssistantApi api, TimeProvider time, TimeSpan retryDelay)
{
    private readonly Queue<Entry> _waiting = new();
    private readonly Lock _lock = new();
    /// <summary>Set while a pump runs; cleared under the lock when the queue is found empty.</summary>
    private bool _pumping;
    private Task _pump = Task.CompletedTask;

    /// <summary>Queues one event; <paramref name="observedAt"/> defaults to now.</summary>
    public void Add(Guid sessionId, RemoteSessionEvent kind, RemoteEndReason? reason = null, DateTimeOffset? observedAt = null)
    {
        lock (_lock)
        {
            _waiting.Enqueue(new(sessionId, kind, reason, observedAt ?? time.GetUtcNow()));
            if (_pumping) return;
            _pumping = true;
            _pump = Task.Run(PumpAsync);
        }
    }

    /// <summary>Completes when every event queued so far has been reported or dropped.</summary>
    public Task FlushAsync()
    {
        lock (_lock) return _pump;
    }

    private async Task PumpAsync()
    {
        while (true)
        {
            Entry next;
            lock (_lock)
            {
                if (!_waiting.TryPeek(out next!))
                {
                    _pumping = false;
                    return;
                }
            }

            try
            {
                await api.ReportEventAsync(next.SessionId, next.Kind, next.ObservedAt, next.Reason, CancellationToken.None).ConfigureAwait(false);
            }
            catch (DispatcherException e) when (e.StatusCode < 500 && !e.IsTooManyRequests)
            {
                // Refused for good: a retry would be refused the same way.
            }
            catch (Exception)
            {
                await Task.Delay(retryDelay, time).ConfigureAwait(false);
                continue;
            }

            lock (_lock) _waiting.Dequeue();
        }
    }

    private sealed record Entry(Guid SessionId, RemoteSessionEvent Kind, RemoteEndReason? Reason, DateTimeOffset ObservedAt);
}
